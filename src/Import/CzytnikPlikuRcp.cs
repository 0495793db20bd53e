/*
 * Reads an RCP attendance file through Wczytaj and turns its rows into RekordRcp records, writing
 * each step to the session log. Rozwiaz maps the configured or header-named columns to numbers. A
 * first pass over the rows collects the row numbers for each (employee ID, day) pair. A second
 * pass validates each row in a fixed order: width, ID, date, duplicate day, extra punches, times
 * and absence code. Every rejection goes through Odrzuc, which counts it, keeps a shortened copy
 * and logs it. ZakresDat reuses Wczytaj and Rozwiaz only to find the earliest and latest date.
 */
using System.Globalization;
using System.IO;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Import;

/// <summary>Wczytuje plik RCP i zamienia wiersze na <see cref="RekordRcp"/>.
/// Odrzucony wiersz nie przewraca reszty pliku - najwyzej jest odrzucony i wylicza
/// sie, czego nie udalo sie scalic.</summary>
public static partial class CzytnikPlikuRcp
{
    public static WynikCzytania Czytaj(string plik, ParametryImportu p, SesjaLogu log)
    {
        var u = p.Plik;
        var wynik = new WynikCzytania();
        log.Info($"Plik: {plik}" + (File.Exists(plik) ? $" ({new FileInfo(plik).Length} B, zmieniony {File.GetLastWriteTime(plik):yyyy-MM-dd HH:mm})" : ""));

        var trescPliku = Wczytaj(plik, u, log, out var blad);
        if (trescPliku is null)
        {
            log.Blad(blad ?? "S1: nie mozna odczytac pliku.");
            wynik.PlikOdrzucony = true;
            return wynik;
        }
        // The fixed field-count and record-length check applies only to text files; an Excel sheet
        // (Arkusz set) never gets it, even when KontrolujSzerokosc is on.
        var kontrolaSzerokosci = u.KontrolujSzerokosc && trescPliku.Arkusz is null;
        var formatPliku = trescPliku.Arkusz is { } arkusz ? $"Format: Excel, arkusz {arkusz}\n" :
            $"Kodowanie: {(u.KodowanieAutomatyczne ? "rozpoznane automatycznie - " : "")}{trescPliku.Kodowanie.Opis}\n" +
            $"Separator: {OpisSeparatora(trescPliku.Separator)}{(trescPliku.SeparatorRozpoznany ? " (rozpoznany automatycznie)" : "")}, ";
        log.Info(formatPliku +
                 $"pominiete wiersze: {Math.Max(u.PominWiersze, u.WierszNaglowka)}, " +
                 $"naglowek: {(trescPliku.Naglowek is not null ? "wiersz " + u.WierszNaglowka : "brak")}" +
                 (kontrolaSzerokosci ? $", kolumn: {u.KolumnyPliku.Count}, oczekiwana dlugosc rekordu: {u.DlugoscRekordu}" : ""));
        if (trescPliku.Arkusz is null && u.KodowanieAutomatyczne && !trescPliku.Kodowanie.Pewne)
            log.Ostrzezenie("Kodowanie rozpoznane niepewnie - jesli polskie litery w nazwiskach wygladaja zle, wskaz kodowanie recznie w ustawieniach pliku.");

        var uklad = Rozwiaz(u, trescPliku.Naglowek, out var bladUkladu);
        if (uklad is null)
        {
            log.Blad("S1: " + bladUkladu);
            wynik.PlikOdrzucony = true;
            return wynik;
        }
        // The user's patterns come first, and an ISO fallback is appended so ISO dates and times
        // are accepted whatever the settings say.
        var formatyDaty = UstawieniaPliku.Wzorce(u.FormatDaty).Append("yyyy-MM-dd").ToArray();
        var formatyDatyGodziny = UstawieniaPliku.Wzorce(u.FormatDatyIGodziny).Append("yyyy-MM-dd HH:mm:ss").ToArray();
        var formatyGodziny = UstawieniaPliku.Wzorce(u.FormatGodziny).Append("HH:mm:ss").ToArray();
        // NumeryKolumn may return null, and an empty array then simply skips the extra-punch
        // check.
        var numeryDodatkowych = UstawieniaPliku.NumeryKolumn(u.KolumnyDodatkowychOdbic) ?? [];

        // Dni z wiecej niz jednym odbiciem rozpoznaje sie przed czytaniem wierszy, zeby odrzucic
        // wszystkie wiersze tego samego pracownika z tego samego dnia.
        var dniZWieluOdbiciami = new Dictionary<(string, DateTime), List<int>>();
        foreach (var w in trescPliku.Wiersze)
        {
            // Rows too short for the layout are skipped here; the second pass rejects them with S2
            // when width control is off.
            if (uklad.Najwyzsza > w.Pola.Length) continue;
            var idTmp = IdentyfikatorPracownika.Normalizuj(PoleZ(w.Pola, uklad.Id), u.UsunZeraWiodace);
            // This uses the same normalization, upper-casing and date formats as the second pass,
            // so the lookup in the duplicate check finds the key built here for every row that
            // reaches it.
            if (idTmp.Length > 0 && DateTime.TryParseExact(PoleZ(w.Pola, uklad.Data), formatyDaty,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dzienTmp))
            {
                // The upper-cased key makes IDs that differ only in letter case count as one
                // employee, matching the case-insensitive Porownywacz used later.
                if (!dniZWieluOdbiciami.TryGetValue((idTmp.ToUpperInvariant(), dzienTmp), out var numery))
                    dniZWieluOdbiciami[(idTmp.ToUpperInvariant(), dzienTmp)] = numery = [];
                numery.Add(w.Nr);
            }
        }

        foreach (var wiersz in trescPliku.Wiersze)
        {
            var nr = wiersz.Nr;
            var pola = wiersz.Pola;
            string surowy = wiersz.Surowy;
            wynik.Linii++;
            if (kontrolaSzerokosci)
            {
                if (pola.Length != u.KolumnyPliku.Count || surowy.Length != u.DlugoscRekordu)
                {
                    Odrzuc(wynik, log, nr, surowy, $"S2: {pola.Length} pol / {surowy.Length} znakow zamiast " +
                                                   $"{u.KolumnyPliku.Count} / {u.DlugoscRekordu}");
                    continue;
                }
            }
            else if (pola.Length < uklad.Najwyzsza)
            {
                Odrzuc(wynik, log, nr, surowy, $"S2: wiersz ma {pola.Length} pol, a ustawienia wymagaja kolumny {uklad.Najwyzsza}");
                continue;
            }

            // Column numbers start at 1, and a number of 0 or less means the column is not
            // configured and yields an empty string.
            string Pole(int nrKolumny) => nrKolumny >= 1 ? pola[nrKolumny - 1].Trim() : "";

            var idRcp = IdentyfikatorPracownika.Normalizuj(Pole(uklad.Id), u.UsunZeraWiodace);
            if (idRcp.Length == 0)
            {
                Odrzuc(wynik, log, nr, surowy, "S3: pusty identyfikator pracownika"); continue;
            }
            var dzienTekst = Pole(uklad.Data);
            if (!DateTime.TryParseExact(dzienTekst, formatyDaty, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dzien))
            {
                Odrzuc(wynik, log, nr, surowy, $"S3: data dnia '{dzienTekst}' niezgodna z formatem {u.FormatDaty}"); continue;
            }
            // Any count above one rejects every row of that ID and day, not just the later ones.
            // If rows 4 and 9 share both, both are rejected and each message lists "4, 9".
            if (dniZWieluOdbiciami[(idRcp.ToUpperInvariant(), dzien)] is { Count: > 1 } duplikaty)
            {
                Odrzuc(wynik, log, nr, surowy,
                    $"S4: wielokrotne odbicia w dniu - ID {idRcp}, {dzien:dd.MM.yyyy} wystepuje w wierszach {string.Join(", ", duplikaty)} " +
                    "(oczekiwane jedno wejscie i jedno wyjscie; przerwy nie sa obslugiwane)"); continue;
            }
            var dodatkoweOdbicie = false;
            // A value in an extra-punch column counts as a punch unless it is empty, "-" or all
            // zeros, the same blanks SprobujCzas treats as no time.
            foreach (var nrDodatkowy in numeryDodatkowych)
            {
                var dodatkowy = PoleZ(pola, nrDodatkowy);
                if (dodatkowy.Length > 0 && dodatkowy != "-" && !dodatkowy.All(c => c == '0'))
                {
                    Odrzuc(wynik, log, nr, surowy,
                        $"S4: wielokrotne odbicia w dniu - w kolumnie {nrDodatkowy} jest dodatkowe odbicie '{dodatkowy}' " +
                        "(oczekiwane jedno wejscie i jedno wyjscie; przerwy nie sa obslugiwane)");
                    dodatkoweOdbicie = true;
                    break;
                }
            }
            if (dodatkoweOdbicie) continue;

            const string brakGodziny = "S3: godzina niezgodna z formatem ";
            // A blank time parses successfully as null, so a missing entry or exit is kept as a
            // missing punch rather than rejected. Only the exit's samaGodzina flag is kept,
            // because only the exit may be moved to the next day.
            if (!SprobujCzas(Pole(uklad.Wejscie), dzien, formatyDatyGodziny, formatyGodziny, out var wejscie, out _) ||
                !SprobujCzas(Pole(uklad.Wyjscie), dzien, formatyDatyGodziny, formatyGodziny, out var wyjscie, out var samaGodzina))
            {
                Odrzuc(wynik, log, nr, surowy,
                    $"{brakGodziny}{u.FormatDatyIGodziny} ani {u.FormatGodziny}"); continue;
            }
            // Start and end of work default to the entry and exit. Since && binds tighter than ||,
            // each is re-parsed only when its own column is configured.
            DateTime? rozpoczecie = wejscie, zakonczenie = wyjscie;
            if (uklad.Rozpoczecie > 0 && !SprobujCzas(Pole(uklad.Rozpoczecie), dzien, formatyDatyGodziny, formatyGodziny, out rozpoczecie, out _) ||
                uklad.Zakonczenie > 0 && !SprobujCzas(Pole(uklad.Zakonczenie), dzien, formatyDatyGodziny, formatyGodziny, out zakonczenie, out _))
            {
                Odrzuc(wynik, log, nr, surowy,
                    $"S3: godzina rozpoczecia lub zakonczenia pracy niezgodna z formatem {u.FormatDatyIGodziny} ani {u.FormatGodziny}"); continue;
            }
            var kodAbsencji = 0;
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits are
            // accepted. Without an absence column the code stays 0.
            if (uklad.Absencja > 0 && !int.TryParse(Pole(uklad.Absencja), NumberStyles.None, CultureInfo.InvariantCulture, out kodAbsencji))
            {
                Odrzuc(wynik, log, nr, surowy, $"S3: kod absencji '{Pole(uklad.Absencja)}' nie jest liczba"); continue;
            }
            // An exit earlier than the entry is read as a shift over midnight only when the exit
            // was a bare time. Entry 22:00 and exit "06:00" on day D gives an exit of D+1 06:00.
            // An exit with a full date is rejected as W4.
            if (wejscie is not null && wyjscie is not null && wyjscie < wejscie)
            {
                if (samaGodzina)
                {
                    wyjscie = wyjscie.Value.AddDays(1); // zmiana trwajaca przez polnoc
                    // The end of work moves with the exit only when it was taken from the exit
                    // column.
                    if (uklad.Zakonczenie == 0 || uklad.Zakonczenie == uklad.Wyjscie) zakonczenie = wyjscie;
                }
                else
                {
                    Odrzuc(wynik, log, nr, surowy, $"W4: wyjscie {wyjscie:HH:mm} przed wejsciem {wejscie:HH:mm} (ID {idRcp}, {dzien:dd.MM.yyyy})");
                    continue;
                }
            }

            var nazwisko = uklad.Nazwisko > 0
                ? Pole(uklad.Nazwisko)
                : string.Join(" ", u.KolumnyPliku.Where(k => k.Kod is "N" or "I" && k.Numer <= pola.Length).Select(k => Pole(k.Numer)));
            var rekord = new RekordRcp(nr, idRcp, nazwisko, dzien, wejscie, wyjscie, rozpoczecie, zakonczenie, kodAbsencji);
            // This logs W2 when the entry is missing, otherwise W1. The record is still kept.
            if (rekord.BrakOdbicia)
                log.Ostrzezenie($"{(wejscie is null ? "W2: brak wejscia" : "W1: brak wyjscia")} - ID {idRcp} {nazwisko}, {dzien:dd.MM.yyyy} (linia {nr})");
            // An entry that carries its own date can fall on another day than the row's date; this
            // is only logged, not rejected.
            if (wejscie is { } wejscie0 && wejscie0.Date != dzien)
                log.Info($"W5: wejscie {wejscie:dd.MM HH:mm} w innym dniu niz data dnia {dzien:dd.MM} - ID {idRcp} (linia {nr})");
            wynik.Rekordy.Add(rekord);
        }

        // Missing-punch records are grouped by ID without regard to case. Any employee reaching
        // the threshold from the parameters gets one W8 note.
        foreach (var grupa in wynik.Rekordy.Where(r => r.BrakOdbicia)
                     .GroupBy(r => r.IdRcp, IdentyfikatorPracownika.Porownywacz)
                     .Where(g => g.Count() >= p.ProgPowtarzajacychSieBrakowOdbic))
            log.Info($"W8: ID {grupa.Key} {grupa.First().Nazwisko} - {grupa.Count()} dni bez odbicia, " +
                     "mozliwy problem z karta lub czytnikiem");

        // With no records the period is "-", because Min and Max would throw on an empty sequence.
        var okres = wynik.Rekordy.Count == 0
            ? "-" : $"{wynik.Rekordy.Min(r => r.Dzien):dd.MM.yyyy}-{wynik.Rekordy.Max(r => r.Dzien):dd.MM.yyyy}";
        log.Info($"Wczytano rekordow: {wynik.Rekordy.Count} z {wynik.Linii}, odrzuconych: {wynik.Odrzuconych}, " +
                 $"osob: {wynik.Rekordy.Select(r => r.IdRcp).Distinct(IdentyfikatorPracownika.Porownywacz).Count()}, okres: {okres}, " +
                 $"brakow odbic: {wynik.Rekordy.Count(r => r.BrakOdbicia)}, dni z absencja: {wynik.Rekordy.Count(r => r.KodAbsencji != 0)}");
        return wynik;
    }

