/*
 * Handles the licence key on the "Licencja" tab. Odswiez records whether an encrypted key is
 * stored in _maKlucz and enables checking and deactivation only then. It shows the last result
 * from KontrolaLicencji.Ostatni or the demo description. Saving a key and the check button both go
 * through SprawdzAsync. That method disables the buttons, delegates the check to the main window
 * when one exists or runs KontrolaLicencji.Sprawdz on a worker thread, then calls Odswiez.
 * Deactivation asks for confirmation, reads the NIP and sends the release request off the UI
 * thread.
 */
using System.Windows;
using System.Windows.Navigation;
using GratyfikantNexoRcp.Licencja;
using Pbs.Wspolne.Licencja;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>
/// Strona "Licencja": wpisywanie klucza, aktywacja i stan sprawdzania licencji.
/// </summary>
public partial class StronaLicencji : System.Windows.Controls.UserControl, IStrona
{
    /// <summary>
    /// Set by Odswiez; lets the save button accept an empty entry when a key is already stored.
    /// </summary>
    private bool _maKlucz;

    public StronaLicencji()
    {
        InitializeComponent();
    }

    public void Odswiez()
    {
        // Any failure to read the settings is treated as no stored key.
        try { _maKlucz = UstawieniaLicencji.Wczytaj().KluczZaszyfrowany.Length > 0; }
        catch (Exception) { _maKlucz = false; }

        TxtKluczZapisany.Text = _maKlucz
            ? "Klucz jest zapisany (zaszyfrowany). Wpisz nowy, aby go zmienic."
            : "Klucz nie zostal jeszcze wprowadzony.";
        BtnSprawdz.IsEnabled = _maKlucz;
        BtnDezaktywuj.IsEnabled = _maKlucz;

        var ostatni = KontrolaLicencji.Ostatni;
        if (ostatni is not null)
            PokazWynik(ostatni);
        else
            Wynik(KolorKomunikatu.Szary, _maKlucz ? "" : Demo.Opis);
    }

    private void Wynik(KolorKomunikatu kolor, string tekst)
    {
        TxtStan.Foreground = Pomocnik.Kolor(kolor);
        TxtStan.Text = tekst;
    }

    private void PokazWynik(WynikLicencji w)
    {
        // A missing key during an allowed demo is shown as a warning, not an error, and its text
        // is always the demo description.
        var demoTrwa = w.Stan == StanLicencji.BrakKlucza && Demo.Dozwolone;
        Wynik(w.Ok ? KolorKomunikatu.Sukces : demoTrwa ? KolorKomunikatu.Ostrzezenie : KolorKomunikatu.Blad,
            w.Stan == StanLicencji.BrakKlucza ? Demo.Opis : w.Komunikat);
    }

    private async Task SprawdzAsync()
    {
        Wynik(KolorKomunikatu.Szary, "Sprawdzanie licencji...");
        // Disabling all three buttons keeps a second check from starting while one runs.
        BtnZapiszKlucz.IsEnabled = BtnSprawdz.IsEnabled = BtnDezaktywuj.IsEnabled = false;
        try
        {
            // Jesli okno glowne jest zywe, delegujemy do niego.
            var okno = MainWindow.Instancja;
            if (okno is not null)
            {
                await okno.SprawdzLicencjeWTleAsync(pokaz: true);
            }
            else
            {
                // Without a main window the check runs directly, forcing a ping.
                await Task.Run(() => KontrolaLicencji.Sprawdz(wymusPing: true));
            }
        }
        finally
        {
            // Runs even if the check throws; Odswiez re-enables check and deactivate from
            // _maKlucz, so only save is re-enabled here.
            BtnZapiszKlucz.IsEnabled = true;
            Odswiez();
        }
    }

    private async void BtnZapiszKlucz_Click(object sender, RoutedEventArgs e)
    {
        var klucz = PwdKlucz.Password.Trim();
        // An empty entry is accepted only when a key is already stored; the stored key is then
        // just rechecked.
        if (klucz.Length == 0 && !_maKlucz)
        {
            Wynik(KolorKomunikatu.Blad, "Wpisz klucz licencji.");
            return;
        }
        if (klucz.Length > 0)
        {
            KontrolaLicencji.ZapiszKlucz(klucz);
            PwdKlucz.Clear();
        }
        await SprawdzAsync();
    }

    private async void BtnSprawdz_Click(object sender, RoutedEventArgs e) => await SprawdzAsync();

    private async void BtnDezaktywuj_Click(object sender, RoutedEventArgs e)
    {
        if (!Komunikat.Tak(Window.GetWindow(this),
                "Stanowisko tej licencji zostanie zwolnione, a program na tym komputerze przestanie dzialac do ponownej aktywacji (lub do konca wersji demonstracyjnej, jesli jeszcze trwa).\n\nKontynuowac?",
                "Zwolnienie stanowiska"))
            return;

        var klucz = UstawieniaLicencji.Wczytaj().Klucz;
        string? nip = null;
        // If reading the NIP fails, the release request is sent with a null NIP.
        try { nip = await Task.Run(() => NipPodmiotu.Odczytaj(Program.Polaczenie)); }
        catch (Exception) { }

        // The asynchronous call is blocked on inside the worker thread, so the UI thread only
        // awaits the finished pair.
        var (ok, wiadomosc) = await Task.Run(() => KlientLicencji.DezaktywujAsync(klucz, KontrolaLicencji.Wersja, nip).GetAwaiter().GetResult());
        Wynik(ok ? KolorKomunikatu.Sukces : KolorKomunikatu.Blad, wiadomosc);
        // Only the outcome is logged, not the key.
        Pomocnik.Log(Pbs.Wspolne.Logi.PoziomLogu.Ostrzezenie,
            "Zwolnienie stanowiska licencji: " + (ok ? "OK" : "nie powiodlo sie"));
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Pomocnik.OtworzAdres(e.Uri.AbsoluteUri);
        e.Handled = true;
    }
}
