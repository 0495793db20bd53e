/*
 * Works on the time records that the import created, which are found by the import marker at the
 * start of their description, over a day range or a whole month. Both public operations first read
 * matching rows straight from the database with ZapisyImportuAsync and narrow them by the optional
 * RCP ID set. They start a Sfera session only when something must change. UsunZapisyImportu
 * deletes unsettled records one by one, and KartyMiesieczne creates or recalculates one monthly
 * summary card per employee and contract. Each run opens a log session and records one outcome per
 * row in WynikOperacji.Pozycje. Cancellation or any uncaught exception becomes BladPrzerywajacy
 * instead of being thrown.
 */
using InsERT.Moria.API;
using Microsoft.Data.SqlClient;
using InsERT.Moria.Kadry.Duze;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using GratyfikantNexoRcp.Baza;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Logi;
using GratyfikantNexoRcp.Sfera;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;
using ModelDanych = InsERT.Moria.ModelDanych;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Operacje na miesiacu danych z importu:
///
/// - usuwanie zapisow elektronicznej ewidencji czasu pracy (ZapisWECP) z importu,
///   identyfikowanych po znaczniku na poczatku opisu; zapisy rozliczone
///   wynagrodzeniem sa pomijane,
/// - tworzenie lub przeliczanie kart miesiecznych (SumarycznaECP) dla pracownikow
///   z zapisami z importu, po jednej na pracownika i umowe.
/// </summary>
public static class OperacjeMiesiaca
{
    /// <summary>
    /// Usuwa zapisy czasu pracy z importu (znacznik "[Import RCP]" na poczatku
    /// opisu) za podany zakres dni. Przebieg jest logowany (SESJA).
    /// </summary>
    /// <param name="od">Pierwszy dzien zakresu.</param>
    /// <param name="do">Ostatni dzien zakresu (włacznie).</param>
    /// <param name="tylkoIdRcp">Filtr pracowników (jak w UstawieniaPrzebiegu.TylkoIdRcp).</param>
    /// <param name="wykonaj">Gdy false - tylko raport (nic nie zmienia).</param>
    /// <param name="p">Ustawienia importu.</param>
    /// <param name="c">Polaczenie z baza Sfery.</param>
    /// <param name="postep">Tekst statusu.</param>
    /// <param name="ct">Anulowanie.</param>
    public static WynikOperacji UsunZapisyImportu(DateTime od, DateTime @do, HashSet<string>? tylkoIdRcp,
        bool wykonaj, ParametryImportu p, PolaczenieMssql c, IProgress<string>? postep = null,
        CancellationToken ct = default)
    {
        // Drops the time of day so the log header shows whole dates and the query compares the
        // record start date against these values inclusively at both ends.
        od = od.Date;
        @do = @do.Date;

        WynikOperacji wynik = new();
        using SesjaLogu log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera,
            $"{(wykonaj ? "USUNIECIE" : "TEST USUNIECIA")} zapisow z importu za {od:dd.MM.yyyy}-{@do:dd.MM.yyyy}"
            + Filtr(tylkoIdRcp));
        // The log path is stored before the try block, so the caller gets it even when the
        // operation is aborted.
        wynik.Log = log.Sciezka;

