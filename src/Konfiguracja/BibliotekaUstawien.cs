using System.Data;
using System.IO;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>
/// Biblioteka ustawien plikow importu: gotowe zestawy (Punktualnik, CSV, Excel z naglowkiem) plus ustawienia
/// zapisane przez uzytkownika - przy podlaczonej bazie SQL w konfiguracji w bazie, a bez niej w folderze ustawienia_pliku.
/// </summary>
public static class BibliotekaUstawien
{
    /// <summary>Folder ustawien pliku w katalogu konfiguracji.</summary>
    public static string Katalog => Path.Combine(Sciezki.KatalogKonfiguracji, "ustawienia_pliku");

    /// <summary>Gotowe zestawy ustawien pliku.</summary>
    public static List<UstawieniaPliku> Gotowe() => new()
    {
        UstawieniaPliku.Punktualnik(),
        UstawieniaPliku.Csv(),
        ExcelZNaglowkiem()
    };

    /// <summary>Gotowy profil Excel: pierwszy wiersz to naglowek, kolumny User ID i Data, godziny wejscia
    /// i wyjscia w kolumnach 1 i 2.</summary>
    private static UstawieniaPliku ExcelZNaglowkiem()
    {
        UstawieniaPliku u = UstawieniaPliku.Csv();
        u.Nazwa = "Excel: User ID, Data, godziny w kolumnach 1 i 2";
        u.WierszNaglowka = 1;
        u.NazwaKolumnyIdPracownika = "User ID";
        u.NazwaKolumnyDaty = "Data";
        u.NazwaKolumnyWejscia = "1";
        u.NazwaKolumnyWyjscia = "2";
        u.FormatDaty = "dd.MM.yyyy";
        u.FormatGodziny = "HH:mm:ss|HH:mm";
        return u;
    }

    /// <summary>Biezace polaczenie z baza z kontekstu aplikacji.</summary>
    private static PolaczenieMssql Biezace => PbsKontekst.Aplikacja.Polaczenie();

    /// <summary>Klucz ustawienia pliku w konfiguracji w bazie.</summary>
    private static string Klucz(string nazwa) => KonfiguracjaWBazie.PrefiksUstawienPliku + nazwa.Trim();

    /// <summary>
    /// Ustawienia zapisane przez uzytkownika: z bazy (wszystkie pasujace do prefiksu klucza), a w razie braku polaczenia
    /// z folderu ustawienia_pliku.
    /// </summary>
    public static List<UstawieniaPliku> Uzytkownika(PolaczenieMssql? polaczenie = null)
    {
        polaczenie ??= Biezace;
        var wynik = new List<UstawieniaPliku>();

        // With a database configured, the local folder is never read, even when the database is
        // unavailable. The result then holds only what the database returned, possibly nothing.
        if (polaczenie.JestUzupelnione)
        {
            // Niedostepna baza konfiguracji nie konczy czytania: blad idzie w log,
            // biblioteka zwraca to, co dostepne.
            try
            {
                foreach ((var klucz, var tresc) in KonfiguracjaWBazie.OdczytajPrefiks(polaczenie, KonfiguracjaWBazie.PrefiksUstawienPliku))
                {
                    try
                    {
                        UstawieniaPliku? u = JsonSerializer.Deserialize<UstawieniaPliku>(tresc, PlikJson.Opcje);
                        // Entries with a blank name are dropped, because they could not be shown
                        // or addressed by key.
                        if (u is not null && u.Nazwa.Trim().Length > 0) wynik.Add(u);
                    }
                    catch (JsonException e)
                    {
                        Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                            $"Pominieto uszkodzone ustawienia pliku w bazie ({klucz}): {e.Message}");
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                    $"Zapisane ustawienia pliku sa niedostepne: {e.Message}");
            }

            return wynik;
        }

        foreach (string plik in PlikiUzytkownika())
        {
            try
            {
                UstawieniaPliku u = PlikJson.Wczytaj<UstawieniaPliku>(plik);
                if (u.Nazwa.Trim().Length > 0) wynik.Add(u);
            }
            // uszkodzony lub niedostepny plik nie blokuje pozostalych
            catch (Exception e) when (e is IOException or JsonException)
            {
                Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                    $"Pominieto uszkodzony plik ustawien {plik}: {e.Message}");
            }
        }

