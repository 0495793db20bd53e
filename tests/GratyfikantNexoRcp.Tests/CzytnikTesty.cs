/*
 * Tests how CzytnikPlikuRcp.Czytaj reads time-clock files in four shapes: fixed-width text in
 * windows-1250, CSV with a header, a chosen xlsx sheet, and an HTML table saved as .xls. It also
 * covers the settings that ProponowanieUstawien.Zaproponuj works out from a sample file, and the
 * report workbook ProcesImportu.Wykonaj writes when a run stops. xUnit makes a new instance for
 * every test, so each test gets its own temporary folder. The constructor makes that folder the
 * data folder and Dispose removes it. Plik writes input there, and Czytaj wraps a single read in a
 * log session.
 */
using System.Text;
using ClosedXML.Excel;
using GratyfikantNexoRcp.Import;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

/// <summary>Odczyt plikow RCP (tekst, Excel, HTML), kreator ustawien pliku i raport Excel importu.</summary>
public sealed class CzytnikTesty : IDisposable
{
    /// <summary>
    /// A Guid in "N" format makes the folder name unique, so two tests never read or overwrite each
    /// other's files or logs.
    /// </summary>
    private readonly string _katalog = Path.Combine(Path.GetTempPath(), "CzytnikTesty_" + Guid.NewGuid().ToString("N"));