    /// <summary>Najwczesniejsza i najpozniejsza data w pliku.</summary>
    public static (DateTime Od, DateTime Do)? ZakresDat(string plik, UstawieniaPliku u)
    {
        // No log is passed and no row is validated. Rows too short for the date column or with an
        // unparsable date are just ignored. IO, argument and access errors return null, and other
        // exceptions propagate.
        try
        {
            var trescPliku = Wczytaj(plik, u, null, out _);
            if (trescPliku is null) return null;
            var uklad = Rozwiaz(u, trescPliku.Naglowek, out _);
            if (uklad is null) return null;
            var formaty = UstawieniaPliku.Wzorce(u.FormatDaty).Append("yyyy-MM-dd").ToArray();
            var daty = trescPliku.Wiersze
                .Where(w => w.Pola.Length >= uklad.Data)
                .Select(w => DateTime.TryParseExact(w.Pola[uklad.Data - 1].Trim(), formaty, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d) ? d : (DateTime?)null)
                .Where(d => d is not null).Select(d => d!.Value).ToList();
            return daty.Count == 0 ? null : (daty.Min(), daty.Max());
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string PoleZ(string[] pola, int numer) => numer >= 1 && numer <= pola.Length ? pola[numer - 1].Trim() : "";

    /// <summary>Ustala numery kolumn wedlug ustawien (kolumna wskazana po nazwie jest szukana
    /// w naglowku). Sprawdza, czy kazda wskazana kolumna istnieje w naglowku.</summary>
    internal static UkladKolumn? Rozwiaz(UstawieniaPliku u, string[]? naglowek, out string? blad)
    {
        var braki = new List<string>();
        // A blank name returns the configured number. Otherwise the header is searched without
        // regard to case using the current culture. A missing name is recorded and returns 0, so
        // all missing names are reported together.
        int Kolumna(string nazwa, int numer, string etykieta)
        {
            if (nazwa.Trim().Length == 0) return numer;
            var indeks = naglowek is null ? -1 : Array.FindIndex(naglowek, h => string.Equals(h, nazwa.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (indeks < 0) braki.Add($"{etykieta}: w wierszu naglowka nie ma kolumny \"{nazwa}\"");
            return indeks + 1;
        }
        var wynik = new UkladKolumn(
            Kolumna(u.NazwaKolumnyIdPracownika, u.KolumnaIdPracownika, "Identyfikator pracownika"),
            Kolumna(u.NazwaKolumnyDaty, u.KolumnaDaty, "Data dnia"),
            Kolumna(u.NazwaKolumnyWejscia, u.KolumnaWejscia, "Wejscie"),
            Kolumna(u.NazwaKolumnyWyjscia, u.KolumnaWyjscia, "Wyjscie"),
            u.KolumnaRozpoczeciaPracy, u.KolumnaZakonczeniaPracy, u.KolumnaAbsencji, u.KolumnaCzasuRzeczywistego,
            u.KolumnaNazwiska);
        if (braki.Count > 0)
        {
            // When a header exists, the message lists its columns so the user can see the names
            // actually present.
            blad = string.Join("; ", braki) + (naglowek is null ? " (plik nie ma wiersza naglowka)" : ". Kolumny w pliku: " + string.Join(" | ", naglowek));
            return null;
        }
        blad = null;
        return wynik;
    }

    /// <summary>Dzieli wiersz na pola, respektujac cudzyslow tak, jak excelowy CSV: pole w cudzyslowie
    /// moze zawierac separator, a cudzyslow dubluje sie ("").</summary>
    internal static string[] Podziel(string linia, char separator)
    {
        // A line without any quote is split directly, and an empty line yields one empty field.
        if (linia.IndexOf('"') < 0)
            return linia.Split(separator);
        var pola = new List<string>();
        var pole = new System.Text.StringBuilder();
        var wCudzyslowie = false;
        // A quote opens quoting only at the start of a field, and inside quotes a doubled quote
        // gives one quote. After a closing quote, the remaining characters up to the separator are
        // appended as-is. For example, a;"b;c";"d""e" gives a, b;c and d"e.
        for (var i = 0; i < linia.Length; i++)
        {
            var znak = linia[i];
            if (wCudzyslowie)
            {
                if (znak != '"') { pole.Append(znak); continue; }
                if (i + 1 < linia.Length && linia[i + 1] == '"') { pole.Append('"'); i++; continue; }
                wCudzyslowie = false;
            }
            else if (znak == '"' && pole.Length == 0) wCudzyslowie = true;
            else if (znak == separator) { pola.Add(pole.ToString()); pole.Clear(); }
            else pole.Append(znak);
        }
        // The last field is always added, so a trailing separator produces a final empty field.
        pola.Add(pole.ToString());
        return [.. pola];
    }

    /// <summary>
    /// This returns true with a null result for a blank, "-" or all-zero text. Full date-time
    /// formats are tried first. A bare time is placed on the row's day, so "07:30" on day D gives D
    /// 07:30 with samaGodzina set. It returns false only when nothing matches.
    /// </summary>
    private static bool SprobujCzas(string tekst, DateTime dzien, string[] formatyDatyGodziny, string[] formatyGodziny,
        out DateTime? wynik, out bool samaGodzina)
    {
        wynik = null;
        samaGodzina = false;
        if (tekst.Length == 0 || tekst == "-" || tekst.All(c => c == '0')) return true;
        if (DateTime.TryParseExact(tekst, formatyDatyGodziny, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            wynik = d;
            return true;
        }
        if (DateTime.TryParseExact(tekst, formatyGodziny, CultureInfo.InvariantCulture, DateTimeStyles.None, out var godzina))
        {
            wynik = dzien.Date + godzina.TimeOfDay;
            samaGodzina = true;
            return true;
        }
        return false;
    }

    private static string OpisSeparatora(char s) => s switch
    {
        '\t' => "tabulator", ';' => "srednik (;)", ',' => "przecinek (,)", '|' => "kreska pionowa (|)",
        _ => $"'{s}'"
    };

    private static void Odrzuc(WynikCzytania wynik, SesjaLogu log, int nr, string linia, string powod)
    {
        wynik.Odrzuconych++;
        // The stored copy of the line is cut to 60 characters plus "..." so long rows stay
        // readable in the list of rejected lines.
        wynik.OdrzuconeLinie.Add(new OdrzuconaLinia(nr, powod, linia.Length > 60 ? linia[..60] + "..." : linia));
        log.Blad($"Linia {nr} odrzucona - {powod}");
    }
}
