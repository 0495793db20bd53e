using System.Text.Json;
using System.Text.Json.Nodes;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Logi;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Licencja;
using Pbs.Wspolne.Logi;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

/// <summary>The shared library's replacement: JSON differences, encryption, connection, licence, logs.</summary>
public sealed class WspolneTesty : IDisposable
{
    private const string Entropia = "entropia-testow";
    private readonly string _katalog = Path.Combine(Path.GetTempPath(), "WspolneTesty_" + Guid.NewGuid().ToString("N"));

    public WspolneTesty()
    {
        Directory.CreateDirectory(_katalog);
        SciezkiDanych.KatalogDanych = _katalog;
        PbsKontekst.Aplikacja = new KontekstAplikacji("GratyfikantNexoRcp", Entropia, () => new PolaczenieMssql());
    }

    public void Dispose()
    {
        try { Directory.Delete(_katalog, true); }
        catch (IOException) { }
    }

    [Fact]
    public void Roznice_ZmienioneDodaneIUsunieteLiscieTablic()
    {
        var a = new ParametryImportu();
        a.RegulyDzialow.Add(new RegulaDzialu { NazwaDzialu = "Produkcja" });
        var b = PlikJson.Kopia(a);
        Assert.Empty(PlikJson.Roznice(a, b));

        b.Plik.FormatDaty = "yyyy-MM-dd";
        b.RegulyDzialow[0].NazwaDzialu = "Magazyn";
        b.RegulyDzialow.Add(new RegulaDzialu { NazwaDzialu = "Biuro" });
        var r = PlikJson.Roznice(a, b);

        Assert.Contains(new Roznica("Plik.FormatDaty", "\"dd.MM.yyyy\"", "\"yyyy-MM-dd\""), r);
        Assert.Contains(new Roznica("RegulyDzialow[0].NazwaDzialu", "\"Produkcja\"", "\"Magazyn\""), r);
        Assert.Contains(new Roznica("RegulyDzialow[1].NazwaDzialu", null, "\"Biuro\""), r);
        Assert.Contains(new Roznica("RegulyDzialow[1].TolerancjaWejscieMin", null, "15"), r);
        Assert.Contains(new Roznica("RegulyDzialow[1].NazwaDzialu", "\"Biuro\"", null), PlikJson.Roznice(b, a));
    }

    [Fact]
    public void Roznice_WezelJsonPoStronieStarej()
    {
        var p = new ParametryImportu();
        var wezel = JsonSerializer.SerializeToNode(p, PlikJson.Opcje)!.AsObject();
        wezel.Remove("TrybProbny");
        wezel["Plik"]!["FormatDaty"] = "dd/MM/yyyy";

        var r = PlikJson.Roznice(wezel, p);

        Assert.Equal(2, r.Count);
        Assert.Contains(new Roznica("TrybProbny", null, "true"), r);
        Assert.Contains(new Roznica("Plik.FormatDaty", "\"dd/MM/yyyy\"", "\"dd.MM.yyyy\""), r);
    }

    [Fact]
    public void Szyfrowanie_OdczytTylkoZTaSamaEntropia()
    {
        var zaszyfrowane = Szyfrowanie.Zaszyfruj("tajne haslo");

        Assert.DoesNotContain("tajne", zaszyfrowane);
        Assert.Equal("tajne haslo", Szyfrowanie.Odszyfruj(zaszyfrowane));
        Assert.True(Szyfrowanie.ProbujOdszyfrowac(zaszyfrowane, Entropia, out var haslo));
        Assert.Equal("tajne haslo", haslo);
        Assert.False(Szyfrowanie.ProbujOdszyfrowac(zaszyfrowane, "inna entropia", out _));
        Assert.Equal("", Szyfrowanie.Zaszyfruj(""));
    }

    [Fact]
    public void PolaczenieMssql_WalidujWskazujeBraki()
    {
        var p = new PolaczenieMssql();
        Assert.Equal(3, p.Waliduj().Count);
        Assert.False(p.JestUzupelnione);

        p.Serwer = "127.0.0.1,1433";
        p.Baza = "Nexo_Demo";
        Assert.Single(p.Waliduj());
        p.AutentykacjaWindows = true;
        Assert.True(p.JestUzupelnione);
    }

