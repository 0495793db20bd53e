/*
 * Tests the jobs that write to the demo database: the import with saving switched on, the monthly
 * cards, the maintenance commands of TestZapisuSfera, and the operator login of SesjaSfery. Each
 * test builds a fresh Srodowisko and calls the jobs through Program.Parametry and
 * Program.Polaczenie. It then checks the stored rows with raw SQL through Sql and Liczba, which
 * open a new connection for every query. Exit codes of the commands are 0 for success, 1 for a
 * refusal or a missing item, and 2 when no arguments are given. The log written by those commands
 * is checked through LogSfery.
 */
using System.Text;
using GratyfikantNexoRcp.Import;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Logi;
using GratyfikantNexoRcp.Sfera;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

/// <summary>
/// Jobs that write through the SDK stand-in, run on the server stand-in's demo database (March 2026):
/// the import, monthly cards, the command-line maintenance entry points and
/// the operator login. The licence check refuses here, so the job code is called directly.
/// </summary>
public sealed class SferaTesty : IDisposable
{
    /// <summary>
    /// Admin is the operator expected as the creator of entries written during a test.
    /// </summary>
    private static readonly Guid Admin = Guid.Parse(Srodowisko.IdOperatora);
    private readonly Srodowisko _s = new();

    /// <summary>
    /// PlikRcp writes in windows-1250, which needs the code-pages provider registered first.
    /// </summary>
    public SferaTesty() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => _s.Dispose();

    [Fact]
    public void Import_ZapisDzieliNocZastepujeDzienIOdrzucaRozliczonyIAbsencje()
    {
        // Nadpisz lets the import replace an existing imported day, so entry 2 on 03.03 is swapped
        // for the new one.
        Program.Parametry.IstniejacyWpisWEcp = IstniejacyWpisEcp.Nadpisz;
        var plik = PlikRcp(
            Linia("0001", "Kowalski", "Jan", D(3, 3, 7, 55), D(3, 3, 16, 5)),    // has imported entry Id 2
            Linia("0001", "Kowalski", "Jan", D(3, 5, 8, 0), D(3, 5, 17, 0)),     // new day, exit cut by tolerance
            Linia("0002", "Nowak", "Anna", D(3, 9, 21, 0), D(3, 10, 6, 0)),      // night calendar from 01.03
            Linia("0002", "Nowak", "Anna", D(3, 5, 8, 0), D(3, 5, 16, 0)),       // absence 04-06.03 in the ERP
            Linia("0004", "Wojcik", "Piotr", D(3, 2, 8, 0), D(3, 2, 16, 0)));    // settled by payroll
        var wynik = ProcesImportu.Wykonaj(Przebieg(plik, zapis: true), Program.Parametry, Program.Polaczenie);

        Assert.Null(wynik.BladPrzerywajacy);
        // Of the five lines, 03.03, 05.03 (employee 0001) and the night of 09.03 are saved. The
        // day with an absence and the settled day are refused.
        Assert.Equal(3, wynik.Ile(StatusPozycji.Zapisana));
        Assert.Contains("rozliczony", Pozycja(wynik, "4", 2).Komunikat);
        Assert.Contains("absencja", Pozycja(wynik, "2", 5).Komunikat);
        // The existing imported day was replaced: entry 2 is gone, one entry of 03.03 remains.
        Assert.Equal(0, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.ZapisyWECP WHERE Id = 2"));
        // Exactly one entry remains for employee 1 on 03.03, namely the one just written.
        Assert.Equal(1, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.ZapisyWECP WHERE Pracownik_Id = 1 AND Okres_DataPoczatkowa = @d",
            ("@d", new DateTime(2026, 3, 3))));
        // The night shift 21:15 (after tolerance) - 06:00 is split at 22:00; the end lies on the next day.
        var noc = Pozycja(wynik, "2", 9);
        Assert.Equal(StatusPozycji.Zapisana, noc.Status);
        var szczegoly = Sql("SELECT Poczatek, Koniec, TypOkresu, TypGodzin FROM ModelDanychContainer.SzczegolyZapisuWECP "
                            + "WHERE ZapisWECP_Id = @id ORDER BY Id", ("@id", noc.ZapisWECPId!.Value))
            .Select(w => (Convert.ToInt64(w[0]), Convert.ToInt64(w[1]), Convert.ToInt32(w[2]), Convert.ToInt32(w[3])));
        // The times are ticks counted from the start of the day. H(21.25) is 21:15, and H(30) is
        // 06:00 on the next day, so the shift is split into 21:15–22:00 and 22:00–30:00.
        Assert.Equal([(H(21.25), H(22), 0, 0), (H(22), H(30), 1, 1)], szczegoly);
        var zapis = Sql("SELECT z.Opis, n.UtworzonoOperatorId FROM ModelDanychContainer.ZapisyWECP z "
                        + "JOIN ModelDanychContainer.NaglowkiEncji n ON n.Id = z.Naglowek_Id WHERE z.Id = @id", ("@id", noc.ZapisWECPId.Value)).Single();
        // Entries written by the import carry ZnacznikImportu at the start of their description.
        Assert.StartsWith(ProcesImportu.ZnacznikImportu, (string)zapis[0]!);
        // The header row records Admin as the operator who created the entry.
        Assert.Equal(Admin, Guid.Parse(zapis[1]!.ToString()!));
        Assert.True(File.Exists(wynik.Raport));
    }

