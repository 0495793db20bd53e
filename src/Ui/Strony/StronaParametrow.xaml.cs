/*
 * Edits the import settings: it fills WPF controls from a ParametryImportu object, reads them back
 * into a new object, and stores that object only when the user saves. Zaladuj fills every control
 * while _ladowanie is set and keeps a copy of the loaded parameters in _poprzednie. ZFormularza
 * starts from a copy of that baseline, overwrites it with parsed field values, and throws
 * FormatException on the first bad entry. Zmieniono compares the two to detect unsaved edits. The
 * file column grid and the column-number boxes both feed OdswiezKolumny, which renumbers rows and
 * describes what each number points at. Other buttons read sample files, query the database and
 * manage a library of named file settings, but only Zapisz replaces Program.Parametry.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GratyfikantNexoRcp.Baza;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Import;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>Ustawienia importu: jak odczytac plik rejestratora, kolumny, pora nocna, tolerancje
/// i reguly dzialow.</summary>
public partial class StronaParametrow : UserControl, IStrona
{
    /// <summary>
    /// OpenFileDialog filter made of description|pattern pairs: the first pair offers the four
    /// export extensions together, the second offers every file.
    /// </summary>
    private const string FiltrPlikowRcp =
        "Pliki z rejestratora (*.csv;*.txt;*.xls;*.xlsx)|*.csv;*.txt;*.xls;*.xlsx|Wszystkie pliki (*.*)|*.*";

    /// <summary>
    /// Rows of SiatkaKolumn. Each row must have KolumnaZmieniona attached to its PropertyChanged so
    /// that width edits recompute the record length; DodajKolumne and KolumnyZmienione attach it.
    /// </summary>
    private readonly ObservableCollection<WierszKolumny> _kolumny = new();
    /// <summary>
    /// Department rules shown in SiatkaDzialow; ZFormularza rebuilds RegulyDzialow from these rows
    /// in grid order.
    /// </summary>
    private readonly ObservableCollection<WierszDzialu> _dzialy = new();
    /// <summary>
    /// One entry per data item, built once by BudujWyborKolumn. Each entry names the
    /// UstawieniaPliku property it maps to, so UstawPlik and ZFormularza move values by reflection
    /// rather than by position.
    /// </summary>
    private readonly List<WyborKolumny> _wyborKolumn = new();

    /// <summary>Nazwa kolumny z naglowka pliku, w ktorej jest identyfikator pracownika.</summary>
    private readonly TextBox _nazwaId = new();

    /// <summary>Nazwy kolumn z naglowka pliku, po ktorych program moze wskazac kolumne zamiast numeru.</summary>
    private readonly TextBox _nazwaData = new();
    /// <summary>
    /// The entry and exit header-name boxes are created in code, not XAML, and Pozycja places them
    /// in SiatkaWyboru next to their number boxes.
    /// </summary>
    private readonly TextBox _nazwaWejscie = new();
    private readonly TextBox _nazwaWyjscie = new();

    /// <summary>
    /// Baseline of the last loaded or saved parameters. ZFormularza copies it so that properties
    /// without a control on this page keep their value, and Zmieniono diffs the form against it.
    /// </summary>
    private ParametryImportu _poprzednie = new();
    /// <summary>
    /// Name of a settings set taken from the library, the detector or Zapisz jako. ZFormularza
    /// writes it into Plik.Nazwa; null keeps the baseline name. Zaladuj resets it to null.
    /// </summary>
    private string? _nowaNazwaUstawien;
    /// <summary>
    /// Stays false until the constructor has built the column chooser. OdswiezKolumny and Zmieniono
    /// do nothing while it is false.
    /// </summary>
    private bool _gotowy;
    /// <summary>
    /// True only inside Zaladuj's try block, so that Zmieniono reports no change while controls are
    /// being filled.
    /// </summary>
    private bool _ladowanie;

    public StronaParametrow()
    {
        InitializeComponent();
        CmbKodowanie.ItemsSource = Opisy.Kodowania;
        CmbSeparator.ItemsSource = new[] { "auto", ";", ",", "tab", "|" };
        KolZrodlo.ItemsSource = Opisy.ZrodlaGodzin.Select(o => o.Opis).ToArray();
        SiatkaKolumn.ItemsSource = _kolumny;
        SiatkaDzialow.ItemsSource = _dzialy;
        // Rows the DataGrid adds itself arrive through this event, which is how they get their
        // width handler.
        _kolumny.CollectionChanged += KolumnyZmienione;
        // Must run before Zaladuj, because UstawPlik writes into the number boxes that this call
        // creates.
        BudujWyborKolumn();
        OpiszMiejsceUstawien();
        TxtPodkatalogiLogow.Text = "Podkatalogi w " + Sciezki.KatalogLogow + ":\n" +
            "  zmiany_konfiguracji - kazda zmiana parametrow i polaczenia\n" +
            "  import_pliku - wczytanie i kontrola pliku (plik na kazdy przebieg)\n" +
            "  zapis_sfera - zapis do Gratyfikanta (plik na kazdy przebieg)\n" +
            "  aplikacja - uruchomienia, testy polaczenia, bledy";
        // Set before the first Zaladuj so that its closing OdswiezKolumny actually runs and
        // numbers the loaded columns.
        _gotowy = true;
        Zaladuj(Program.Parametry);
    }

    /// <summary>
    /// Owner window for every dialog on this page; it is null while the control is not attached to
    /// a window.
    /// </summary>
    private System.Windows.Window? Okno => System.Windows.Window.GetWindow(this);

    /// <summary>
    /// Chooses the storage message from Polaczenie.JestUzupelnione. It is called again in Odswiez,
    /// so the text follows later connection changes.
    /// </summary>
    private void OpiszMiejsceUstawien() =>
        TxtPlikParametrow.Text = Polaczenie.JestUzupelnione
            ? $"Ustawienia sa przechowywane w bazie {Polaczenie.Baza} " +
              "(tabela dbo.PBS_GratyfikantNexoRcp_Konfiguracja) - zostaja po reinstalacji programu i na innym komputerze."
            : $"Brak polaczenia z baza - ustawienia sa zapisywane w pliku {Sciezki.PlikParametrow} " +
              "i zostana przeniesione do bazy podmiotu po skonfigurowaniu polaczenia.";

    private static Pbs.Wspolne.Konfiguracja.PolaczenieMssql Polaczenie => Program.Polaczenie;

    /// <summary>
    /// On each page visit the form is reloaded from Program.Parametry only when there are no
    /// unsaved edits, so the user's work survives switching pages. The library list is refreshed
    /// every time and keeps the current selection.
    /// </summary>
    public void Odswiez()
    {
        OpiszMiejsceUstawien();
        if (!Zmieniono())
        {
            Zaladuj(Program.Parametry);
        }

        OdswiezZapisane(null);
    }

    /// <summary>
    /// Leaving is allowed without a question when nothing changed. An unparsable field counts as a
    /// change (see Zmieniono), so in that case the user is asked.
    /// </summary>
    public bool MoznaOpuscic() =>
        !Zmieniono() || Komunikat.Tak(Okno, "Sa niezapisane zmiany w ustawieniach importu. " +
                                            "Opuscic strone bez zapisywania?");

    /// <summary>
    /// Fills every control from p and makes p the new baseline. The try/finally clears _ladowanie
    /// even if a setter throws.
    /// </summary>
    private void Zaladuj(ParametryImportu p)
    {
        _ladowanie = true;
        try
        {
            // The baseline is taken before the controls are filled, so Zmieniono compares later
            // edits against exactly what was loaded.
            _poprzednie = PlikJson.Kopia(p);
            _nowaNazwaUstawien = null;
            TxtWynik.Text = "";
            TxtPowod.Text = "";

            TxtKatalog.Text = p.KatalogPlikowRcp;
            Opisy.Wypelnij(CmbOkres, Opisy.OkresyImportu, p.OkresImportu);
            Opisy.Wypelnij(CmbZrodloDomyslne, Opisy.ZrodlaGodzin, p.DomyslneZrodloGodzin);
            Opisy.Wypelnij(CmbIstniejacyWpis, Opisy.IstniejaceWpisy, p.IstniejacyWpisWEcp);

            // wczytajKolumny is true so the column grid is replaced even when the loaded column
            // list is empty.
            UstawPlik(p.Plik, wczytajKolumny: true);

            _dzialy.Clear();
            // Each rule becomes a grid row. The hour source is shown as its description text,
            // matching the KolZrodlo combo items, and ZFormularza turns it back with
            // Opisy.ZrodloZOpisu.
            foreach (var r in p.RegulyDzialow)
            {
                _dzialy.Add(new WierszDzialu
                {
                    Dzial = r.NazwaDzialu,
                    Zrodlo = Opisy.Opis(r.ZrodloGodzin),
                    Uwagi = r.Uwagi,
                    TolWejscie = r.TolerancjaWejscieWlaczona,
                    TolWejscieMin = r.TolerancjaWejscieMin,
                    TolWyjscie = r.TolerancjaWyjscieWlaczona,
                    TolWyjscieMin = r.TolerancjaWyjscieMin
                });
            }

            TxtNocneOd.Text = p.GodzinyNocneOd;
            TxtNocneDo.Text = p.GodzinyNocneDo;
            ChkTolerancjaWejscie.IsChecked = p.TolerancjaWejscieWlaczona;
            TxtTolerancjaPrzed.Text = p.TolerancjaPrzedZmianaMin.ToString();
            ChkTolerancjaWyjscie.IsChecked = p.TolerancjaWyjscieWlaczona;
            TxtTolerancjaPo.Text = p.TolerancjaPoZmianieMin.ToString();
            ChkZaokraglaj.IsChecked = p.ZaokraglajDoMinut;
            TxtMaksObecnosc.Text = p.MaksymalnaObecnoscGodz.ToString();
            TxtZgodnosc.Text = p.MinimalnaZgodnoscZeZmianaProc.ToString();
            TxtPoleIdRcp.Text = p.NazwaPolaWlasnegoIdRcp;
            // The combo is set by text, so a stored column name that is not in its current item
            // list still shows.
            CmbKolumnaPola.Text = p.KolumnaPolaWlasnegoIdRcp;
            ChkCywilnoprawne.IsChecked = p.UwzgledniajUmowyCywilnoprawne;
            TxtProgBrakow.Text = p.ProgPowtarzajacychSieBrakowOdbic.ToString();
            TxtRoznicaRzeczywisty.Text = p.DopuszczalnaRoznicaCzasuRzeczywistegoMin.ToString();
            ChkTrybProbny.IsChecked = p.TrybProbny;
            TxtDniLogow.Text = p.DniPrzechowywaniaLogow.ToString();
        }
        finally
        {
            _ladowanie = false;
        }

        // Runs after _ladowanie is cleared; the library list keeps its current selection.
        OdswiezZapisane(null);
        OdswiezKolumny();
    }

    /// <summary>Wypelnia formularz opisu pliku - z ustawien albo z zestawu z biblioteki.</summary>
    private void UstawPlik(UstawieniaPliku u, bool wczytajKolumny)
    {
        // Unlike Zaladuj, this method leaves the baseline alone, so loading a library set shows up
        // in Zmieniono as an unsaved change.
        TxtNazwaUstawien.Text = $"Aktywne ustawienia pliku: \"{u.Nazwa}\"";
        CmbKodowanie.Text = u.KodowaniePliku;
        TxtFormatDaty.Text = u.FormatDaty;
        TxtFormatDatyIGodziny.Text = u.FormatDatyIGodziny;
        TxtFormatGodziny.Text = u.FormatGodziny;
        CmbSeparator.Text = u.Separator;
        // Clamps to 0..1000, the same range ZFormularza enforces, so a stored out-of-range value
        // shows clamped instead of failing later. For example, a stored -3 shows as 0.
        TxtPominWiersze.Text = Math.Clamp(u.PominWiersze, 0, 1000).ToString();
        TxtWierszNaglowka.Text = Math.Clamp(u.WierszNaglowka, 0, 1000).ToString();
        ChkKontrolaSzerokosci.IsChecked = u.KontrolujSzerokosc;
        ChkUsunZera.IsChecked = u.UsunZeraWiodace;
        TxtArkusz.Text = u.ArkuszExcel;
        TxtDodatkoweOdbicia.Text = u.KolumnyDodatkowychOdbic;
        _nazwaId.Text = u.NazwaKolumnyIdPracownika;
        _nazwaData.Text = u.NazwaKolumnyDaty;
        _nazwaWejscie.Text = u.NazwaKolumnyWejscia;
        _nazwaWyjscie.Text = u.NazwaKolumnyWyjscia;

        // When the call comes from the library or the detector (wczytajKolumny false), an empty
        // column list keeps the current grid; Zaladuj always replaces it.
        if (wczytajKolumny || u.KolumnyPliku.Count > 0)
        {
            WypelnijKolumny(u.KolumnyPliku);
        }

        // Each Wlasciwosc must name an existing int property of UstawieniaPliku; the cast and the
        // null-forgiving operator assume this.
        foreach (var w in _wyborKolumn)
        {
            w.Numer.Text = ((int)typeof(UstawieniaPliku).GetProperty(w.Wlasciwosc)!.GetValue(u)!).ToString();
        }

        OdswiezKolumny();
    }

    /// <summary>
    /// Trims and parses the text; min and max are inclusive. Failure throws FormatException
    /// labelled with the field name, which Zapisz shows to the user. For example, " 12 " with
    /// 0..1000 gives 12, and "1001" throws.
    /// </summary>
    private static int Liczba(TextBox pole, string nazwa, int min, int max)
    {
        if (!int.TryParse(pole.Text.Trim(), out var wartosc) || wartosc < min || wartosc > max)
        {
            throw new FormatException($"{nazwa}: wpisz liczbe od {min} do {max}.");
        }

        return wartosc;
    }

    /// <summary>
    /// Minute fields have only a lower bound of 0; any larger whole number is accepted.
    /// </summary>
    private static int Minuty(TextBox pole, string nazwa)
    {
        if (!int.TryParse(pole.Text.Trim(), out var wartosc) || wartosc < 0)
        {
            throw new FormatException($"{nazwa}: wpisz liczbe minut (0 albo wiecej).");
        }

        return wartosc;
    }

    /// <summary>Liczba minut z pola albo 15, gdy pole jest puste lub niepoprawne.</summary>
    internal static int MinutyLubDomyslne(TextBox pole)
    {
        if (!int.TryParse(pole.Text.Trim(), out var wartosc) || wartosc < 0)
        {
            return 15;
        }

        return wartosc;
    }

    /// <summary>
    /// Returns the parsed time re-formatted with ParametryImportu.FormatGodziny, so the stored text
    /// follows that format whatever spelling SprobujOdczytacGodzine accepted.
    /// </summary>
    private static string Godzina(TextBox pole, string nazwa)
    {
        if (!ParametryImportu.SprobujOdczytacGodzine(pole.Text.Trim(), out var czas))
        {
            throw new FormatException($"{nazwa}: wpisz godzine w formacie GG:MM (np. 22:00).");
        }

        return czas.ToString(ParametryImportu.FormatGodziny);
    }

    /// <summary>
    /// A cell still in edit mode is committed first so that its value is included. Numbers come
    /// from list position, starting at 1, not from the rows' Nr values.
    /// </summary>
    private List<KolumnaPliku> KolumnyZSiatki()
    {
        SiatkaKolumn.CommitEdit(DataGridEditingUnit.Row, true);
        return _kolumny.Select((w, i) => new KolumnaPliku
        {
            Numer = i + 1,
            Kod = w.Kod,
            Szerokosc = w.Szer,
            Opis = w.Opis
        }).ToList();
    }

    /// <summary>
    /// Builds a complete ParametryImportu from the controls. The first invalid number or time
    /// throws and stops the build, so the user sees one error at a time, in the order of the reads
    /// below.
    /// </summary>
    private ParametryImportu ZFormularza()
    {
        // Both grids are committed so that a pending cell edit is not lost.
        SiatkaDzialow.CommitEdit(DataGridEditingUnit.Row, true);
        SiatkaKolumn.CommitEdit(DataGridEditingUnit.Row, true);

        // Starts from a copy of the baseline, so any property this page has no control for keeps
        // its saved value.
        var p = PlikJson.Kopia(_poprzednie);
        p.KatalogPlikowRcp = TxtKatalog.Text;
        p.Plik.KodowaniePliku = CmbKodowanie.Text;
        p.OkresImportu = Opisy.Wybrana<OkresImportu>(CmbOkres);
        p.Plik.FormatDaty = TxtFormatDaty.Text;
        p.Plik.FormatDatyIGodziny = TxtFormatDatyIGodziny.Text;
        p.Plik.FormatGodziny = TxtFormatGodziny.Text;
        p.Plik.Separator = CmbSeparator.Text;
        p.Plik.PominWiersze = Liczba(TxtPominWiersze, "Pomin pierwsze wiersze", 0, 1000);
        p.Plik.WierszNaglowka = Liczba(TxtWierszNaglowka, "Numer wiersza z nazwami kolumn", 0, 1000);
        p.Plik.KontrolujSzerokosc = ChkKontrolaSzerokosci.IsChecked == true;
        p.Plik.UsunZeraWiodace = ChkUsunZera.IsChecked == true;
        p.Plik.ArkuszExcel = TxtArkusz.Text;
        p.Plik.KolumnyDodatkowychOdbic = TxtDodatkoweOdbicia.Text;
        p.Plik.NazwaKolumnyIdPracownika = _nazwaId.Text;
        p.Plik.NazwaKolumnyDaty = _nazwaData.Text;
        p.Plik.NazwaKolumnyWejscia = _nazwaWejscie.Text;
        p.Plik.NazwaKolumnyWyjscia = _nazwaWyjscie.Text;

        // Without a pending library or save-as name, the baseline name stays.
        if (_nowaNazwaUstawien is not null)
        {
            p.Plik.Nazwa = _nowaNazwaUstawien;
        }

        p.Plik.KolumnyPliku = KolumnyZSiatki();

        // Required items accept 1..999. Optional items also accept 0, which OdswiezKolumny shows
        // as unused.
        foreach (var w in _wyborKolumn)
        {
            typeof(UstawieniaPliku).GetProperty(w.Wlasciwosc)!.SetValue(p.Plik,
                Liczba(w.Numer, "Numer kolumny w pliku", w.Wymagana ? 1 : 0, 999));
        }

        p.KolumnaPolaWlasnegoIdRcp = CmbKolumnaPola.Text;

        p.GodzinyNocneOd = Godzina(TxtNocneOd, "Pora nocna od");
        p.GodzinyNocneDo = Godzina(TxtNocneDo, "Pora nocna do");
        p.TolerancjaWejscieWlaczona = ChkTolerancjaWejscie.IsChecked == true;
        p.TolerancjaPrzedZmianaMin = Minuty(TxtTolerancjaPrzed, "Tolerancja ogolna na wejsciu");
        p.TolerancjaWyjscieWlaczona = ChkTolerancjaWyjscie.IsChecked == true;
        p.TolerancjaPoZmianieMin = Minuty(TxtTolerancjaPo, "Tolerancja ogolna na wyjsciu");
        p.ZaokraglajDoMinut = ChkZaokraglaj.IsChecked == true;
        p.MaksymalnaObecnoscGodz = Liczba(TxtMaksObecnosc, "Maksymalna obecnosc", 8, 24);
        p.MinimalnaZgodnoscZeZmianaProc = Liczba(TxtZgodnosc, "Minimalna zgodnosc ze zmiana", 0, 100);
        p.DomyslneZrodloGodzin = Opisy.Wybrana<ZrodloGodzin>(CmbZrodloDomyslne);
        // The department list is rebuilt entirely from the grid rows, in grid order; a deleted row
        // simply disappears.
        p.RegulyDzialow = _dzialy.Select(w => new RegulaDzialu
        {
            NazwaDzialu = w.Dzial,
            ZrodloGodzin = Opisy.ZrodloZOpisu(w.Zrodlo),
            Uwagi = w.Uwagi,
            TolerancjaWejscieWlaczona = w.TolWejscie,
            TolerancjaWejscieMin = w.TolWejscieMin,
            TolerancjaWyjscieWlaczona = w.TolWyjscie,
            TolerancjaWyjscieMin = w.TolWyjscieMin
        }).ToList();

        p.NazwaPolaWlasnegoIdRcp = TxtPoleIdRcp.Text;
        p.UwzgledniajUmowyCywilnoprawne = ChkCywilnoprawne.IsChecked == true;
        p.ProgPowtarzajacychSieBrakowOdbic = Liczba(TxtProgBrakow, "Braki odbic do zgloszenia", 1, 31);
        p.DopuszczalnaRoznicaCzasuRzeczywistegoMin = Liczba(TxtRoznicaRzeczywisty, "Dopuszczalna roznica czasu", 0, 60);
        p.TrybProbny = ChkTrybProbny.IsChecked == true;
        p.IstniejacyWpisWEcp = Opisy.Wybrana<IstniejacyWpisEcp>(CmbIstniejacyWpis);
        p.DniPrzechowywaniaLogow = Liczba(TxtDniLogow, "Przechowuj dzienniki", 30, 3650);

        p.Uporzadkuj();
        return p;
    }

    /// <summary>
    /// Returns false before the page is built or while loading. Otherwise it reports whether
    /// PlikJson.Roznice finds any difference. A parse error counts as a change, so leaving or
    /// undoing asks the user.
    /// </summary>
    private bool Zmieniono()
    {
        if (!_gotowy || _ladowanie)
        {
            return false;
        }

        try
        {
            return PlikJson.Roznice(_poprzednie, ZFormularza()).Count > 0;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Saving passes three gates in order: the form must parse, Waliduj must return no errors, and
    /// switching trial mode off must be confirmed. Only then are the parameters stored and
    /// published.
    /// </summary>
    private void BtnZapisz_Click(object sender, RoutedEventArgs e)
    {
        ParametryImportu p;
        try
        {
            p = ZFormularza();
        }
        catch (FormatException ex)
        {
            Komunikat.Bledy(Okno, "Parametry nie zostaly zapisane:", new[] { ex.Message });
            return;
        }

        var bledy = p.Waliduj();
        if (bledy.Count > 0)
        {
            Komunikat.Bledy(Okno, "Parametry nie zostaly zapisane:", bledy);
            return;
        }

        // The confirmation appears only when the baseline had TrybProbny on and the form has it
        // off.
        if (_poprzednie.TrybProbny && !p.TrybProbny &&
            !Komunikat.Tak(Okno, "Wylaczasz tryb probny - kolejny import bedzie zapisywal dane w ewidencji czasu " +
                                 "pracy w Gratyfikancie.\n\nKontynuowac?", null, true))
        {
            return;
        }

        try
        {
            // ZapiszParametry receives the old and new parameters plus the reason text and returns
            // a count, which drives the message below. The baseline moves only after this
            // succeeds, so a failed save leaves the form marked as changed.
            var liczba = MagazynKonfiguracji.ZapiszParametry(_poprzednie, p, TxtPowod.Text);
            Program.Parametry = p;
            Program.StanParametrow = StanWczytania.Wczytano;
            _poprzednie = PlikJson.Kopia(p);
            TxtPowod.Text = "";

            TxtWynik.Foreground = Pomocnik.Kolor(KolorKomunikatu.Sukces);
            TxtWynik.Text = liczba == 0 ? "Brak zmian - nic nie zapisano." : $"Zapisano. Zmienionych wartosci: {liczba}.";
            if (liczba > 0)
            {
                // Other parts of the program are notified only when at least one value changed.
                Powiadomienia.ZglosZmianeKonfiguracji();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Pomocnik.Log(PoziomLogu.Blad, $"Zapis parametrow nie powiodl sie: {ex}");
            TxtWynik.Foreground = Pomocnik.Kolor(KolorKomunikatu.Blad);
            TxtWynik.Text = "Nie udalo sie zapisac parametrow: " + ex.Message;
        }
    }

    /// <summary>
    /// Reloads Program.Parametry, which equals the baseline after a successful save. It asks first
    /// only if Zmieniono reports edits.
    /// </summary>
    private void BtnCofnij_Click(object sender, RoutedEventArgs e)
    {
        if (Zmieniono() && !Komunikat.Tak(Okno, "Przywrocic wszystkie pola do ostatnio zapisanych wartosci? " +
                                                "Wprowadzone zmiany zostana utracone."))
        {
            return;
        }

        Zaladuj(Program.Parametry);
    }

    /// <summary>
    /// The typed folder is used as the starting point only when it exists.
    /// </summary>
    private void BtnKatalog_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Katalog z plikami eksportu z rejestratora" };
        if (Directory.Exists(TxtKatalog.Text))
        {
            dialog.InitialDirectory = TxtKatalog.Text;
        }

        if (dialog.ShowDialog(Okno) == true)
        {
            TxtKatalog.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled; callers then stop.
    /// </summary>
    private string? WybierzPlik(string tytul)
    {
        var dialog = new OpenFileDialog { Title = tytul, Filter = FiltrPlikowRcp };
        if (Directory.Exists(TxtKatalog.Text))
        {
            dialog.InitialDirectory = TxtKatalog.Text;
        }

        return dialog.ShowDialog(Okno) == true ? dialog.FileName : null;
    }

    private void BtnOtworzLogi_Click(object sender, RoutedEventArgs e) => Pomocnik.OtworzKatalog(Sciezki.KatalogLogow);

    /// <summary>
    /// Toggling width control switches OdswiezKolumny between plain numbers and descriptions looked
    /// up in the column list.
    /// </summary>
    private void ChkKontrolaSzerokosci_Click(object sender, RoutedEventArgs e) => OdswiezKolumny();

    /// <summary>
    /// A new department row starts with the currently selected default hour source and the general
    /// tolerance settings.
    /// </summary>
    private void SiatkaDzialow_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
    {
        if (e.NewItem is not WierszDzialu w)
        {
            return;
        }

        if (CmbZrodloDomyslne.SelectedItem is Opcja<ZrodloGodzin> zrodlo)
        {
            w.Zrodlo = zrodlo.Opis;
        }

        UstawTolerancjeOgolna(w);
    }

    /// <summary>
    /// Uses MinutyLubDomyslne, so an invalid general tolerance field gives 15 instead of blocking
    /// the new row.
    /// </summary>
    private void UstawTolerancjeOgolna(WierszDzialu w)
    {
        w.TolWejscie = ChkTolerancjaWejscie.IsChecked == true;
        w.TolWejscieMin = MinutyLubDomyslne(TxtTolerancjaPrzed);
        w.TolWyjscie = ChkTolerancjaWyjscie.IsChecked == true;
        w.TolWyjscieMin = MinutyLubDomyslne(TxtTolerancjaPo);
    }

    /// <summary>
    /// The button stays disabled and the wait cursor stays on for the whole query; both are
    /// restored in finally, including after an error.
    /// </summary>
    private async void BtnPobierzDzialy_Click(object sender, RoutedEventArgs e)
    {
        if (!Polaczenie.JestUzupelnione)
        {
            Komunikat.Info(Okno, "Najpierw skonfiguruj polaczenie z baza nexo (zakladka Polaczenie z baza).");
            return;
        }

        BtnPobierzDzialy.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var dzialy = await ZapytaniaNexo.PobierzDzialyAsync(Polaczenie, CancellationToken.None);
            SiatkaDzialow.CommitEdit(DataGridEditingUnit.Row, true);
            // Grid names are trimmed and compared case-insensitively in the current culture. A
            // department is added only if its name is non-empty and not already present, and
            // existing rows are never modified.
            var obecne = _dzialy.Select(w => w.Dzial.Trim()).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            // The source for added rows comes from the default-source combo.
            var zrodlo = Opisy.Opis(Opisy.Wybrana<ZrodloGodzin>(CmbZrodloDomyslne));
            var dopisane = 0;
            foreach (var d in dzialy.Where(d => d.Nazwa.Length > 0 && !obecne.Contains(d.Nazwa)))
            {
                var wiersz = new WierszDzialu
                {
                    Dzial = d.Nazwa,
                    Zrodlo = zrodlo,
                    Uwagi = d.LiczbaUmow > 0 ? $"umow w bazie: {d.LiczbaUmow}" : "brak umow z tym dzialem"
                };
                UstawTolerancjeOgolna(wiersz);
                _dzialy.Add(wiersz);
                dopisane++;
            }

            // Grid names with no match in the database are only reported, sorted, never removed;
            // the user fixes or deletes them.
            var wBazie = dzialy.Select(d => d.Nazwa).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            var nieaktualne = obecne.Where(n => n.Length > 0 && !wBazie.Contains(n))
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            Pomocnik.Log(PoziomLogu.Informacja, $"Pobrano dzialy z bazy: {dzialy.Count}, dopisano do listy: {dopisane}, " +
                                          $"na liscie bez odpowiednika w bazie: {nieaktualne.Count}");
            Komunikat.Info(Okno,
                $"Dzialow w Gratyfikancie: {dzialy.Count}. Dopisano do tabeli: {dopisane}. " +
                "Ustawienia dzialow juz wpisanych nie zostaly zmienione.\n\n" +
                (nieaktualne.Count == 0
                    ? ""
                    : "W tabeli sa dzialy, ktorych nie ma juz w Gratyfikancie (zmieniona nazwa albo usuniety dzial) - " +
                      "popraw nazwe albo usun wiersz:\n  " + string.Join("\n  ", nieaktualne) + "\n\n") +
                "Ustaw sposob liczenia czasu i tolerancje dzialow, a potem zapisz ustawienia.");
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            Pomocnik.Log(PoziomLogu.Blad, "Pobieranie dzialow nie powiodlo sie: " + ex.Message);
            Komunikat.Blad(Okno, "Nie udalo sie pobrac dzialow:\n" + ex.Message);
        }
        finally
        {
            BtnPobierzDzialy.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    private async void BtnPobierzPola_Click(object sender, RoutedEventArgs e)
    {
        if (!Polaczenie.JestUzupelnione)
        {
            Komunikat.Info(Okno, "Najpierw skonfiguruj polaczenie z baza nexo (zakladka Polaczenie z baza).");
            return;
        }

        BtnPobierzPola.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The typed text is saved before the item list is replaced and written back
            // afterwards, so the user's entry is kept.
            var kolumny = await ZapytaniaNexo.PobierzKolumnyPolWlasnychPracownikaAsync(Polaczenie, CancellationToken.None);
            var wpisana = CmbKolumnaPola.Text;
            CmbKolumnaPola.ItemsSource = kolumny.Select(k => k.Nazwa).ToList();
            CmbKolumnaPola.Text = wpisana;
            TxtKolumnyPol.Text = kolumny.Count == 0
                ? "W bazie nie ma zaawansowanych pol wlasnych pracownika - zaloz pole w Gratyfikancie."
                : "Kolumny w bazie " + Polaczenie.Baza + ":\n" + string.Join("\n", kolumny.Select(k =>
                    $"  {k.Nazwa} ({k.Typ}): wypelnionych {k.Wypelnionych}" +
                    (k.Przyklady.Length > 0 ? ", np. " + k.Przyklady : "")));

            // Picks a column automatically only when the box is empty and exactly one column has
            // type int; Single cannot throw here because that count is one.
            if (string.IsNullOrWhiteSpace(wpisana) && kolumny.Count(k => k.Typ == "int") == 1)
            {
                CmbKolumnaPola.Text = kolumny.Single(k => k.Typ == "int").Nazwa;
            }

            Pomocnik.Log(PoziomLogu.Informacja, "Kolumny pol wlasnych pracownika:\n" + TxtKolumnyPol.Text);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            Pomocnik.Log(PoziomLogu.Blad, "Pobieranie kolumn pol wlasnych nie powiodlo sie: " + ex.Message);
            Komunikat.Blad(Okno, "Nie udalo sie pobrac kolumn pol wlasnych:\n" + ex.Message);
        }
        finally
        {
            BtnPobierzPola.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>Buduje tabelke wyboru kolumn: numer kolumny pliku dla kazdej danej, opcjonalnie nazwa z naglowka.</summary>
    private void BudujWyborKolumn()
    {

        // Each data item occupies one auto-height row of SiatkaWyboru.
        void DodajWiersz() => SiatkaWyboru.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void Umiesc(UIElement element, int wiersz, int kolumna)
        {
            Grid.SetRow(element, wiersz);
            Grid.SetColumn(element, kolumna);
            SiatkaWyboru.Children.Add(element);
        }

        TextBlock Naglowek(string tekst) => new()
        {
            Text = tekst,
            FontSize = 11,
            Foreground = (Brush)FindResource("TekstSlaby"),
            Margin = new Thickness(0, 0, 8, 4)
        };

        // Adds one grid row: a label, a number box, an optional header-name box and a description.
        // A new WyborKolumny ties the property name to these controls. Typing a number refreshes
        // every description.
        void Pozycja(string wlasciwosc, string etykieta, bool wymagana, TextBox? nazwa)
        {
            DodajWiersz();
            // The new row's index is the last row, since DodajWiersz has just appended it.
            var wiersz = SiatkaWyboru.RowDefinitions.Count - 1;
            var numer = new TextBox
            {
                Width = 56,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 3, 8, 3)
            };
            var opis = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0)
            };
            numer.TextChanged += (_, _) => OdswiezKolumny();

            Umiesc(new TextBlock
            {
                Text = etykieta,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0)
            }, wiersz, 0);
            Umiesc(numer, wiersz, 1);
            // Only the four required items get a header-name box; the others take a number only.
            if (nazwa is not null)
            {
                nazwa.Width = 150;
                nazwa.HorizontalAlignment = HorizontalAlignment.Left;
                nazwa.Margin = new Thickness(0, 3, 8, 3);
                Umiesc(nazwa, wiersz, 2);
            }

            Umiesc(opis, wiersz, 3);
            _wyborKolumn.Add(new WyborKolumny(wlasciwosc, numer, opis, wymagana));
        }

        // The header row must be added first so that item rows start at index 1 and match the rows
        // Pozycja computes.
        DodajWiersz();
        Umiesc(Naglowek("Do czego sluzy kolumna"), 0, 0);
        Umiesc(Naglowek("Numer"), 0, 1);
        Umiesc(Naglowek("Albo nazwa z naglowka"), 0, 2);
        Umiesc(Naglowek("Wskazana kolumna"), 0, 3);
        // These property names must match int properties of UstawieniaPliku, because UstawPlik and
        // ZFormularza read and write them by reflection.
        Pozycja("KolumnaIdPracownika", "Identyfikator pracownika (pole wlasne w nexo)", true, _nazwaId);
        Pozycja("KolumnaDaty", "Data dnia", true, _nazwaData);
        Pozycja("KolumnaWejscia", "Wejscie", true, _nazwaWejscie);
        Pozycja("KolumnaWyjscia", "Wyjscie", true, _nazwaWyjscie);
        Pozycja("KolumnaRozpoczeciaPracy", "Rozpoczecie pracy", false, null);
        Pozycja("KolumnaZakonczeniaPracy", "Zakonczenie pracy", false, null);
        Pozycja("KolumnaAbsencji", "Absencja (kod)", false, null);
        Pozycja("KolumnaCzasuRzeczywistego", "Czas rzeczywisty (kontrola)", false, null);
        Pozycja("KolumnaNazwiska", "Nazwisko (kontrola z kartoteka)", false, null);
    }

    /// <summary>
    /// Replaces all grid rows. CollectionChanged is detached during the refill so that Clear and
    /// each Add do not each queue a background refresh. Old rows lose their width handler, new rows
    /// get it through DodajKolumne, and one OdswiezKolumny runs at the end.
    /// </summary>
    private void WypelnijKolumny(IEnumerable<KolumnaPliku> kolumny)
    {
        _kolumny.CollectionChanged -= KolumnyZmienione;
        try
        {
            foreach (var w in _kolumny)
            {
                w.PropertyChanged -= KolumnaZmieniona;
            }

            _kolumny.Clear();
            foreach (var k in kolumny)
            {
                DodajKolumne(new WierszKolumny { Nr = k.Numer, Kod = k.Kod, Szer = k.Szerokosc, Opis = k.Opis });
            }
        }
        finally
        {
            _kolumny.CollectionChanged += KolumnyZmienione;
        }

        OdswiezKolumny();
    }

    /// <summary>
    /// Attaches the width handler before adding. KolumnyZmienione would attach it too, but
    /// WypelnijKolumny detaches that event during bulk loads.
    /// </summary>
    private void DodajKolumne(WierszKolumny w)
    {
        w.PropertyChanged += KolumnaZmieniona;
        _kolumny.Add(w);
    }

    /// <summary>
    /// Only width changes affect the record length, so other property changes are ignored.
    /// </summary>
    private void KolumnaZmieniona(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Szer")
        {
            OdswiezKolumny();
        }
    }

    /// <summary>
    /// Rows the DataGrid creates itself get the width handler here. Detaching before attaching
    /// keeps rows added through DodajKolumne from being subscribed twice.
    /// </summary>
    private void KolumnyZmienione(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (WierszKolumny w in e.NewItems)
            {
                w.PropertyChanged -= KolumnaZmieniona;
                w.PropertyChanged += KolumnaZmieniona;
            }
        }

        // The refresh is deferred at Background priority, so it runs after the grid has finished
        // the add or removal that raised this event.
        Dispatcher.BeginInvoke(new Action(OdswiezKolumny), DispatcherPriority.Background);
    }

    private void BtnPrzywrocUklad_Click(object sender, RoutedEventArgs e)
    {
        // After confirmation, the grid is replaced with the layout from
        // KolumnaPliku.UkladZeSpecyfikacji.
        if (Komunikat.Tak(Okno, "Zastapic liste kolumn ukladem 18 kolumn ze specyfikacji eksportu?"))
        {
            WypelnijKolumny(KolumnaPliku.UkladZeSpecyfikacji());
        }
    }

    /// <summary>Numeruje kolumny, liczy dlugosc rekordu i opisuje, na ktora kolumne wskazuje kazdy numer.</summary>
    private void OdswiezKolumny()
    {
        // Handlers can fire before the constructor finishes; nothing is drawn until then.
        if (!_gotowy)
        {
            return;
        }

        // Nr is renumbered from 1 in grid order on each refresh, so deleting a row shifts every
        // later number down by one.
        var nr = 0;
        foreach (var w in _kolumny)
        {
            w.Nr = ++nr;
        }

        var kolumny = _kolumny.ToList();
        // The record length is the sum of widths plus one separator character between neighbouring
        // columns. For example, widths 10, 8 and 6 give 24 + 2 = 26; an empty list gives 0 through
        // Math.Max.
        TxtDlugoscRekordu.Text =
            $"    Dlugosc rekordu wynikajaca z kolumn: {kolumny.Sum(k => k.Szer) + Math.Max(0, kolumny.Count - 1)} znakow";

        var kontrolaSzerokosci = ChkKontrolaSzerokosci.IsChecked == true;
        var zwykly = (Brush)FindResource("Tekst");
        var blad = (Brush)FindResource("Blad");
        foreach (var wybor in _wyborKolumn)
        {
            // Text that does not parse, or a negative number, is marked in the error colour; 0
            // means the item is unused.
            if (!int.TryParse(wybor.Numer.Text.Trim(), out var numer) || numer < 0)
            {
                wybor.Opis.Text = "(niepoprawny numer)";
                wybor.Opis.Foreground = blad;
            }
            else if (!kontrolaSzerokosci)
            {
                wybor.Opis.Text = numer == 0 ? "(nie uzywana)" : $"kolumna {numer} w pliku";
                wybor.Opis.Foreground = zwykly;
            }
            else
            {
                // With width control the number is looked up by Nr. It is shown in the error
                // colour only when it is non-zero and no such column exists.
                var kolumna = kolumny.FirstOrDefault(x => x.Nr == numer);
                wybor.Opis.Text = numer == 0
                    ? "(nie uzywana)"
                    : kolumna is null ? "(nie ma takiej kolumny)" : kolumna.Opis + "  [kod " + kolumna.Kod + "]";
                wybor.Opis.Foreground = kolumna is null && numer != 0 ? blad : zwykly;
            }
        }
    }

    /// <summary>
    /// Starts the detector from the current file settings, or from UstawieniaPliku.Csv() when the
    /// form does not parse, so detection can still run. Once the user accepts the summary, the
    /// proposal is applied without a second question.
    /// </summary>
    private void BtnWykryj_Click(object sender, RoutedEventArgs e)
    {
        UstawieniaPliku biezace;
        try
        {
            biezace = ZFormularza().Plik;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            biezace = UstawieniaPliku.Csv();
            Pomocnik.Log(PoziomLogu.Ostrzezenie,
                "Kreator ustawien pliku: biezace ustawienia niepoprawne (" + ex.Message + "), start od zwyklego CSV.");
        }

        var plik = WybierzPlik("Przykladowy plik z rejestratora do rozpoznania");
        if (plik is null)
        {
            return;
        }

        PropozycjaUstawien propozycja;
        try
        {
            // The wait cursor is cleared in finally on every path.
            Mouse.OverrideCursor = Cursors.Wait;
            propozycja = ProponowanieUstawien.Zaproponuj(plik, biezace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Mouse.OverrideCursor = null;
            Komunikat.Blad(Okno, "Nie udalo sie rozpoznac pliku:\n" + ex.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // A null Ustawienia means detection failed, and Blad carries the reason.
        if (propozycja.Ustawienia is null)
        {
            Komunikat.Ostrzezenie(Okno, "Nie udalo sie rozpoznac pliku:\n" + propozycja.Blad);
            return;
        }

        var pytanie = OpisPropozycji.Pytanie(propozycja);
        if (!Komunikat.Tak(Okno, pytanie, "Wykryte ustawienia pliku", !propozycja.Kompletna))
        {
            return;
        }

        // pytaj is false because the user has already confirmed the summary. The proposal's name
        // becomes pending for the next Zapisz.
        UstawZestaw(propozycja.Ustawienia, false);
        Pomocnik.Log(PoziomLogu.Informacja, $"Kreator ustawien pliku: {plik} - rekordow {propozycja.Rekordow}, " +
                                      $"odrzuconych {propozycja.Odrzuconych}, watpliwosci {propozycja.Watpliwosci.Count}");
    }

    /// <summary>
    /// Without width control the preview goes to PodgladCsv. Otherwise it reads the first non-blank
    /// line with the encoding chosen by WykrywaczKodowania.Rozpoznaj from the combo text and the
    /// file, and it also runs Wykryj on the same file for the report.
    /// </summary>
    private void BtnPodglad_Click(object sender, RoutedEventArgs e)
    {
        var plik = WybierzPlik("Plik eksportu z rejestratora do podgladu");
        if (plik is null)
        {
            return;
        }

        if (ChkKontrolaSzerokosci.IsChecked != true)
        {
            PodgladCsv(plik);
            return;
        }

        WynikKodowania kodowanie;
        string? rekord;
        try
        {
            kodowanie = WykrywaczKodowania.Wykryj(plik);
            var kodowanieOdczytu = Encoding.GetEncoding(WykrywaczKodowania.Rozpoznaj(CmbKodowanie.Text, plik).Nazwa);
            rekord = File.ReadLines(plik, kodowanieOdczytu).FirstOrDefault(l => l.Trim().Length > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Komunikat.Blad(Okno, "Nie udalo sie odczytac pliku:\n" + ex.Message);
            return;
        }

        if (rekord is null)
        {
            Komunikat.Info(Okno, "Plik jest pusty.");
            return;
        }

        // The first record is split on ';' whatever the separator combo says. Each field becomes
        // the example for the grid row at the same position, and rows beyond the field count get a
        // placeholder.
        var pola = rekord.Split(';');
        var wiersze = _kolumny.ToList();
        for (var i = 0; i < wiersze.Count; i++)
        {
            wiersze[i].Przyklad = i < pola.Length ? pola[i].Trim() : "(brak w pliku)";
        }

        var opis = $"Wykryte kodowanie: {kodowanie.Opis}.\nPierwszy rekord: {pola.Length} pol, {rekord.Length} znakow.\n" +
                   $"Lista kolumn: {wiersze.Count} kolumn.";

        var ustawione = CmbKodowanie.Text.Trim();
        // Switching to auto is offered only when all of these hold: the combo is not already auto,
        // detection is certain, the detected name differs from the combo text, and the description
        // lacks the two phrases that make encoding irrelevant. Comparisons ignore case.
        if (!string.Equals(ustawione, WykrywaczKodowania.Automatycznie, StringComparison.OrdinalIgnoreCase) && kodowanie.Pewne &&
            !string.Equals(ustawione, kodowanie.Nazwa, StringComparison.OrdinalIgnoreCase) &&
            !kodowanie.Opis.Contains("bez polskich liter") && !kodowanie.Opis.Contains("kodowanie nie ma znaczenia"))
        {
            if (Komunikat.Tak(Okno, $"W ustawieniach jest kodowanie \"{ustawione}\", a program rozpoznal w pliku: {kodowanie.Opis}.\n\n" +
                                    "Ustawic \"auto\" (program sam rozpoznaje kodowanie)?"))
            {
                CmbKodowanie.Text = WykrywaczKodowania.Automatycznie;
            }
        }

        // If the record has more fields than grid rows, the user can add the missing ones. For
        // example, with 18 rows and 20 fields, rows 19 and 20 are added. Each new row's width is
        // the untrimmed field length and its example is the trimmed field.
        if (pola.Length > wiersze.Count &&
            Komunikat.Tak(Okno, opis + $"\n\nPlik ma wiecej pol niz lista. Dopisac brakujace kolumny " +
                                $"{wiersze.Count + 1}-{pola.Length} (do opisania)?"))
        {
            for (var i = wiersze.Count; i < pola.Length; i++)
            {
                DodajKolumne(new WierszKolumny
                {
                    Nr = i + 1,
                    Kod = "",
                    Szer = pola[i].Length,
                    Opis = $"Kolumna {i + 1} - do opisania",
                    Przyklad = pola[i].Trim()
                });
            }

            // Renumbers and recomputes the record length once the new rows are in.
            OdswiezKolumny();
        }
        else
        {
            Komunikat.Info(Okno, opis);
        }

        Pomocnik.Log(PoziomLogu.Informacja, $"Podglad pliku w ustawieniach: {plik} - {pola.Length} pol, {rekord.Length} znakow");
    }

    /// <summary>Podglad pliku z separatorami: opis zawartosci i propozycja wiersza z nazwami kolumn.</summary>
    private void PodgladCsv(string plik)
    {
        UstawieniaPliku ustawienia;
        try
        {
            ustawienia = ZFormularza().Plik;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            Komunikat.Ostrzezenie(Okno, "Ustawienia pliku sa niepoprawne:\n" + ex.Message);
            return;
        }

        // The file is read twice. First, with skip and header forced to 0, the raw lines from the
        // top feed the header proposal. Then the current settings produce the description shown to
        // the user.
        var bezNaglowka = PlikJson.Kopia(ustawienia);
        bezNaglowka.PominWiersze = 0;
        bezNaglowka.WierszNaglowka = 0;
        var surowa = CzytnikPlikuRcp.Wczytaj(plik, bezNaglowka, null, out var blad);
        if (surowa is null)
        {
            Komunikat.Blad(Okno, "Nie udalo sie odczytac pliku:\n" + blad);
            return;
        }

        var (pierwszyWierszDanych, proponowanyNaglowek) = OpisPodgladu.ProponowanyNaglowek(surowa);

        var tresc = CzytnikPlikuRcp.Wczytaj(plik, ustawienia, null, out var bladBiezacych);
        if (tresc is null)
        {
            Komunikat.Blad(Okno, "Nie udalo sie odczytac pliku z biezacymi ustawieniami:\n" + bladBiezacych);
            return;
        }

        var separator = OpisPodgladu.NazwaSeparatora(tresc.Separator);
        var opis = OpisPodgladu.Opisz(tresc, separator);
        // A failed parse leaves 0. pominiete is the larger of the skip count and the header row.
        int.TryParse(TxtPominWiersze.Text.Trim(), out var pomin);
        int.TryParse(TxtWierszNaglowka.Text.Trim(), out var naglowek);
        var pominiete = Math.Max(pomin, naglowek);

        string? propozycja = null;
        // A proposal appears only when a header row was found and it differs from the current
        // header value. The first data row is shown as pierwszyWierszDanych + 1, or 1 when it is
        // null. For example, header 3 and a found row 1 produce an offer; a found row equal to the
        // current header produces none.
        if (proponowanyNaglowek is int wiersz && wiersz != naglowek && (wiersz != 0 || pominiete != 0))
        {
            propozycja = $"\nProgram widzi pierwsze dane (data i godzina) w wierszu {(pierwszyWierszDanych ?? 0) + 1} pliku, " +
                         "wiec proponuje: " +
                         (wiersz == 0 ? "plik bez naglowka." : $"wiersz z nazwami kolumn = {wiersz}.") +
                         "\nUstawic?";
        }

        if (propozycja is null)
        {
            Komunikat.Info(Okno, opis, "Podglad pliku");
        }
        else if (Komunikat.Tak(Okno, opis + propozycja, "Podglad pliku"))
        {
            // Accepting sets the proposed header row and clears the skip count, so the header
            // value alone decides where data starts.
            TxtWierszNaglowka.Text = proponowanyNaglowek!.Value.ToString();
            TxtPominWiersze.Text = "0";
        }

        Pomocnik.Log(PoziomLogu.Informacja, $"Podglad pliku CSV w ustawieniach: {plik} - kodowanie {tresc.Kodowanie.Nazwa}, " +
                                      $"separator {separator}, wierszy danych {tresc.Wiersze.Count}");
    }

    /// <summary>
    /// Reselects by the name in wybierz, or else by the current selection. If that name is gone, it
    /// falls back to the first entry, and to no selection when the library is empty.
    /// </summary>
    private void OdswiezZapisane(string? wybierz)
    {
        var lista = BibliotekaUstawien.Lista();
        var biezacy = wybierz ?? (CmbZapisane.SelectedItem as PozycjaBiblioteki)?.Nazwa;
        CmbZapisane.ItemsSource = lista;
        CmbZapisane.SelectedItem = lista.FirstOrDefault(x => x.Nazwa == biezacy) ?? lista.FirstOrDefault();
    }

    private void BtnWczytajZapisane_Click(object sender, RoutedEventArgs e)
    {
        if (CmbZapisane.SelectedItem is not PozycjaBiblioteki pozycja)
        {
            return;
        }

        UstawieniaPliku? ustawienia;
        try
        {
            ustawienia = BibliotekaUstawien.Wczytaj(pozycja);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            Komunikat.Blad(Okno, "Nie udalo sie wczytac ustawien:\n" + ex.Message);
            return;
        }

        // A null result means the entry vanished between listing and reading, so the list is
        // refreshed.
        if (ustawienia is null)
        {
            Komunikat.Ostrzezenie(Okno, "Nie znaleziono tych ustawien (plik zostal usuniety?).");
            OdswiezZapisane(null);
            return;
        }

        UstawZestaw(ustawienia, true);
    }

    /// <summary>
    /// Only fills the form and remembers the set's name; nothing is stored until Zapisz. Because
    /// wczytajKolumny is false, a set without columns keeps the current grid.
    /// </summary>
    private void UstawZestaw(UstawieniaPliku u, bool pytaj)
    {
        if (pytaj && !Komunikat.Tak(Okno, "Zastapic ustawienia pliku zestawem \"" + u.Nazwa + "\"?\n" +
                                          "Zapis do pliku nastapi dopiero po kliknieciu Zapisz."))
        {
            return;
        }

        _nowaNazwaUstawien = u.Nazwa;
        UstawPlik(u, false);
    }

    /// <summary>
    /// The name suggested is the pending name if there is one, otherwise the form's. Only user
    /// entries (not Gotowa) with the same trimmed name, compared case-insensitively, trigger the
    /// overwrite question.
    /// </summary>
    private void BtnZapiszJako_Click(object sender, RoutedEventArgs e)
    {
        UstawieniaPliku ustawienia;
        try
        {
            ustawienia = ZFormularza().Plik;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            Komunikat.Ostrzezenie(Okno, "Ustawienia pliku sa niepoprawne:\n" + ex.Message);
            return;
        }

        var nazwa = ParametryPytanie.Zapytaj(Okno, "Zapisz ustawienia pliku",
            "Nazwa ustawien (np. nazwa rejestratora lub klienta):", _nowaNazwaUstawien ?? ustawienia.Nazwa);
        if (nazwa is null)
        {
            return;
        }

        if (BibliotekaUstawien.Lista().Any(x => !x.Gotowa &&
                                                string.Equals(x.Nazwa, nazwa.Trim(), StringComparison.CurrentCultureIgnoreCase)) &&
            !Komunikat.Tak(Okno, "Ustawienia \"" + nazwa.Trim() + "\" juz istnieja. Nadpisac?"))
        {
            return;
        }

        ustawienia.Nazwa = nazwa.Trim();
        try
        {
            BibliotekaUstawien.Zapisz(ustawienia, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Komunikat.Ostrzezenie(Okno, ex.Message);
            return;
        }

        // The saved name becomes pending, so the next Zapisz also writes it into Plik.Nazwa of the
        // active parameters.
        _nowaNazwaUstawien = ustawienia.Nazwa;
        TxtNazwaUstawien.Text = $"Aktywne ustawienia pliku: \"{ustawienia.Nazwa}\"";
        OdswiezZapisane(ustawienia.Nazwa);
        Pomocnik.Log(PoziomLogu.Informacja, "Zapisano ustawienia pliku \"" + ustawienia.Nazwa + "\" w bibliotece ustawien");
        Komunikat.Info(Okno, "Zapisano ustawienia \"" + ustawienia.Nazwa + "\". Aktywne ustawienia programu zmienia " +
                             "dopiero przycisk Zapisz na dole strony.");
    }

    private void BtnUsunZapisane_Click(object sender, RoutedEventArgs e)
    {
        if (CmbZapisane.SelectedItem is not PozycjaBiblioteki pozycja)
        {
            return;
        }

        // Ready-made sets (Gotowa) cannot be deleted; only user-saved entries can.
        if (pozycja.Gotowa)
        {
            Komunikat.Info(Okno, "Gotowych zestawow nie da sie usunac - usunac mozna tylko swoje ustawienia.");
            return;
        }

        if (!Komunikat.Tak(Okno, "Usunac zapisane ustawienia \"" + pozycja.Nazwa + "\"?"))
        {
            return;
        }

        try
        {
            BibliotekaUstawien.Usun(pozycja);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Komunikat.Blad(Okno, "Nie udalo sie usunac:\n" + ex.Message);
            return;
        }

        Pomocnik.Log(PoziomLogu.Informacja, "Usunieto zapisane ustawienia pliku \"" + pozycja.Nazwa + "\"");
        // Clearing the selection before the refresh makes OdswiezZapisane fall back to the first
        // entry instead of searching for the deleted name.
        CmbZapisane.SelectedItem = null;
        OdswiezZapisane(null);
    }

    /// <summary>Wiersz tabelki wyboru kolumn: wlasciwosc ustawien, pole numeru i opis wskazanej kolumny.</summary>
    private sealed record WyborKolumny(string Wlasciwosc, TextBox Numer, TextBlock Opis, bool Wymagana);
}