    [Fact]
    public void PolaczenieMssql_ZbudujParametryOdszyfrowujeHaslo()
    {
        var p = new PolaczenieMssql
        {
            Serwer = "127.0.0.1,1433", Baza = "Nexo_Demo", Login = "sa",
            HasloZaszyfrowane = Szyfrowanie.Zaszyfruj("Haslo1!"), SzyfrujPolaczenie = true,
            UfajCertyfikatowiSerwera = true, LimitCzasuPolaczeniaSek = 20,
        };

        var b = p.ZbudujParametry();

        Assert.Equal(("127.0.0.1,1433", "Nexo_Demo", "sa", "Haslo1!"), (b.DataSource, b.InitialCatalog, b.UserID, b.Password));
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, b.Encrypt);
        Assert.True(b.TrustServerCertificate);
        Assert.Equal(20, b.ConnectTimeout);
        p.HasloZaszyfrowane = "";
        Assert.Equal("", p.ZbudujParametry().Password);
    }

    [Fact]
    public void Licencja_BezKluczaOkresProbnyOdmowiony()
    {
        Demo.Odswiez(new PolaczenieMssql { Baza = "Nexo_Demo" }, wymusPing: true);
        var wynik = KontrolaLicencji.Sprawdz();

        Assert.Equal(StanLicencji.BrakKlucza, wynik.Stan);
        Assert.False(Demo.Dozwolone);
        Assert.False(KontrolaLicencji.MoznaPracowac(wynik));
    }

    [Fact]
    public void ZmianaPolaczenia_ZapisanaWDziennikuZmianBezHasla()
    {
        var nowe = new PolaczenieMssql { Serwer = "srv", Baza = "Nexo_Demo", Login = "sa", HasloZaszyfrowane = Szyfrowanie.Zaszyfruj("x") };

        Assert.Equal(4, MagazynKonfiguracji.ZapiszPolaczenie(new PolaczenieMssql(), nowe, "test"));

        Assert.Equal("srv", PlikJson.Wczytaj<PolaczenieMssql>(SciezkiDanych.PlikPolaczenia).Serwer);
        var dziennik = File.ReadAllText(Path.Combine(Dziennik.Katalog(KanalLogu.ZmianyKonfiguracji),
            $"zmiany_konfiguracji_{DateTime.Now:yyyy-MM}.log"));
        Assert.Contains("Serwer: \"\" -> \"srv\"", dziennik);
        Assert.Contains("HasloZaszyfrowane: (puste) -> (nowe haslo)", dziennik);
        Assert.DoesNotContain(nowe.HasloZaszyfrowane, dziennik);
    }

    [Fact]
    public void SesjaLogu_KazdyPrzebiegWeWlasnymPliku()
    {
        string pierwszy, drugi;
        using (var log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ImportPliku, "test"))
        {
            log.Ostrzezenie("uwaga W1");
            log.ZapiszParametry(new ParametryImportu());
            pierwszy = log.Sciezka;
        }
        using (var log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ImportPliku, "test 2"))
            drugi = log.Sciezka;

        Assert.NotEqual(pierwszy, drugi);
        Assert.Equal(Path.Combine(SciezkiDanych.KatalogLogow, "import_pliku"), Path.GetDirectoryName(pierwszy));
        var tresc = File.ReadAllText(pierwszy);
        Assert.Contains("[OSTRZEZENIE] uwaga W1", tresc);
        Assert.Contains("\"FormatDaty\": \"dd.MM.yyyy\"", tresc);
        Assert.Contains("KONIEC: test", tresc);
    }

    [Fact]
    public void UsunStare_UsuwaTylkoStarszeNizLimit()
    {
        Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja, "biezacy");
        var stary = Path.Combine(Dziennik.Katalog(KanalyGratyfikanta.ZapisSfera), "zapis_sfera_2020-01-01_120000.log");
        Directory.CreateDirectory(Path.GetDirectoryName(stary)!);
        File.WriteAllText(stary, "stary");
        File.SetLastWriteTime(stary, DateTime.Now.AddDays(-40));

        Assert.Equal(1, Dziennik.UsunStare(30));

        Assert.False(File.Exists(stary));
        Assert.True(File.Exists(Path.Combine(Dziennik.Katalog(KanalLogu.Aplikacja), $"aplikacja_{DateTime.Now:yyyy-MM}.log")));
    }
}
