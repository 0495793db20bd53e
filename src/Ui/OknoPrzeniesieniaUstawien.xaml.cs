/*
 * First-run window that offers to load settings from a folder the user picks. A successful load
 * swaps the choice panel for a summary and a Next button, while skipping logs the choice and
 * closes the window.
 */
using System.Windows;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui;

/// <summary>
/// Pytanie przy pierwszym uruchomieniu: czy przeniesc ustawienia z wczesniejszej wersji programu
/// lub z eksportu ustawien; pominiecie zamyka okno bez zmian.
/// </summary>
public partial class OknoPrzeniesieniaUstawien : Window
{
    public OknoPrzeniesieniaUstawien()
    {
        InitializeComponent();
        RozmiarOkna.DopasujDoEkranu(this);
        Icon = IkonaProgramu.Zrodlo();
    }

    private void BtnWskaz_Click(object sender, RoutedEventArgs e)
    {
        var wynik = PrzeniesienieUi.WybierzIImportuj(this,
            "Wskaz katalog wczesniejszej wersji programu lub eksportu ustawien");
        // A null result leaves the window as it was, so the user can pick again or skip.
        if (wynik == null) return;

        PanelWyboru.Visibility = Visibility.Collapsed;
        TxtWynik.Visibility = Visibility.Visible;
        // Any warnings from the load turn the summary to the warning colour; otherwise it uses the
        // success colour.
        TxtWynik.Foreground = Pomocnik.Kolor(wynik.Ostrzezenia.Count > 0 ? KolorKomunikatu.Ostrzezenie : KolorKomunikatu.Sukces);
        TxtWynik.Text = "Ustawienia wczytane.\n\n" + wynik.Podsumowanie();
        BtnDalej.Visibility = Visibility.Visible;
    }

    private void BtnPomin_Click(object sender, RoutedEventArgs e)
    {
        Pomocnik.Log(PoziomLogu.Informacja, "Pierwsze uruchomienie: przeniesienie ustawien pominiete");
        Close();
    }

    private void BtnDalej_Click(object sender, RoutedEventArgs e) => Close();
}
