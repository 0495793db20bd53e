// The program's settings: import parameters (database or file), the library of file settings, settings
// export and import, a new connection, and the start's loading (Program.Przygotuj).
using System.Text;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

public sealed class KonfiguracjaTesty : IDisposable
{
    private readonly Srodowisko _s = new();
    private readonly PolaczenieMssql _bezBazy = new();

    // As the start does first (Program.Przygotuj): the default file settings' windows-1250 must resolve.
    public KonfiguracjaTesty() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => _s.Dispose();

    private static UstawieniaPliku Ustawienia(string nazwa)
    {
        var u = UstawieniaPliku.Csv();
        u.Nazwa = nazwa;
        u.Separator = ",";
        return u;
    }

    [Fact]
    public void Parametry_BezBazyWPliku_PierwszeUzycieBazyPrzenosiPlik_PotemZBazy()
    {
        // Without a database: the parameters file, read back.
        Assert.Equal(1, MagazynKonfiguracji.ZapiszParametry(new ParametryImportu(),
            new ParametryImportu { MaksymalnaObecnoscGodz = 12 }, "bez bazy", _bezBazy));
        Assert.Equal(12, MagazynKonfiguracji.WczytajParametry(_bezBazy).Wartosc.MaksymalnaObecnoscGodz);

        // First use with a database: the file's parameters go into the database and the file is moved aside.
        var pierwsze = MagazynKonfiguracji.WczytajParametry(_s.Polaczenie);
        Assert.Equal((StanWczytania.Wczytano, 12), (pierwsze.Stan, pierwsze.Wartosc.MaksymalnaObecnoscGodz));
        Assert.False(File.Exists(Sciezki.PlikParametrow));
        Assert.Single(Directory.GetFiles(MagazynKonfiguracji.KatalogPrzeniesionych, "parametry_importu_*.json"));

        var nowe = PlikJson.Kopia(pierwsze.Wartosc);
        nowe.TrybProbny = false;
        Assert.Equal(1, MagazynKonfiguracji.ZapiszParametry(pierwsze.Wartosc, nowe, "koniec proby", _s.Polaczenie));
        var odczyt = MagazynKonfiguracji.WczytajParametry(_s.Polaczenie).Wartosc;
        Assert.Equal((false, 12), (odczyt.TrybProbny, odczyt.MaksymalnaObecnoscGodz));
        Assert.False(File.Exists(Sciezki.PlikParametrow));

        var dziennik = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_s.Katalog, "dane", "logi"),
            "zmiany_konfiguracji_*.log", SearchOption.AllDirectories)));
        Assert.Contains("| parametry_importu.json |", dziennik);
        Assert.Contains("MaksymalnaObecnoscGodz: 16 -> 12", dziennik);
        Assert.Contains($"Przeniesienie parametrow z pliku {Sciezki.PlikParametrow} do bazy Nexo_Demo", dziennik);
        Assert.Contains($"| {MagazynKonfiguracji.ParametryWBazie} |", dziennik);
        Assert.Contains("Powod: koniec proby", dziennik);
        Assert.Contains("TrybProbny: true -> false", dziennik);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Biblioteka_ZapisListaWczytanieUsuniecie(bool zBaza)
    {
        // Lista, Wczytaj and Usun follow the program's connection; without a database it is not filled in.
        Program.Polaczenie = zBaza ? _s.Polaczenie : _bezBazy;
        BibliotekaUstawien.Zapisz(Ustawienia("  Zmiana 1/2 "), Program.Polaczenie);
        var pozycja = new PozycjaBiblioteki("Zmiana 1/2", false);

        Assert.Equal(!zBaza, File.Exists(Path.Combine(BibliotekaUstawien.Katalog, "Zmiana 1_2.json")));
        Assert.Equal([.. BibliotekaUstawien.Gotowe().Select(g => new PozycjaBiblioteki(g.Nazwa, true)), pozycja],
            BibliotekaUstawien.Lista());
        Assert.Equal(",", BibliotekaUstawien.Wczytaj(pozycja)!.Separator);

        Assert.True(BibliotekaUstawien.Usun(pozycja));
        Assert.False(BibliotekaUstawien.Usun(pozycja));
        Assert.Null(BibliotekaUstawien.Wczytaj(pozycja));
        Assert.Equal(3, BibliotekaUstawien.Lista().Count);
    }

    [Fact]
    public void EksportImport_NowyKatalogDanych_HasloZInnegoKomputeraPominiete()
    {
        // The export is made on "another computer": its passwords are encrypted under another key.
        var tenKomputer = PbsKontekst.Aplikacja;
        PbsKontekst.Aplikacja = tenKomputer with { EntropiaDpapi = "inny komputer" };
        Program.Polaczenie = _s.Kopia(p => p.HasloOperatoraNexoZaszyfrowane = Szyfrowanie.Zaszyfruj("haslo operatora"));
        Program.Parametry = new ParametryImportu { MaksymalnaObecnoscGodz = 12 };
        BibliotekaUstawien.Zapisz(Ustawienia("Zmiana nocna"));
        var eksport = PrzeniesienieUstawien.Eksportuj(Directory.CreateDirectory(Path.Combine(_s.Katalog, "eksport")).FullName,
            Program.Parametry, Program.Polaczenie);

        // This computer, first start: a fresh data folder, nothing configured.
        PbsKontekst.Aplikacja = tenKomputer;
        SciezkiDanych.KatalogDanych = Path.Combine(_s.Katalog, "dane2");
        (Program.Polaczenie, Program.Parametry) = (new PolaczenieMssql(), new ParametryImportu());
        var wynik = PrzeniesienieUstawien.Importuj(eksport, Program.Parametry, Program.Polaczenie);

        Assert.StartsWith("Haslo operatora nexo: ustawienia pochodza z innego komputera", Assert.Single(wynik.Ostrzezenia));
        Assert.Contains("zapisane ustawienia pliku wejsciowego: 1", wynik.Opis);
        Assert.Null(wynik.KatalogKopii);
        Assert.Equal("", MagazynKonfiguracji.WczytajPolaczenie().Wartosc.HasloOperatoraNexoZaszyfrowane);

        Program.PrzyjmijImport(wynik);
        Assert.Equal((_s.Polaczenie.Serwer, "ADMIN", ""),
            (Program.Polaczenie.Serwer, Program.Polaczenie.OperatorNexo, Program.Polaczenie.HasloOperatoraNexoZaszyfrowane));
        Assert.Equal((StanWczytania.Wczytano, 12), (Program.StanParametrow, Program.Parametry.MaksymalnaObecnoscGodz));
        Assert.Equal(["Zmiana nocna"], BibliotekaUstawien.Uzytkownika().Select(u => u.Nazwa));
    }

    [Fact]
    public void NowePolaczenie_DziennikBezHasla_UstawieniaPlikuDoBazy()
    {
        // A file setting saved while no database was set.
        Program.Polaczenie = _bezBazy;
        BibliotekaUstawien.Zapisz(Ustawienia("Zmiana nocna"), _bezBazy);

        // As the connection page saves a new connection: the file, the program's connection, then the parameters.
        var nowe = _s.Kopia(p => p.HasloOperatoraNexoZaszyfrowane = Szyfrowanie.Zaszyfruj("x"));
        Assert.True(MagazynKonfiguracji.ZapiszPolaczenie(_bezBazy, nowe, "test") > 0);
        Program.Polaczenie = nowe;
        Program.WczytajParametry(Program.Parametry);

        var dziennik = File.ReadAllText(Path.Combine(Dziennik.Katalog(KanalLogu.ZmianyKonfiguracji),
            $"zmiany_konfiguracji_{DateTime.Now:yyyy-MM}.log"));
        Assert.Contains($"Serwer: \"\" -> \"{nowe.Serwer}\"", dziennik);
        Assert.Contains("HasloOperatoraNexoZaszyfrowane: (puste) -> (nowe haslo)", dziennik);
        Assert.DoesNotContain(nowe.HasloOperatoraNexoZaszyfrowane, dziennik);
        Assert.False(Directory.Exists(BibliotekaUstawien.Katalog));
        Assert.Contains(new PozycjaBiblioteki("Zmiana nocna", false), BibliotekaUstawien.Lista());
        Assert.Equal(",", BibliotekaUstawien.Wczytaj(new PozycjaBiblioteki("Zmiana nocna", false))!.Separator);
    }

    [Fact]
    public void Przygotuj_PrzykladowePolaczenie_ParametryZBazy()
    {
        // The README's sample connection file, pointed at the stand-in server's port.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "GratyfikantNexoRcp.sln"))) repo = repo.Parent!;
        Directory.CreateDirectory(Sciezki.KatalogKonfiguracji);
        File.WriteAllText(Sciezki.PlikPolaczenia, File.ReadAllText(Path.Combine(repo.FullName, "przyklady", "polaczenie_mssql.json"))
            .Replace("127.0.0.1,14330", _s.Polaczenie.Serwer));
        // The database has parameters; a parameters file was left from work without it.
        MagazynKonfiguracji.ZapiszParametry(new ParametryImportu(), new ParametryImportu { MaksymalnaObecnoscGodz = 12 }, "baza", _s.Polaczenie);
        MagazynKonfiguracji.ZapiszParametry(new ParametryImportu(), new ParametryImportu { MaksymalnaObecnoscGodz = 10 }, "plik", _bezBazy);

        Program.Przygotuj();

        Assert.Equal((StanWczytania.Wczytano, "Nexo_Demo", "ADMIN"),
            (Program.StanPolaczenia, Program.Polaczenie.Baza, Program.Polaczenie.OperatorNexo));
        // The database's parameters win; the leftover file is moved aside.
        Assert.Equal((StanWczytania.Wczytano, 12), (Program.StanParametrow, Program.Parametry.MaksymalnaObecnoscGodz));
        Assert.False(File.Exists(Sciezki.PlikParametrow));
        Assert.Single(Directory.GetFiles(MagazynKonfiguracji.KatalogPrzeniesionych, "parametry_importu_*.json"));
    }
}