    [Fact]
    public void KartyMiesieczne_TestTworzeniePrzeliczenie()
    {
        var marzec = new DateTime(2026, 3, 1);

        // false means a dry run: cards are worked out but nothing is written, so SumaryczneECP
        // stays empty.
        var test = OperacjeMiesiaca.KartyMiesieczne(marzec, null, false, Program.Parametry, Program.Polaczenie);

        // Employees 1 and 4 have imported entries in March: one card each (contracts 1 and 4).
        Assert.Null(test.BladPrzerywajacy);
        Assert.Equal(2, test.Ile("wyliczono"));
        Assert.Equal(0, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.SumaryczneECP"));

        var zapis = OperacjeMiesiaca.KartyMiesieczne(marzec, null, true, Program.Parametry, Program.Polaczenie);

        Assert.Equal(2, zapis.Ile("zapisana"));
        // On the first saving run both cards are new.
        Assert.All(zapis.Pozycje, p => Assert.StartsWith("utworzono", p.Komunikat));

        // Deleting entry 1 and running again makes the job recompute the cards that already exist,
        // rather than create them again.
        Assert.Equal(0, TestZapisuSfera.UsunZapis(["--id", "1"]));
        var przeliczenie = OperacjeMiesiaca.KartyMiesieczne(marzec, null, true, Program.Parametry, Program.Polaczenie);

        Assert.All(przeliczenie.Pozycje, p => Assert.StartsWith("przeliczono", p.Komunikat));
        Assert.Equal(2, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.SumaryczneECP"));
    }

    [Fact]
    public void UsunZakres_PodgladTylkoWlasneBezOpisu_UsuniecieZKarta()
    {
        // Without --wykonaj, UsunZakres only previews. It logs how many entries match and deletes
        // nothing, so all five stay.
        Assert.Equal(0, TestZapisuSfera.UsunZakres(["--od-id", "1", "--do-id", "5"]));
        // Own (ADMIN), hours, unsettled and without a description: only entry 1.
        Assert.Contains("Wpisow testowych do usuniecia: 1", LogSfery());
        Assert.Equal(5, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.ZapisyWECP"));

        OperacjeMiesiaca.KartyMiesieczne(new DateTime(2026, 3, 1), null, true, Program.Parametry, Program.Polaczenie);
        int karta = Liczba("SELECT Id FROM ModelDanychContainer.SumaryczneECP WHERE UmowaPracownicza_Id = 1");

        // --z-opisem also takes entries that have a description, and --karty-id removes that card
        // too. Entries 1 and 2 go, and the settled entry 3 stays.
        Assert.Equal(0, TestZapisuSfera.UsunZakres(["--od-id", "1", "--do-id", "5", "--wykonaj", "--z-opisem", "--karty-id", karta.ToString()]));

        Assert.Equal([3, 4, 5], Sql("SELECT Id FROM ModelDanychContainer.ZapisyWECP ORDER BY Id").Select(w => Convert.ToInt32(w[0])));
        Assert.Equal(0, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.SumaryczneECP WHERE Id = @id", ("@id", karta)));
        // A card that does not exist is an error of the run.
        Assert.Equal(1, TestZapisuSfera.UsunZakres(["--od-id", "1", "--do-id", "1", "--wykonaj", "--karty-id", "999"]));
        Assert.Contains("Nie usunieto karty miesiecznej 999 (nie znaleziono)", LogSfery());
    }

    [Fact]
    public void UsunZapis_UsuwaOdmawiaRozliczonegoINieznanego()
    {
        // Entry 5 is deleted and the command returns 0. The settled entry 3 is refused with 1 and
        // stays in place.
        Assert.Equal(0, TestZapisuSfera.UsunZapis(["--id", "5"]));
        Assert.Equal(0, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.ZapisyWECP WHERE Id = 5"));

        Assert.Equal(1, TestZapisuSfera.UsunZapis(["--id", "3"]));
        Assert.Contains("rozliczony wynagrodzeniem", LogSfery());
        Assert.Equal(1, Liczba("SELECT COUNT(*) FROM ModelDanychContainer.ZapisyWECP WHERE Id = 3"));

        Assert.Equal(1, TestZapisuSfera.UsunZapis(["--id", "999"]));
        // An unknown id returns 1, and no arguments at all returns 2.
        Assert.Equal(2, TestZapisuSfera.UsunZapis([]));
    }

    [Fact]
    public void TestKarty_ZrzucaWyliczenieMiesiacaDoLogu()
    {
        Assert.Equal(0, TestZapisuSfera.TestKarty(["--pracownik", "2", "--miesiac", "2026-03-01"]));

        var log = LogSfery();
        // TestKarty writes the contract check and the computed card for employee 2 into the log,
        // and returns 0.
        Assert.Contains("Umowa UP/2/2025 (Id 2, typ 1, 01.03.2025-): encja ok", log);
        Assert.Contains("KartaMiesieczna(umowa 2, 31.03.2026)", log);
    }

    [Fact]
    public void SesjaSfery_LogujePoIdIPoLoginie_OdmawiaZlemuHaslu()
    {
        // All three login attempts share one log session.
        using var log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera, "test logowania");
        using (SesjaSfery.Uruchom(_s.Polaczenie, log)) { }
        // Logging in by name with an empty operator id also works, and the lowercase login "kadry"
        // is accepted.
        using (SesjaSfery.Uruchom(_s.Kopia(p => { p.OperatorNexo = "kadry"; p.OperatorNexoId = "";
                   p.HasloOperatoraNexoZaszyfrowane = Szyfrowanie.Zaszyfruj("kadry"); }), log)) { }

        // A wrong password for a given id and login makes Uruchom throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SesjaSfery.Uruchom(_s.Kopia(p => { p.OperatorNexo = "KADRY";
            p.OperatorNexoId = "22222222-2222-2222-2222-222222222222"; p.HasloOperatoraNexoZaszyfrowane = Szyfrowanie.Zaszyfruj("zle"); }), log));
    }

