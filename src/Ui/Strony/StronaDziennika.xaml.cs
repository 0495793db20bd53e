/*
 * Shows the last lines of the current month's application log on a WPF page, reloading them when
 * the page refreshes or its button is clicked.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>Podglad biezacych wpisow dziennika (aplikacja_RRRR-MM.log).</summary>
public partial class StronaDziennika : UserControl, IStrona
{
    public StronaDziennika() => InitializeComponent();

    public void Odswiez()
    {
        TxtPodpis.Text = "Biezacy dziennik programu (ostatnie wpisy). Dzienniki importow i zapisu do Gratyfikanta sa w katalogu: " + Sciezki.KatalogLogow;
        try
        {
            // The name is built from the current year and month, so entries from earlier months
            // are not shown here.
            string plik = Path.Combine(Dziennik.Katalog(KanalLogu.Aplikacja), $"aplikacja_{DateTime.Now:yyyy-MM}.log");
            if (!File.Exists(plik))
            {
                TxtLogi.Text = "(brak wpisow w tym miesiacu)";
                return;
            }
            // FileShare.ReadWrite allows opening the file while another writer still has it open.
            using var strumien = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var czyt = new StreamReader(strumien);
            string[] linie = czyt.ReadToEnd().Split('\n');
            // Keeps at most the last 400 lines, and a shorter file is shown whole because Math.Max
            // clamps the skip count at zero.
            TxtLogi.Text = string.Join('\n', linie.Skip(Math.Max(0, linie.Length - 400)));
            TxtLogi.ScrollToEnd();
        }
        catch (IOException ex)
        {
            // Only IOException is caught, and its message replaces the log text.
            TxtLogi.Text = "Nie mozna odczytac dziennika: " + ex.Message;
        }
    }

    private void BtnOdswiez_Click(object sender, RoutedEventArgs e) => Odswiez();
    private void BtnOtworz_Click(object sender, RoutedEventArgs e) => Pomocnik.OtworzKatalog(Sciezki.KatalogLogow);
    private void BtnKonfiguracja_Click(object sender, RoutedEventArgs e) => Pomocnik.OtworzKatalog(Sciezki.KatalogKonfiguracji);
}
