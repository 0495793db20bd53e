/*
 * Shared UI services. A static configuration-changed event lets views react to new settings
 * without referencing each other. Message boxes share one title and find an owner window. A
 * folder-pick step can import settings, and windows can be shrunk to fit the screen work area. The
 * import path runs in a fixed order: the folder dialog, then the import, then acceptance into the
 * program configuration, and only then the change event, so subscribers read the updated settings.
 * Every message box helper goes through Pokaz.
 */
using GratyfikantNexoRcp.Konfiguracja;

namespace GratyfikantNexoRcp.Ui;

/// <summary>
/// Powiadomienia przekazywane miedzy widokami bez wzajemnego uzalezniania ich od siebie.
/// </summary>
public static class Powiadomienia
{
    /// <summary>Ustawienia zmienily zapis: zapytania i import czytaja ustawienia na nowo.</summary>
    public static event Action? KonfiguracjaZmieniona;

    /// <summary>
    /// Handlers run synchronously on the caller's thread, in subscription order; with no
    /// subscribers nothing happens. Because the event is static, a subscriber stays referenced
    /// until it unsubscribes.
    /// </summary>
    public static void ZglosZmianeKonfiguracji() => KonfiguracjaZmieniona?.Invoke();
}

/// <summary>
/// Wspolne komunikaty z jednolitym tytulem okna.
/// </summary>
public static class Komunikat
{
    public const string Tytul = "Import RCP do Gratyfikanta";

    /// <summary>
    /// The owner is chosen in this order: the window passed in, then the application's active
    /// window, then MainWindow. The result is null when there is no Application or no window, and
    /// Pokaz then shows an unowned box.
    /// </summary>
    private static System.Windows.Window? Wlasciciel(System.Windows.Window? jawny) =>
        jawny ?? System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(x => x.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;

    public static void Info(System.Windows.Window? w, string tekst, string? tytul = null) =>
        Pokaz(w, tekst, tytul, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

    public static void Ostrzezenie(System.Windows.Window? w, string tekst, string? tytul = null) =>
        Pokaz(w, tekst, tytul, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    public static void Blad(System.Windows.Window? w, string tekst, string? tytul = null) =>
        Pokaz(w, tekst, tytul, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

    /// <summary>
    /// No is the default button unless domyslnie is set, so pressing Enter on the prompt declines.
    /// </summary>
    public static bool Tak(System.Windows.Window? w, string tekst, string? tytul = null, bool ostrzezenie = false, bool domyslnie = false) =>
        Pokaz(w, tekst, tytul, System.Windows.MessageBoxButton.YesNo,
            ostrzezenie ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question,
            domyslnie ? System.Windows.MessageBoxResult.Yes : System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

    /// <summary>
    /// For example, header "Bledy" with items "a" and "b" gives "Bledy", a blank line, "- a", "-
    /// b". The title is always "Popraw dane".
    /// </summary>
    public static void Bledy(System.Windows.Window? w, string naglowek, IEnumerable<string> bledy) =>
        Pokaz(w, naglowek + Environment.NewLine + Environment.NewLine +
            string.Join(Environment.NewLine, bledy.Select(b => "- " + b)),
            "Popraw dane", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    /// <summary>
    /// The default of OK suits the OK-only boxes; only Tak passes Yes or No.
    /// </summary>
    private static System.Windows.MessageBoxResult Pokaz(System.Windows.Window? w, string tekst, string? tytul,
        System.Windows.MessageBoxButton przyciski, System.Windows.MessageBoxImage ikona,
        System.Windows.MessageBoxResult domyslny = System.Windows.MessageBoxResult.OK)
    {
        var okno = Wlasciciel(w);
        // A null tytul falls back to the shared Tytul in both branches.
        return okno is null
            ? System.Windows.MessageBox.Show(tekst, tytul ?? Tytul, przyciski, ikona, domyslny)
            : System.Windows.MessageBox.Show(okno, tekst, tytul ?? Tytul, przyciski, ikona, domyslny);
    }
}

/// <summary>
/// Wybor katalogu i import ustawien z niego.
/// </summary>
public static class PrzeniesienieUi
{
    public static string? WybierzKatalog(System.Windows.Window? wlasciciel, string tytul)
    {
        var okno = new Microsoft.Win32.OpenFolderDialog { Title = tytul };
        // ShowDialog returns a nullable bool, and anything but true (cancel or close) yields null.
        return okno.ShowDialog(wlasciciel) == true ? okno.FolderName : null;
    }

    /// <summary>
    /// Wybiera katalog, importuje z niego ustawienia i - przy powodzeniu - przyjmuje je do
    /// konfiguracji programu. Raportuje Powiadomienia.ZglosZmianeKonfiguracji.
    /// </summary>
    public static WynikImportuUstawien? WybierzIImportuj(System.Windows.Window? wlasciciel, string tytul)
    {
        var katalog = WybierzKatalog(wlasciciel, tytul);
        if (katalog is null) return null;

        try
        {
            // If Importuj throws, neither PrzyjmijImport nor the event runs, so the program keeps
            // its previous settings and no view is told to reload.
            var wynik = Konfiguracja.PrzeniesienieUstawien.Importuj(katalog, Program.Parametry, Program.Polaczenie);
            Program.PrzyjmijImport(wynik);
            Powiadomienia.ZglosZmianeKonfiguracji();
            return wynik;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are handled here, by logging and showing an error,
            // and the result is null as on cancel; any other exception propagates to the caller.
            Pomocnik.Log(Pbs.Wspolne.Logi.PoziomLogu.Ostrzezenie, $"Import ustawien z {katalog}: {ex.Message}");
            Komunikat.Blad(wlasciciel, "Nie udalo sie wczytac ustawien:\n\n" + ex.Message, "Import ustawien");
            return null;
        }
    }
}

/// <summary>
/// Dostosowuje wymiary okna do dostepnej powierzchni roboczej ekranu.
/// </summary>
public static class RozmiarOkna
{
    public static void DopasujDoEkranu(System.Windows.Window okno)
    {
        // WorkArea is the primary screen minus the taskbar area.
        var ekran = System.Windows.SystemParameters.WorkArea;

        // Minimums are clamped first so that a minimum larger than the screen cannot push the
        // window past it. MaxHeight is clamped too, but MaxWidth is left as it is.
        okno.MinWidth = Math.Min(okno.MinWidth, ekran.Width);
        okno.MinHeight = Math.Min(okno.MinHeight, ekran.Height);
        okno.MaxHeight = Math.Min(okno.MaxHeight, ekran.Height);

        // NaN means Auto size and is left alone so auto-sized windows keep sizing to content. For
        // example, Width 1400 on a 1280-wide work area becomes 1280.
        if (!double.IsNaN(okno.Width)) okno.Width = Math.Min(okno.Width, ekran.Width);
        if (!double.IsNaN(okno.Height)) okno.Height = Math.Min(okno.Height, ekran.Height);
    }
}
