using System.Text;
using System.Text.Json;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Konfiguracja;

public static class MagazynKonfiguracji
{
    public const string ParametryWBazie = "parametry_importu (baza)";

    /// <summary>
    /// Kopia (cache) parametrów z bazy. Baza jest jedynym źródłem - plik jest plikiem
    /// przejściowym - ale kopia pozwala uruchomić program (tylko do odczytu), gdy baza
    /// chwilowo niedostępna.
    /// </summary>
    public static string PlikKopiiZBazy => Path.Combine(Sciezki.KatalogKonfiguracji, "kopia_z_bazy", "parametry_importu.json");

    /// <summary>
    /// Parametry importu. Gdy podano połączenie z bazą - baza jest jedynym źródłem
    /// (plik parametrów to plik przejściowy). Przy pierwszym uruchomieniu zapisuje w bazie
    /// parametry z pliku <see cref="Sciezki.PlikParametrow"/> (albo <paramref name="gdyBrakWBazie"/>),
    /// zakłada wpis i odsuwa plik przejściowy do <c>przeniesione_do_bazy</c>. Gdy baza
    /// niedostępna - zwraca błąd i ostatnią kopię parametrów z bazy, gdy jest, albo parametry z pliku.
    /// </summary>
    public static WynikWczytania<ParametryImportu> WczytajParametry(
        PolaczenieMssql polaczenie, ParametryImportu? gdyBrakWBazie = null)
    {
        var zPliku = Wczytaj<ParametryImportu>(Sciezki.PlikParametrow);
        // Files older than format 6 are upgraded in memory here. The raw text is passed along
        // because before version 5 the Plik section is rebuilt from the whole file.
        if (zPliku.Stan == StanWczytania.Wczytano && zPliku.Wartosc.WersjaFormatu < ParametryImportu.AktualnaWersjaFormatu)
            UzupelnijFormat(zPliku.Wartosc, File.ReadAllText(Sciezki.PlikParametrow));

        if (!polaczenie.JestUzupelnione)
            return zPliku;

        try
        {
            var tekstBazy = KonfiguracjaWBazie.Odczytaj(polaczenie, KonfiguracjaWBazie.KluczParametrow);
            // No entry in the database yet. A damaged file is returned as it is and is not
            // written, so the database stays empty and the next start tries again.
            if (tekstBazy is null)
            {
                // Pierwsze użycie: parametry z pliku (albo domyślne) trafiają do bazy.
                if (zPliku.Stan == StanWczytania.Uszkodzony) return zPliku;
                // With no file, gdyBrakWBazie is used. When it is null, zPliku.Wartosc holds the
                // new T() defaults.
                var parametry = zPliku.Stan == StanWczytania.Wczytano
                    ? zPliku.Wartosc : (gdyBrakWBazie ?? zPliku.Wartosc);
                parametry.Uporzadkuj();
                KonfiguracjaWBazie.Zapisz(polaczenie, KonfiguracjaWBazie.KluczParametrow,
                    JsonSerializer.Serialize(parametry, PlikJson.Opcje));
                ZapiszWDzienniku(ParametryWBazie,
                    zPliku.Stan == StanWczytania.Wczytano
                        ? $"Przeniesienie parametrow z pliku {Sciezki.PlikParametrow} do bazy {polaczenie.Baza}"
                        : $"Pierwszy zapis parametrow w bazie {polaczenie.Baza}",
                    PlikJson.Roznice(new Pusty(), parametry).Select(r => r with { Stara = null }).ToList());
                // The file is moved only after the database write succeeds. If Zapisz throws, the
                // file stays in place for the fallback.
                OdsunPlikPrzejsciowy();
                ZapiszKopieZBazy(parametry);
                return new WynikWczytania<ParametryImportu>(parametry, StanWczytania.Wczytano);
            }

            var zBazy = JsonSerializer.Deserialize<ParametryImportu>(tekstBazy, PlikJson.Opcje)
                        ?? throw new JsonException("Tresc jest pusta.");
            if (zBazy.WersjaFormatu < ParametryImportu.AktualnaWersjaFormatu)
            {
                // The raw JSON is parsed before UzupelnijFormat changes zBazy, so the logged
                // differences show exactly what the upgrade added.
                var przed = System.Text.Json.Nodes.JsonNode.Parse(tekstBazy);
                int staraWersja = UzupelnijFormat(zBazy, tekstBazy);
                KonfiguracjaWBazie.Zapisz(polaczenie, KonfiguracjaWBazie.KluczParametrow,
                    JsonSerializer.Serialize(zBazy, PlikJson.Opcje));
                ZapiszWDzienniku(ParametryWBazie,
                    $"Aktualizacja formatu parametrow z wersji {staraWersja} do 6 - nowe parametry z wartosciami domyslnymi",
                    PlikJson.Roznice(przed, zBazy));
            }
            // The database wins over any file left behind. This includes a damaged one, since only
            // Brak skips the move.
            if (zPliku.Stan != StanWczytania.Brak)
            {
                // W bazie są już parametry - plik zostaje odsunięty do kopii.
                Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
                    $"Baza {polaczenie.Baza} ma juz parametry importu - obowiazuja one, a plik {Sciezki.PlikParametrow} zostal odsuniety do kopii.");
                OdsunPlikPrzejsciowy();
            }
            // The local copy is refreshed on every successful database read. It is what the
            // fallback reads when the database fails.
            ZapiszKopieZBazy(zBazy);
            return new WynikWczytania<ParametryImportu>(zBazy, StanWczytania.Wczytano);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            // Ciąg zapasowy: ostatnia kopia parametrów z bazy, potem parametry z pliku.
            var kopia = Wczytaj<ParametryImportu>(PlikKopiiZBazy);
            var opis = $"Nie mozna odczytac parametrow importu z bazy: {ex.Message}";
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                opis + (kopia.Stan == StanWczytania.Wczytano
                    ? "\nUzyto ostatniej kopii parametrow z bazy (tylko do odczytu)."
                    : "\nUzyto wartosci domyslnych."));
            // The state is always BazaNiedostepna. The value is the last database copy, or else
            // the file values, which are new T() defaults when the file was missing or damaged.
            return new WynikWczytania<ParametryImportu>(
                kopia.Stan == StanWczytania.Wczytano ? kopia.Wartosc : zPliku.Wartosc,
                StanWczytania.BazaNiedostepna, opis);
        }
    }

    /// <summary>
    /// Przenosi plik przejściowy <see cref="Sciezki.PlikParametrow"/> do katalogu
    /// <see cref="KatalogPrzeniesionych"/> pod nazwą z datą i godziną.
    /// </summary>
    private static void OdsunPlikPrzejsciowy()
    {
        if (!File.Exists(Sciezki.PlikParametrow)) return;
        try
        {
            // The name has one-second resolution, and overwrite is on, so two moves in the same
            // second keep only the later file.
            var cel = Path.Combine(KatalogPrzeniesionych,
                $"parametry_importu_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            Directory.CreateDirectory(KatalogPrzeniesionych);
            File.Move(Sciezki.PlikParametrow, cel, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed move is only logged. The file stays and the next load tries to move it
            // again.
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
                $"Nie udalo sie odsunac pliku {Sciezki.PlikParametrow}: {ex.Message}");
        }
    }

    /// <summary>Katalog, do którego trafiają odsunięte pliki przejściowe parametrów.</summary>
    public static string KatalogPrzeniesionych
        => Path.Combine(Sciezki.KatalogKonfiguracji, "przeniesione_do_bazy");

    private static void ZapiszKopieZBazy(ParametryImportu parametry)
    {
        try
        {
            // The copy path is always under KatalogKonfiguracji, so the directory name is never
            // null.
            Directory.CreateDirectory(Path.GetDirectoryName(PlikKopiiZBazy)!);
            PlikJson.Zapisz(PlikKopiiZBazy, parametry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
                $"Nie zapisano kopii parametrow z bazy: {ex.Message}");
        }
    }

    /// <summary>
    /// Doprowadza parametry do bieżącej wersji formatu: przed wersją 5 sekcja <c>Plik</c>
    /// jest odczytywana z treści pliku; przed wersją 6 tolerancja ogólna jest przepisywana
    /// na działy; wersja formatu zostaje podbita do 6. Zwraca wersję sprzed migracji.
    /// </summary>
    internal static int UzupelnijFormat(ParametryImportu parametry, string tekstPliku)
    {
        int staraWersja = parametry.WersjaFormatu;
        // Before version 5 the file settings sat at the top level of the document, so the whole
        // text is read as UstawieniaPliku.
        if (staraWersja < 5)
            parametry.Plik = JsonSerializer.Deserialize<UstawieniaPliku>(tekstPliku, PlikJson.Opcje)
                             ?? new UstawieniaPliku();
        // The version is raised only after both steps, so a throw leaves the old number and the
        // upgrade runs again.
        if (staraWersja < 6) parametry.PrzepiszTolerancjeOgolnaNaDzialy();
        parametry.WersjaFormatu = ParametryImportu.AktualnaWersjaFormatu;
        parametry.Uporzadkuj();
        return staraWersja;
    }

    /// <summary>Wczytuje połączenie z bazą z pliku <see cref="Sciezki.PlikPolaczenia"/>.</summary>
    public static WynikWczytania<PolaczenieMssql> WczytajPolaczenie()
        => Wczytaj<PolaczenieMssql>(Sciezki.PlikPolaczenia);

    /// <summary>
    /// Zapisuje parametry importu. Gdy podano połączenie z bazą - wpis w
    /// <c>dbo.pbs_konfiguracja</c> (jedyne źródło) i kopia parametrów z bazy. Bez połączenia -
    /// plik <see cref="Sciezki.PlikParametrow"/> (plik przejściowy / konfiguracja bez bazy).
    /// </summary>
    /// <returns>Liczba zmienionych wartości (0 - zapis pominięty, bez zmian).</returns>
    public static int ZapiszParametry(ParametryImportu poprzednie, ParametryImportu nowe, string powod,
                                      PolaczenieMssql? polaczenie = null)
    {
        // Without an argument, the application's own connection decides between database and file.
        polaczenie ??= PbsKontekst.Aplikacja.Polaczenie();
        nowe.Uporzadkuj();
        // Validation runs after Uporzadkuj and throws before anything is written.
        var bledyParam = nowe.Waliduj();
        if (bledyParam.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, bledyParam));
        var roznice = PlikJson.Roznice(poprzednie, nowe);
        if (polaczenie.JestUzupelnione)
        {
            if (roznice.Count == 0) return 0;
            KonfiguracjaWBazie.Zapisz(polaczenie, KonfiguracjaWBazie.KluczParametrow,
                JsonSerializer.Serialize(nowe, PlikJson.Opcje));
            ZapiszKopieZBazy(nowe);
            ZapiszWDzienniku(ParametryWBazie, powod, roznice);
        }
        else
        {
            // Unlike the database branch, a missing file is still written with zero differences,
            // and 0 is returned.
            if (roznice.Count == 0 && File.Exists(Sciezki.PlikParametrow)) return 0;
            PlikJson.Zapisz(Sciezki.PlikParametrow, nowe);
            ZapiszWDzienniku(Sciezki.PlikParametrow, powod + " (plik przejsciowy - brak polaczenia z baza)", roznice);
        }
        return roznice.Count;
    }

    /// <summary>Zapis parametrów do pliku przejściowego, gdy baza niedostępna (zapis w bazie by się nie udał).</summary>
    internal static void ZapiszParametryPrzejsciowo(ParametryImportu nowe, string powod)
    {
        nowe.Uporzadkuj();
        PlikJson.Zapisz(Sciezki.PlikParametrow, nowe);
        // The previous values are unknown here, so every value is logged as new.
        ZapiszWDzienniku(Sciezki.PlikParametrow, powod + " (plik przejsciowy - baza niedostepna)",
            PlikJson.Roznice(new Pusty(), nowe).Select(r => r with { Stara = null }).ToList());
    }

    /// <summary>
    /// Zapisuje połączenie z bazą do pliku <see cref="Sciezki.PlikPolaczenia"/>;
    /// w dzienniku zmian hasło jest ukryte.
    /// </summary>
    /// <returns>Liczba zmienionych wartości (0 - zapis pominięty, bez zmian).</returns>
    public static int ZapiszPolaczenie(PolaczenieMssql poprzednie, PolaczenieMssql nowe, string powod)
    {
        nowe.Uporzadkuj();
        var bledy = nowe.Waliduj();
        if (bledy.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, bledy));
        var roznice = PlikJson.Roznice(poprzednie, nowe)
            .Select(UkryjHaslo).ToList();
        if (roznice.Count == 0 && File.Exists(Sciezki.PlikPolaczenia)) return 0;
        PlikJson.Zapisz(Sciezki.PlikPolaczenia, nowe);
        ZapiszWDzienniku(Sciezki.PlikPolaczenia, powod, roznice);
        return roznice.Count;
    }

    private static WynikWczytania<T> Wczytaj<T>(string sciezka) where T : new()
    {
        // A missing file gives defaults with Brak and no log entry. A broken file gives Uszkodzony
        // and a warning.
        if (!File.Exists(sciezka)) return new WynikWczytania<T>(new T(), StanWczytania.Brak);
        try
        {
            return new WynikWczytania<T>(PlikJson.Wczytaj<T>(sciezka), StanWczytania.Wczytano);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            var opis = $"Nie mozna odczytac pliku {sciezka}: {ex.Message}";
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                opis + "\nUzyto wartosci domyslnych; plik zostanie zachowany jako kopia przy nastepnym zapisie.");
            return new WynikWczytania<T>(new T(), StanWczytania.Uszkodzony, opis);
        }
    }

    private static Roznica UkryjHaslo(Roznica r)
    {
        // Any key containing "Haslo", in any letter case, is masked.
        if (!r.Klucz.Contains("Haslo", StringComparison.OrdinalIgnoreCase)) return r;
        // Example: old "abc", new "" gives "(ustawione)" -> "(puste)". Old empty, new "x" gives
        // "(puste)" -> "(nowe haslo)".
        return r with { Stara = StanWartosci(r.Stara), Nowa = StanWartosci(r.Nowa) == "(ustawione)" ? "(nowe haslo)" : "(puste)" };
    }

    private static void ZapiszWDzienniku(string plik, string powod, IReadOnlyCollection<Roznica> roznice)
    {
        var wpis = new StringBuilder();
        wpis.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {Path.GetFileName(plik)} | {Dziennik.Kontekst()}");
        wpis.AppendLine($"  Powod: {(string.IsNullOrWhiteSpace(powod) ? "(nie podano)" : powod.Trim())}");
        wpis.AppendLine($"  Zmienionych wartosci: {roznice.Count}");
        foreach (var r in roznice)
            wpis.AppendLine($"    {r.Klucz}: {r.Stara ?? "(brak)"} -> {r.Nowa ?? "(brak)"}");
        Dziennik.Blok(KanalLogu.ZmianyKonfiguracji, wpis.ToString());
    }

    /// <summary>
    /// Values are serialized JSON, so an empty string arrives as the two characters "" and counts
    /// as empty.
    /// </summary>
    internal static string StanWartosci(string? wartosc)
        => string.IsNullOrEmpty(wartosc) || wartosc == "\"\"" ? "(puste)" : "(ustawione)";

    /// <summary>Pusty obiekt do porównania "wszystko nowe" przy pierwszym zapisie.</summary>
    private sealed class Pusty
    {
    }

}
