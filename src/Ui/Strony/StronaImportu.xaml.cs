/*
 * Lets the user pick an RCP export file (dialog or drag-and-drop), set a date range and start
 * either a dry-run test or a saving import through ProcesImportu.Wykonaj. Each run first checks
 * the licence in the background, then runs on a dedicated STA thread while the
 * CancellationTokenSource in _przerwanie marks the page as busy and lets the stop button cancel
 * it. The result stays in _wynik and is shown as a summary and a filtered, searchable grid. A
 * clean test stores a fingerprint so the import button and the confirmation prompt can tell
 * whether an import matches what was tested. After a clean import that reaches a month end, the
 * monthly cards window is offered.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GratyfikantNexoRcp.Import;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Licencja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>
/// Ekran importu: plik RCP, okres, test (bez zapisu) i właściwy import, z wynikiem per dzień
/// i raportem Excel. Przebieg idzie na osobnym wątku STA.
/// </summary>
public partial class StronaImportu : UserControl, IStrona
{
    /// <summary>Koniec okresu ostatniego udanego importu - domyślny miesiąc dla przycisku miesiąca.</summary>
    private static DateTime? _ostatniImportMiesiac;

    /// <summary>
    /// Result of the last test or import; it feeds the summary, the grid, the report button and the
    /// import button rule, and is replaced only by the next finished run.
    /// </summary>
    private WynikPrzebiegu? _wynik;
    /// Odcisk ostatniego udanego testu - pozwala rozpoznać, że import idzie z tymi samymi parametrami
    /// na niezmienionym pliku.
    private string? _odciskTestu;
    /// <summary>
    /// Non-null from the moment a run is requested until it ends, so it works as the busy flag for
    /// Zajeta and OdswiezPrzyciski; UruchomAsync creates it and always disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _przerwanie;

    private const double MinimalnaWysokoscTabeli = 150d;

    public bool Zajeta => _przerwanie != null;

    private void Uklad_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The top part gets what is left after reserving 150 for the grid, but never less than
        // 120: a height of 500 gives 350, while a height of 200 gives 120.
        GornaCzesc.MaxHeight = Math.Max(120d, e.NewSize.Height - MinimalnaWysokoscTabeli);
    }

    /// <summary>
    /// True during construction so change handlers fired by setting the initial filter and dates do
    /// nothing until the page is fully set up.
    /// </summary>
    private bool _ladowanie = true;

    public StronaImportu()
    {
        InitializeComponent();
        // The order of these entries must match the indices in the switch in Pokaz: 0 all, 1
        // errors, 2 skipped, 3 with remarks, 4 ready or saved.
        CmbFiltr.ItemsSource = new[] { "wszystkie", "bledy", "pominiete", "z uwagami", "gotowe / zapisane" };
        CmbFiltr.SelectedIndex = 0;
        UstawOkresDomyslny(Program.Parametry);
        TxtStan.Text = "Wybierz plik i okres, potem uruchom test albo od razu import.";
        _ladowanie = false;
        // Called only after _ladowanie is cleared, so the first button state reflects the defaults
        // just set.
        OdswiezPrzyciski();
    }

    public void Odswiez()
    {
        var p = Program.Parametry;
        // The trial-mode line is only a notice; OdswiezPrzyciski is what actually disables the
        // import button in that mode.
        TxtPodpis.Text =
            "Test przechodzi wszystkie etapy (plik, pracownik, umowa i kalendarz, istniejace wpisy, tolerancja, " +
            "walidacja Sfery) bez zapisu. Import mozna uruchomic od razu - przechodzi te same kontrole i zapisuje tylko dni bez bledow. " +
            "Po kazdym tescie i imporcie powstaje raport Excel." +
            (p.TrybProbny ? "\nIMPORT JEST TERAZ ZABLOKOWANY: w ustawieniach importu wlaczony jest tryb probny." : "");
        OdswiezPrzyciski();
    }

    private void UstawOkresDomyslny(ParametryImportu p)
    {
        var dzis = DateTime.Today;
        var mies = new DateTime(dzis.Year, dzis.Month, 1);
        // Current month runs from the 1st to yesterday, e.g. on the 15th it gives the 1st to the
        // 14th; on the 1st, yesterday falls before the month, so the range is the 1st alone. Every
        // other option, CalyPlik included, gives the whole previous month.
        var (od, doDaty) = p.OkresImportu switch
        {
            OkresImportu.BiezacyMiesiac => (mies, dzis.AddDays(-1) < mies ? mies : dzis.AddDays(-1)),
            _ => (mies.AddMonths(-1), mies.AddDays(-1))
        };
        DtOd.SelectedDate = od;
        DtDo.SelectedDate = doDaty;
    }

    private Window? Okno => Window.GetWindow(this);

    // ---------------------------------------------------------------- plik i okres

    private void BtnWybierz_Click(object sender, RoutedEventArgs e)
    {
        var p = Program.Parametry;
        // If the configured folder does not exist, the empty initial directory leaves the choice
        // to the dialog.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Plik eksportu RCP",
            InitialDirectory = Directory.Exists(p.KatalogPlikowRcp) ? p.KatalogPlikowRcp : "",
            Filter = "Pliki RCP (*.csv;*.txt;*.xls;*.xlsx)|*.csv;*.txt;*.xls;*.xlsx|Wszystkie pliki (*.*)|*.*",
        };
        if (dlg.ShowDialog(Okno) == true)
            UstawPlik(dlg.FileName);
    }

    private void UstawPlik(string sciezka)
    {
        var p = Program.Parametry;
        TxtPlik.Text = sciezka;
        // Only in whole-file mode are the dates taken from the file; if ZakresDat yields no range,
        // the pickers keep their previous values.
        if (p.OkresImportu == OkresImportu.CalyPlik)
        {
            var zakres = CzytnikPlikuRcp.ZakresDat(sciezka, p.Plik);
            if (zakres is { } z)
            {
                DtOd.SelectedDate = z.Od;
                DtDo.SelectedDate = z.Do;
            }
        }
    }

    private void Plik_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; marking the event handled stops the control's own
        // drag handling.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Plik_Drop(object sender, DragEventArgs e)
    {
        // Only the first of several dropped files is used.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] pliki && pliki.Length > 0)
            UstawPlik(pliki[0]);
    }

    private void Pola_Zmiana(object sender, RoutedEventArgs e)
    {
        if (!_ladowanie) OdswiezPrzyciski();
    }

    private string Plik => TxtPlik.Text.Trim();

    /// <summary>
    /// Empty pickers fall back to today, and the ID list is parsed with the leading-zero option
    /// from the file parameters, so both feed the fingerprint below.
    /// </summary>
    private UstawieniaPrzebiegu Ustawienia(bool zapis) => new()
    {
        Plik = Plik,
        Od = (DtOd.SelectedDate ?? DateTime.Today).Date,
        Do = (DtDo.SelectedDate ?? DateTime.Today).Date,
        Zapis = zapis,
        TylkoIdRcp = IdentyfikatorPracownika.ZListy(TxtTylkoId.Text, Program.Parametry.Plik.UsunZeraWiodace),
    };

    /// <summary>
    /// True only when a test fingerprint exists, the file exists, both dates are set and the
    /// fingerprint of the current settings in test form equals the stored one, so any change that
    /// alters the fingerprint invalidates the test.
    /// </summary>
    private bool ZgodnyTest()
    {
        if (_odciskTestu is null) return false;
        if (!File.Exists(Plik) || DtOd.SelectedDate is null || DtDo.SelectedDate is null) return false;
        return ProcesImportu.Odcisk(Ustawienia(false), Program.Parametry) == _odciskTestu;
    }

    private void OdswiezPrzyciski()
    {
        // Change handlers can fire while the XAML is still loading, before the button field is
        // assigned.
        if (BtnImportuj is null) return;
        var wolne = _przerwanie == null;
        var zgodny = ZgodnyTest();
        var plik = File.Exists(Plik);
        // Import requires an idle page, an existing file and trial mode off. If a matching test
        // result is on screen, it also needs at least one ready day, so a test that found 0 ready
        // days keeps import off until settings change; without a matching test, import is allowed.
        BtnImportuj.IsEnabled = wolne && plik
            && !Program.Parametry.TrybProbny
            && (zgodny && _wynik is { Zapis: false } ? _wynik.Ile(StatusPozycji.Gotowa) > 0 : true);
        BtnTest.IsEnabled = wolne;
        BtnMiesiac.IsEnabled = wolne;
    }

    // ---------------------------------------------------------------- licencja

    /// Licencja sprawdzana przed każdym przebiegiem. Sprawdzenie idzie w tle, żeby nie blokować okna.
    private async Task<bool> MoznaPracowacAsync()
    {
        TxtStan.Text = "Sprawdzanie licencji...";
        var polaczenie = Program.Polaczenie;
        WynikLicencji licencja;
        try
        {
            // The licence refresh and check run on the thread pool; Demo.Odswiez is called only
            // when the connection is configured.
            licencja = await Task.Run(() =>
            {
                if (polaczenie.JestUzupelnione)
                    Demo.Odswiez(polaczenie, wymusPing: false);
                return KontrolaLicencji.Sprawdz(wymusPing: false);
            });
        }
        catch (Exception e)
        {
            // Any failure of the check is logged, shown and treated as not allowed to work.
            Pomocnik.Log(PoziomLogu.Blad, $"Sprawdzenie licencji przed przebiegiem: {e}");
            Komunikat.Blad(Okno, "Nie udalo sie sprawdzic licencji:\n" + e.Message);
            return false;
        }
        if (KontrolaLicencji.MoznaPracowac(licencja))
            return true;
        TxtStan.Text = "Brak licencji.";
        Komunikat.Ostrzezenie(Okno, KontrolaLicencji.KomunikatBlokady(licencja), "Licencja");
        return false;
    }

    // ---------------------------------------------------------------- przebieg

    private async void BtnTest_Click(object sender, RoutedEventArgs e) => await UruchomAsync(zapis: false);

    private async void BtnImportuj_Click(object sender, RoutedEventArgs e) => await UruchomAsync(zapis: true);

    private void BtnPrzerwij_Click(object sender, RoutedEventArgs e)
    {
        // The token goes into ProcesImportu.Wykonaj; the status text tells the user the stop takes
        // effect after the current day.
        _przerwanie?.Cancel();
        TxtStan.Text = "Przerywanie po biezacym dniu...";
    }

    private async Task UruchomAsync(bool zapis)
    {
        // The checks run in this order and each one returns before _przerwanie is created, so a
        // rejected start leaves the page idle.
        if (!File.Exists(Plik))
        {
            Komunikat.Info(Okno, "Wskaz istniejacy plik RCP.");
            return;
        }
        if (DtOd.SelectedDate is null || DtDo.SelectedDate is null)
        {
            Komunikat.Info(Okno, "Wybierz poczatek i koniec okresu.");
            return;
        }
        if (DtDo.SelectedDate.Value.Date < DtOd.SelectedDate.Value.Date)
        {
            Komunikat.Info(Okno, "Koniec okresu jest wczesniejszy niz poczatek.");
            return;
        }
        if (!Program.Polaczenie.JestUzupelnione)
        {
            Komunikat.Info(Okno, "Najpierw skonfiguruj polaczenie z baza nexo i operatora (zakladka Polaczenie z baza).");
            return;
        }
        var u = Ustawienia(zapis);
        if (zapis)
        {
            // Test counts are quoted only when the shown result is a matching test; otherwise the
            // prompt warns that the import runs untested.
            var pytanie =
                $"Zapisac do ewidencji czasu pracy w bazie {Program.Polaczenie.Baza} ({Program.Polaczenie.Serwer})?\n" +
                $"Plik: {Path.GetFileName(u.Plik)}, okres {u.Od:dd.MM.yyyy} - {u.Do:dd.MM.yyyy}.\n\n" +
                (ZgodnyTest() && _wynik is { Zapis: false }
                    ? $"Test: gotowych do zapisu {_wynik.Ile(StatusPozycji.Gotowa)} dni, " +
                      $"bledow {_wynik.Ile(StatusPozycji.Blad)}, pominietych {_wynik.Ile(StatusPozycji.Pominieta)}.\n"
                    : "IMPORT BEZ TESTU - wynik zobaczysz po zakonczeniu (tabela i raport Excel).\n") +
                "Dni z bledami i pominiete NIE zostana zapisane.\n\n" +
                "Przed pierwszym importem na produkcji zrob kopie bazy.";
            if (!Komunikat.Tak(Okno, pytanie, "Import do Gratyfikanta", true))
                return;
        }

        // Set before the licence check so the page is busy and the buttons are locked while it is
        // awaited; on refusal it is disposed and cleared again.
        _przerwanie = new CancellationTokenSource();
        OdswiezPrzyciski();
        if (!await MoznaPracowacAsync())
        {
            _przerwanie.Dispose();
            _przerwanie = null;
            OdswiezPrzyciski();
            return;
        }
        Pasek.Visibility = Visibility.Visible;
        BtnPrzerwij.IsEnabled = true;
        BtnRaport.IsEnabled = false;
        // Progress created here captures the UI context, so status texts reported from the STA
        // thread are marshalled back to the UI thread.
        var postep = new Progress<string>(t => TxtStan.Text = t);
        // Parameters and connection are read once on the UI thread and handed to the worker.
        var parametry = Program.Parametry;
        var polaczenie = Program.Polaczenie;
        var token = _przerwanie.Token;
        Pomocnik.Log(PoziomLogu.Informacja, $"{(zapis ? "Import" : "Test")} z okna: {u.Plik}, {u.Od:dd.MM.yyyy}-{u.Do:dd.MM.yyyy}");
        try
        {
            // Cały przebieg na dedykowanym wątku STA.
            var wynik = await NaWatkuSta(() => ProcesImportu.Wykonaj(u, parametry, polaczenie, postep, token));
            _wynik = wynik;
            // Only a test with no interrupting error leaves a fingerprint; any import clears it,
            // so the next import shows counts only after a fresh test.
            if (!zapis && wynik.BladPrzerywajacy == null)
                _odciskTestu = wynik.Odcisk;
            if (zapis)
                _odciskTestu = null;
            TxtStan.Text = wynik.BladPrzerywajacy == null
                ? $"{(zapis ? "Import" : "Test")} zakonczony w {wynik.Czas.TotalSeconds:0} s."
                : "PRZERWANO: " + wynik.BladPrzerywajacy;
            Pokaz();
            if (wynik.BladRaportu != null)
                Komunikat.Ostrzezenie(Okno, "Nie udalo sie zapisac raportu Excel:\n" + wynik.BladRaportu + "\n\nWynik jest w tabeli i w logach.");
            if (wynik.BladPrzerywajacy != null)
                Komunikat.Blad(Okno, "Przebieg przerwany:\n" + wynik.BladPrzerywajacy + "\n\nSzczegoly w logu:\n" + wynik.LogSfery);
            else if (zapis)
            {
                // Static, so the month button on any instance of the page defaults to the end of
                // the last successful import.
                _ostatniImportMiesiac = u.Do;
                ZapytajOKarty(u, wynik);
            }
        }
        catch (Exception e)
        {
            Pomocnik.Log(PoziomLogu.Blad, $"Przebieg importu przerwany wyjatkiem: {e}");
            TxtStan.Text = "PRZERWANO: " + e.Message;
            Komunikat.Blad(Okno, "Przebieg przerwany:\n" + e.Message + "\n\nSzczegoly w logu aplikacji.");
        }
        finally
        {
            // Runs after success, an error result or an exception alike; File.Exists returns false
            // for a null path, so with no result the report button stays off.
            _przerwanie?.Dispose();
            _przerwanie = null;
            Pasek.Visibility = Visibility.Collapsed;
            BtnPrzerwij.IsEnabled = false;
            BtnRaport.IsEnabled = File.Exists(_wynik?.Raport);
            OdswiezPrzyciski();
        }
    }

    /// <summary>
    /// Po imporcie obejmującym koniec miesiąca pytanie o wygenerowanie zbiorczej ewidencji
    /// (karty miesięczne). Otwiera się podgląd kart, zapis dopiero po sprawdzeniu.
    /// </summary>
    private void ZapytajOKarty(UstawieniaPrzebiegu u, WynikPrzebiegu w)
    {
        // Last day of the month containing Do, e.g. Do on the 10th of a 30-day month gives the
        // 30th.
        var koniecMies = new DateTime(u.Do.Year, u.Do.Month, 1).AddMonths(1).AddDays(-1);
        // Latest real day among the positions; with none, it is default(DateTime), which always
        // fails the check below.
        var ostatniDzien = w.Pozycje.Where(x => x.Dzien != default).Select(x => x.Dzien).DefaultIfEmpty(default).Max();
        // Prompt only if the period reaches the month end and the data reaches at least three days
        // before it: in a 30-day month a last day of the 27th passes, the 26th does not.
        if (u.Do < koniecMies || ostatniDzien < koniecMies.AddDays(-3))
            return; // okres kończy się w trakcie miesiąca - nie podpowiadamy zamykania
        if (Komunikat.Tak(Okno,
            $"Import obejmuje koniec miesiaca {koniecMies:MM.yyyy} (ostatni dzien w pliku: {ostatniDzien:dd.MM.yyyy}).\n\n" +
            "Wygenerowac zbiorcza ewidencje czasu pracy (karty miesieczne)?\n" +
            "Otworzy sie podglad kart - zapis dopiero po sprawdzeniu.", null, false))
            OtworzMiesiac(u.Od, u.Do, koniecMies, odRazuKarty: true);
    }

    private void BtnMiesiac_Click(object sender, RoutedEventArgs e)
    {
        var od = (DtOd.SelectedDate ?? DateTime.Today).Date;
        var @do = (DtDo.SelectedDate ?? DateTime.Today).Date;
        // The month defaults to the end of the last import, otherwise to the end date in the
        // picker.
        OtworzMiesiac(od, @do, _ostatniImportMiesiac ?? @do, odRazuKarty: false);
    }

    private async void OtworzMiesiac(DateTime od, DateTime @do, DateTime miesiac, bool odRazuKarty)
    {
        // Opening the month window also needs a valid licence; the window is modal, and the
        // buttons are refreshed once it closes.
        if (!await MoznaPracowacAsync()) return;
        var okno = new OknoMiesiaca(od, @do, miesiac, TxtTylkoId.Text.Trim())
        {
            OdRazuPodgladKart = odRazuKarty,
            Owner = Okno,
        };
        okno.ShowDialog();
        OdswiezPrzyciski();
    }

    /// <summary>
    /// Uruchamia pracę na oddzielnym wątku STA i zwraca zadanie kończone jej wynikiem,
    /// więc wątek UI czeka bez blokowania.
    /// </summary>
    private static Task<T> NaWatkuSta<T>(Func<T> praca)
    {
        // Asynchronous continuations keep the awaiting UI code from running inline on the STA
        // thread when SetResult is called.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watek = new Thread(() =>
        {
            try { tcs.SetResult(praca()); }
            catch (Exception e) { tcs.SetException(e); }
        })
        {
            // A background thread does not keep the process alive if the window closes mid-run.
            IsBackground = true,
            Name = "GratyfikantNexoRcp-Sfera",
        };
        watek.SetApartmentState(ApartmentState.STA);
        watek.Start();
        return tcs.Task;
    }

    private void Filtr_Zmiana(object sender, RoutedEventArgs e)
    {
        if (!_ladowanie) Pokaz();
    }

    private void Pokaz()
    {
        if (_wynik is not { } wynik) return;
        // Errors and skips are grouped by status and stage, largest group first, to show where
        // days were lost.
        var problemyWgEtapow = wynik.Pozycje
            .Where(x => x.Status is StatusPozycji.Blad or StatusPozycji.Pominieta)
            .GroupBy(x => (x.Status, x.Etap))
            .OrderByDescending(g => g.Count())
            .Select(g => $"{g.Count()} {(g.Key.Status == StatusPozycji.Blad ? "bledow" : "pominietych")} na etapie {Opisy.Etap(g.Key.Etap)}");
        TxtPodsumowanie.Text =
            $"{(wynik.Zapis ? "IMPORT" : "TEST")}: dni {wynik.Pozycje.Count}" +
            (wynik.Zapis ? $", zapisanych {wynik.Ile(StatusPozycji.Zapisana)}" : $", gotowych do zapisu {wynik.Ile(StatusPozycji.Gotowa)}") +
            $", pominietych {wynik.Ile(StatusPozycji.Pominieta)}, bledow {wynik.Ile(StatusPozycji.Blad)}, " +
            $"z uwagami {wynik.Pozycje.Count(x => x.Uwagi.Count > 0)}" +
            (wynik.PozaOkresem > 0 ? $", poza okresem {wynik.PozaOkresem}" : "") +
            "\n" + string.Join("; ", problemyWgEtapow) +
            (wynik.Raport.Length > 0 ? "\nRaport Excel: " + wynik.Raport : "") +
            "\nLogi techniczne: " + Path.GetFileName(wynik.LogPliku) + ", " + Path.GetFileName(wynik.LogSfery);
        KartaPodsumowania.Visibility = Visibility.Visible;

        // The indices follow the item order set on CmbFiltr in the constructor.
        IEnumerable<PozycjaImportu> widoczne = CmbFiltr.SelectedIndex switch
        {
            1 => wynik.Pozycje.Where(x => x.Status == StatusPozycji.Blad),
            2 => wynik.Pozycje.Where(x => x.Status == StatusPozycji.Pominieta),
            3 => wynik.Pozycje.Where(x => x.Uwagi.Count > 0),
            4 => wynik.Pozycje.Where(x => x.Status is StatusPozycji.Gotowa or StatusPozycji.Zapisana),
            _ => wynik.Pozycje,
        };
        var fraza = TxtSzukaj.Text.Trim();
        // The search phrase filters report rows after the status filter; an empty phrase keeps
        // every row.
        var wiersze = widoczne.Select(WierszRaportu.Z)
            .Where(r => fraza.Length == 0 || r.ZawieraTekst(fraza))
            .ToList();
        Siatka.ItemsSource = wiersze;
        TxtLiczba.Text = $"wierszy: {wiersze.Count}";
    }

    private void BtnRaport_Click(object sender, RoutedEventArgs e)
    {
        // Opens only when the last result has a report path whose file still exists.
        if (_wynik is { Raport: var raport } && File.Exists(raport))
            Pomocnik.OtworzPlik(raport);
    }
}
