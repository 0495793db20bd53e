/*
 * Diagnostics page: saves a diagnostic ZIP package to a path the user chooses, starts an external
 * diagnostic tool when one is found, and shows the last saved package in Explorer. The package is
 * built on a background task, and its progress text is passed back to the UI thread through the
 * Dispatcher. _ostatniPakiet carries the saved path from the save handler to the show button.
 */
using Pbs.Wspolne.Diagnostyka;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui.Strony;

public partial class StronaDiagnostyki : IStrona
{
    /// <summary>
    /// Set only after a package is saved successfully; null until then.
    /// </summary>
    private string? _ostatniPakiet;

    public StronaDiagnostyki() => InitializeComponent();

    /// <summary>
    /// Runs on every refresh, so the tool's presence is checked again each time the page is
    /// entered.
    /// </summary>
    public void Odswiez() => BtnNarzedzie.IsEnabled = NarzedzieDiagnostyczne.Znajdz() is not null;

    private void Wynik(KolorKomunikatu kolor, string tekst)
    {
        TxtWynik.Foreground = Pomocnik.Kolor(kolor);
        TxtWynik.Text = tekst;
    }

    /// <summary>
    /// Zapisuje pakiet diagnostyczny ZIP pod wybrana sciezka. Tworzenie odbywa sie
    /// na watku tla, okno nie zamarza.
    /// </summary>
    private async void BtnDiagnostyka_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Katalog poczatkowy: Pobrane, a gdy go nie ma - Pulpit.
        var pobrane = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var okno = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Zapisz pakiet diagnostyczny",
            FileName = PakietDiagnostyczny.ProponowanaNazwa(),
            DefaultExt = ".zip",
            Filter = "Pakiet diagnostyczny (*.zip)|*.zip",
            InitialDirectory = System.IO.Directory.Exists(pobrane)
                ? pobrane
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        if (okno.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;

        var sciezka = okno.FileName;
        // The save button is disabled for the whole operation so a second package cannot start in
        // parallel. The show button is hidden while the new package is built.
        BtnDiagnostyka.IsEnabled = false;
        BtnPokaz.Visibility = System.Windows.Visibility.Collapsed;
        Wynik(KolorKomunikatu.Szary, "Zbieranie informacji...");

        try
        {
            // The progress callback runs on the worker thread, so BeginInvoke queues the text
            // update on the UI thread without blocking the worker.
            await Task.Run(() => PakietDiagnostyczny.Utworz(sciezka, tekst =>
                Dispatcher.BeginInvoke(new Func<string>(() => TxtWynik.Text = tekst))));

            _ostatniPakiet = sciezka;
            // Size uses integer division, so a 1500-byte file shows as 1 KB.
            Wynik(KolorKomunikatu.Sukces, $"Pakiet zapisany: {sciezka} ({new System.IO.FileInfo(sciezka).Length / 1024} KB). Wyslij ten plik do serwisu.");
            BtnPokaz.Visibility = System.Windows.Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Every exception is caught, because one leaving an async void handler would be raised
            // on the dispatcher instead of reaching a caller.
            Pomocnik.Log(PoziomLogu.Blad, $"Pakiet diagnostyczny: {ex}");
            Wynik(KolorKomunikatu.Blad, "Nie udalo sie przygotowac pakietu: " + ex.Message);
        }
        finally { BtnDiagnostyka.IsEnabled = true; }
    }

    private void BtnNarzedzie_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try { NarzedzieDiagnostyczne.UruchomOkno(); }
        catch (Exception ex) { Wynik(KolorKomunikatu.Blad, "Nie mozna uruchomic narzedzia diagnostycznego: " + ex.Message); }
    }

    private void BtnPokaz_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The file is checked again because it may have been moved or deleted since saving. The
        // /select argument opens Explorer with the file highlighted.
        if (_ostatniPakiet is not null && System.IO.File.Exists(_ostatniPakiet))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{_ostatniPakiet}\"") { UseShellExecute = true });
    }
}
