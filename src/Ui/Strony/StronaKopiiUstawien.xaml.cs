/*
 * Exports and imports the program configuration on the "Kopie ustawien" tab. Export asks for a
 * target directory and writes Program.Parametry and Program.Polaczenie there through
 * PrzeniesienieUstawien.Eksportuj. It keeps the returned directory in _ostatniEksport for the
 * Explorer button. Import first asks for confirmation, then hands directory choice and loading to
 * PrzeniesienieUi.WybierzIImportuj. The summary is coloured by whether warnings came back, and
 * when the result carries a connection a licence check is started through the main window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>Kopie ustawien (zakladka "Kopie ustawien"): eksport i import konfiguracji programu.</summary>
public partial class StronaKopiiUstawien : System.Windows.Controls.UserControl, IStrona
{
    /// <summary>Katalog ostatniego eksportu (do przycisku "Pokaz katalog w eksploratorze").</summary>
    private string? _ostatniEksport;

    public StronaKopiiUstawien()
    {
        InitializeComponent();
    }

    private Window Okno => Window.GetWindow(this)!;

    public void Odswiez()
    {
        TxtKatalog.Text = "Biezace ustawienia: " + Sciezki.KatalogKonfiguracji;
    }


    private void BtnEksport_Click(object sender, RoutedEventArgs e)
    {
        var katalog = PrzeniesienieUi.WybierzKatalog(Okno, "Wskaz katalog, w ktorym zapisac ustawienia");
        // A null directory means the dialog was cancelled, so nothing is exported.
        if (katalog is null) return;
        try
        {
            _ostatniEksport = PrzeniesienieUstawien.Eksportuj(katalog, Program.Parametry, Program.Polaczenie);
            TxtEksport.Foreground = Pomocnik.Kolor(KolorKomunikatu.Sukces);
            TxtEksport.Text = "Ustawienia zapisane w: " + _ostatniEksport;
            BtnPokazEksport.Visibility = Visibility.Visible;
        }
        catch (Exception wyjatek) when (wyjatek is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Pomocnik.Log(PoziomLogu.Blad, "Eksport ustawien do " + katalog + ": " + wyjatek.Message);
            TxtEksport.Foreground = Pomocnik.Kolor(KolorKomunikatu.Blad);
            TxtEksport.Text = "Nie udalo sie zapisac ustawien: " + wyjatek.Message;
            // After a failure _ostatniEksport still holds the previous export, so the button is
            // hidden rather than offering that older directory.
            BtnPokazEksport.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnPokazEksport_Click(object sender, RoutedEventArgs e)
    {
        // If the export directory has since been removed, the click does nothing.
        if (_ostatniEksport is not null && Directory.Exists(_ostatniEksport))
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _ostatniEksport + "\"") { UseShellExecute = true });
    }


    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        if (!Komunikat.Tak(Okno,
                "Import zastapi biezace ustawienia programu ustawieniami ze wskazanego katalogu (kopia biezacych zostanie zachowana). Kontynuowac?",
                "Import ustawien"))
            return;

        var wynik = PrzeniesienieUi.WybierzIImportuj(Okno, "Wskaz katalog z eksportem ustawien lub wczesniejsza wersja programu");
        if (wynik is null) return;
        // Success colour only when the import returned no warnings; otherwise the warning colour.
        TxtImport.Foreground = Pomocnik.Kolor(wynik.Ostrzezenia.Count == 0 ? KolorKomunikatu.Sukces : KolorKomunikatu.Ostrzezenie);
        TxtImport.Text = "Ustawienia wczytane.\n" + wynik.Podsumowanie();
        // The licence is rechecked only when the import brought a connection and the main window
        // exists; the task is not awaited.
        if (wynik.Polaczenie is not null)
            MainWindow.Instancja?.SprawdzLicencjeWTleAsync(pokaz: true);
    }
}
