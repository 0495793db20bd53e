/*
 * Code-behind for a window that runs two month-wide operations through OperacjeMiesiaca: removing
 * hours written by the import over a date range, and building monthly time cards for one month.
 * Each runs first as a preview and then as an execution. Every button ends up in UruchomAsync,
 * which reads the fields, asks for confirmation before an execution, runs the work on its own STA
 * thread and fills the grid and summary. After a clean preview it stores a key of the dates and
 * IDs on screen, and OdswiezPrzyciski enables execution only while the fields still match that
 * key. While _przerwanie is set, an operation is running: it can be cancelled, and the window
 * refuses to close.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GratyfikantNexoRcp.Import;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui;

/// <summary>
/// Dwie operacje na calym miesiacu:
/// 1) zbiorcza EWIDENCJA CZASU PRACY - karty miesieczne dla wszystkich albo wskazanych pracownikow;
/// 2) USUWANIE wpisow wprowadzonych przez program - wylacznie godziny zapisane przez import
///    (opis dnia w ewidencji zaczyna sie od "[Import RCP]"), w podanym okresie, dla wskazanych osob.
///    NIE usuwane: wpisy wprowadzone recznie przez kadry, absencje, wyjatki w planie, dni rozliczone juz
///    wynagrodzeniem.
///
/// Przed kazdym wykonaniem podglad; operacje mozna przerwac w trakcie.
/// </summary>
public partial class OknoMiesiaca : Window
{
    /// <summary>
    /// Key of the last removal preview that finished without a stopping error, or null if there is
    /// none; execution is allowed only while this equals KluczUsuwania().
    /// </summary>
    private string _podgladUsuwaniaDla;
    /// <summary>
    /// Number of entries that preview marked "do usuniecia"; it is shown on the delete button and
    /// in the confirmation question, and is 0 when there is no valid preview.
    /// </summary>
    private int _doUsuniecia;
    /// <summary>
    /// Key of the last clean card preview, compared with KluczKart() to enable saving.
    /// </summary>
    private string _podgladKartDla;
    /// <summary>
    /// Non-null exactly while an operation runs, so it serves as the busy flag for buttons and
    /// closing as well as the cancellation source.
    /// </summary>
    private CancellationTokenSource _przerwanie;
    /// <summary>
    /// Setting the initial values in the constructor fires the change handlers, and this flag makes
    /// OdswiezPrzyciski ignore them until every field is filled.
    /// </summary>
    private bool _ladowanie = true;

    // do Loaded: przy wejsciu w zbiorcza karte miesieczna program od razu liczy nad nia, jak recznie
    // przyciskiem - wynik od razu widac, bez klikania; zapis i usuwanie nadal wylacznie z przycisku
    // (nie robi sie nic trwalego samo z siebie)
    public bool OdRazuPodgladKart { get; set; }
    private const double MinimalnaWysokoscTabeli = 160;

    /// <summary>
    /// Whatever the table needs is taken from the upper part, down to a floor of 120: at a new
    /// height of 500 the upper part may grow to 340, at 250 it is held at 120 instead of 90.
    /// </summary>
    private void Uklad_SizeChanged(object sender, SizeChangedEventArgs e) =>
        GornaCzesc.MaxHeight = Math.Max(120, e.NewSize.Height - MinimalnaWysokoscTabeli);

    /// <param name="tylkoIdRcp">np. "1,2,3" - tylko wymienieni pracownicy; puste = wszyscy</param>
    public OknoMiesiaca(DateTime usunOd, DateTime usunDo, DateTime miesiac, string tylkoIdRcp = "")
    {
        InitializeComponent();
        RozmiarOkna.DopasujDoEkranu(this);

        TxtOpisUsuwania.Text =
            "Usuwane sa WYLACZNIE godziny zapisane przez ten program (opis dnia w ewidencji zaczyna sie od " +
            "\"[Import RCP]\"), z dni od-do wlacznie, dla wybranych osob. NIE sa usuwane: wpisy wprowadzone " +
            "recznie przez kadry, absencje, wyjatki w planie, dni rozliczone juz wynagrodzeniem. Najpierw " +
            "podglad - lista ponizej pokaze kazdy wpis, ktory zniknie.";

        // Month names always come from the pl-PL culture, whatever the UI culture is.
        CmbMiesiac.ItemsSource = Enumerable.Range(1, 12)
            .Select(m => new Opcja<int>(m,
                $"{m:00} - {CultureInfo.GetCultureInfo("pl-PL").DateTimeFormat.GetMonthName(m)}"))
            .ToArray();
        CmbMiesiac.DisplayMemberPath = nameof(Opcja<int>.Opis);

        var rokTeraz = DateTime.Today.Year;
        // The list starts five years before the earlier of the current year and the given year;
        // with both equal to Y it holds Y-5 to Y+2, and with the given year at Y+1 the count
        // becomes 9, so Y-5 to Y+3.
        CmbRok.ItemsSource = Enumerable.Range(
            Math.Min(rokTeraz, miesiac.Year) - 5,
            8 + Math.Max(0, miesiac.Year - rokTeraz)).ToArray();

        DpUsunOd.SelectedDate = usunOd.Date;
        // An end date before the start date is replaced by the start date.
        DpUsunDo.SelectedDate = usunDo.Date < usunOd.Date ? usunOd.Date : usunDo.Date;
        CmbMiesiac.SelectedIndex = miesiac.Month - 1;
        // If the year is not in the list, nothing is selected and Miesiac falls back to the
        // current year.
        CmbRok.SelectedItem = miesiac.Year;
        TxtTylkoId.Text = tylkoIdRcp;
        TxtStan.Text = "W kazdej sekcji najpierw podglad (1), potem wykonanie (2).";
        _ladowanie = false;

        // Only a preview is started automatically; saving and deleting always need a button.
        Loaded += async (_, _) => { if (OdRazuPodgladKart) await UruchomAsync(usuwanie: false, wykonaj: false); };
        Closing += (_, e) =>
        {
            // Closing is refused during an operation; the user has to press Przerwij and wait for
            // it to finish.
            if (_przerwanie != null) e.Cancel = true; // przerwij najpierw
        };
    }

    private DateTime UsunOd => DpUsunOd.SelectedDate ?? DateTime.Today;
    private DateTime UsunDo => DpUsunDo.SelectedDate ?? DateTime.Today;
    /// <summary>
    /// An empty year or month selection falls back to today's year or month, always the first day
    /// of that month.
    /// </summary>
    private DateTime Miesiac =>
        new(CmbRok.SelectedItem is int rok ? rok : DateTime.Today.Year,
            CmbMiesiac.SelectedIndex >= 0 ? CmbMiesiac.SelectedIndex + 1 : DateTime.Today.Month, 1);

    // po co to jest: podglad i polecenie zapisu/usuniecia musza dotyczyc tego SAMEGO zestawu dat i identyfikatorow;
    // przeglad zapamietuje, dla jakiego zestawu zostal wykonany - zmiana okresu lub identyfikatorow odbiera prawo do wykonania
    private string KluczUsuwania() => $"{UsunOd:yyyy-MM-dd}|{UsunDo:yyyy-MM-dd}|{TxtTylkoId.Text.Trim()}";
    /// <summary>
    /// Only outer spaces of the ID text are trimmed, so "1,2" and "2,1" give different keys and
    /// need a new preview.
    /// </summary>
    private string KluczKart() => $"{Miesiac:yyyy-MM}|{TxtTylkoId.Text.Trim()}";

    /// <summary>
    /// Every edit re-checks the buttons, so a preview that no longer matches the fields disables
    /// execution at once.
    /// </summary>
    private void Zmiana_Pola(object sender, TextChangedEventArgs e) => OdswiezPrzyciski();
    private void Zmiana_Daty(object sender, SelectionChangedEventArgs e) => OdswiezPrzyciski();
    private void Zmiana_Miesiaca(object sender, SelectionChangedEventArgs e) => OdswiezPrzyciski();

    /// <summary>Wykonaj aktywne tylko, gdy poprzedzajacy podglad zostal wykonany dla zestawu danych aktualnie obecnego
    /// na ekranie (ten sam okres, te same osoby) i nic nie biegnie w tle.</summary>
    private void OdswiezPrzyciski()
    {
        if (_ladowanie) return;
        var wolne = _przerwanie == null;
        BtnPodgladUsuwania.IsEnabled = BtnCalyMiesiac.IsEnabled = BtnPodgladKart.IsEnabled = wolne;
        var podgladaneTeraz = _podgladUsuwaniaDla == KluczUsuwania();
        // A preview that found nothing to delete also keeps the delete button disabled.
        BtnUsun.IsEnabled = wolne && podgladaneTeraz && _doUsuniecia > 0;
        BtnUsun.Content = podgladaneTeraz && _doUsuniecia > 0
            ? $"2. Usun pokazane wpisy ({_doUsuniecia})"
            : "2. Usun pokazane wpisy";
        BtnZapiszKarty.IsEnabled = wolne && _podgladKartDla == KluczKart();
    }

    private void BtnCalyMiesiac_Click(object sender, RoutedEventArgs e)
    {
        // Both dates are replaced with the bounds OperacjeMiesiaca.Granice returns for the current
        // start date; the change handlers then re-check the buttons.
        var (od, @do) = OperacjeMiesiaca.Granice(UsunOd);
        DpUsunOd.SelectedDate = od;
        DpUsunDo.SelectedDate = @do;
    }

    private async void BtnPodgladUsuwania_Click(object sender, RoutedEventArgs e) =>
        await UruchomAsync(usuwanie: true, wykonaj: false);

    private async void BtnUsun_Click(object sender, RoutedEventArgs e) =>
        await UruchomAsync(usuwanie: true, wykonaj: true);

    private async void BtnPodgladKart_Click(object sender, RoutedEventArgs e) =>
        await UruchomAsync(usuwanie: false, wykonaj: false);

    private async void BtnZapiszKarty_Click(object sender, RoutedEventArgs e) =>
        await UruchomAsync(usuwanie: false, wykonaj: true);

    /// <summary>
    /// This only signals the token; the running work has to notice it, and UruchomAsync cleans up
    /// in its finally block.
    /// </summary>
    private void BtnPrzerwij_Click(object sender, RoutedEventArgs e) => _przerwanie?.Cancel();

    /// <summary>null = wszyscy pracownicy.</summary>
    private HashSet<string> Filtr() =>
        IdentyfikatorPracownika.ZListy(TxtTylkoId.Text, Program.Parametry.Plik.UsunZeraWiodace);

    /// <summary>
    /// Shared path for all four actions: usuwanie picks the operation and wykonaj picks preview or
    /// execution; afterwards it stores or clears the permission for execution.
    /// </summary>
    private async Task UruchomAsync(bool usuwanie, bool wykonaj)
    {
        HashSet<string> filtr;
        // An ID list Filtr cannot parse gives a warning, and nothing starts.
        try { filtr = Filtr(); }
        catch (FormatException ex) { Komunikat.Ostrzezenie(this, ex.Message); return; }

        var od = UsunOd.Date;
        var @do = UsunDo.Date;
        // The date order is checked only for removal, since the cards use just the month.
        if (usuwanie && @do < od)
        {
            Komunikat.Info(this, "Koniec okresu jest wczesniejszy niz poczatek.");
            return;
        }

        var miesiac = Miesiac;
        var zakres = filtr == null
            ? "WSZYSTKICH osob"
            : "ID RCP " + string.Join(", ", filtr.Order());
        var okres = $"{od:dd.MM.yyyy} - {@do:dd.MM.yyyy}";

        if (wykonaj)
        {
            var pytanie = usuwanie
                ? $"Usunac {_doUsuniecia} wpisow godzin zapisanych przez import?\n\nOkres: {okres}\nOsoby: {zakres}\n\n" +
                  "Wpisy reczne kadr i absencje zostaja. Operacji nie da sie cofnac - dni trzeba bedzie zaimportowac ponownie."
                : $"Zapisac zbiorcza ewidencje czasu pracy (karty miesieczne) za {miesiac:MM.yyyy} dla {zakres}?";
            // Answering no returns before anything is locked or started.
            if (!Komunikat.Tak(this, pytanie, null, true)) return;
        }

        // Set before OdswiezPrzyciski so that it disables every action button.
        _przerwanie = new CancellationTokenSource();
        Pasek.Visibility = Visibility.Visible;
        BtnPrzerwij.IsEnabled = true;
        OdswiezPrzyciski();

        // Created on the UI thread, so progress reports from the worker thread update TxtStan on
        // the UI thread.
        var postep = new Progress<string>(t => TxtStan.Text = t);
        // Read here on the UI thread; the worker thread gets only these captured values.
        var parametry = Program.Parametry;
        var polaczenie = Program.Polaczenie;
        var token = _przerwanie.Token;
        Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
            !usuwanie ? $"Karty miesieczne {miesiac:MM.yyyy}: {(wykonaj ? "ZAPIS" : "podglad")}, {zakres}"
                       : $"Usuwanie zapisow z importu {okres}: {(wykonaj ? "WYKONANIE" : "podglad")}, {zakres}");
        try
        {
            // Runs on a separate STA thread, and the await resumes on the UI thread before the
            // controls are touched.
            var wynik = await NaWatkuSta(() => usuwanie
                ? OperacjeMiesiaca.UsunZapisyImportu(od, @do, filtr, wykonaj, parametry, polaczenie, postep, token)
                : OperacjeMiesiaca.KartyMiesieczne(miesiac, filtr, wykonaj, parametry, polaczenie, postep, token));

            Siatka.ItemsSource = new BindingList<PozycjaMiesiaca>(wynik.Pozycje);
            // Distinct workers are counted for the removal preview summary.
            var osoby = wynik.Pozycje.Select(x => x.Pracownik).Distinct().Count();
            var bledy = wynik.Ile("BLAD");
            TxtPodsumowanie.Text = !usuwanie
                ? $"KARTY MIESIECZNE {miesiac:MM.yyyy} ({(wykonaj ? "zapis" : "podglad")}, {zakres}): " +
                  (wykonaj ? $"zapisano {wynik.Ile("zapisana")}" : $"wyliczono {wynik.Ile("wyliczono")}") +
                  $", bledow {bledy}."
                : !wykonaj
                    ? $"PODGLAD ({okres}, {zakres}): do usuniecia {wynik.Ile("do usuniecia")} wpisow dla {osoby} osob" +
                      (bledy > 0 ? $"; {bledy} nie da sie usunac (czerwone)" : "") + ". Nic jeszcze nie zostalo usuniete."
                    : $"USUNIETO {wynik.Ile("usuniety")} wpisow z importu ({okres}, {zakres})" +
                      (bledy > 0 ? $"; nie usunieto {bledy} - patrz czerwone wiersze" : "") + ".";
            TxtPodsumowanie.Text += "  Log: " + Path.GetFileName(wynik.Log);
            TxtStan.Text = wynik.BladPrzerywajacy != null ? "PRZERWANO: " + wynik.BladPrzerywajacy : "Zakonczono.";
            // zapamietaj, dla jakiego okresu i jakich osob wolno teraz wykonac operacje
            var przegladPrzeszedl = !wykonaj && wynik.BladPrzerywajacy == null;
            if (usuwanie)
            {
                _podgladUsuwaniaDla = przegladPrzeszedl ? KluczUsuwania() : null;
                _doUsuniecia = przegladPrzeszedl ? wynik.Ile("do usuniecia") : 0;
            }
            else
            {
                _podgladKartDla = przegladPrzeszedl ? KluczKart() : null;
            }
            if (wynik.BladPrzerywajacy != null)
                Komunikat.Blad(this, "Operacja przerwana:\n" + wynik.BladPrzerywajacy + "\n\nLog: " + wynik.Log);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Blad, $"Operacje na miesiacu: {ex}");
            TxtStan.Text = "BLAD: " + ex.Message;
            Komunikat.Blad(this, "Operacja nie powiodla sie:\n" + ex.Message);
        }
        finally
        {
            // Always runs, putting the window back to idle so the buttons, closing and Przerwij
            // work as when no operation is running.
            _przerwanie.Dispose();
            _przerwanie = null;
            Pasek.Visibility = Visibility.Collapsed;
            BtnPrzerwij.IsEnabled = false;
            OdswiezPrzyciski();
        }
    }

    /// <summary>
    /// Starts a new background STA thread for each call and returns a task that gets its result or
    /// exception. RunContinuationsAsynchronously keeps the awaiting code from running on that
    /// thread, and IsBackground keeps it from holding the process open.
    /// </summary>
    internal static Task<T> NaWatkuSta<T>(Func<T> praca)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watek = new Thread(() =>
        {
            try { tcs.SetResult(praca()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        {
            IsBackground = true,
            Name = "GratyfikantNexoRcp-Sfera",
        };
        watek.SetApartmentState(ApartmentState.STA);
        watek.Start();
        return tcs.Task;
    }
}
