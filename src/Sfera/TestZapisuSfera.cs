/*
 * Command-line entry points for import, monthly operations, deleting ECP records and monthly-card
 * diagnostics. Each one parses --key value pairs with Argumenty, uses the global Program.Parametry
 * and Program.Polaczenie, and returns an exit code: 0 for success, 1 when some items failed and 2
 * when the run was aborted. Writes and deletions happen only when --zapisz or --wykonaj is given.
 * Without that flag the monthly operations receive false and UsunZakres only lists what it would
 * delete. Deletions first select candidates with direct SQL, then remove each one through a Sfera
 * session.
 */
using System.Globalization;
using GratyfikantNexoRcp.Baza;
using GratyfikantNexoRcp.Import;
using GratyfikantNexoRcp.Logi;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Moria.Kadry.Duze;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Sfera;

public static class TestZapisuSfera {

    /// <summary>
    /// Runs a file import; --plik and --od are required, dates use yyyy-MM-dd.
    /// </summary>
    public static int Import(string[] args) {
        var arg = Argumenty(args);
        // Initializers run in order, so a missing --od throws at Od before Do reads arg["od"].
        // Without --do the range is a single day equal to Od.
        var ustaw = new UstawieniaPrzebiegu {
            Plik = arg.GetValueOrDefault("plik") ?? throw new ArgumentException("Brak --plik"),
            Od = DateTime.ParseExact(arg.GetValueOrDefault("od") ?? throw new ArgumentException("Brak --od"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            Do = DateTime.ParseExact(arg.GetValueOrDefault("do") ?? arg["od"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
            Zapis = arg.ContainsKey("zapisz")
        };
        // --idrcp limits the run to the listed employee IDs, using the same leading-zero rule as
        // the file settings.
        if (arg.GetValueOrDefault("idrcp") is { } listaIdRcp)
            ustaw.TylkoIdRcp = IdentyfikatorPracownika.ZListy(listaIdRcp, Program.Parametry.Plik.UsunZeraWiodace);
        ustaw.Analiza = arg.ContainsKey("analiza");
        // Only a warning: --zapisz still reaches the import when trial mode is set in the
        // parameters.
        if (ustaw.Zapis && Program.Parametry.TrybProbny)
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie, "Import z wiersza polecen z --zapisz mimo TrybProbny = true w parametrach");

        var wynik = ProcesImportu.Wykonaj(ustaw, Program.Parametry, Program.Polaczenie);
        if (arg.GetValueOrDefault("raport") is { } plikRaportu)
            RaportCsv.Zapisz(wynik, plikRaportu);
        // An aborting error returns 2 even when a CSV report was written.
        if (wynik.BladPrzerywajacy is not null) return 2;
        return wynik.Ile(StatusPozycji.Blad) > 0 ? 1 : 0;
    }

    /// <summary>
    /// Shared by monthly-card building and import deletion; the usuwanie flag picks the operation.
    /// </summary>
    public static int OperacjaMiesiaca(string[] args, bool usuwanie) {
        var arg = Argumenty(args);
        HashSet<string>? tylko = arg.GetValueOrDefault("idrcp") is { } listaIdRcp
            ? IdentyfikatorPracownika.ZListy(listaIdRcp, Program.Parametry.Plik.UsunZeraWiodace) : null;
        // For deletion, an explicit --od date range takes priority over --miesiac; --do defaults
        // to --od.
        if (usuwanie && arg.GetValueOrDefault("od") is { } odTekst) {
            var wynikUsuwania = OperacjeMiesiaca.UsunZapisyImportu(
                Data(odTekst), Data(arg.GetValueOrDefault("do") ?? odTekst),
                tylko, arg.ContainsKey("wykonaj"), Program.Parametry, Program.Polaczenie);
            if (wynikUsuwania.BladPrzerywajacy is not null) return 2;
            return wynikUsuwania.Ile("BLAD") > 0 ? 1 : 0;
        }
        if (arg.GetValueOrDefault("miesiac") is not { } miesiac) throw new ArgumentException("Brak --miesiac albo --od");
        // --miesiac is expected as yyyy-MM, and "-01" is appended to form the first day of the
        // month.
        var dzien = Data(miesiac + "-01");
        var (od, @do) = OperacjeMiesiaca.Granice(dzien);
        // Deletion is triggered by --wykonaj, card creation by --zapisz, and each receives false
        // when its flag is absent.
        var wynik = usuwanie
            ? OperacjeMiesiaca.UsunZapisyImportu(od, @do, tylko, arg.ContainsKey("wykonaj"), Program.Parametry, Program.Polaczenie)
            : OperacjeMiesiaca.KartyMiesieczne(
                dzien, tylko, arg.ContainsKey("zapisz"), Program.Parametry, Program.Polaczenie);
        if (wynik.BladPrzerywajacy is not null) return 2;
        return wynik.Ile("BLAD") > 0 ? 1 : 0;

        static DateTime Data(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Usuwa zapisy z zakresu Id, ale wylacznie SWOJE: typ 1, bez dokumentu
    /// rozliczajacego i utworzone przez operatora programu.</summary>
    public static int UsunZakres(string[] args) {
        // The candidate SQL keeps only type 1 rows with no settling document, created by the
        // configured NEXO operator, and by default only rows with an empty description.
        var arg = Argumenty(args);
        int od = int.Parse(arg.GetValueOrDefault("od-id") ?? throw new ArgumentException("Brak --od-id"));
        int @do = int.Parse(arg.GetValueOrDefault("do-id") ?? throw new ArgumentException("Brak --do-id"));
        bool wykonaj = arg.ContainsKey("wykonaj");
        bool zOpisem = arg.ContainsKey("z-opisem"); // tez te z uzupelnionym opisem
        // Mozna tez wskazac karty miesieczne po Id.
        var karty = (arg.GetValueOrDefault("karty-id") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(int.Parse).ToList();
        var polaczenie = Program.Polaczenie;
        using var log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera,
            $"{(wykonaj ? "USUNIECIE" : "TEST")} wpisow testowych Id {od}-{@do}" + (zOpisem ? " (takze z opisem)" : "")
            + (karty.Count > 0 ? ", karty " + string.Join(",", karty) : ""));
        // Every failure inside the try, including a malformed OperatorNexoId at Guid.Parse, is
        // logged and returns 2.
        try {
            // Wskazane wiersze, ktore sa jeszcze wlasne (typ 1, bez dokumentu
            // rozliczajacego, utworzone przez operatora programu).
            var kandydaci = new List<(int Id, string Opis)>();
            using (var polaczenieSql = new SqlConnection(polaczenie.ZbudujParametry().ConnectionString)) {
                polaczenieSql.Open();
                using var komenda = new SqlCommand("""
                    SELECT z.Id, CONCAT(o.Nazwisko, ' ', o.Imie, ', ', CONVERT(varchar(10), z.Okres_DataPoczatkowa, 104))
                    FROM ModelDanychContainer.ZapisyWECP z
                    JOIN ModelDanychContainer.NaglowkiEncji n ON n.Id = z.Naglowek_Id
                    JOIN ModelDanychContainer.Pracownicy p ON p.Id = z.Pracownik_Id
                    JOIN ModelDanychContainer.Osoby o ON o.Id = p.Osoba_Id
                    WHERE z.Id BETWEEN @od AND @do AND z.Typ = 1 AND z.DokumentRozliczajacy_Id IS NULL
                      AND (@zOpisem = 1 OR ISNULL(z.Opis, '') = '') AND n.UtworzonoOperatorId = @operator
                    ORDER BY z.Id
                    """, polaczenieSql);
                komenda.Parameters.AddWithValue("@od", od);
                komenda.Parameters.AddWithValue("@do", @do);
                komenda.Parameters.AddWithValue("@zOpisem", zOpisem ? 1 : 0);
                komenda.Parameters.AddWithValue("@operator", Guid.Parse(polaczenie.OperatorNexoId));
                using var czytnik = komenda.ExecuteReader();
                while (czytnik.Read()) kandydaci.Add((czytnik.GetInt32(0), czytnik.GetString(1)));
            }
            log.Info($"Wpisow testowych do usuniecia: {kandydaci.Count}");
            // In a dry run only the ECP candidates are listed; the --karty-id cards are neither
            // checked nor mentioned.
            if (!wykonaj) {
                log.Info(string.Join("\n", kandydaci.Select(x => $"  {x.Id}: {x.Opis}")));
                return 0;
            }

            using var uchwyt = SesjaSfery.Uruchom(polaczenie, log);
            int bledy = 0;
            foreach (var (id, opis) in kandydaci) {
                // A row removed after the SELECT is not found here, so it counts as an error.
                using var zapis = uchwyt.ZapisyWECP().Znajdz(z => z.Id == id);
                if (zapis is not null && zapis.Usun()) log.Info($"USUNIETO {id}: {opis}");
                else {
                    bledy++;
                    log.Blad($"Nie usunieto {id}: {opis}");
                }
            }
            var sumaryczne = uchwyt.SumaryczneECP();
            foreach (int id in karty) {
                // Cards are matched by Id in the loaded data before being opened as a business
                // object; a missing Id is logged as not found.
                var daneKarty = sumaryczne.Dane.Wszystkie().FirstOrDefault(s => s.Id == id);
                using var karta = daneKarty is null ? null : sumaryczne.Znajdz(daneKarty);
                if (karta is not null && karta.Usun()) log.Info($"USUNIETO karte miesieczna {id}");
                else { bledy++; log.Blad($"Nie usunieto karty miesiecznej {id}" +
                    (karta is null ? " (nie znaleziono)" : ": " + string.Join("; ",
                        OpisObiektow.Bledy(karta).Select(b => b.Komunikat)))); }
            }
            // Deleted count equals all requested items minus errors, so 5 records plus 2 cards
            // with 1 error gives 6.
            log.Info($"PODSUMOWANIE: usunietych {kandydaci.Count + karty.Count - bledy}, bledow {bledy}");
            return bledy == 0 ? 0 : 1;
        } catch (Exception e) {
            log.Blad($"Przerwano:\n{e}");
            return 2;
        }
    }

    /// <summary>
    /// Deletes one ECP record by --id through Sfera with none of the ownership filters UsunZakres
    /// applies; the type, employee, period and settled state are logged first.
    /// </summary>
    public static int UsunZapis(string[] args) {
        var a = Argumenty(args);
        using var log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera, "usuniecie zapisu ECP przez Sfere: " + string.Join(" ", args));
        try {
            int id = int.Parse(a.GetValueOrDefault("id") ?? throw new ArgumentException("Brak --id"));
            using var uchwyt = SesjaSfery.Uruchom(Program.Polaczenie, log);
            using var zapis = uchwyt.ZapisyWECP().Znajdz(z => z.Id == id);
            if (zapis is null) {
                log.Blad($"Nie znaleziono ZapisWECP.Id {id}");
                return 1;
            }
            log.Info($"Usuwam ZapisWECP.Id {id}: typ {zapis.Dane.Typ}, pracownik {zapis.Dane.Pracownik?.Id}, " +
                $"okres {zapis.Dane.Okres?.DataPoczatkowa:dd.MM.yyyy}-{zapis.Dane.Okres?.DataKoncowa:dd.MM.yyyy}, " +
                $"rozliczony: {(zapis.Dane.DokumentRozliczajacy is null ? "nie" : "TAK")}");
            // When Usun returns false, the object's validation errors are written to the log.
            if (!zapis.Usun()) {
                log.Blad("Usun() zwrocilo false\n" + string.Join("\n", OpisObiektow.Bledy(zapis)));
                return 1;
            }
            log.Info($"USUNIETO ZapisWECP.Id {id}");
            return 0;
        } catch (Exception e) {
            log.Blad($"Usuwanie przerwane:\n{e}");
            return 2;
        }
    }

    /// <summary>
    /// Diagnostic only: logs the monthly card that Sfera reports for each of the employee's
    /// contracts and changes no data.
    /// </summary>
    public static int TestKarty(string[] args) {
        var a = Argumenty(args);
        using var diag = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera, "diagnostyka karty miesiecznej: " + string.Join(" ", args));
        try {
            int pracownik = int.Parse(a.GetValueOrDefault("pracownik") ?? throw new ArgumentException("Brak --pracownik"));
            var miesiac = DateTime.ParseExact(a.GetValueOrDefault("miesiac") ?? throw new ArgumentException("Brak --miesiac"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The HR context covers one month starting at --miesiac: from that day to the day
            // before the same day next month.
            var kontekst = KontekstKadrowy.WczytajAsync(Program.Polaczenie, [pracownik], miesiac, miesiac.AddMonths(1).AddDays(-1)).GetAwaiter().GetResult();
            using var uchwyt = SesjaSfery.Uruchom(Program.Polaczenie, diag);
            var ewidencja = uchwyt.EwidencjaCzasuPracy();
            var umowy = uchwyt.UmowyPracowniczeGr();
            foreach (var nexo in kontekst.Umowy) {
                var gr = umowy.Dane.Wszystkie().OfType<UmowaPracowniczaGr>().FirstOrDefault(x => x.Id == nexo.Id);
                diag.Info($"Umowa {nexo.Sygnatura} (Id {nexo.Id}, typ {nexo.Typ}, {nexo.Od:dd.MM.yyyy}-{nexo.Do:dd.MM.yyyy}): encja {(gr is null ? "NIE ZNALEZIONA" : "ok")}");
                if (gr is null) continue;
                // Probes the start, the 15th day and the last day of that span, so a contract
                // starting mid-month shows which dates return a card.
                foreach (var testowa in new[] { miesiac, miesiac.AddDays(14), miesiac.AddMonths(1).AddDays(-1) }) {
                    var miesieczna = ewidencja.KartaMiesieczna(gr, testowa);
                    diag.Info($"KartaMiesieczna(umowa {nexo.Id}, {testowa:dd.MM.yyyy}):\n" + OpisObiektow.Zrzut(miesieczna, "  "));
                }
            }
            return 0;
        } catch (Exception e) {
            diag.Blad($"Diagnostyka przerwana:\n{e}");
            return 2;
        }
    }

    /// <summary>
    /// Keys are case-insensitive and a repeated key keeps its last value. A flag followed by
    /// another --key or by nothing is stored with a null value, which is why flags are tested with
    /// ContainsKey. Tokens that do not start with -- and are not consumed as a value are ignored.
    /// </summary>
    private static Dictionary<string, string?> Argumenty(string[] args) {
        var wynik = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++) {
            if (!args[i].StartsWith("--")) continue;
            var klucz = args[i][2..];
            var wartosc = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : null;
            wynik[klucz] = wartosc;
        }
        return wynik;
    }
}
