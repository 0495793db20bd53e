/*
 * Code-behind of the main window. It holds a fixed list of pages keyed by name, shows the page
 * picked in ListaStron in the Tresc area, and asks that page to refresh. The current page may
 * refuse to be left, and closing the window is refused while the import page is busy. After the
 * window loads, the license is checked on a worker thread, and then the start and license pages
 * are refreshed. The static Instancja gives other code the open window; it is cleared when the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using GratyfikantNexoRcp.Ui.Strony;
using Pbs.Wspolne.Licencja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui;

/// <summary>Okno glowne: lista stron po lewej, wybrana strona po prawej.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor and reset to null on Closed, so it is null before any window is built
    /// and after the window closes.
    /// </summary>
    public static MainWindow? Instancja { get; private set; }

    private readonly StronaStart _start = new();
    private readonly StronaLicencji _licencja = new();
    private readonly StronaImportu _import = new();
    /// <summary>
    /// The order of this list is also the order of the titles in ListaStron, so a selected index
    /// maps straight to its entry here.
    /// </summary>
    private readonly List<(string Klucz, string Tytul, UserControl Strona)> _strony;
    private IStrona? _biezaca;

    public MainWindow()
    {
        InitializeComponent();
        RozmiarOkna.DopasujDoEkranu(this);
        Icon = IkonaProgramu.Zrodlo();
        Instancja = this;
        _strony =
        [
            ("Start", "Start", _start),
            ("Import", "Import", _import),
            ("Parametry", "Ustawienia importu", new StronaParametrow()),
            ("Polaczenie", "Polaczenie z baza", new StronaPolaczenia()),
            ("Kopie", "Kopie ustawien", new StronaKopiiUstawien()),
            ("Licencja", "Licencja", _licencja),
            ("Dziennik", "Dziennik", new StronaDziennika()),
            ("Diagnostyka", "Diagnostyka", new StronaDiagnostyki()),
            ("Info", "Informacje", new StronaInfo()),
        ];
        ListaStron.ItemsSource = _strony.Select(s => s.Tytul).ToList();
        // A configuration change refreshes only the page currently shown; the other pages refresh
        // when they are next selected.
        Powiadomienia.KonfiguracjaZmieniona += () => _biezaca?.Odswiez();
        Closing += (_, e) =>
        {
            // A run on its own thread still writes time records, so the window stays open.
            if (!_import.Zajeta) return;
            e.Cancel = true;
            Komunikat.Ostrzezenie(this, "Trwa import. Zaczekaj na jego koniec albo przerwij go przed zamknieciem programu.", "Import");
        };
        Closed += (_, _) => Instancja = null;
        // pokaz false means a silent check: a failure goes only to the log, and no message box is
        // shown.
        Loaded += async (_, _) => await SprawdzLicencjeWTleAsync(pokaz: false);
        Przejdz("Start");
    }

    /// <summary>Przechodzi na strone o podanym kluczu (Start, Import, Parametry, Polaczenie, Kopie,
    /// Licencja, Dziennik, Diagnostyka, Info).</summary>
    public void Przejdz(string klucz) => ListaStron.SelectedIndex = _strony.FindIndex(s => s.Klucz == klucz);

    private void ListaStron_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListaStron.SelectedIndex < 0) return;
        var strona = _strony[ListaStron.SelectedIndex].Strona;
        // Selecting the page already shown does nothing. This also ends the re-entry caused by the
        // reselection below.
        if (ReferenceEquals(strona, _biezaca)) return;
        // A page with unsaved changes may keep the user; the previous entry is selected again.
        if (_biezaca is not null && !_biezaca.MoznaOpuscic())
        {
            // Setting SelectedIndex raises this handler again, and that call returns at the
            // ReferenceEquals check above.
            ListaStron.SelectedIndex = _strony.FindIndex(s => ReferenceEquals(s.Strona, _biezaca));
            return;
        }
        // This is a hard cast, so every page in _strony must implement IStrona or it throws here.
        _biezaca = (IStrona)strona;
        Tresc.Content = strona;
        _biezaca.Odswiez();
    }

    /// <summary>Sprawdza licencje poza watkiem okna i odswieza strone startowa i licencji.</summary>
    public async Task SprawdzLicencjeWTleAsync(bool pokaz)
    {
        var polaczenie = Program.Polaczenie;
        WynikLicencji wynik;
        try
        {
            // pokaz doubles as the flag that forces a ping, both for Demo.Odswiez and for the
            // license check. Demo.Odswiez runs only when the connection settings are filled in.
            wynik = await Task.Run(() =>
            {
                if (polaczenie.JestUzupelnione)
                    Demo.Odswiez(polaczenie, wymusPing: pokaz);
                return KontrolaLicencji.Sprawdz(wymusPing: pokaz);
            });
        }
        catch (Exception e)
        {
            Pomocnik.Log(PoziomLogu.Blad, $"Sprawdzenie licencji: {e}");
            if (pokaz) Komunikat.Blad(this, "Nie udalo sie sprawdzic licencji:\n" + e.Message, "Licencja");
            return;
        }
        // Runs back on the window's thread, because the await captured its synchronization
        // context. The page refresh is skipped when the check threw.
        _start.Odswiez();
        _licencja.Odswiez();
        if (!pokaz) return;
        if (KontrolaLicencji.MoznaPracowac(wynik))
            Komunikat.Info(this, KontrolaLicencji.Opis(wynik), "Licencja");
        else
            Komunikat.Ostrzezenie(this, KontrolaLicencji.KomunikatBlokady(wynik), "Licencja");
    }
}
