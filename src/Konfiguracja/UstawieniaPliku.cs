using System.Text.Json.Serialization;
using GratyfikantNexoRcp.Import;

namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>
/// Reguly importu jednego rodzaju pliku z danymi RCP: kodowanie, separator, formaty
/// dat i godzin oraz kolumny, z ktorych czytane sa dane.
/// </summary>
public sealed class UstawieniaPliku
{
    public string Nazwa { get; set; } = "Punktualnik";

    public string KodowaniePliku { get; set; } = "auto";

    /// <summary>
    /// This value is computed from KodowaniePliku and is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool KodowanieAutomatyczne =>
        string.Equals(KodowaniePliku.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>Rozpoznaje kodowanie pliku zgodnie z ustawieniem importu.</summary>
    public WynikKodowania RozpoznajKodowanie(string plik) => WykrywaczKodowania.Rozpoznaj(KodowaniePliku, plik);

    public string Separator { get; set; } = ";";

    /// <summary>Liczba pomijanych wierszy.</summary>
    public int PominWiersze { get; set; } = 0;

    /// <summary>
    /// When set, Waliduj checks KolumnyPliku widths and column numbers against the column count.
    /// </summary>
    public bool KontrolujSzerokosc { get; set; } = true;

    public bool UsunZeraWiodace { get; set; } = true;

    /// <summary>
    /// Wzorce formatu daty (format .NET, np. dd.MM.yyyy). Kilka wzorcow oddziela sie
    /// znakiem "|".
    /// </summary>
    public string FormatDaty { get; set; } = "dd.MM.yyyy";

    /// <summary>
    /// Wzorce daty z godzina (kilka oddzielonych znakiem "|").
    /// </summary>
    public string FormatDatyIGodziny { get; set; } = "dd.MM.yyyy HH:mm:ss";

    public string FormatGodziny { get; set; } = "HH:mm";

    /// <summary>Opis kolumn pliku.</summary>
    public List<KolumnaPliku> KolumnyPliku { get; set; } = KolumnaPliku.UkladZeSpecyfikacji();

    /// <summary>
    /// Column numbers start at 1. Mandatory columns cannot be 0.
    /// </summary>
    public int KolumnaIdPracownika { get; set; } = 1;

    public int KolumnaDaty { get; set; } = 5;

    public int KolumnaWejscia { get; set; } = 6;

    public int KolumnaWyjscia { get; set; } = 7;

    /// <summary>Kolumna z godzina rozpoczecia pracy (0 = brak).</summary>
    public int KolumnaRozpoczeciaPracy { get; set; } = 6;

    /// <summary>Kolumna z godzina zakonczenia pracy (0 = brak).</summary>
    public int KolumnaZakonczeniaPracy { get; set; } = 7;

    /// <summary>Kolumna z kodem absencji (0 = brak).</summary>
    public int KolumnaAbsencji { get; set; } = 18;

    /// <summary>Kolumna z czasem rzeczywistym (0 = brak).</summary>
    public int KolumnaCzasuRzeczywistego { get; set; } = 9;

    /// <summary>Kolumna z nazwiskiem pracownika (0 = brak).</summary>
    public int KolumnaNazwiska { get; set; } = 0;

    /// <summary>
    /// Nazwa kolumny w pliku (z wiersza naglowka, wg <see cref="WierszNaglowka"/>) z
    /// identyfikatorem pracownika. Gdy niepusta - stosowana zamiast numeru kolumny.
    /// </summary>
    public string NazwaKolumnyIdPracownika { get; set; } = "";

    /// <summary>Analogicznie: nazwa kolumny z data dnia. Gdy puste - numer kolumny z ustawien.</summary>
    public string NazwaKolumnyDaty { get; set; } = "";

    /// <summary>Nazwa kolumny z godzina wejscia. Gdy puste - numer kolumny z ustawien.</summary>
    public string NazwaKolumnyWejscia { get; set; } = "";

    /// <summary>Nazwa kolumny z godzina wyjscia. Gdy puste - numer kolumny z ustawien.</summary>
    public string NazwaKolumnyWyjscia { get; set; } = "";

    /// <summary>
    /// Wiersz z naglowkiem kolumn, od 1 (0 = brak). Kolumny wskazane nazwa wymagaja
    /// podania tego wiersza.
    /// </summary>
    public int WierszNaglowka { get; set; } = 0;

    /// <summary>
    /// Nazwa arkusza skoroszytu Excel, z ktorego czytane sa dane. Pusta - dane z
    /// pierwszego arkusza. Ignorowane dla plikow CSV.
    /// </summary>
    public string ArkuszExcel { get; set; } = "";

    /// <summary>
    /// Numery dodatkowych kolumn z odbiciami pracownika: numery kolumn lub zakresy
    /// oddzielone przecinkami ("8-10" albo "8,9"). Pusta - brak dodatkowych kolumn.
    /// </summary>
    public string KolumnyDodatkowychOdbic { get; set; } = "";

    /// <summary>
    /// Rozwiazuje tekst numerow kolumn ("8-10", "8,9", mieszanka) na liste numerow.
    /// Zwraca null gdy zapis jest niepoprawny.
    /// </summary>
    public static List<int>? NumeryKolumn(string tekst)
    {
        var wynik = new List<int>();
        // Both ',' and ';' separate entries and empty entries are dropped. Empty text therefore
        // gives an empty list, not null, which Waliduj accepts as no extra columns.
        foreach (var czesc in tekst.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var zakres = czesc.Split('-', StringSplitOptions.TrimEntries);
            // NumberStyles.None rejects signs and inner spaces. Column numbers start at 1, so "0"
            // is rejected. "-3" splits into an empty part and "3", and the empty part fails to
            // parse.
            if (zakres.Length == 1 && int.TryParse(zakres[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var pojedyncza) && pojedyncza >= 1)
                wynik.Add(pojedyncza);
            else if (zakres.Length == 2
                && int.TryParse(zakres[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var od)
                && int.TryParse(zakres[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var @do)
                && od >= 1 && @do >= od && @do - od < 200) // > 200 kolumn to blad wpisu, nie plik
                wynik.AddRange(System.Linq.Enumerable.Range(od, @do - od + 1));
            else
                return null;
        }
        return wynik;
    }

    /// <summary>
    /// Szerokosc rekordu z kontrola szerokosci: suma kolumn pliku plus ograniczniki.
    /// </summary>
    [JsonIgnore]
    public int DlugoscRekordu => KolumnyPliku.Sum(k => k.Szerokosc) + Math.Max(0, KolumnyPliku.Count - 1);

    /// <summary>Profil Punktualnika RCP: Windows-1250, stały układ kolumn ze specyfikacji.</summary>
    public static UstawieniaPliku Punktualnik() => new()
    {
        KodowaniePliku = "windows-1250",
    };

    /// <summary>
    /// Profil "Plik CSV": kodowanie i separator rozpoznawane automatycznie, naglowek w
    /// wierszu 1, kolumny kolejno: identyfikator pracownika, data, wejscie, wyjscie.
    /// </summary>
    public static UstawieniaPliku Csv() => new()
    {
        Nazwa = "Plik CSV",
        KodowaniePliku = "auto",
        Separator = "auto",
        PominWiersze = 0,
        WierszNaglowka = 1,
        KontrolujSzerokosc = false,
        UsunZeraWiodace = false,
        FormatDaty = "yyyy-MM-dd|dd.MM.yyyy",
        FormatDatyIGodziny = "yyyy-MM-dd HH:mm:ss|yyyy-MM-dd HH:mm|dd.MM.yyyy HH:mm:ss|dd.MM.yyyy HH:mm",
        FormatGodziny = "HH:mm|H:mm|HH:mm:ss",
        KolumnyPliku = new List<KolumnaPliku>(),
        KolumnaIdPracownika = 1,
        KolumnaDaty = 2,
        KolumnaWejscia = 3,
        KolumnaWyjscia = 4,
        KolumnaRozpoczeciaPracy = 0,
        KolumnaZakonczeniaPracy = 0,
        KolumnaAbsencji = 0,
        KolumnaCzasuRzeczywistego = 0,
        KolumnaNazwiska = 0,
    };

    /// <summary>
    /// Znak separatora pol; null gdy separator ma byc rozpoznany automatycznie.
    /// </summary>
    [JsonIgnore]
    public char? ZnakSeparatora
    {
        get
        {
            var skrot = Separator.Trim().ToLowerInvariant();
            // Lowercasing means "TAB" also selects a tab, and a single letter is used in lower
            // case ("A" gives 'a'). Any other text of two or more characters falls back to ';'.
            // Only "auto" yields null.
            return skrot switch
            {
                "auto" => null,
                "tab" or "\\t" or "\t" => '\t',
                _ when skrot.Length == 1 => skrot[0],
                _ => ';',
            };
        }
    }

    /// <summary>
    /// Dzieli ustawienie formatu na wzorce oddzielone znakiem "|".
    /// </summary>
    public static string[] Wzorce(string ustawienie) =>
        ustawienie.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Lista problemow ustawien; pusta gdy wszystko poprawne.
    /// </summary>
    public List<string> Waliduj()
    {
        var problemy = new List<string>();
        if (!KodowanieAutomatyczne)
        {
            // Unknown names throw ArgumentException. On .NET 8, code-page names such as
            // windows-1250 resolve only after a code-pages encoding provider is registered. Until
            // then they are reported here as unknown.
            try { System.Text.Encoding.GetEncoding(KodowaniePliku); }
            catch (ArgumentException) { problemy.Add($"Nieznane kodowanie pliku: {KodowaniePliku}"); }
        }
        // The width rules apply only to fixed-width layouts. The CSV profile turns this off and
        // leaves the column list empty.
        if (KontrolujSzerokosc)
        {
            if (KolumnyPliku.Count == 0) problemy.Add("Lista kolumn pliku jest pusta.");
            for (var i = 0; i < KolumnyPliku.Count; i++)
            {
                var k = KolumnyPliku[i];
                if (k.Szerokosc is < 1 or > 500) problemy.Add($"Kolumna {k.Numer}: szerokosc musi byc z zakresu 1-500 znakow.");
                if (string.IsNullOrWhiteSpace(k.Opis)) problemy.Add($"Kolumna {k.Numer}: brak opisu.");
            }
        }
        string[] nazwy = { NazwaKolumnyIdPracownika, NazwaKolumnyDaty, NazwaKolumnyWejscia, NazwaKolumnyWyjscia };
        // Numer kolumny z pliku: 1-999, przy kontroli szerokosci nie za liczba kolumn
        // pliku. Kolumny obowiazkowe nie moga byc wylaczone (0).
        foreach (var (nazwa, numer, wymagana) in WybraneKolumny())
        {
            // These strings must match the names yielded by WybraneKolumny exactly. If they
            // differ, a column given by name would fall through to the number checks. Only the
            // four mandatory columns can be given by name.
            var jestNazwa = nazwa switch
            {
                "Identyfikator pracownika" => NazwaKolumnyIdPracownika.Length > 0,
                "Data dnia" => NazwaKolumnyDaty.Length > 0,
                "Wejscie" => NazwaKolumnyWejscia.Length > 0,
                "Wyjscie" => NazwaKolumnyWyjscia.Length > 0,
                _ => false,
            };
            if (jestNazwa) continue; // rozwiazywana wg wiersza naglowka w pliku
            // Mandatory columns must be 1-999 and optional ones 0-999. For example,
            // KolumnaAbsencji = 0 passes, while KolumnaDaty = 0 is reported.
            if (numer < (wymagana ? 1 : 0) || numer > 999)
                problemy.Add($"{nazwa}: niepoprawny numer kolumny {numer}"
                    + (wymagana ? " (wymagana kolumna)." : "."));
            else if (KontrolujSzerokosc && numer > KolumnyPliku.Count)
                problemy.Add($"{nazwa}: kolumna {numer} nie istnieje (plik ma {KolumnyPliku.Count} kolumn).");
        }
        // A name can only be matched against a header row, so any named column needs
        // WierszNaglowka of 1 or more.
        if (nazwy.Any(n => n.Length > 0) && WierszNaglowka < 1)
            problemy.Add("Kolumny wskazane nazwa wymagaja numeru wiersza z naglowkiem (ustawienie \"Wiersz naglowka\").");
        // Identyfikator pracownika i data dnia nie moga wskazywac tej samej kolumny.
        if (NazwaKolumnyIdPracownika.Length == 0 && NazwaKolumnyDaty.Length == 0 && KolumnaIdPracownika == KolumnaDaty)
            problemy.Add("Identyfikator pracownika i data dnia nie moga byc w tej samej kolumnie.");
        // Only a malformed entry fails here; empty text passes.
        if (NumeryKolumn(KolumnyDodatkowychOdbic) == null)
            problemy.Add($"Dodatkowe kolumny odbic: niepoprawny zapis \"{KolumnyDodatkowychOdbic}\" (przyklad: 8-10 albo 8,9).");
        if (PominWiersze is < 0 or > 1_000) problemy.Add("Liczba pomijanych wierszy musi byc z zakresu 0-1000.");
        if (WierszNaglowka is < 0 or > 1_000) problemy.Add("Numer wiersza naglowka musi byc z zakresu 0-1000.");
        if (Separator.Trim().Length > 1 && ZnakSeparatora == ';')
            problemy.Add($"Niepoprawny separator: {Separator}");
        // Kazdy wzorzec musi dac sie zapisac i odczytac z powrotem.
        foreach (var (nazwa, ustawienie, przyklad) in new[]
            {
                ("Format daty", FormatDaty, new DateTime(2026, 9, 3, 7, 51, 0)),
                ("Format daty i godziny", FormatDatyIGodziny, new DateTime(2026, 9, 3, 7, 51, 0)),
                ("Format godziny", FormatGodziny, new DateTime(2026, 9, 3, 7, 51, 0)),
            })
        {
            var wzorce = Wzorce(ustawienie);
            // A setting that is empty or holds only "|" characters gives no patterns.
            if (wzorce.Length == 0)
            {
                problemy.Add($"{nazwa} nie moze byc pusty.");
                continue;
            }
            foreach (var wzorzec in wzorce)
            {
                // Each pattern is written out from a fixed sample moment with the invariant
                // culture and parsed back. An unknown specifier throws FormatException on either
                // step and is reported. A pattern such as "HH:mm" still passes, because missing
                // date parts get default values on parsing.
                try { DateTime.ParseExact(przyklad.ToString(wzorzec, System.Globalization.CultureInfo.InvariantCulture), wzorzec, System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { problemy.Add($"{nazwa} jest niepoprawny: {wzorzec}"); }
            }
        }
        return problemy;
    }

    /// <summary>Nazwy i numery kolumn ustawien wraz z informacja, czy kolumna jest wymagana.</summary>
    public IEnumerable<(string Nazwa, int Numer, bool Wymagana)> WybraneKolumny()
    {
        // The mandatory columns come first, and Waliduj reports problems in this order.
        yield return ("Identyfikator pracownika", KolumnaIdPracownika, true);
        yield return ("Data dnia", KolumnaDaty, true);
        yield return ("Wejscie", KolumnaWejscia, true);
        yield return ("Wyjscie", KolumnaWyjscia, true);
        // Kolumny opcjonalne - moga byc wylaczone (numer 0).
        yield return ("Rozpoczecie pracy", KolumnaRozpoczeciaPracy, false);
        yield return ("Zakonczenie pracy", KolumnaZakonczeniaPracy, false);
        yield return ("Absencja", KolumnaAbsencji, false);
        yield return ("Czas rzeczywisty", KolumnaCzasuRzeczywistego, false);
        yield return ("Nazwisko", KolumnaNazwiska, false);
    }

    /// <summary>Kolumna pliku z podanym numerem albo null.</summary>
    public KolumnaPliku? Kolumna(int numer) => KolumnyPliku.FirstOrDefault(k => k.Numer == numer);

    /// <summary>
    /// Porzadkuje ustawienia po wczytaniu: przycina biale znaki, pusty separator
    /// zastepuje znakiem ";" oraz numeruje kolumny pliku od 1.
    /// </summary>
    public void Uporzadkuj()
    {
        Nazwa = Nazwa.Trim();
        KodowaniePliku = KodowaniePliku.Trim();
        FormatDaty = FormatDaty.Trim();
        FormatDatyIGodziny = FormatDatyIGodziny.Trim();
        FormatGodziny = FormatGodziny.Trim();
        // An empty separator becomes ";", the same character ZnakSeparatora falls back to.
        Separator = Separator.Trim().Length == 0 ? ";" : Separator.Trim();
        // Trimming matters because Waliduj treats any non-empty name as given. A name made only of
        // spaces would otherwise skip the number check.
        NazwaKolumnyIdPracownika = NazwaKolumnyIdPracownika.Trim();
        NazwaKolumnyDaty = NazwaKolumnyDaty.Trim();
        NazwaKolumnyWejscia = NazwaKolumnyWejscia.Trim();
        NazwaKolumnyWyjscia = NazwaKolumnyWyjscia.Trim();
        ArkuszExcel = ArkuszExcel.Trim();
        KolumnyDodatkowychOdbic = KolumnyDodatkowychOdbic.Trim();
        for (var i = 0; i < KolumnyPliku.Count; i++)
        {
            // Numer is overwritten with the list position plus 1, so any stored value is lost.
            // Kolumna(numer) and the width messages in Waliduj then match the column order.
            KolumnyPliku[i].Numer = i + 1;
            KolumnyPliku[i].Kod = KolumnyPliku[i].Kod.Trim();
            KolumnyPliku[i].Opis = KolumnyPliku[i].Opis.Trim();
        }
    }
}
