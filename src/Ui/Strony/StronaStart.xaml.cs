/*
 * Dashboard page. Odswiez rebuilds a list of status rows (connection, operator, import settings,
 * license), each coloured red, yellow or green, and binds it to ListaStanu. It then sets the
 * status card and enables the import button according to the license alone. It also starts a check
 * for a new version in the background, whose result is applied later through the Dispatcher. The
 * buttons navigate through MainWindow.Instancja.
 */
using System.Windows.Controls;
using Pbs.Wspolne.Licencja;
using GratyfikantNexoRcp.Konfiguracja;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>
/// A single status row. Kolor is compared by reference in Odswiez to detect red rows.
/// </summary>
public sealed record WierszStanu(System.Windows.Media.Brush Kolor, string Tytul, string Opis);

/// <summary>Pulpit: kontrolne “światła” i skróty do importu i ustawień.</summary>
public partial class StronaStart : UserControl, IStrona
{
  public StronaStart() => InitializeComponent();

  /// <summary>Stan nowej wersji pokazujemy dopiero po odpowiedzi, nie blokując UI.</summary>
  private async void PokazNowaWersje()
  {
    // With ConfigureAwait(false), the code after the await may run off the UI thread, so the
    // controls are updated through Dispatcher.BeginInvoke.
    await NowaWersja.SprawdzAsync().ConfigureAwait(false);
    Dispatcher.BeginInvoke(new System.Action(() =>
    {
      TxtNowaWersja.Text = NowaWersja.Opis ?? "";
      // The card is hidden when there is no description, and the download button is shown only for
      // a non-empty address.
      KartaNowaWersja.Visibility = NowaWersja.Opis == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
      BtnPobierzWersje.Visibility = NowaWersja.AdresPobrania.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }));
  }

