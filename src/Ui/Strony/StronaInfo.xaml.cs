/*
 * Shows the program version and the directory for configuration, logs and reports when the tab is
 * refreshed. Clicked hyperlinks open through Pomocnik.OtworzAdres.
 */
using System.Windows;
using System.Windows.Navigation;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>Informacje o programie (zakladka "Informacje").</summary>
public partial class StronaInfo : System.Windows.Controls.UserControl, IStrona
{
    public StronaInfo()
    {
        InitializeComponent();
    }

    public void Odswiez()
    {
        TxtWersja.Text = "Wersja " + Program.Wersja;
        TxtKatalog.Text = "Konfiguracja, dzienniki i raporty: " + Konfiguracja.Sciezki.KatalogDanych;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Pomocnik.OtworzAdres(e.Uri.AbsoluteUri);
        // Marking the event handled keeps WPF from navigating the hyperlink itself after the
        // address has been opened.
        e.Handled = true;
    }
}