        try
        {
            postep?.Report("Wyszukiwanie zapisow z importu...");
            // The resolved column name selects which custom employee field holds the RCP ID, and
            // it is used in the query below.
            string kolumna = ProcesImportu.UstalKolumnePola(p, c, log);

            // With a filter set, records whose employee has no RCP ID are dropped. Sorting by
            // employee name and then day fixes the order of report rows and log lines.
            var zapisy = ZapisyImportuAsync(c, kolumna, p.Plik.UsunZeraWiodace, od, @do, ct).GetAwaiter().GetResult()
                .Where(z => tylkoIdRcp == null || (z.IdRcp != null && tylkoIdRcp.Contains(z.IdRcp)))
                .OrderBy(z => z.Pracownik).ThenBy(z => z.Dzien)
                .ToList();

            // A settled count above zero predicts the number of BLAD rows the loop will produce
            // for settled records.
            log.Info($"Zapisow z importu ([Import RCP]) w {od:dd.MM.yyyy}-{@do:dd.MM.yyyy}: {zapisy.Count}, w tym rozliczonych wynagrodzeniem: {zapisy.Count(z => z.Rozliczony)}");

            Uchwyt? uchwyt = null;
            try
            {
                // Sfera is started only in execute mode and only when at least one record can
                // actually be deleted. Otherwise uchwyt stays null, but the loop never
                // dereferences it, because settled rows and test-mode rows continue before that
                // point.
                if (wykonaj && zapisy.Any(z => !z.Rozliczony))
                {
                    postep?.Report("Uruchamianie Sfery...");
                    uchwyt = SesjaSfery.Uruchom(c, log);
                }

                int sprawdzone = 0;
                foreach (ZapisImportu z in zapisy)
                {
                    ct.ThrowIfCancellationRequested();
                    // Progress is reported only every 20th record, for example at 20 and 40 out of
                    // 45, so the last few records produce no report.
                    if ((++sprawdzone % 20) == 0) postep?.Report($"{(wykonaj ? "Usuwanie" : "Sprawdzanie")}: {sprawdzone} z {zapisy.Count}");

                    PozycjaMiesiaca pozycja = new()
                    {
                        IdRcp = z.IdRcp ?? "",
                        Pracownik = z.Pracownik,
                        Dzien = z.Dzien.ToString("dd.MM.yyyy"),
                        Szczegoly = $"ZapisWECP.Id {z.Id}; {z.Opis}",
                    };
                    // The row is added before its status is set, so an exception thrown by Sfera
                    // aborts the run and leaves this row without a status.
                    wynik.Pozycje.Add(pozycja);

                    // Records that a payroll document has already settled are reported as BLAD in
                    // both test and execute mode and are never touched.
                    if (z.Rozliczony)
                    {
                        pozycja.Status = "BLAD";
                        pozycja.Komunikat = "dzien rozliczony wynagrodzeniem - nie mozna usunac";
                        log.Ostrzezenie($"Pominieto ZapisWECP.Id {z.Id} ({z.Pracownik}, {z.Dzien:dd.MM}) - rozliczony wynagrodzeniem");
                        continue;
                    }
                    if (!wykonaj)
                    {
                        pozycja.Status = "do usuniecia";
                        pozycja.Komunikat = "zostanie usuniety";
                        continue;
                    }

                    using IZapisWECP? zapisWEcp = uchwyt!.ZapisyWECP()
                        .Znajdz(x => x.Id == z.Id);
                    // The Id comes from the earlier SQL read, so the record can be gone by the
                    // time Sfera looks it up.
                    if (zapisWEcp == null)
                    {
                        pozycja.Status = "BLAD";
                        pozycja.Komunikat = "nie znaleziono zapisu w Sferze";
                    }
                    else if (!zapisWEcp.Usun())
                    {
                        pozycja.Status = "BLAD";
                        pozycja.Komunikat = "Usun() = false: " + string.Join("; ",
                            OpisObiektow.Bledy(zapisWEcp).Select(b => b.Komunikat));
                    }
                    else
                    {
                        pozycja.Status = "usuniety";
                        pozycja.Komunikat = "usunieto";
                    }
                    // Status strings must match the exact texts that wynik.Ile counts in the
                    // summary below.
                    if (pozycja.Status == "BLAD")
                        log.Blad($"ZapisWECP.Id {z.Id} ({z.Pracownik}, {z.Dzien:dd.MM}): {pozycja.Komunikat}");
                    else
                        log.Info($"USUNIETO ZapisWECP.Id {z.Id} ({z.Pracownik}, {z.Dzien:dd.MM.yyyy}): {z.Opis}");
                }
            }
            finally
            {
                // Releases the Sfera session even when cancellation or an error leaves the loop
                // early.
                uchwyt?.Dispose();
            }

            // The person count covers every record found, settled ones included, counted by
            // distinct PracownikId rather than by display name.
            log.Info($"PODSUMOWANIE: {(wykonaj ? $"usunietych {wynik.Ile("usuniety")}" : $"do usuniecia {wynik.Ile("do usuniecia")}")}, bledow {wynik.Ile("BLAD")}, "
                + $"osob {zapisy.Select(z => z.PracownikId).Distinct().Count()}");
        }
        catch (OperationCanceledException) { wynik.BladPrzerywajacy = "Przerwano na zadanie uzytkownika."; log.Ostrzezenie(wynik.BladPrzerywajacy); }
        catch (Exception ex) { wynik.BladPrzerywajacy = ex.GetBaseException().Message; log.Blad($"Operacja przerwana:\n{ex}"); }
        // The result is returned on success, cancellation and failure alike, and the caller tells
        // them apart by BladPrzerywajacy.
        return wynik;
    }

    /// <summary>
    /// Tworzy lub przelicza karty miesieczne (SumarycznaECP) za miesiac: dla kazdego
    /// pracownika z zapisami z importu i kazdej jego umowy o prace (a gdy wlaczono -
    /// takze umowy cywilnoprawnej) obowiazujacej w tym miesiacu. Istniejaca karta jest
    /// przeliczana. Wyniki w logu.
    /// </summary>
    /// <param name="miesiac">Dowolny dzien miesiaca.</param>
    /// <param name="tylkoIdRcp">Filtr pracowników (jak w UstawieniaPrzebiegu.TylkoIdRcp).</param>
    /// <param name="zapisz">Gdy false - tylko raport (nic nie zmienia w Sferze).</param>
    /// <param name="p">Ustawienia importu.</param>
    /// <param name="c">Polaczenie z baza Sfery.</param>
    /// <param name="postep">Tekst statusu.</param>
    /// <param name="ct">Anulowanie.</param>
    public static WynikOperacji KartyMiesieczne(DateTime miesiac, HashSet<string>? tylkoIdRcp, bool zapisz,
        ParametryImportu p, PolaczenieMssql c, IProgress<string>? postep = null, CancellationToken ct = default)
    {
        (DateTime mOd, DateTime mDo) = Granice(miesiac);

        WynikOperacji wynik = new();
        using SesjaLogu log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera,
            $"{(zapisz ? "ZAPIS" : "TEST")} zbiorczej ewidencji (kart miesiecznych) za {mOd:MM.yyyy}"
            + Filtr(tylkoIdRcp));
        wynik.Log = log.Sciezka;

        try
        {
            postep?.Report("Wyszukiwanie pracownikow i umow...");
            string kolumna = ProcesImportu.UstalKolumnePola(p, c, log);
            var zapisy = ZapisyImportuAsync(c, kolumna, p.Plik.UsunZeraWiodace, mOd, mDo, ct).GetAwaiter().GetResult()
                .Where(z => tylkoIdRcp == null || (z.IdRcp != null && tylkoIdRcp.Contains(z.IdRcp))).ToList();

            // Jedna karta na pracownika i umowe (sygnature); z kilku wpisow tej samej
            // umowy brany jest najnowszy wg daty poczatku.
            var osoby = zapisy.GroupBy(z => z.PracownikId).ToDictionary(g => g.Key, g => g.First());
            // Contracts are loaded only for employees who have import records, within the month
            // bounds.
            var umowy = KontekstKadrowy.WczytajAsync(c, osoby.Keys.ToList(), mOd, mDo, ct).GetAwaiter().GetResult().Umowy;
            // Typ 1 contracts always qualify, and other types qualify only when
            // UwzgledniajUmowyCywilnoprawne is set. If two entries share a signature and start on
            // the 1st and the 15th, only the one starting on the 15th gets a card.
            var kartyZa = umowy.Where(u => u.Typ == 1 || p.UwzgledniajUmowyCywilnoprawne)
                .GroupBy(u => (u.PracownikId, u.Sygnatura))
                .Select(g => g.OrderByDescending(u => u.Od).First()).OrderBy(u => osoby[u.PracownikId].Pracownik).ToList();
            log.Info($"Osob z zapisami z importu w {mOd:MM.yyyy}: {osoby.Count}, umow do karty: {kartyZa.Count}");
            // Employees with import records but no qualifying contract get a BLAD row and no card.
            foreach (int bezUmowy in osoby.Keys.Except(kartyZa.Select(u => u.PracownikId)))
                wynik.Pozycje.Add(new PozycjaMiesiaca { IdRcp = osoby[bezUmowy].IdRcp ?? "", Pracownik = osoby[bezUmowy].Pracownik,
                    Dzien = mOd.ToString("MM.yyyy"), Status = "BLAD", Komunikat = "brak umowy o prace obowiazujacej w miesiacu" });
            // With no cards to make, the method returns before starting Sfera and writes no
            // summary line.
            if (kartyZa.Count == 0) return wynik;

            postep?.Report("Uruchamianie Sfery...");
            using Uchwyt uchwyt = SesjaSfery.Uruchom(c, log);
            IEwidencjaCzasuPracy ewCzasu = uchwyt.EwidencjaCzasuPracy();
            ISumaryczneECP sumyECP = uchwyt.SumaryczneECP();
            // The cast is needed to reach the Dane collection used to look up the Sfera contract
            // by Id.
            IUmowyPracowniczeDane umowyDane = ((IObiektyBiznesowe<UmowaPracowniczaGr, IUmowyPracowniczeDane>)uchwyt.UmowyPracowniczeGr()).Dane;
            int i = 0;
            foreach (UmowaNexo u in kartyZa)
            {
                ct.ThrowIfCancellationRequested();
                if (postep != null) postep.Report($"Karta miesieczna: {++i} z {kartyZa.Count}");
                ZapisImportu osoba = osoby[u.PracownikId];
                PozycjaMiesiaca pozycja = new() { IdRcp = osoba.IdRcp ?? "", Pracownik = osoba.Pracownik,
                    Dzien = mOd.ToString("MM.yyyy"), Umowa = u.Sygnatura };
                wynik.Pozycje.Add(pozycja);
                // Errors in one card are confined to that row so the loop goes on with the next
                // contract. Cancellation is excluded from this catch and reaches the outer handler
                // instead.
                try
                {
                    // Enumerates all contracts for every card and matches them by the Id read from
                    // the database. A missing match becomes a per-card error.
                    UmowaPracowniczaGr umowa = umowyDane.Wszystkie().OfType<UmowaPracowniczaGr>()
                        .FirstOrDefault(x => x.Id == u.Id) ?? throw new InvalidOperationException($"Sfera nie znalazla umowy Id {u.Id}");
                    // The card figures are computed in both modes, so a test run reports the same
                    // details that a save would write.
                    ISumarycznaEwidencjaCzasuPracy ewidencja = ewCzasu.KartaMiesieczna(umowa, mOd);
                    pozycja.Szczegoly = $"dni przepracowanych {ewidencja.LiczbaDniPrzepracowanych}, godzin {ewidencja.LiczbaGodzinPrzepracowanych:0.##} z {ewidencja.LiczbaGodzinDoPrzepracowania:0.##}, "
                        + $"nadgodziny 50% {ewidencja.LiczbaGodzinNadliczbowych50:0.##}, 100% {ewidencja.LiczbaGodzinNadliczbowych100:0.##}, "
                        + $"nocne {ewidencja.LiczbaGodzinPrzepracowanychNocnych:0.##}, do potracenia {ewidencja.LiczbaGodzinAbsencjiDoPotracenia:0.##}, "
                        + $"absencje {ewidencja.LiczbaDniUrlopu + ewidencja.LiczbaDniAbsencjiZasilkowych + ewidencja.LiczbaDniInnejNieobecnosci} dni, bilans {ewidencja.BilansGodzin:0.##}";

                    // Whether a card already exists for this contract and month decides between
                    // creating a new card and recalculating the existing one.
                    ModelDanych.SumarycznaECP? istnieje = ((IObiektyBiznesowe<ModelDanych.SumarycznaECP, ISumaryczneECPDane>)sumyECP).Dane.ZnajdzSumarycznaECPW(umowa, mOd);
                    // In test mode the row is marked wyliczono with the planned action, and
                    // nothing is created or saved.
                    if (!zapisz) { pozycja.Status = "wyliczono"; pozycja.Komunikat = istnieje == null ? "zostanie utworzona" : "istnieje - zostanie przeliczona"; log.Info($"TEST karty {osoba.Pracownik}, umowa {u.Sygnatura} (Id {u.Id}): {pozycja.Szczegoly}; {pozycja.Komunikat}"); continue; }

                    using ISumarycznaECP sesjaECP = istnieje == null ? sumyECP.Utworz(umowa, mOd)
                        : ((IObiektyBiznesowe<ISumarycznaECP, ModelDanych.SumarycznaECP, ISumaryczneECPDane>)sumyECP).Znajdz(istnieje);
                    // Only existing cards are recalculated, while a card from Utworz is saved as
                    // it was created.
                    if (istnieje != null)
                    {
                        // This note is put at the start of Komunikat, and the result text is later
                        // appended to it with +=, so both parts appear in the report.
                        if (sesjaECP.BylaEdytowana) pozycja.Komunikat = "karta byla edytowana recznie - przeliczono bez nadpisywania recznych zmian; ";
                        sesjaECP.Przelicz(false, false);
                    }
                    // A failed save is reported with the business object's own error messages, and
                    // processing continues with the next card.
                    if (!sesjaECP.Zapisz()) { pozycja.Status = "BLAD";
                        pozycja.Komunikat = "Zapisz() = false: " + string.Join("; ", OpisObiektow.Bledy(sesjaECP).Select(b => b.Komunikat));
                        log.Blad($"Karta {osoba.Pracownik}, umowa {u.Sygnatura}: {pozycja.Komunikat}"); continue; }
                    pozycja.Status = "zapisana";
                    // The new card's Id is read only after a successful save.
                    pozycja.Komunikat += (istnieje == null ? "utworzono" : "przeliczono")
                        + $" (SumarycznaECP.Id {sesjaECP.Dane.Id})";
                    log.Info($"KARTA {osoba.Pracownik}, umowa {u.Sygnatura} (Id {u.Id}): {pozycja.Komunikat}; {pozycja.Szczegoly}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { pozycja.Status = "BLAD"; pozycja.Komunikat = ex.GetBaseException().Message;
                    log.Blad($"Karta {osoba.Pracownik}, umowa {u.Sygnatura} (Id {u.Id}):\n{ex}"); }
            }
            // The summary counts only rows that have the exact status texts, so rows with no card
            // because of a missing contract appear under BLAD.
            log.Info($"PODSUMOWANIE: kart {(zapisz ? $"zapisanych {wynik.Ile("zapisana")}" : $"wyliczonych {wynik.Ile("wyliczono")}")}, bledow {wynik.Ile("BLAD")}");
        }
        catch (OperationCanceledException) { wynik.BladPrzerywajacy = "Przerwano na zadanie uzytkownika."; log.Ostrzezenie(wynik.BladPrzerywajacy); }
        catch (Exception ex) { wynik.BladPrzerywajacy = ex.GetBaseException().Message; log.Blad($"Operacja przerwana:\n{ex}"); }
        return wynik;
    }

    /// <summary>
    /// Returns midnight of the first and last day of the month. Any day in February of a leap year
    /// gives 1 February and 29 February, and the query's inclusive upper bound then covers the last
    /// day.
    /// </summary>
    public static (DateTime Od, DateTime Do) Granice(DateTime miesiac)
    { DateTime od = new(miesiac.Year, miesiac.Month, 1); return (od, od.AddMonths(1).AddDays(-1)); }

    /// <summary>
    /// Builds the suffix for the log header that names the RCP ID filter or says that all employees
    /// are included.
    /// </summary>
    private static string Filtr(HashSet<string>? tylko)
        => tylko != null ? ", tylko ID RCP " + IdentyfikatorPracownika.Opis(tylko) : ", wszyscy";

    /// <summary>
    /// Rozliczony is true when the record has a settling document. IdRcp is null when the employee
    /// has no custom field row or no value in it.
    /// </summary>
    private sealed record ZapisImportu(int Id, int PracownikId, DateTime Dzien, bool Rozliczony, string Opis,
        string Pracownik, string? IdRcp);

    private static async Task<List<ZapisImportu>> ZapisyImportuAsync(PolaczenieMssql c, string kolumna,
        bool usunZeraWiodace, DateTime od, DateTime @do, CancellationToken ct)
    {
        // A column name cannot be passed as a SQL parameter, so it is wrapped in brackets with any
        // closing bracket doubled.
        string k = "[" + kolumna.Replace("]", "]]") + "]";
        List<ZapisImportu> wynik = new();
        // Uses its own plain ADO connection, built from the same connection settings, separate
        // from the Sfera session.
        await using SqlConnection con = new(c.ZbudujParametry().ConnectionString);
        await con.OpenAsync(ct);
        // Only records of type 1 are read, and a record matches when its description begins with
        // the import marker. The employee name is built as surname and first name, trimmed, and
        // the custom field is cast to text.
        await using SqlCommand cmd = new(
            $@"SELECT z.Id, z.Pracownik_Id, z.Okres_DataPoczatkowa,
       CASE WHEN z.DokumentRozliczajacy_Id IS NULL THEN 0 ELSE 1 END, z.Opis,
       LTRIM(RTRIM(o.Nazwisko)) + ' ' + LTRIM(RTRIM(o.Imie)), CAST(pw.{k} AS nvarchar(100))
FROM ModelDanychContainer.ZapisyWECP z
JOIN ModelDanychContainer.Pracownicy p ON p.Id = z.Pracownik_Id
JOIN ModelDanychContainer.Osoby o ON o.Id = p.Osoba_Id
LEFT JOIN ModelDanychContainer.Pracownicy_PolaWlasnePracownik_Adv2 pw ON pw.Id = p.Id
WHERE z.Typ = 1 AND z.Okres_DataPoczatkowa >= @od AND z.Okres_DataPoczatkowa <= @do
  AND LEFT(z.Opis, LEN(@znacznik)) = @znacznik", con);
        cmd.Parameters.AddWithValue("@od", od);
        cmd.Parameters.AddWithValue("@do", @do);
        // The marker is passed as a parameter, and the query measures its length with LEN to
        // compare only that many leading characters of the description.
        cmd.Parameters.AddWithValue("@znacznik", ProcesImportu.ZnacznikImportu);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        // The CASE column yields 0 or 1, and a null description becomes an empty string. The RCP
        // ID is normalised according to the leading-zero setting before the caller filters on it.
        while (await r.ReadAsync(ct))
            wynik.Add(new ZapisImportu(r.GetInt32(0), r.GetInt32(1), r.GetDateTime(2), r.GetInt32(3) == 1,
                r.IsDBNull(4) ? "" : r.GetString(4), r.GetString(5),
                r.IsDBNull(6) ? null : IdentyfikatorPracownika.Normalizuj(r.GetString(6), usunZeraWiodace)));
        // An empty list is a valid result, and the callers then report zero records.
        return wynik;
    }
}