  private void BtnPobierzWersje_Click(object sender, System.Windows.RoutedEventArgs e)
  {
    // Only Win32Exception and InvalidOperationException are turned into a warning box; any other
    // exception propagates.
    try { Pomocnik.OtworzAdres(NowaWersja.AdresPobrania); }
    catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is System.InvalidOperationException)
    { Komunikat.Ostrzezenie(System.Windows.Window.GetWindow(this), "Nie mozna otworzyc adresu:\n" + NowaWersja.AdresPobrania + "\n\n" + ex.Message); }
  }

  /// <summary>
  /// Each call re-reads the Program state and rebuilds every row from scratch.
  /// </summary>
  public void Odswiez()
  {
    PokazNowaWersje();
    var p = Program.Parametry;
    var polaczenie = Program.Polaczenie;
    var zielony = Pomocnik.Kolor(KolorKomunikatu.Sukces);
    var czerwony = Pomocnik.Kolor(KolorKomunikatu.Blad);
    var zolty = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 155, 26));

    var wiersze = new System.Collections.Generic.List<WierszStanu>();
    // A corrupt connection file takes precedence over an incomplete configuration.
    if (Program.StanPolaczenia == StanWczytania.Uszkodzony)
    {
      wiersze.Add(new WierszStanu(czerwony, "Polaczenie z baza", "Plik polaczenia jest uszkodzony: " + Program.BladPolaczenia));
    }
    else if (!polaczenie.JestUzupelnione)
    {
      wiersze.Add(new WierszStanu(czerwony, "Polaczenie z baza", "Nie skonfigurowano. Uzupelnij w zakladce Polaczenie z baza."));
    }
    else
    {
      wiersze.Add(new WierszStanu(zielony, "Polaczenie z baza", "Serwer " + polaczenie.Serwer + ", baza " + polaczenie.Baza));
    }
    // The operator row depends only on OperatorNexo, whatever the connection state.
    wiersze.Add(string.IsNullOrEmpty(polaczenie.OperatorNexo)
      ? new WierszStanu(czerwony, "Operator programu nexo", "Nie wybrano. Wybierz operatora w zakladce Polaczenie z baza.")
      : new WierszStanu(zielony, "Operator programu nexo", polaczenie.OpisOperatora));
    // The checks run in order: corrupt file, then database unavailable, then connection not
    // configured (yellow, not red), and only then the green summary of the file settings.
    if (Program.StanParametrow == StanWczytania.Uszkodzony)
    {
      wiersze.Add(new WierszStanu(czerwony, "Ustawienia importu", "Plik ustawien jest uszkodzony: " + Program.BladParametrow));
    }
    else if (Program.StanParametrow == StanWczytania.BazaNiedostepna)
    {
      wiersze.Add(new WierszStanu(czerwony, "Ustawienia importu",
        "Ustawienia sa przechowywane w bazie, a baza jest niedostepna - pokazana jest ostatnia kopia, zmian nie da sie zapisac. " + Program.BladParametrow));
    }
    else if (!polaczenie.JestUzupelnione)
    {
      wiersze.Add(new WierszStanu(zolty, "Ustawienia importu",
        "Ustawienia sa przechowywane w bazie podmiotu. Do czasu skonfigurowania polaczenia zmiany trafiaja do pliku na tym komputerze i zostana przeniesione do bazy."));
    }
    else
    {
      wiersze.Add(new WierszStanu(zielony, "Ustawienia pliku RCP",
        (string.IsNullOrWhiteSpace(p.Plik.Nazwa) ? "ustawienia domyslne" : p.Plik.Nazwa) +
        ", kodowanie " + p.Plik.KodowaniePliku + ", separator " + p.Plik.Separator));
    }

    // Tu tylko pokazujemy ostatni wynik sprawdzenia licencji.
    var licencja = KontrolaLicencji.Ostatni;
    // Any failure while reading the license settings counts as no key on disk.
    bool licencjaIstniejeNaDysku = false;
    try { licencjaIstniejeNaDysku = UstawieniaLicencji.Wczytaj().KluczZaszyfrowany.Length > 0; }
    catch (System.Exception) { }
    // With a check result, MoznaPracowac decides. Without one, work is blocked only when there is
    // no key on disk and the demo is blocked. For example, no result and a stored key means no
    // block and the text "Licencja zostanie sprawdzona za chwile."
    bool blokadaZLicencji = licencja is not null
      ? !KontrolaLicencji.MoznaPracowac(licencja)
      : !licencjaIstniejeNaDysku && Demo.Zablokowane;
    string opisLicencji = licencja is not null
      ? KontrolaLicencji.Opis(licencja)
      : (licencjaIstniejeNaDysku ? "Licencja zostanie sprawdzona za chwile." : Demo.Opis);
    // The row is red when blocked, green only when the result is Ok, and yellow otherwise. It is
    // titled "Wersja demonstracyjna" only when there is no Ok result and no key on disk.
    wiersze.Add(new WierszStanu(blokadaZLicencji ? czerwony : (licencja?.Ok == true ? zielony : zolty),
      licencja?.Ok == true ? "Licencja" : (licencjaIstniejeNaDysku ? "Licencja" : "Wersja demonstracyjna"), opisLicencji));
    ListaStanu.ItemsSource = wiersze;

    KartaProbny.Visibility = p.TrybProbny ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    // Karta stanu
    KartaStanu.Background = (System.Windows.Media.Brush)FindResource(blokadaZLicencji ? "TloBlad" : "TloInfo");
    TxtStan.Foreground = blokadaZLicencji ? czerwony : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 63, 174));
    // The blocking message needs a check result; without one, the license description is shown.
    TxtStan.Text = blokadaZLicencji && licencja is not null ? KontrolaLicencji.KomunikatBlokady(licencja)
      : opisLicencji;

    // This works because every red row uses the same czerwony brush instance. Red rows only set
    // the tooltip; the license alone decides whether import is enabled.
    bool brakuje = System.Linq.Enumerable.Any(wiersze, w => w.Kolor == czerwony);
    BtnImport.IsEnabled = !blokadaZLicencji;
    BtnImport.ToolTip = brakuje ? "Najpierw uzupelnij pozycje oznaczone na czerwono." : null;
  }

  private void BtnImport_Click(object sender, System.Windows.RoutedEventArgs e) =>
    MainWindow.Instancja?.Przejdz("Import");

  private void BtnUstawienia_Click(object sender, System.Windows.RoutedEventArgs e) =>
    MainWindow.Instancja?.Przejdz("Parametry");

  private void BtnPolaczenie_Click(object sender, System.Windows.RoutedEventArgs e) =>
    MainWindow.Instancja?.Przejdz("Polaczenie");
}