        return wynik;
    }

    /// <summary>Wszystkie dostepne zestawy ustawien: gotowe i zapisane przez uzytkownika.</summary>
    public static List<PozycjaBiblioteki> Lista()
    {
        var lista = Gotowe()
            .Select(u => new PozycjaBiblioteki(u.Nazwa, true))
            .ToList();

        foreach (UstawieniaPliku u in Uzytkownika())
        {
            // A built-in preset hides a saved one with the same name, ignoring case. Zapisz also
            // refuses such names.
            if (!lista.Any(w => string.Equals(w.Nazwa, u.Nazwa, StringComparison.CurrentCultureIgnoreCase)))
                lista.Add(new PozycjaBiblioteki(u.Nazwa, false));
        }

        return lista;
    }

    /// <summary>Wczytuje ustawienia pliku wybrane w bibliotece (null gdy brak).</summary>
    public static UstawieniaPliku? Wczytaj(PozycjaBiblioteki pozycja)
    {
        if (pozycja.Gotowa)
            return Gotowe().FirstOrDefault(u => u.Nazwa == pozycja.Nazwa);

        if (Biezace.JestUzupelnione)
        {
            string? tresc = KonfiguracjaWBazie.Odczytaj(Biezace, Klucz(pozycja.Nazwa));
            // A malformed stored entry throws JsonException to the caller here, unlike
            // Uzytkownika, which skips it.
            return tresc is null ? null : JsonSerializer.Deserialize<UstawieniaPliku>(tresc, PlikJson.Opcje);
        }

        string sciezka = SciezkaPliku(pozycja.Nazwa);
        return File.Exists(sciezka) ? PlikJson.Wczytaj<UstawieniaPliku>(sciezka) : null;
    }

    /// <summary>
    /// Przy podlaczonej bazie przenosi ustawienia pliku z folderu ustawienia_pliku do konfiguracji w bazie.
    /// Nazwy juz zapisane w bazie nie sa nadpisywane, a folder jest odsuwany do KatalogPrzeniesionych
    /// z data i godzina w nazwie. Brak plikow - nic. Bledy trafiaja do logu.
    /// </summary>
    public static void PrzeniesDoBazy(PolaczenieMssql polaczenie)
    {
        // With no local files there is nothing to move, so the database is not touched and no
        // folder is created.
        if (!polaczenie.JestUzupelnione || !PlikiUzytkownika().Any()) return;

        try
        {
            HashSet<string> istniejaceNazwy = Uzytkownika(polaczenie)
                .Select(u => u.Nazwa.Trim()).ToHashSet(StringComparer.CurrentCultureIgnoreCase);

            // Uzytkownika swallows an unreachable database and returns what it has, so this read,
            // whose value is unused, is what makes a dead connection throw here. It aborts the
            // move before any file is written or the folder is moved.
            KonfiguracjaWBazie.Odczytaj(polaczenie, KonfiguracjaWBazie.KluczParametrow);

            int przeniesione = 0;
            // The file list is taken up front, so the loop does not depend on the directory while
            // it runs.
            foreach (string plik in PlikiUzytkownika().ToList())
            {
                try
                {
                    UstawieniaPliku u = PlikJson.Wczytaj<UstawieniaPliku>(plik);
                    // Names already in the database win and the file is not written. The match is
                    // on the trimmed name, ignoring case under the current culture.
                    if (u.Nazwa.Trim().Length == 0 || istniejaceNazwy.Contains(u.Nazwa.Trim())) continue;

                    KonfiguracjaWBazie.Zapisz(polaczenie, Klucz(u.Nazwa),
                        JsonSerializer.Serialize(u, PlikJson.Opcje));
                    przeniesione++;
                }
                catch (Exception e) when (e is IOException or JsonException)
                {
                    Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                        $"Pominieto uszkodzony plik ustawien {plik}: {e.Message}");
                }
            }

            string kopia = Path.Combine(MagazynKonfiguracji.KatalogPrzeniesionych,
                $"ustawienia_pliku_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(MagazynKonfiguracji.KatalogPrzeniesionych);
            // The whole folder is moved, including files skipped above as corrupt, blank-named or
            // already present in the database, so none of them stay in the folder.
            Directory.Move(Katalog, kopia);
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Informacja,
                $"Zapisane ustawienia pliku przeniesione do bazy {polaczenie.Baza}: {przeniesione}; pliki odsuniete do {kopia}");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie,
                $"Nie przeniesiono zapisanych ustawien pliku do bazy: {e.Message}");
        }
    }

    /// <summary>Zapisuje ustawienia uzytkownika do bazy (przy podlaczonej bazie SQL) lub do folderu.</summary>
    public static void Zapisz(UstawieniaPliku ustawienia, PolaczenieMssql? polaczenie = null)
    {
        polaczenie ??= Biezace;
        // The name is trimmed before the checks, so the stored key and the file name match what
        // Lista shows.
        ustawienia.Nazwa = ustawienia.Nazwa.Trim();
        if (ustawienia.Nazwa.Length == 0)
            throw new InvalidOperationException("Podaj nazwe ustawien.");
        if (Gotowe().Any(g => string.Equals(g.Nazwa, ustawienia.Nazwa, StringComparison.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException($"Nazwa \"{ustawienia.Nazwa}\" jest zajeta przez gotowy zestaw - wybierz inna.");

        // Values are put in order before validation, so Waliduj checks the form that is saved.
        ustawienia.Uporzadkuj();
        List<string> bledy = ustawienia.Waliduj();
        if (bledy.Count > 0)
            throw new InvalidOperationException("Ustawienia pliku sa niepoprawne:" + Environment.NewLine +
                                                string.Join(Environment.NewLine, bledy));

        if (polaczenie.JestUzupelnione)
        {
            // An existing entry with the same name is overwritten without asking.
            KonfiguracjaWBazie.Zapisz(polaczenie, Klucz(ustawienia.Nazwa), JsonSerializer.Serialize(ustawienia, PlikJson.Opcje));
            return;
        }

        Directory.CreateDirectory(Katalog);
        // An existing file with the same name is overwritten.
        PlikJson.Zapisz(SciezkaPliku(ustawienia.Nazwa), ustawienia);
    }

    /// <summary>Usuwa zestaw zapisany przez uzytkownika (z bazy przy podlaczonej bazie SQL lub z folderu, gotowych nie mozna).</summary>
    public static bool Usun(PozycjaBiblioteki pozycja)
    {
        if (pozycja.Gotowa) return false;

        if (Biezace.JestUzupelnione)
            return KonfiguracjaWBazie.Usun(Biezace, Klucz(pozycja.Nazwa));

        string sciezka = SciezkaPliku(pozycja.Nazwa);
        if (!File.Exists(sciezka)) return false;
        File.Delete(sciezka);
        return true;
    }

    /// <summary>Pliki json w folderze ustawien, posortowane po nazwie.</summary>
    private static IEnumerable<string> PlikiUzytkownika()
    {
        if (!Directory.Exists(Katalog)) return Enumerable.Empty<string>();
        // This order decides the order of saved presets read from the folder.
        return Directory.EnumerateFiles(Katalog, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
    }

    internal static string SciezkaPliku(string nazwa, string? katalog = null)
    {
        var niedozwolone = Path.GetInvalidFileNameChars();
        // Each character that is not allowed in a file name becomes '_', so "Zmiana 1/2" is stored
        // as "Zmiana 1_2.json". Distinct names can therefore land on one file.
        string bezpieczna = new(nazwa.Trim().Select(c => niedozwolone.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(katalog ?? Katalog, bezpieczna + ".json");
    }
}

/// <summary>
/// Konfiguracja programu w bazie SQL: tabela klucz-wartosc zakladana przy pierwszym zapisie.
/// Trzyma parametry importu oraz ustawienia pliku zapisane przez uzytkownika (klucze ustawienia_pliku/{nazwa}).
/// </summary>
public static class KonfiguracjaWBazie
{
    /// <summary>Tabela konfiguracji (klucz-wartosc).</summary>
    public const string Tabela = "dbo.PBS_GratyfikantNexoRcp_Konfiguracja";

    /// <summary>Klucz parametrow importu.</summary>
    public const string KluczParametrow = "parametry_importu";

    /// <summary>Prefiks kluczy ustawien pliku uzytkownika.</summary>
    public const string PrefiksUstawienPliku = "ustawienia_pliku/";

    /// <summary>Limit zestawiania polaczenia do bazy - bez niego brak sieci blokuje start programu na timeout TCP.</summary>
    private const int LimitPolaczeniaSek = 8;

    /// <summary>Wartosc klucza, albo null gdy brak klucza lub tabeli.</summary>
    public static string? Odczytaj(PolaczenieMssql c, string klucz) =>
        Wykonaj(c, cn =>
        {
            // Reads never create the table. A missing table reads as no value, and only Zapisz
            // needs the right to create it.
            if (!TabelaIstnieje(cn)) return null;
            using SqlCommand cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT Tresc FROM {Tabela} WHERE Klucz = @k";
            cmd.Parameters.AddWithValue("@k", klucz);
            return cmd.ExecuteScalar() as string;
        });

    /// <summary>
    /// Wszystkie wiersze, ktorych klucz zaczyna sie podanym prefiksem (para klucz-tresc).
    /// </summary>
    public static List<(string Klucz, string Tresc)> OdczytajPrefiks(PolaczenieMssql c, string prefiks) =>
        Wykonaj(c, cn =>
        {
            var wynik = new List<(string Klucz, string Tresc)>();
            if (!TabelaIstnieje(cn)) return wynik;
            using SqlCommand cmd = cn.CreateCommand();
            cmd.CommandText = $"SELECT Klucz, Tresc FROM {Tabela} " +
                              "WHERE LEFT(Klucz, @n) = @p ORDER BY Klucz";
            cmd.Parameters.AddWithValue("@n", prefiks.Length);
            cmd.Parameters.AddWithValue("@p", prefiks);
            using SqlDataReader r = cmd.ExecuteReader();
            while (r.Read()) wynik.Add((r.GetString(0), r.GetString(1)));
            return wynik;
        });

    /// <summary>Zapisuje klucz (tworzy tabele przy pierwszym zapisie).</summary>
    public static void Zapisz(PolaczenieMssql c, string klucz, string tresc) =>
        Wykonaj<bool>(c, cn =>
        {
            ZapewnijTabele(cn);
            using SqlCommand cmd = cn.CreateCommand();
            // This is an update-or-insert in one batch. Saving an existing key replaces its
            // content and keeps a single row per key.
            cmd.CommandText =
                $"UPDATE {Tabela} SET Tresc = @t, Zmieniono = SYSUTCDATETIME(), Zmienil = @kto, WersjaProgramu = @w WHERE Klucz = @k;\n" +
                "IF @@ROWCOUNT = 0\n" +
                $"    INSERT INTO {Tabela} (Klucz, Tresc, Zmienil, WersjaProgramu) VALUES (@k, @t, @kto, @w);";
            cmd.Parameters.AddWithValue("@k", klucz);
            // Size -1 types the parameter as NVARCHAR(MAX) to match the Tresc column, whatever the
            // length of the JSON.
            cmd.Parameters.Add("@t", SqlDbType.NVarChar, -1).Value = tresc;
            cmd.Parameters.AddWithValue("@kto", Environment.UserName + "@" + Environment.MachineName);
            cmd.Parameters.AddWithValue("@w", Program.Wersja);
            cmd.ExecuteNonQuery();
            return true;
        });

    /// <summary>Usuwa klucz, false gdy go nie bylo (wiersz nie istnieje albo nie ma tabeli).</summary>
    public static bool Usun(PolaczenieMssql c, string klucz) =>
        Wykonaj(c, cn =>
        {
            if (!TabelaIstnieje(cn)) return false;
            using SqlCommand cmd = cn.CreateCommand();
            cmd.CommandText = $"DELETE FROM {Tabela} WHERE Klucz = @k";
            cmd.Parameters.AddWithValue("@k", klucz);
            return cmd.ExecuteNonQuery() > 0;
        });

    private static T Wykonaj<T>(PolaczenieMssql c, Func<SqlConnection, T> dzialanie)
    {
        try
        {
            SqlConnectionStringBuilder pb = c.ZbudujParametry();
            // This only shortens the timeout. A connection string with 15 seconds gets 8, and one
            // with 5 keeps 5.
            pb.ConnectTimeout = Math.Min(pb.ConnectTimeout, LimitPolaczeniaSek);
            using SqlConnection cn = new(pb.ConnectionString);
            cn.Open();
            return dzialanie(cn);
        }
        catch (SqlException e)
        {
            // Only SqlException is wrapped. Callers in BibliotekaUstawien catch
            // InvalidOperationException to log and carry on.
            throw new InvalidOperationException(
                $"Konfiguracja programu w bazie {c.Baza} ({Tabela}) jest niedostepna: {e.Message} " +
                "Sprawdz polaczenie z baza i uprawnienia loginu SQL (zakladanie tabeli, odczyt i zapis).", e);
        }
    }

    private static bool TabelaIstnieje(SqlConnection cn)
    {
        using SqlCommand cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT CASE WHEN OBJECT_ID(N'{Tabela}', N'U') IS NULL THEN 0 ELSE 1 END";
        // The CASE always returns an int 0 or 1, so the cast and the null-forgiving operator hold.
        return (int)cmd.ExecuteScalar()! == 1;
    }

    /// <summary>Zaklada tabele konfiguracji, gdy jej nie ma.</summary>
    private static void ZapewnijTabele(SqlConnection cn)
    {
        using SqlCommand cmd = cn.CreateCommand();
        cmd.CommandText =
            $"IF OBJECT_ID(N'{Tabela}', N'U') IS NULL\n" +
            "BEGIN\n" +
            $"    CREATE TABLE {Tabela} (\n" +
            "        Klucz NVARCHAR(200) NOT NULL CONSTRAINT PK_PBS_GratyfikantNexoRcp_Konfiguracja PRIMARY KEY,\n" +
            "        Tresc NVARCHAR(MAX) NOT NULL,\n" +
            "        Zmieniono DATETIME2(0) NOT NULL CONSTRAINT DF_PBS_GratyfikantNexoRcp_Konfiguracja_Zmieniono DEFAULT SYSUTCDATETIME(),\n" +
            "        Zmienil NVARCHAR(200) NOT NULL,\n" +
            "        WersjaProgramu NVARCHAR(30) NOT NULL\n" +
            "    );\n" +
            "END";
        cmd.ExecuteNonQuery();
    }
}