    // --- helpers ---------------------------------------------------------------------------------

    private static DateTime D(int miesiac, int dzien, int godzina, int minuta) => new(2026, miesiac, dzien, godzina, minuta, 0);

    /// <summary>
    /// Converts hours to ticks, for example 21.25 h becomes 21:15 after midnight.
    /// </summary>
    private static long H(double godziny) => (long)(godziny * TimeSpan.TicksPerHour);

    /// <summary>
    /// Single throws unless exactly one position matches both the id and the March day.
    /// </summary>
    private static PozycjaImportu Pozycja(WynikPrzebiegu w, string idRcp, int dzien)
        => w.Pozycje.Single(p => p.IdRcp == idRcp && p.Dzien == new DateTime(2026, 3, dzien));

    private static UstawieniaPrzebiegu Przebieg(string plik, bool zapis)
        => new() { Plik = plik, Od = new DateTime(2026, 3, 1), Do = new DateTime(2026, 3, 31), Zapis = zapis };

    /// <summary>One record of the default fixed-width profile: 18 fields padded to their widths, separated by ';'.</summary>
    private static string Linia(string id, string nazwisko, string imie, DateTime wejscie, DateTime wyjscie)
    {
        // Same 18-field layout as the fixed-width records, with the date taken from the entry
        // time.
        string[] pola = [id, nazwisko, imie, "K1", $"{wejscie:dd.MM.yyyy}", $"{wejscie:dd.MM.yyyy HH:mm:ss}", $"{wyjscie:dd.MM.yyyy HH:mm:ss}",
            "480", "480", "480", "0", "0", "0", "0", "0", "0", "0", "00000"];
        var kolumny = UstawieniaPliku.Punktualnik().KolumnyPliku;
        return string.Join(";", pola.Select((p, i) => p.PadRight(kolumny[i].Szerokosc)));
    }

    private string PlikRcp(params string[] linie)
    {
        // Every call writes the same rcp.txt in the environment folder, so a test builds only one
        // file.
        var plik = Path.Combine(_s.Katalog, "rcp.txt");
        File.WriteAllText(plik, string.Join("\r\n", linie) + "\r\n", Encoding.GetEncoding("windows-1250"));
        return plik;
    }

    /// <summary>Every session log of the Sfera channel written so far.</summary>
    private static string LogSfery()
        => string.Join("\n", Directory.GetFiles(Dziennik.Katalog(KanalyGratyfikanta.ZapisSfera), "*.log", SearchOption.AllDirectories)
            .Select(File.ReadAllText));

    /// <summary>
    /// Takes the first column of the only row, and Single throws if the query returns zero rows or
    /// more than one.
    /// </summary>
    private int Liczba(string sql, params (string, object)[] parametry) => Convert.ToInt32(Sql(sql, parametry).Single()[0]);

    private List<object?[]> Sql(string sql, params (string Nazwa, object Wartosc)[] parametry)
    {
        // Each query opens its own connection from the connection string of the current settings.
        using var polaczenie = new SqlConnection(_s.Polaczenie.ZbudujParametry().ConnectionString);
        polaczenie.Open();
        using var komenda = new SqlCommand(sql, polaczenie);
        foreach (var (nazwa, wartosc) in parametry)
        {
            var p = komenda.Parameters.AddWithValue(nazwa, wartosc);
            if (wartosc is DateTime) p.SqlDbType = System.Data.SqlDbType.DateTime;
        }
        using var czytnik = komenda.ExecuteReader();
        var wynik = new List<object?[]>();
        while (czytnik.Read())
            wynik.Add(Enumerable.Range(0, czytnik.FieldCount).Select(i => czytnik.IsDBNull(i) ? null : czytnik.GetValue(i)).ToArray());
        return wynik;
    }
}
