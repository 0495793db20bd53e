/*
 * A settings page that edits the SQL Server connection to an InsERT nexo database and the nexo
 * operator used for reports. Wczytaj takes Program.Polaczenie as the baseline _poprzednie and
 * fills the controls from it. ZFormularza rebuilds a connection object from that baseline plus the
 * controls, and every button handler (check libraries, fetch databases, test, fetch users, save)
 * starts from it. _wczytywanie stops code-driven control updates from counting as edits, and
 * _zmiany marks unsaved edits so Odswiez keeps them and MoznaOpuscic asks before leaving. Saving
 * writes through MagazynKonfiguracji, replaces Program.Polaczenie, reloads import parameters when
 * something changed, and then reloads the form.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;
using Pbs.Wspolne.Sfera;
using GratyfikantNexoRcp.Baza;
using GratyfikantNexoRcp.Konfiguracja;
using static GratyfikantNexoRcp.Baza.ZapytaniaNexo;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>
/// Polaczenie z baza InsERT nexo i operator raportu.
///
/// Uzytkownik wybiera konkretna baze z listy pobranej z serwera - nie wpisuje nazwy recznie
/// (na serwerze jest ich wiele).
/// </summary>
public partial class StronaPolaczenia : System.Windows.Controls.UserControl, IStrona
{
    /// <summary>
    /// Shown in both password hints when an encrypted password is already stored. An empty password
    /// box then means keep the stored value, which ZFormularza honours by encrypting only non-empty
    /// input.
    /// </summary>
    private const string PodpowiedzHasla =
        "Haslo jest zapisane. Zostaw puste, aby go nie zmieniac.";

    /// <summary>
    /// True while the code itself fills the controls, so Zmiana ignores those programmatic updates
    /// instead of counting them as user edits.
    /// </summary>
    private bool _wczytywanie;
    /// <summary>
    /// Set by user edits, and also when a fetched database list no longer contains the saved
    /// database. It is cleared only at the end of a complete Wczytaj.
    /// </summary>
    private bool _zmiany;
    /// <summary>
    /// Baseline as last loaded. ZFormularza builds on it so that fields this page does not show
    /// stay as they were, and saving compares the new values against it.
    /// </summary>
    private PolaczenieMssql _poprzednie = new();

    public StronaPolaczenia()
    {
        InitializeComponent();
        Wczytaj();
    }

    /// <summary>
    /// Window.GetWindow returns null while the control is not hosted in a window. The result is
    /// passed as the owner of every Komunikat dialog.
    /// </summary>
    private Window? Okno => Window.GetWindow(this);

    /// <summary>
    /// Reloads from Program.Polaczenie only when there are no unsaved edits, so returning to the
    /// page never discards pending input.
    /// </summary>
    public void Odswiez()
    {
        if (!_zmiany)
        {
            Wczytaj();
        }
    }

    /// <summary>
    /// Returns true without prompting when nothing changed. Otherwise it asks: Yes discards the
    /// edits by reloading (OdrzucZmiany always returns true), and No keeps the user on the page.
    /// </summary>
    public bool MoznaOpuscic()
        => !_zmiany || (Komunikat.Tak(
                Okno,
                "Sa niezapisane zmiany polaczenia. Opuscic strone bez zapisywania?",
                "Polaczenie z baza",
                domyslnie: true)
            ? OdrzucZmiany()
            : false);

    private bool OdrzucZmiany()
    {
        Wczytaj();
        return true;
    }

    private void Wczytaj()
    {
        _wczytywanie = true;
        try
        {
            var p = Program.Polaczenie;
            // Kept as the baseline for ZFormularza and for the comparison made when saving.
            _poprzednie = PlikJson.Kopia(p);

            TxtSerwer.Text = p.Serwer;

            // Baza: pokazujemy tylko to, co juz zapisano lub wybrano z listy.
            CmbBaza.Items.Clear();
            // The combo holds only the saved database until BtnPobierzBazy_Click fills it from the
            // server, so a saved name is shown even if the server no longer has it.
            if (!string.IsNullOrEmpty(p.Baza))
            {
                CmbBaza.Items.Add(p.Baza);
                CmbBaza.SelectedIndex = 0;
            }

            TxtStanBaz.Text = string.IsNullOrEmpty(p.Baza)
                ? "Baza nie jest jeszcze wybrana - polacz sie z serwerem i wybierz ja z listy."
                : "Pokazana jest baza zapisana w ustawieniach. Aby wybrac inna, pobierz liste baz z serwera.";

            RdbWindows.IsChecked = p.AutentykacjaWindows;
            RdbSql.IsChecked = !p.AutentykacjaWindows;
            TxtLogin.Text = p.Login;
            // Password boxes always start empty and the stored password is never shown; only the
            // hint text says whether one exists.
            PwdHaslo.Clear();
            TxtPodpowiedzHasla.Text = string.IsNullOrEmpty(p.HasloZaszyfrowane)
                ? "Haslo nie zostalo jeszcze zapisane."
                : PodpowiedzHasla;
            ChkSzyfruj.IsChecked = p.SzyfrujPolaczenie;
            ChkUfaj.IsChecked = p.UfajCertyfikatowiSerwera;
            TxtLimit.Text = p.LimitCzasuPolaczeniaSek.ToString(CultureInfo.InvariantCulture);

            CmbOperator.Items.Clear();
            if (!string.IsNullOrEmpty(p.OperatorNexo))
            {
                // A missing or malformed id leaves Guid.Empty. The display name falls back to the
                // login when no name is stored.
                Guid.TryParse(p.OperatorNexoId, out var id);
                CmbOperator.Items.Add(new UzytkownikNexo(
                    id, p.OperatorNexo, string.IsNullOrEmpty(p.OperatorNexoNazwa) ? p.OperatorNexo : p.OperatorNexoNazwa));
                CmbOperator.SelectedIndex = 0;
            }

            PwdOperator.Clear();
            TxtPodpowiedzHaslaOperatora.Text = string.IsNullOrEmpty(p.HasloOperatoraNexoZaszyfrowane)
                ? "Haslo operatora nie zostalo jeszcze zapisane."
                : PodpowiedzHasla;

            TxtKatalogKopii.Text = p.KatalogKopiiBibliotekNexo;
            TxtKatalogSdk.Text = p.KatalogSdkNexo;
            TxtPowod.Clear();

            // The status line only has text when the connection file could not be read.
            // BtnZapisz_Click sets its own colour and text after calling Wczytaj.
            TxtPlik.Text = "Plik: " + Konfiguracja.Sciezki.PlikPolaczenia;
            TxtStanZapisu.Text = Program.StanPolaczenia == StanWczytania.Uszkodzony
                ? "BLAD: plik polaczenia nie daje sie odczytac - pokazano wartosci domyslne. " + Program.BladPolaczenia
                : "";
            TxtStanZapisu.Foreground = Pomocnik.Kolor(KolorKomunikatu.Blad);

            UstawDostepnosc();
            // Cleared last, so the page counts as unchanged only after every control has been
            // filled.
            _zmiany = false;
        }
        finally
        {
            // Because this runs in finally, an exception part-way through loading cannot leave
            // change tracking switched off.
            _wczytywanie = false;
        }
    }

    private void UstawDostepnosc()
    {
        // Login and password apply only to SQL authentication. Under Windows authentication the
        // fields are disabled, but ZFormularza still copies their values.
        var sql = RdbSql.IsChecked == true;
        TxtLogin.IsEnabled = sql;
        PwdHaslo.IsEnabled = sql;
    }

    private void Zmiana(object sender, RoutedEventArgs e)
    {
        if (_wczytywanie)
        {
            return;
        }

        _zmiany = true;
    }

    private void Uwierzytelnianie_Zmiana(object sender, RoutedEventArgs e)
    {
        UstawDostepnosc();
        Zmiana(sender, e);
    }

    /// <summary>
    /// Non-numeric text falls back to the loaded value, and numbers are clamped to 5..300 seconds.
    /// For example, "2" gives 5, "900" gives 300, and "abc" keeps the previous limit.
    /// </summary>
    private int Limit
        => int.TryParse(TxtLimit.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? Math.Clamp(v, 5, 300)
            : _poprzednie.LimitCzasuPolaczeniaSek;

    /// <summary>Ustawienia PRACY (parametry importu) nie sa tu potrzebne - zostaja nietkniete.</summary>
    private PolaczenieMssql ZFormularza()
    {
        // Starts from the baseline so settings outside this page stay as loaded. Passwords are
        // encrypted only when typed, so empty boxes keep the stored ciphertext. Encryption can
        // throw CryptographicException, and every caller catches it. The operator fields change
        // only when a UzytkownikNexo is selected.
        var p = PlikJson.Kopia(_poprzednie);

        p.Serwer = TxtSerwer.Text;
        // If nothing is selected, SelectedItem is null and the database name becomes an empty
        // string.
        p.Baza = CmbBaza.SelectedItem as string ?? "";
        p.AutentykacjaWindows = RdbWindows.IsChecked == true;
        p.Login = TxtLogin.Text;

        if (PwdHaslo.Password.Length > 0)
        {
            p.HasloZaszyfrowane = Szyfrowanie.Zaszyfruj(PwdHaslo.Password);
        }

        p.SzyfrujPolaczenie = ChkSzyfruj.IsChecked == true;
        p.UfajCertyfikatowiSerwera = ChkUfaj.IsChecked == true;
        p.LimitCzasuPolaczeniaSek = Limit;
        p.KatalogKopiiBibliotekNexo = TxtKatalogKopii.Text.Trim();
        p.KatalogSdkNexo = TxtKatalogSdk.Text.Trim();

        if (CmbOperator.SelectedItem is UzytkownikNexo wybrany)
        {
            p.OperatorNexo = wybrany.Login;
            // Guid.Empty is stored as an empty string, which Wczytaj parses back to Guid.Empty.
            p.OperatorNexoId = wybrany.Id == Guid.Empty ? "" : wybrany.Id.ToString();
            p.OperatorNexoNazwa = wybrany.Nazwa;
        }

        if (PwdOperator.Password.Length > 0)
        {
            p.HasloOperatoraNexoZaszyfrowane = Szyfrowanie.Zaszyfruj(PwdOperator.Password);
        }

        p.Uporzadkuj();
        return p;
    }

    /// <summary>
    /// Messages are built with "\n". Converting them to Environment.NewLine matches the separator
    /// that PobierzUzytkownikowAsync uses when it appends text.
    /// </summary>
    private void PokazWynik(string tekst)
        => TxtWynik.Text = tekst.Replace("\n", Environment.NewLine);

    private void BtnSprawdzBiblioteki_Click(object sender, RoutedEventArgs e)
    {
        PolaczenieMssql polaczenie;
        try
        {
            polaczenie = ZFormularza();
        }
        catch (CryptographicException ex)
        {
            Komunikat.Blad(Okno, "Nie udalo sie zaszyfrowac hasla:\n" + ex.Message);
            return;
        }
        // JestUzupelnione decides whether to continue; Waliduj is called only to produce the
        // message list.
        if (!polaczenie.JestUzupelnione)
        {
            Komunikat.Bledy(Okno, "Nie mozna sprawdzic bibliotek:", polaczenie.Waliduj());
            return;
        }

        // The diagnosis runs synchronously on the UI thread under a wait cursor. Any exception
        // goes to the result box, not a dialog, and finally always resets the cursor.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var opis = BibliotekiNexo.Diagnoza(polaczenie);
            PokazWynik(opis);
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja, "Sprawdzenie bibliotek nexo:\n" + opis);
        }
        catch (Exception ex)
        {
            PokazWynik("Blad: " + ex.Message);
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    // Lista baz bierzemy z serwera: na serwerze nexo jest mnostwo baz i nazwy wpisane
    // z reki latwo pomylic.
    private async void BtnPobierzBazy_Click(object sender, RoutedEventArgs e)
    {
        PolaczenieMssql polaczenie;
        try
        {
            polaczenie = ZFormularza();
        }
        catch (CryptographicException ex)
        {
            Komunikat.Blad(Okno, "Nie udalo sie zaszyfrowac hasla:\n" + ex.Message);
            return;
        }

        // Na master pytamy zawsze: baza jeszcze moze nie istniec lub jej nazwa jest niepewna.
        var wybrana = polaczenie.Baza;
        // The chosen name is saved first so it can be reselected in the fetched list. Validation
        // then runs against master, so a missing or wrong database choice does not block the
        // fetch.
        polaczenie.Baza = "master";

        var braki = polaczenie.Waliduj();
        if (braki.Count > 0)
        {
            Komunikat.Bledy(Okno, "Uzupelnij dane serwera SQL:", braki);
            return;
        }

        BtnPobierzBazy.IsEnabled = false;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        PokazWynik("Lacze z serwerem...");

        try
        {
            var wynik = await ZapytaniaNexo.PobierzBazyNexoAsync(polaczenie);

            // Suppresses change tracking while the combo is refilled. The previous choice is
            // matched ignoring case, so a saved "Firma" selects "FIRMA" from the server.
            _wczytywanie = true;
            try
            {
                CmbBaza.Items.Clear();
                foreach (var baza in wynik.BazyNexo)
                {
                    CmbBaza.Items.Add(baza);
                }

                CmbBaza.SelectedItem = wynik.BazyNexo.FirstOrDefault(b =>
                    string.Equals(b, wybrana, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _wczytywanie = false;
            }

            // A non-empty saved name that is absent from the list leaves nothing selected. The
            // stored database has therefore effectively changed, so the page is marked dirty. An
            // empty saved name never counts as a change.
            var zmienionoBaze = wybrana.Length > 0 && CmbBaza.SelectedItem == null;
            if (zmienionoBaze)
            {
                _zmiany = true;
            }

            var opis = $"Polaczenie z serwerem {polaczenie.Serwer} dziala. " +
                       $"Baz InsERT nexo dostepnych dla tego logowania: {wynik.BazyNexo.Count} " +
                       $"(wszystkich dostepnych baz na serwerze: {wynik.WszystkichDostepnych}).";

            // At most one hint is appended, checked in this order: no nexo databases, saved
            // database missing, nothing selected yet.
            if (wynik.BazyNexo.Count == 0)
            {
                opis += "\nNa serwerze nie ma bazy InsERT nexo dostepnej dla tego logowania - sprawdz adres serwera i uprawnienia loginu.";
            }
            else if (zmienionoBaze)
            {
                opis += "\nZapisanej dotad bazy \"" + wybrana + "\" nie ma na tym serwerze - wybierz baze z listy.";
            }
            else if (CmbBaza.SelectedItem == null)
            {
                opis += "\nWybierz baze podmiotu z listy, a potem kliknij Testuj polaczenie.";
            }

            PokazWynik(opis);

            TxtStanBaz.Text = wynik.BazyNexo.Count == 0
                ? "Brak baz InsERT nexo na tym serwerze."
                : $"Lista z serwera: {wynik.BazyNexo.Count} baz InsERT nexo. " +
                  "Po wyborze kliknij Testuj polaczenie, a potem Zapisz.";

            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
                $"Lista baz z serwera {polaczenie.Serwer}: nexo {wynik.BazyNexo.Count}, dostepnych {wynik.WszystkichDostepnych}");
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            PokazWynik("Nie udalo sie polaczyc z serwerem:\n" + ex.Message);
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                $"Pobieranie listy baz z serwera {polaczenie.Serwer} nie powiodlo sie: " + ex.Message);
        }
        finally
        {
            // Runs on every path after the wait state was set, so the button and cursor are always
            // restored.
            BtnPobierzBazy.IsEnabled = true;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    private async void BtnTestuj_Click(object sender, RoutedEventArgs e)
    {
        PolaczenieMssql polaczenie;
        try
        {
            polaczenie = ZFormularza();
        }
        catch (CryptographicException ex)
        {
            Komunikat.Blad(Okno, "Nie udalo sie zaszyfrowac hasla:\n" + ex.Message);
            return;
        }

        // Unlike the database fetch, this validates the real database name instead of master.
        var braki = polaczenie.Waliduj();
        if (braki.Count > 0)
        {
            Komunikat.Bledy(Okno, "Nie mozna przetestowac polaczenia:", braki);
            return;
        }

        BtnTestuj.IsEnabled = false;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        PokazWynik("Lacze...");

        try
        {
            var wynik = await ZapytaniaNexo.TestujPolaczenieAsync(polaczenie);
            PokazWynik(wynik.Opis);

            Dziennik.Wpis(KanalLogu.Aplikacja, wynik.Powodzenie ? PoziomLogu.Informacja : PoziomLogu.Ostrzezenie,
                $"Test polaczenia {polaczenie.Serwer} / {polaczenie.Baza} " +
                $"({(polaczenie.AutentykacjaWindows ? "Windows" : "SQL: " + polaczenie.Login)}):\n{wynik.Opis.TrimEnd()}");

            // Users are fetched only after a successful test, without a dialog. Their count is
            // appended below the test description that was just shown.
            if (wynik.Powodzenie)
            {
                // Od razu mamy uzytkownikow - do wyboru operatora nie trzeba juz dodatkowego kliku.
                await PobierzUzytkownikowAsync(pokazKomunikat: false);
            }
        }
        finally
        {
            BtnTestuj.IsEnabled = true;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Uzytkownicy programu nexo - do wyboru operatora.
    /// </summary>
    private async void BtnPobierzUzytkownikow_Click(object sender, RoutedEventArgs e)
    {
        // Passing true shows a dialog with the count, unlike the automatic fetch after a
        // successful test.
        await PobierzUzytkownikowAsync(pokazKomunikat: true);
    }

    private async Task PobierzUzytkownikowAsync(bool pokazKomunikat)
    {
        PolaczenieMssql polaczenie;
        try
        {
            polaczenie = ZFormularza();
        }
        catch (CryptographicException ex)
        {
            Komunikat.Blad(Okno, "Nie udalo sie zaszyfrowac hasla:\n" + ex.Message);
            return;
        }
        // When the check fails, Waliduj runs a second time to build the message list.
        if (polaczenie.Waliduj().Count > 0)
        {
            Komunikat.Bledy(Okno, "Uzupelnij dane polaczenia:", polaczenie.Waliduj());
            return;
        }

        BtnPobierzUzytkownikow.IsEnabled = false;
        try
        {
            var uzytkownicy = await ZapytaniaNexo.PobierzUzytkownikowAsync(polaczenie);
            // The current selection is captured before the combo is cleared, so it can be restored
            // from the new list.
            var wybrany = CmbOperator.SelectedItem as UzytkownikNexo;

            _wczytywanie = true;
            try
            {
                CmbOperator.Items.Clear();
                foreach (var u in uzytkownicy)
                {
                    CmbOperator.Items.Add(u);
                }

                // Zostajemy przy tym samym operatorze (najpierw po Id, potem po nazwie).
                var nowy = uzytkownicy.FirstOrDefault(x => wybrany is not null && x.Id == wybrany.Id)
                           ?? uzytkownicy.FirstOrDefault(x => wybrany is not null &&
                               (string.Equals(x.Login, wybrany.Login, StringComparison.CurrentCultureIgnoreCase)
                                || string.Equals(x.Nazwa, wybrany.Login, StringComparison.CurrentCultureIgnoreCase)));
                if (nowy is not null)
                {
                    CmbOperator.SelectedItem = nowy;
                }
            }
            finally
            {
                _wczytywanie = false;
            }

            // Appends instead of replacing, so after a test the test description stays above this
            // line.
            TxtWynik.AppendText(Environment.NewLine + $"Uzytkownikow programu nexo: {uzytkownicy.Count} - wybierz operatora.");

            if (pokazKomunikat)
            {
                Komunikat.Info(Okno, $"Pobrano uzytkownikow: {uzytkownicy.Count}.");
            }
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Blad, "Pobieranie uzytkownikow nexo nie powiodlo sie: " + ex.Message);
            Komunikat.Blad(Okno, "Nie udalo sie pobrac uzytkownikow:\n" + ex.Message);
        }
        finally
        {
            BtnPobierzUzytkownikow.IsEnabled = true;
        }
    }

    private void BtnZapisz_Click(object sender, RoutedEventArgs e)
    {
        PolaczenieMssql polaczenie;
        try
        {
            polaczenie = ZFormularza();
        }
        catch (CryptographicException ex)
        {
            Komunikat.Blad(Okno, "Nie udalo sie zaszyfrowac hasla:\n" + ex.Message);
            return;
        }

        var braki = polaczenie.Waliduj();
        if (braki.Count > 0)
        {
            Komunikat.Bledy(Okno, "Polaczenie nie zostalo zapisane:", braki);
            return;
        }

        // Haslo zapisane dla poprzedniego operatora nie nalezy do nowego.
        var zmienionoOperatora = !string.Equals(polaczenie.OperatorNexo, _poprzednie.OperatorNexo, StringComparison.CurrentCultureIgnoreCase);
        if (zmienionoOperatora && PwdOperator.Password.Length == 0 && polaczenie.HasloOperatoraNexoZaszyfrowane.Length > 0)
        {
            if (!Komunikat.Tak(Okno,
                    $"Wybrano innego operatora ({polaczenie.OpisOperatora}), " +
                    "a nie wpisano jego hasla.\n\n" +
                    "Zapisane haslo nalezalo do poprzedniego operatora. " +
                    "Zapisac operatora BEZ hasla?\n(Nie = wroc i wpisz haslo)",
                    "Polaczenie z baza",
                    domyslnie: true))
            {
                return;
            }

            polaczenie.HasloOperatoraNexoZaszyfrowane = "";
        }

        try
        {
            // Receives the baseline, the new values and the reason text. It returns a count used
            // below, where zero shows "nothing saved".
            var zmian = MagazynKonfiguracji.ZapiszPolaczenie(_poprzednie, polaczenie, TxtPowod.Text);
            // The global connection is replaced only after the write returns without an exception.
            Program.Polaczenie = polaczenie;
            Program.StanPolaczenia = StanWczytania.Wczytano;

            // Nowe polaczenie=baza: ustawienia importu musisz wczytac z TEJ bazy.
            if (zmian > 0)
            {
                // Import parameters are read from the database, so they are reloaded only when
                // something changed. StanParametrow then reports whether that read reached the
                // database.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                try
                {
                    Program.WczytajParametry(Program.Parametry);
                }
                finally
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }

            // Reloading takes the saved connection as the new baseline and clears _zmiany. It also
            // resets the status text and colour, so both are set after this call.
            Wczytaj();

            var bladParametrow = Program.StanParametrow == StanWczytania.BazaNiedostepna;
            TxtStanZapisu.Foreground = Pomocnik.Kolor(bladParametrow ? KolorKomunikatu.Ostrzezenie : KolorKomunikatu.Sukces);
            TxtStanZapisu.Text = zmian == 0
                ? "Brak zmian - nic nie zapisano."
                : bladParametrow
                    ? "Polaczenie zapisano, ale ustawien importu nie udalo sie odczytac z bazy: " + Program.BladParametrow
                    : $"Zapisano. Zmienionych wartosci: {zmian}. Ustawienia importu wczytane z bazy {polaczenie.Baza}.";

            if (zmian > 0)
            {
                // Other parts of the program are notified only when values actually changed.
                Powiadomienia.ZglosZmianeKonfiguracji();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation failures are caught here. When
            // ZapiszPolaczenie throws, Program.Polaczenie and the baseline are left unchanged.
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Blad, $"Zapis polaczenia nie powiodl sie: {ex}");
            Komunikat.Blad(Okno, "Nie udalo sie zapisac polaczenia:\n" + ex.Message);
        }
    }
}
