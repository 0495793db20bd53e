/*
 * Moves program settings between installations or computers through a directory of JSON files.
 * Eksportuj writes the import parameters, the SQL connection when one exists, the user's saved
 * input-file settings and an export description into a new timestamped directory. Importuj first
 * locates a source with ZnajdzUstawienia, which can be an export or another copy of the program.
 * It then reads and checks each part and re-encrypts the passwords for this computer. Before
 * writing anything it backs up the current settings, and then it saves the connection first, so
 * the parameters and file settings are stored against the connection that will be in effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Konfiguracja;

public static class PrzeniesienieUstawien
{
    public const string PlikParametrow = "parametry_importu.json";
    public const string PlikPolaczenia = "polaczenie_mssql.json";
    public const string KatalogUstawienPliku = "ustawienia_pliku";

    public const string PlikOpisuEksportu = "opis_eksportu.json";

    /// <summary>
    /// Extra DPAPI entropy values that PrzeszyfrujHaslo tries, in order, after the current
    /// application entropy fails.
    /// </summary>
    private static readonly string[] EntropiePoprzednichWersji = [Encoding.UTF8.GetString(Convert.FromBase64String(""))];

    public static string Eksportuj(string katalogDocelowy, ParametryImportu parametry,
        PolaczenieMssql polaczenie)
    {
        if (!Directory.Exists(katalogDocelowy))
            throw new InvalidOperationException($"Katalog nie istnieje: {katalogDocelowy}");

        // The minute-precision timestamp can repeat, so the loop below appends _2, _3 and so on
        // until it finds a name that is not taken, and an earlier export is never overwritten.
        var bazowy = Path.Combine(katalogDocelowy, $"GratyfikantNexoRcp_ustawienia_{DateTime.Now:yyyy-MM-dd_HHmm}");
        var cel = bazowy;
        for (var i = 2; Directory.Exists(cel); i++)
            cel = $"{bazowy}_{i}";
        Directory.CreateDirectory(cel);

        PlikJson.Zapisz(Path.Combine(cel, PlikParametrow), parametry);

        // The connection is exported even when it is incomplete, as long as a connection file
        // exists on disk, so partial settings still travel.
        var maPolaczenie = polaczenie.JestUzupelnione || File.Exists(Sciezki.PlikPolaczenia);
        if (maPolaczenie)
            PlikJson.Zapisz(Path.Combine(cel, PlikPolaczenia), polaczenie);

        var ustawieniaPliku = ZapiszUstawieniaPliku(cel, polaczenie);

        // Only written here as a readme for the person holding the export; Importuj never reads
        // this file.
        PlikJson.Zapisz(Path.Combine(cel, PlikOpisuEksportu), new OpisEksportu
        {
            Program = "Import czasu pracy z RCP do Gratyfikanta nexo PRO",
            Wersja = Program.Wersja,
            Data = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Komputer = Environment.MachineName,
            Uwagi = "Hasla sa zaszyfrowane i dadza sie odczytac tylko na komputerze, na ktorym wykonano eksport. "
                    + "Na innym komputerze hasla trzeba wpisac ponownie. Licencja nie jest eksportowana."
        });

        Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
            $"Eksport ustawien do {cel}: parametry, {(maPolaczenie ? "polaczenie" : "bez polaczenia")}, "
            + $"zapisanych ustawien pliku: {ustawieniaPliku}");
        return cel;
    }

    /// <summary>Najnowszy katalog ustawień, który nie jest bieżącym katalogiem ustawień programu.</summary>
    public static string? ZnajdzUstawienia(string katalog)
    {
        if (!Directory.Exists(katalog))
            return null;

        var kandydaci = new List<string> { katalog, Path.Combine(katalog, "konfiguracja") };
        // If the subdirectories cannot be listed, the search goes on with just the first two
        // candidates instead of failing.
        try
        {
            foreach (var pod in Directory.EnumerateDirectories(katalog))
            {
                kandydaci.Add(pod);
                kandydaci.Add(Path.Combine(pod, "konfiguracja"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Full paths with the trailing backslash trimmed and compared without case, so "C:\X\" and
        // "c:\x" both match the current configuration directory and it is never offered as its own
        // source.
        var biezacy = Path.GetFullPath(Sciezki.KatalogKonfiguracji).TrimEnd('\\');
        return kandydaci.Where(Directory.Exists)
            .Where(k => !string.Equals(Path.GetFullPath(k).TrimEnd('\\'), biezacy, StringComparison.OrdinalIgnoreCase))
            .Select(k => (Katalog: k, Data: DataUstawien(k)))
            .Where(k => k.Data is not null)
            .OrderByDescending(k => k.Data)
            .Select(k => k.Katalog)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the later write time of the parameters and connection files in the directory, or
    /// null when neither exists, which removes the directory from the candidates.
    /// </summary>
    private static DateTime? DataUstawien(string katalog)
    {
        var pliki = new[] { PlikParametrow, PlikPolaczenia }.Select(p => Path.Combine(katalog, p)).Where(File.Exists).ToList();
        return pliki.Count == 0 ? null : pliki.Max(File.GetLastWriteTime);
    }

    public static WynikImportuUstawien Importuj(string katalog,
        ParametryImportu biezaceParametry, PolaczenieMssql biezacePolaczenie)
    {
        // Invalid parameters or unreadable JSON abort the import before anything is written. An
        // incomplete connection or a damaged file-settings file only adds a warning and drops that
        // part.
        var zrodlo = ZnajdzUstawienia(katalog)
                     ?? throw new InvalidOperationException(
                         $"W katalogu {katalog} nie znaleziono ustawien programu ({PlikParametrow}, {PlikPolaczenia}).\n"
                         + "Wskaz katalog, w ktorym jest wczesniejsza wersja programu, albo katalog z eksportem ustawien.");

        var przeniesione = new List<string>();
        var ostrzezenia = new List<string>();

        ParametryImportu? parametry = null;
        var plikParametrow = Path.Combine(zrodlo, PlikParametrow);
        if (File.Exists(plikParametrow))
        {
            var tekst = File.ReadAllText(plikParametrow);
            try
            {
                parametry = JsonSerializer.Deserialize<ParametryImportu>(tekst, PlikJson.Opcje)
                            ?? throw new JsonException("Plik jest pusty.");
            }
            catch (JsonException e)
            {
                throw new InvalidOperationException($"Nie mozna odczytac pliku {plikParametrow}: {e.Message}", e);
            }

            // Plik może pochodzić ze starszej wersji programu - nowe parametry dostają wartości domyślne.
            var format = MagazynKonfiguracji.UzupelnijFormat(parametry, tekst);
            if (!string.IsNullOrWhiteSpace(parametry.KatalogPlikowRcp) && !Directory.Exists(parametry.KatalogPlikowRcp))
            {
                ostrzezenia.Add($"Katalog plikow RCP \"{parametry.KatalogPlikowRcp}\" nie istnieje na tym komputerze - wskaz go ponownie w ustawieniach importu.");
                // A path that is missing on this computer is cleared rather than kept, and the
                // user is warned to choose the directory again.
                parametry.KatalogPlikowRcp = "";
            }

            var bledyParametrow = parametry.Waliduj();
            if (bledyParametrow.Count > 0)
                throw new InvalidOperationException(
                    $"Parametry importu w {plikParametrow} sa niepoprawne:\n{string.Join("\n", bledyParametrow)}");
            // format is the version read from the file; when it is below the current format
            // version, the summary notes that defaults were filled in.
            przeniesione.Add(format < ParametryImportu.AktualnaWersjaFormatu
                ? "parametry importu (plik ze starszej wersji programu, uzupelniony o nowe parametry z wartosciami domyslnymi)"
                : "parametry importu");
        }
        else
        {
            ostrzezenia.Add("Brak parametrow importu w zrodle - zostaja dotychczasowe.");
        }

        PolaczenieMssql? polaczenie = null;
        var plikPolaczenia = Path.Combine(zrodlo, PlikPolaczenia);
        if (File.Exists(plikPolaczenia))
        {
            try
            {
                polaczenie = PlikJson.Wczytaj<PolaczenieMssql>(plikPolaczenia);
            }
            catch (JsonException e)
            {
                throw new InvalidOperationException($"Nie mozna odczytac pliku {plikPolaczenia}: {e.Message}", e);
            }

            // Passwords that cannot be decrypted here come back empty, and each one adds its own
            // warning.
            polaczenie.HasloZaszyfrowane = PrzeszyfrujHaslo(polaczenie.HasloZaszyfrowane, "Haslo do serwera SQL", ostrzezenia);
            polaczenie.HasloOperatoraNexoZaszyfrowane = PrzeszyfrujHaslo(polaczenie.HasloOperatoraNexoZaszyfrowane, "Haslo operatora nexo", ostrzezenia);

            // Kopia bibliotek nexo ze źródła nie istnieje na tym komputerze.
            if (WskazujeNaZrodlo(polaczenie.KatalogKopiiBibliotekNexo, zrodlo))
                polaczenie.KatalogKopiiBibliotekNexo = "";
            // The nexo library copy path was cleared above if it lies inside the source, because
            // that copy belongs to the other installation.
            polaczenie.Uporzadkuj();

            var bledyPolaczenia = polaczenie.Waliduj();
            if (bledyPolaczenia.Count > 0)
            {
                ostrzezenia.Add("Polaczenie z baza nie zostalo przeniesione (niekompletne w zrodle): "
                                + string.Join(" ", bledyPolaczenia));
                polaczenie = null;
            }
            else
            {
                przeniesione.Add($"polaczenie z baza: {polaczenie.Serwer} / {polaczenie.Baza}, operator nexo: {polaczenie.OpisOperatora}");
            }
        }
        else
        {
            ostrzezenia.Add("Brak ustawien polaczenia z baza w zrodle - zostaja dotychczasowe.");
        }

        var ustawieniaPliku = new List<UstawieniaPliku>();
        var katalogUstawien = Path.Combine(zrodlo, KatalogUstawienPliku);
        if (Directory.Exists(katalogUstawien))
        {
            foreach (var plik in Directory.EnumerateFiles(katalogUstawien, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    ustawieniaPliku.Add(PlikJson.Wczytaj<UstawieniaPliku>(plik));
                }
                catch (JsonException e)
                {
                    ostrzezenia.Add($"Pominieto uszkodzony plik ustawien {Path.GetFileName(plik)}: {e.Message}");
                }
            }
        }

        // Nothing usable: every part was missing or dropped, and the collected warnings explain
        // why.
        if (parametry is null && polaczenie is null && ustawieniaPliku.Count == 0)
            throw new InvalidOperationException($"W {zrodlo} nie ma ustawien, ktore da sie przeniesc.\n"
                                                + string.Join("\n", ostrzezenia));

        // Kopia bieżących ustawień - zapis nadpisuje pliki w katalogu programu, więc bez niej nie ma cofnięcia.
        var kopia = KopiaBiezacych(biezaceParametry, biezacePolaczenie);

        var powod = $"Import ustawien z {zrodlo}";
        // The connection is saved before the parameters because the parameter and file-settings
        // writes below go through cel, which is the imported connection if there is one, otherwise
        // the current one.
        if (polaczenie is not null)
            MagazynKonfiguracji.ZapiszPolaczenie(biezacePolaczenie, polaczenie, powod);
        var cel = polaczenie ?? biezacePolaczenie;

        if (parametry is not null)
        {
            try
            {
                MagazynKonfiguracji.ZapiszParametry(new ParametryImportu { WersjaFormatu = 0 }, parametry, powod, cel);
            }
            catch (InvalidOperationException e) when (cel.JestUzupelnione && parametry.Waliduj().Count == 0)
            {
                // Baza jest niedostępna - parametry czekają w pliku do pierwszego udanego połączenia.
                MagazynKonfiguracji.ZapiszParametryPrzejsciowo(parametry, powod);
                ostrzezenia.Add("Parametry importu czekaja w pliku na komputerze - trafia do bazy po pierwszym udanym "
                                + "polaczeniu (jesli baza ma juz wlasne parametry, obowiazuja te z bazy). "
                                + "Powod: " + e.Message);
            }
        }

        var zapisaneUstawieniaPliku = 0;
        // Each file setting is saved on its own, so one rejected entry becomes a warning and does
        // not stop the rest.
        foreach (var ustawienia in ustawieniaPliku)
        {
            try
            {
                BibliotekaUstawien.Zapisz(ustawienia, cel);
                zapisaneUstawieniaPliku++;
            }
            catch (InvalidOperationException e)
            {
                ostrzezenia.Add($"Zapisane ustawienia pliku \"{ustawienia.Nazwa}\" pominiete: {e.Message}");
            }
        }
        if (zapisaneUstawieniaPliku > 0)
            przeniesione.Add($"zapisane ustawienia pliku wejsciowego: {zapisaneUstawieniaPliku}");

        var wynik = new WynikImportuUstawien(zrodlo, parametry, polaczenie, przeniesione, ostrzezenia, kopia);
        Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja, "Import ustawien:\n" + wynik.Podsumowanie());
        return wynik;
    }

    /// <summary>
    /// Returns a value this computer can decrypt. An empty input stays empty, and a value that
    /// decrypts with the current entropy is returned unchanged. A value that decrypts with an
    /// entropy from EntropiePoprzednichWersji is decrypted and encrypted again with
    /// Szyfrowanie.Zaszyfruj. Otherwise it returns an empty string and adds a warning that the
    /// password must be entered again.
    /// </summary>
    private static string PrzeszyfrujHaslo(string zaszyfrowane, string nazwa, List<string> ostrzezenia)
    {
        if (string.IsNullOrEmpty(zaszyfrowane))
            return "";
        if (Szyfrowanie.ProbujOdszyfrowac(zaszyfrowane, PbsKontekst.Aplikacja.EntropiaDpapi, out _))
            return zaszyfrowane;
        foreach (var entropia in EntropiePoprzednichWersji)
        {
            if (Szyfrowanie.ProbujOdszyfrowac(zaszyfrowane, entropia, out var haslo))
                return Szyfrowanie.Zaszyfruj(haslo);
        }
        ostrzezenia.Add($"{nazwa}: ustawienia pochodza z innego komputera - wpisz haslo ponownie na stronie \"Polaczenie z baza\".");
        return "";
    }

    private static bool WskazujeNaZrodlo(string sciezka, string zrodlo)
    {
        if (string.IsNullOrWhiteSpace(sciezka))
            return false;
        // When the source is a "konfiguracja" directory, its parent is compared instead, so paths
        // anywhere in the source installation count.
        var katalogZrodla = Path.GetFileName(zrodlo.TrimEnd('\\')).Equals("konfiguracja", StringComparison.OrdinalIgnoreCase)
            ? (Path.GetDirectoryName(zrodlo.TrimEnd('\\')) ?? zrodlo) : zrodlo;
        try
        {
            // The appended backslash makes "C:\A\B2\x" not match the source "C:\A\B". A path that
            // cannot be resolved counts as not pointing into the source.
            return Path.GetFullPath(sciezka).StartsWith(Path.GetFullPath(katalogZrodla).TrimEnd('\\') + '\\',
                                                        StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null, with no backup made, when there are no current settings at all: the connection
    /// is incomplete, neither file exists and there is no file-settings directory.
    /// </summary>
    private static string? KopiaBiezacych(ParametryImportu biezaceParametry, PolaczenieMssql biezacePolaczenie)
    {
        if (!biezacePolaczenie.JestUzupelnione && !File.Exists(Sciezki.PlikPolaczenia)
                                               && !File.Exists(Sciezki.PlikParametrow)
                                               && !Directory.Exists(BibliotekaUstawien.Katalog))
            return null;

        var kopia = Path.Combine(Sciezki.KatalogKonfiguracji, "kopie",
                                 $"przed_importem_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(kopia);
        // The parameters are saved from memory, but the connection file is copied byte for byte,
        // so the backup keeps the passwords exactly as they are encrypted now.
        PlikJson.Zapisz(Path.Combine(kopia, PlikParametrow), biezaceParametry);
        if (File.Exists(Sciezki.PlikPolaczenia))
            File.Copy(Sciezki.PlikPolaczenia, Path.Combine(kopia, PlikPolaczenia), overwrite: true);
        ZapiszUstawieniaPliku(kopia, biezacePolaczenie);
        return kopia;
    }

    /// <summary>
    /// Writes one JSON file per user file setting, named by BibliotekaUstawien.SciezkaPliku, and
    /// returns how many were written. When there are none it returns 0 and creates no subdirectory.
    /// </summary>
    private static int ZapiszUstawieniaPliku(string cel, PolaczenieMssql polaczenie)
    {
        var ustawienia = BibliotekaUstawien.Uzytkownika(polaczenie);
        if (ustawienia.Count == 0)
            return 0;

        var katalog = Path.Combine(cel, KatalogUstawienPliku);
        Directory.CreateDirectory(katalog);
        foreach (var u in ustawienia)
            PlikJson.Zapisz(BibliotekaUstawien.SciezkaPliku(u.Nazwa, katalog), u);
        return ustawienia.Count;
    }

    private sealed class OpisEksportu
    {
        public string Program { get; set; } = "";
        public string Wersja { get; set; } = "";
        public string Data { get; set; } = "";
        public string Komputer { get; set; } = "";
        public string Uwagi { get; set; } = "";
    }
}
