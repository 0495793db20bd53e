using System.Reflection;
using System.Text;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Sfera;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Licencja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp;

/// <summary>
/// Start programu: wczytanie konfiguracji, a potem okno albo polecenie z wiersza polecen.
/// </summary>
public static class Program
{
    public const string Uzycie = """
        Uzycie: GratyfikantNexoRcp [polecenie opcje]
          import --plik F --od yyyy-MM-dd [--do yyyy-MM-dd] [--zapisz] [--analiza] [--idrcp 1,2] [--raport F.csv]
          karty --miesiac yyyy-MM [--zapisz] [--idrcp ..]
          usun-import (--miesiac yyyy-MM | --od yyyy-MM-dd [--do ..]) [--wykonaj] [--idrcp ..]
          usun-zakres --od-id N --do-id M [--wykonaj] [--z-opisem] [--karty-id 1,2]
          usun-zapis --id N
          test-karty --pracownik N --miesiac yyyy-MM-dd
        """;

    public static string Wersja { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static ParametryImportu Parametry { get; set; } = new();
    public static PolaczenieMssql Polaczenie { get; set; } = new();
    public static StanWczytania StanPolaczenia { get; set; }
    public static string? BladPolaczenia { get; set; }
    public static StanWczytania StanParametrow { get; set; }
    public static string? BladParametrow { get; set; }

    private static readonly Dictionary<string, Func<string[], int>> Polecenia = new()
    {
        ["import"] = TestZapisuSfera.Import,
        ["karty"] = a => TestZapisuSfera.OperacjaMiesiaca(a, usuwanie: false),
        ["usun-import"] = a => TestZapisuSfera.OperacjaMiesiaca(a, usuwanie: true),
        ["usun-zakres"] = TestZapisuSfera.UsunZakres,
        ["usun-zapis"] = TestZapisuSfera.UsunZapis,
        ["test-karty"] = TestZapisuSfera.TestKarty,
    };

    [STAThread]
    public static int Main(string[] args)
    {
        Przygotuj();
        if (args.Length > 0) return Wykonaj(args);
#if WINDOWS
        // At the very first start there is neither a connection nor a parameters file.
        bool pierwszeUruchomienie = !File.Exists(Sciezki.PlikPolaczenia) && !File.Exists(Sciezki.PlikParametrow);
        var app = new App();
        app.InitializeComponent();
        if (pierwszeUruchomienie)
        {
            app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            new Ui.OknoPrzeniesieniaUstawien().ShowDialog();
            app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        }
        // The first-start window was the first one made, so the main window is named explicitly.
        app.MainWindow = new Ui.MainWindow();
        return app.Run(app.MainWindow);
#else
        Console.WriteLine(Uzycie);
        return 0;
#endif
    }

    /// <summary>Wczytuje konfiguracje: polaczenie, parametry, ustawienia pliku; sprzata stare logi.</summary>
    public static void Przygotuj()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        PbsKontekst.Aplikacja = new KontekstAplikacji("GratyfikantNexoRcp", "GratyfikantNexoRcp", () => Polaczenie);
        var polaczenie = MagazynKonfiguracji.WczytajPolaczenie();
        (Polaczenie, StanPolaczenia, BladPolaczenia) = (polaczenie.Wartosc, polaczenie.Stan, polaczenie.Blad);
        WczytajParametry(new ParametryImportu());
        Dziennik.UsunStare(Parametry.DniPrzechowywaniaLogow);
    }

    /// <summary>Wykonuje polecenie wiersza polecen po sprawdzeniu licencji; zwraca kod wyjscia.</summary>
    public static int Wykonaj(string[] args)
    {
        if (!Polecenia.TryGetValue(args[0], out var polecenie))
        {
            Console.Error.WriteLine(Uzycie);
            return 2;
        }
        // The same licence check that the import page makes before a run.
        if (Polaczenie.JestUzupelnione)
            Demo.Odswiez(Polaczenie, wymusPing: false);
        var licencja = KontrolaLicencji.Sprawdz(wymusPing: false);
        if (!KontrolaLicencji.MoznaPracowac(licencja))
        {
            var komunikat = KontrolaLicencji.KomunikatBlokady(licencja);
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie, $"Polecenie {args[0]} zablokowane: {komunikat}");
            Console.Error.WriteLine(komunikat);
            return 2;
        }
        try
        {
            return polecenie(args[1..]);
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(e.Message + Environment.NewLine + Uzycie);
            return 2;
        }
    }

    /// <summary>Wczytuje parametry importu z bazy albo pliku (przy pustej bazie zapisuje tam gdyBrakWBazie);
    /// przy bazie przenosi do niej ustawienia pliku zapisane lokalnie.</summary>
    public static void WczytajParametry(ParametryImportu gdyBrakWBazie)
    {
        var wynik = MagazynKonfiguracji.WczytajParametry(Polaczenie, gdyBrakWBazie);
        (Parametry, StanParametrow, BladParametrow) = (wynik.Wartosc, wynik.Stan, wynik.Blad);
        BibliotekaUstawien.PrzeniesDoBazy(Polaczenie);
    }

    /// <summary>Przyjmuje ustawienia zaimportowane z katalogu; czego nie bylo w zrodle, zostaje.</summary>
    public static void PrzyjmijImport(WynikImportuUstawien wynik)
    {
        if (wynik.Polaczenie is { } polaczenie)
            (Polaczenie, StanPolaczenia, BladPolaczenia) = (polaczenie, StanWczytania.Wczytano, null);
        // The parameters were written where the connection says, so they are read back from there.
        if (wynik.Parametry is not null || wynik.Polaczenie is not null)
            WczytajParametry(Parametry);
    }
}