    public CzytnikTesty()
    {
        Directory.CreateDirectory(_katalog);
        // Logs and reports go to the data folder, so it points at the test's own folder.
        SciezkiDanych.KatalogDanych = _katalog;
        // Encoding.GetEncoding("windows-1250") throws on .NET unless the code-pages provider has
        // been registered first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public void Dispose()
    {
        // The delete is recursive, and an IOException is ignored, so a file still in use at the
        // end cannot fail a test that already passed.
        try { Directory.Delete(_katalog, true); }
        catch (IOException) { }
    }

    private string Plik(string nazwa, string tresc, Encoding? kodowanie = null)
    {
        var plik = Path.Combine(_katalog, nazwa);
        File.WriteAllText(plik, tresc, kodowanie ?? new UTF8Encoding(false));
        return plik;
    }

    private static WynikCzytania Czytaj(string plik, UstawieniaPliku u)
    {
        using var log = Dziennik.RozpocznijSesje(KanalLogu.Aplikacja, "Test odczytu pliku RCP");
        // Only the file settings are filled in; every other import parameter keeps its default
        // value.
        return CzytnikPlikuRcp.Czytaj(plik, new ParametryImportu { Plik = u }, log);
    }

    /// <summary>Rekord profilu Punktualnik: 18 pol o szerokosciach ze specyfikacji, oddzielonych srednikiem.</summary>
    private static string RekordStaly(string id, string nazwisko, string imie, string data, string godzinaOd, string godzinaDo)
    {
        // The 18 fields are id, surname, first name, a fixed "K1", the date, entry and exit as
        // date plus time, then constant filler values.
        string[] pola = [id, nazwisko, imie, "K1", data, $"{data} {godzinaOd}", $"{data} {godzinaDo}",
            "480", "480", "480", "0", "0", "0", "0", "0", "0", "0", "00000"];
        var kolumny = UstawieniaPliku.Punktualnik().KolumnyPliku;
        // PadRight widens each field to its Punktualnik column width but never shortens it, so the
        // layout is exact only when every value fits its column.
        return string.Join(";", pola.Select((p, i) => p.PadRight(kolumny[i].Szerokosc)));
    }

    [Fact]
    public void StalaSzerokoscWindows1250_OdrzucaSzerokoscPowtorzonyDzienIZlaDate()
    {
        // The lines cover one valid record, a record cut to 100 characters (wrong width), two
        // records for the same id and day, and 31.02, which is not a real date.
        var linie = new[]
        {
            RekordStaly("0001", "Żółkiewski", "Łukasz", "04.03.2024", "07:00:00", "15:00:00"),
            RekordStaly("0002", "Nowak", "Anna", "04.03.2024", "07:00:00", "15:00:00")[..100],
            RekordStaly("0003", "Lis", "Ewa", "05.03.2024", "06:00:00", "10:00:00"),
            RekordStaly("0003", "Lis", "Ewa", "05.03.2024", "11:00:00", "14:00:00"),
            RekordStaly("0004", "Sowa", "Jan", "31.02.2024", "07:00:00", "15:00:00"),
        };
        // Lines end in CRLF with a trailing CRLF. The Polish letters come back right only if the
        // reader decodes windows-1250.
        var plik = Plik("punktualnik.txt", string.Join("\r\n", linie) + "\r\n", Encoding.GetEncoding("windows-1250"));

        var wynik = Czytaj(plik, UstawieniaPliku.Punktualnik());

        var rekord = Assert.Single(wynik.Rekordy);
        // The id "0001" is returned as "1" with the leading zeros dropped, the name is surname
        // then first name, and Linia counts from 1.
        Assert.Equal(("1", "Żółkiewski Łukasz", 1), (rekord.IdRcp, rekord.Nazwisko, rekord.Linia));
        Assert.Equal(new DateTime(2024, 3, 4, 15, 0, 0), rekord.Wyjscie);
        // Both records of the repeated day are rejected, not just the second one, so four lines
        // fail and only one survives.
        Assert.Equal(4, wynik.Odrzuconych);
        Assert.Equal(["S2", "S4", "S4", "S3"], wynik.OdrzuconeLinie.Select(o => o.Powod[..2]));
        Assert.Equal([2, 3, 4, 5], wynik.OdrzuconeLinie.Select(o => o.Linia));
    }

    [Fact]
    public void CsvZNaglowkiem_RozpoznajeSeparatorICudzyslowy()
    {
        // The input has a BOM, LF line ends, a comma separator, a quoted surname that contains a
        // comma, a blank line, and dates in both yyyy-MM-dd and dd.MM.yyyy.
        var plik = Plik("rcp.csv", "\uFEFFID,Data,Wejscie,Wyjscie,Nazwisko\n" +
                                   "12,2024-03-05,07:00,15:00,\"Kowalski, Jan\"\n\n" +
                                   "13,05.03.2024,22:00,06:00,Zajac Piotr\n");
        var u = UstawieniaPliku.Csv();
        u.NazwaKolumnyDaty = "Data";
        // The column number counts from 1, matching Nazwisko as the fifth header field.
        u.KolumnaNazwiska = 5;
        // An extra-punch column past the last field of every row means no extra punch.
        u.KolumnyDodatkowychOdbic = "6";

        var wynik = Czytaj(plik, u);

        Assert.False(wynik.PlikOdrzucony);
        Assert.Equal(0, wynik.Odrzuconych);
        Assert.Equal(["12", "13"], wynik.Rekordy.Select(r => r.IdRcp));
        Assert.Equal([2, 4], wynik.Rekordy.Select(r => r.Linia));
        Assert.Equal("Kowalski, Jan", wynik.Rekordy[0].Nazwisko);
        // A bare exit time earlier than the entry moves to the next day.
        Assert.Equal(new DateTime(2024, 3, 6, 6, 0, 0), wynik.Rekordy[1].Wyjscie);
    }

    [Fact]
    public void Xlsx_CzytaWskazanyArkuszZDatamiIGodzinami()
    {
        var plik = Path.Combine(_katalog, "rcp.xlsx");
        using (var skoroszyt = new XLWorkbook())
        {
            // A first sheet named "Info" makes the reader pick the named sheet rather than the
            // first one.
            skoroszyt.Worksheets.Add("Info").Cell(1, 1).Value = "Eksport z rejestratora";
            var ws = skoroszyt.Worksheets.Add("Dane");
            // A title in row 1 pushes the header down to row 2.
            ws.Cell(1, 1).Value = "Zestawienie za marzec";
            string[] naglowek = ["ID", "Data", "Wejscie", "Wyjscie"];
            for (var i = 0; i < naglowek.Length; i++) ws.Cell(2, i + 1).Value = naglowek[i];
            ws.Cell(3, 1).Value = 1001;
            ws.Cell(3, 2).Value = new DateTime(2024, 3, 5);
            ws.Cell(3, 3).Value = new DateTime(2024, 3, 5, 7, 0, 0);
            // A TimeSpan of 15.5 hours read as a time of day gives 15:30 on the record's date.
            ws.Cell(3, 4).Value = TimeSpan.FromHours(15.5);
            ws.Cell(4, 1).Value = "A7";
            ws.Cell(4, 2).Value = new DateTime(2024, 3, 6);
            ws.Cell(4, 3).Value = "08:00";
            // 0.7 of a day formatted hh:mm is 0.7 × 24 = 16.8 h, which is 16:48.
            ws.Cell(4, 4).Value = 0.7;
            ws.Cell(4, 4).Style.NumberFormat.Format = "hh:mm";
            skoroszyt.SaveAs(plik);
        }
        var u = UstawieniaPliku.Csv();
        // The lowercase "dane" still finds the sheet "Dane", so sheet names are matched without
        // regard to case.
        u.ArkuszExcel = "dane";
        u.WierszNaglowka = 2;
        u.NazwaKolumnyWejscia = "Wejscie";
        // The default date format: date cells arrive as yyyy-MM-dd and are read all the same.
        u.FormatDaty = new UstawieniaPliku().FormatDaty;

        var wynik = Czytaj(plik, u);

        Assert.Equal(["1001", "A7"], wynik.Rekordy.Select(r => r.IdRcp));
        // For a sheet, Linia is the worksheet row number, so the data rows are 3 and 4.
        Assert.Equal([3, 4], wynik.Rekordy.Select(r => r.Linia));
        Assert.Equal(new DateTime(2024, 3, 5, 7, 0, 0), wynik.Rekordy[0].Wejscie);
        Assert.Equal(new DateTime(2024, 3, 5, 15, 30, 0), wynik.Rekordy[0].Wyjscie);
        Assert.Equal(new DateTime(2024, 3, 6, 16, 48, 0), wynik.Rekordy[1].Wyjscie);
        // The whole-file period of the import page.
        Assert.Equal((new DateTime(2024, 3, 5), new DateTime(2024, 3, 6)), CzytnikPlikuRcp.ZakresDat(plik, u));

        u.ArkuszExcel = "Brak";
        // A sheet name that does not exist rejects the whole file instead of producing an empty
        // result.
        Assert.True(Czytaj(plik, u).PlikOdrzucony);
    }

    [Fact]
    public void TabelaHtmlZapisanaJakoXls()
    {
        // The markup mixes tag case (TR), puts a th header and a bold tag inside cells, ends a
        // cell with &nbsp;, and leaves an exit cell empty.
        var plik = Plik("rcp.xls", "<html><head><meta charset=\"utf-8\"></head><body><table>\n" +
                                   "<tr><th>ID</th><th>Data</th><th>We</th><th>Wy</th></tr>\n" +
                                   "<TR><td>1</td><td>2024-03-05</td><td><b>07:00</b></td><td>15:00&nbsp;</td></TR>\n" +
                                   "<tr><td>2</td><td>2024-03-05</td><td>07:30</td><td></td></tr>\n" +
                                   "</table></body></html>");

        var wynik = Czytaj(plik, UstawieniaPliku.Csv());

        Assert.Equal(["1", "2"], wynik.Rekordy.Select(r => r.IdRcp));
        Assert.Equal(new DateTime(2024, 3, 5, 15, 0, 0), wynik.Rekordy[0].Wyjscie);
        // An empty exit cell gives a record flagged BrakOdbicia rather than a rejected line.
        Assert.True(wynik.Rekordy[1].BrakOdbicia);
    }

    [Fact]
    public void Zaproponuj_RozpoznajeNaglowekIKolumny()
    {
        var plik = Plik("probka.csv", "Raport obecnosci\nFirma XYZ\n\nNr;Nazwisko;Dzien;Od;Do\n0004;Nowak Anna;05.03.2024;07:00;15:00\n" +
                                      "0005;Lis Ewa;05.03.2024;06:00;14:00\n0004;Nowak Anna;06.03.2024;07:00;15:00\n");

        var propozycja = ProponowanieUstawien.Zaproponuj(plik, UstawieniaPliku.Punktualnik());

        // When the proposal is incomplete, the failure message shows Blad or, if that is missing,
        // the list of doubts.
        Assert.True(propozycja.Kompletna, propozycja.Blad ?? string.Join("\n", propozycja.Watpliwosci));
        var u = propozycja.Ustawienia!;
        // The header row is 4 (counting from 1), no rows are skipped after it, the id is column 1
        // and the exit ("Do") is column 5.
        Assert.Equal((4, 0, 1, 5), (u.WierszNaglowka, u.PominWiersze, u.KolumnaIdPracownika, u.KolumnaWyjscia));
        Assert.Equal(3, propozycja.Rekordow);
    }

    [Fact]
    public void RaportImportu_PrzerwanyPrzebiegZapisujeArkusze()
    {
        // A header name missing from the file rejects it whole (S1); the run stops and still
        // writes its report.
        var plik = Plik("odrzucony.csv", "ID;Data;Wejscie;Wyjscie\n1;2024-03-05;07:00;15:00\n");
        var u = UstawieniaPliku.Csv();
        // "Dzien" does not appear in the header, so the file is rejected with S1.
        u.NazwaKolumnyDaty = "Dzien";

        var wynik = ProcesImportu.Wykonaj(
            new UstawieniaPrzebiegu { Plik = plik, Od = new DateTime(2024, 3, 1), Do = new DateTime(2024, 3, 31) },
            new ParametryImportu { Plik = u }, new PolaczenieMssql());

        Assert.NotNull(wynik.BladPrzerywajacy);
        using var skoroszyt = new XLWorkbook(wynik.Raport);
        // The report always contains all seven sheets, and their names carry the row counts, which
        // are all zero here.
        Assert.Equal(["Podsumowanie", "Bledy (0)", "Pominiete (0)", "Uwagi (0)", "Gotowe do zapisu (0)", "Pracownicy", "Wszystkie dni (0)"],
            skoroszyt.Worksheets.Select(w => w.Name));
        // Exactly one used cell on the summary sheet holds "PRZEBIEG PRZERWANY".
        Assert.Single(skoroszyt.Worksheet("Podsumowanie").CellsUsed(), k => k.GetString() == "PRZEBIEG PRZERWANY");
    }
}
