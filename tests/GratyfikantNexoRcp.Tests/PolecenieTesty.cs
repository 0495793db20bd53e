using System.Text;
using ClosedXML.Excel;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Sfera;
using Microsoft.Data.SqlClient;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

/// <summary>
/// The command-line entry points import and karty/usun-import on the README's sample file, as the start
/// calls them behind the licence check (which refuses here).
/// </summary>
public sealed class PolecenieTesty : IDisposable
{
    private readonly Srodowisko _s = new();
    private readonly string _plik;

    public PolecenieTesty()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "GratyfikantNexoRcp.sln"))) repo = repo.Parent!;
        _plik = Path.Combine(repo.FullName, "przyklady", "rcp_marzec_2026.txt");
    }

    public void Dispose() => _s.Dispose();

    private int Zaimportowanych()
    {
        using var sql = new SqlConnection(_s.Polaczenie.ZbudujParametry().ConnectionString);
        sql.Open();
        using var komenda = new SqlCommand("SELECT COUNT(*) FROM ModelDanychContainer.ZapisyWECP WHERE LEFT(Opis, 12) = '[Import RCP]'", sql);
        return (int)komenda.ExecuteScalar();
    }

    [Fact]
    public void Import_TestPotemZapis_RaportyIZapisyWBazie()
    {
        var raport = Path.Combine(_s.Katalog, "raport.csv");
        int przed = Zaimportowanych();

        // Some days of the sample are refused, so both runs end with exit code 1.
        Assert.Equal(1, TestZapisuSfera.Import(["--plik", _plik, "--od", "2026-03-01", "--do", "2026-03-31", "--raport", raport]));
        Assert.Equal(przed, Zaimportowanych());
        var wiersze = File.ReadAllLines(raport);
        Assert.Equal(9, wiersze.Count(w => w.StartsWith("Gotowa;")));
        Assert.Contains(wiersze, w => w.Contains("dzien jest juz rozliczony wynagrodzeniem"));

        Assert.Equal(1, TestZapisuSfera.Import(["--plik", _plik, "--od", "2026-03-01", "--do", "2026-03-31", "--zapisz", "--idrcp", "1,2"]));
        Assert.Equal(przed + 7, Zaimportowanych());
        var xlsx = Directory.GetFiles(Sciezki.KatalogRaportow, "*.xlsx").OrderBy(f => f).ToList();
        Assert.Equal(2, xlsx.Count);
        using var skoroszyt = new XLWorkbook(xlsx[1]);
        Assert.Contains(skoroszyt.Worksheets, a => a.Name.Length > 0);

        // A missing --od is a wrong call, which the start answers with the usage.
        Assert.Throws<ArgumentException>(() => TestZapisuSfera.Import(["--plik", _plik]));
    }

    [Fact]
    public void OperacjaMiesiaca_KartyIUsuwanieImportu()
    {
        TestZapisuSfera.Import(["--plik", _plik, "--od", "2026-03-09", "--do", "2026-03-13", "--zapisz"]);
        int zaimportowanych = Zaimportowanych();

        Assert.Equal(0, TestZapisuSfera.OperacjaMiesiaca(["--miesiac", "2026-03", "--zapisz"], usuwanie: false));
        // The preview leaves everything; the whole month also holds the day settled by payroll (exit 1).
        Assert.Equal(1, TestZapisuSfera.OperacjaMiesiaca(["--miesiac", "2026-03"], usuwanie: true));
        Assert.Equal(zaimportowanych, Zaimportowanych());
        // With --od the range replaces the month; only ID 1 is deleted.
        Assert.Equal(0, TestZapisuSfera.OperacjaMiesiaca(["--od", "2026-03-09", "--do", "2026-03-13", "--idrcp", "1", "--wykonaj"], usuwanie: true));
        Assert.Equal(zaimportowanych - 5, Zaimportowanych());

        Assert.Throws<FormatException>(() => TestZapisuSfera.OperacjaMiesiaca(["--miesiac", "03.2026"], usuwanie: false));
    }
}
