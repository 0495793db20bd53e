/*
 * Proposes import settings for a time-recorder log file by reading it once as raw text, with no
 * header and no rows skipped. It then finds where dated rows begin, decides whether the row before
 * them is a header, and profiles each column over the first data rows by which date and time
 * formats parse its values. From those profiles it picks the employee id, date, entry, exit and
 * name columns using header regexes, column order and value shape. It fills a fresh CSV settings
 * object plus description lines and doubts in a PropozycjaUstawien. When no required column is
 * missing, it runs one trial read with the new settings and stores the outcome.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Proponuje ustawienia odczytu pliku z dziennika rejestratora - uzytkownik widzi tylko
/// gotowy wynik, sam odpowiada "tak" albo wskazuje brakujace pole.
/// </summary>
public static class ProponowanieUstawien
{
    /// <summary>
    /// Only this many data rows after the header or skipped rows are profiled; later rows never
    /// affect the proposal.
    /// </summary>
    private const int ProbaWierszy = 500;
    /// <summary>
    /// Share of non-zero values that must parse for a column to be given a date or time kind, e.g.
    /// 95 of 100.
    /// </summary>
    private const double Prog = 0.95;

    /// <summary>
    /// Order matters: Pokrycie replaces its pick only on a strictly higher count, so on a tie the
    /// earlier entry wins. For example, "01/02/2024" parses as both dd/MM/yyyy and MM/dd/yyyy, and
    /// dd/MM/yyyy is kept.
    /// </summary>
    private static readonly string[] FormatyDat =
    {
        "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd-MM-yyyy", "d-M-yyyy",
        "dd/MM/yyyy", "d/M/yyyy", "yyyy/MM/dd", "yyyy.MM.dd",
        "MM/dd/yyyy", "M/d/yyyy", "dd.MM.yy", "d.M.yy", "yyyyMMdd",
    };

    /// <summary>
    /// Dot-separated forms are allowed for a bare time but are left out when times are combined
    /// with dates below.
    /// </summary>
    private static readonly string[] FormatyGodzin =
    {
        "HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm", "HH.mm", "H.mm",
    };

    /// <summary>
    /// Every date format except yyyyMMdd is crossed with the four colon time formats, plus two ISO
    /// forms with a literal T: 13 × 4 + 2 = 54 entries. Static initializers run in textual order,
    /// so this must stay after the two tables it reads.
    /// </summary>
    private static readonly string[] FormatyDatyIGodziny =
        FormatyDat.Where(f => f != "yyyyMMdd")
            .SelectMany(d => FormatyGodzin.Where(g => g.Contains(':')).Select(g => $"{d} {g}"))
            .Concat(new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm" })
            .ToArray();

    /// <summary>
    /// Keywords must stand as whole tokens bounded by a non-letter or an end, e.g. "Nr karty"
    /// matches on "nr"; ident, prac and ewid accept any word ending, so "Identyfikator" matches
    /// too.
    /// </summary>
    private static readonly Regex NaglowekId = new(
        @"(^|[^a-z])(id|nr|numer|kod|ident\w*|enroll|user|karta|rcp|prac\w*|ewid\w*)([^a-z]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Substring match, except that "pracownik" counts only at the end of the name: "Pracownik"
    /// matches, "Nr pracownika" does not through this alternative.
    /// </summary>
    private static readonly Regex NaglowekNazwisko = new(
        @"nazw|imi[ea]|name|pracownik$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NaglowekData = new(@"dat[ae]|day", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "in" and "od" count only as separate tokens or endings, so longer words containing them are
    /// not taken for entry headers.
    /// </summary>
    private static readonly Regex NaglowekWejscie = new(
        @"wej|przych|przyj|(^|[^a-z])in([^a-z]|$)|start|rozpocz|od([^a-z]|$)|arriv|check.?in",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NaglowekWyjscie = new(
        @"wyj|wych|(^|[^a-z])out([^a-z]|$)|koniec|zakon|do([^a-z]|$)|depart|check.?out",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Never throws for an unreadable file: failure is returned in wynik.Blad, and settings stay
    /// unset when the method returns early.
    /// </summary>
    public static PropozycjaUstawien Zaproponuj(string plik, UstawieniaPliku biezace)
    {
        var wynik = new PropozycjaUstawien();
        // The proposal starts from CSV defaults and carries over only the name and Excel sheet of
        // the current settings; extra scan columns are cleared.
        var u = UstawieniaPliku.Csv();
        u.Nazwa = biezace.Nazwa;
        u.ArkuszExcel = biezace.ArkuszExcel;
        u.KolumnyDodatkowychOdbic = "";

        // Odczyt roboczy: bez naglowka, nic nie pomijamy, wszystko jako tekst.
        var wstepne = UstawieniaPliku.Csv();
        wstepne.WierszNaglowka = 0;
        wstepne.PominWiersze = 0;
        wstepne.ArkuszExcel = biezace.ArkuszExcel;
        // Raw read with a header row of 0 and no skipped rows, so every line, including titles and
        // the header, comes back as a row with its file number.
        var tresc = CzytnikPlikuRcp.Wczytaj(plik, wstepne, null, out var blad);
        // A null result means the read failed; the reader's message is used, with a fixed fallback
        // text when it gives none.
        if (tresc == null)
        {
            wynik.Blad = blad ?? "Nie udalo sie odczytac pliku.";
            return wynik;
        }
        // No sheet means a text file, so encoding and separator are worth reporting, with a doubt
        // when the encoding was only guessed.
        if (tresc.Arkusz == null)
        {
            wynik.Opis.Add($"Kodowanie: {tresc.Kodowanie.Opis}");
            wynik.Opis.Add($"Separator: {OpisSeparatora(tresc.Separator)}");
            if (!tresc.Kodowanie.Pewne)
                wynik.Watpliwosci.Add("Kodowanie rozpoznane niepewnie - sprawdz, czy polskie litery w nazwiskach wygladaja dobrze.");
        }
        else
        {
            wynik.Opis.Add($"Plik Excel, arkusz: {tresc.Arkusz}");
        }

        // The result is an index into tresc.Wiersze for the first row holding dates and times, or
        // null when no such row exists.
        var poczatek = WykrywaczUkladu.WierszePrzedDanymi(tresc.Wiersze.Select(w => w.Surowy).ToList());
        if (poczatek == null)
        {
            wynik.Blad = "W pliku nie znalazlem wierszy z data i godzina - to nie wyglada na " +
                         "zapis czasu pracy. Sprawdz, czy to wlasciwy plik (dla Excela: czy " +
                         "wlasciwy arkusz).";
            return wynik;
        }

        string[]? naglowek = null;
        if (poczatek > 0)
        {
            var linia = tresc.Wiersze[poczatek.Value - 1];
            var pola = linia.Pola.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            // Wiersz poprzedzajacy dane jest naglowkiem tylko wtedy, gdy nie wyglada jak
            // data lub godzina.
            if (pola.Count >= 2 && pola.All(p => !WygladCzasu(p)))
            {
                u.WierszNaglowka = linia.Nr;
                u.PominWiersze = 0;
                // A leading BOM is stripped because the header may be the very first line of the
                // file.
                naglowek = linia.Pola.Select(p => p.Trim().TrimStart('\uFEFF')).ToArray();
                wynik.Opis.Add(linia.Nr == 1
                    ? "Naglowek: wiersz 1 pliku"
                    : $"Naglowek: wiersz {linia.Nr} pliku (wiersze 1-{linia.Nr - 1} to tytuly, pomijam je)");
            }
        }
        if (naglowek == null)
        {
            u.WierszNaglowka = 0;
            // With no header, everything before the first data row is skipped by file row number,
            // e.g. data on row 4 gives PominWiersze = 3.
            u.PominWiersze = tresc.Wiersze[poczatek.Value].Nr - 1;
            wynik.Opis.Add(u.PominWiersze == 0
                ? "Naglowek: brak - dane zaczynaja sie od pierwszego wiersza (kolumny wskazane numerami)"
                : $"Naglowek: brak nazw kolumn; pomijam {u.PominWiersze} pierwszych wierszy (kolumny wskazane numerami)");
        }

        // Rows after the larger of header row and skip count are data, e.g. header on row 3 means
        // data from row 4.
        var dane = tresc.Wiersze
            .Where(w => w.Nr > Math.Max(u.WierszNaglowka, u.PominWiersze))
            .Take(ProbaWierszy)
            .ToList();
        if (dane.Count == 0)
        {
            wynik.Blad = "Po naglowku nie ma zadnych wierszy danych.";
            return wynik;
        }

        // Kolumny: wszystkie pola wierszy danych, potem opis kazdej z jej wartosci.
        int liczbaKolumn = Math.Max(dane.Max(w => w.Pola.Length), naglowek?.Length ?? 0);
        var kolumny = new List<OpisKolumny>();
        for (int i = 0; i < liczbaKolumn; i++)
            kolumny.Add(Opisz(i + 1, naglowek != null && i < naglowek.Length ? naglowek[i] : "", dane));

        // Data i wejscie/wyjscie: naglowek ma pierwszenstwo, a potem kolejnosc kolumn.
        var kandydaciDaty = kolumny
            .Where(k => k.Wypelnienie >= 0.9 && k.Rodzaj == Rodzaj.Data)
            .ToList();
        var daty = WybierzPierwsza(kandydaciDaty, NaglowekData);
        // Entry and exit columns need only half their rows filled and may hold bare times or
        // combined date and time.
        var reszta = kolumny.Where(k => k.Wypelnienie >= 0.5 &&
            (k.Rodzaj == Rodzaj.Godzina || k.Rodzaj == Rodzaj.DataIGodzina)).ToList();
        // A header that matches both entry and exit patterns counts as neither.
        var wejscie = reszta.FirstOrDefault(k => k.Podobna(NaglowekWejscie) && !k.Podobna(NaglowekWyjscie));
        var wyjscie = reszta.FirstOrDefault(k => k.Podobna(NaglowekWyjscie) && !k.Podobna(NaglowekWejscie) && k != wejscie);
        // Any column not matched by header is filled by position: entry is the first other time
        // column left of exit, and exit the first one right of entry. With two unnamed time
        // columns 4 and 5, entry becomes 4 and exit 5.
        wejscie ??= reszta.FirstOrDefault(k => k != wyjscie && (wyjscie == null || k.Numer < wyjscie.Numer));
        wyjscie ??= reszta.FirstOrDefault(k => k != wejscie && (wejscie == null || k.Numer > wejscie.Numer));

        // Id candidates are text columns at least 90% filled scoring 2 or more, best score first,
        // then lowest column number.
        var kandydaciId = kolumny
            .Where(k => k.Rodzaj == Rodzaj.Tekst && k.Wypelnienie >= 0.9)
            .Select(k => (k, punkty: PunktyId(k, dane.Count)))
            .Where(x => x.punkty >= 2)
            .OrderByDescending(x => x.punkty)
            .ThenBy(x => x.k.Numer)
            .ToList();
        var id = kandydaciId.Count > 0 ? kandydaciId[0].k : null;
        if (id != null)
        {
            // Gdy jest wiecej niz jeden plauzybilny ciag, wybor moze byc zly - mowimy o tym.
            var inne = kandydaciId
                .Where(x => x.punkty >= kandydaciId[0].punkty - 1 && x.k != id)
                .Select(x => Etykieta(x.k))
                .ToList();
            if (inne.Count > 3)
                inne = inne.Take(3).Append($"oraz {inne.Count - 3} innych").ToList();
            if (inne.Count > 0)
                wynik.Watpliwosci.Add($"Identyfikatorem moze byc {Etykieta(id)} albo {string.Join(", ", inne)}. " +
                    "Wybralem pierwsza - wskaz te kolumne, ktora odpowiada polu wlasnemu pracownika w Gratyfikancie.");
            else
                wynik.Watpliwosci.Add($"Identyfikator pracownika: {Etykieta(id)}. Sprawdz, czy to ta kolumna, " +
                                      "ktora jest w polu wlasnym pracownika w Gratyfikancie.");
        }
        // The leading-zero warning is checked only when all values are digits, because of the
        // else.
        if (id != null && !id.Wartosci.All(w => w.All(char.IsDigit)))
        {
            wynik.Watpliwosci.Add($"Identyfikator w {Etykieta(id)} zawiera litery lub znaki specjalne. " +
                "Program porownuje go dokladnie tak, jak jest w pliku - w Gratyfikancie pole wlasne " +
                "pracownika musi byc polem tekstowym z identycznymi wartosciami.");
        }
        else if (id != null && id.Wartosci.Any(w => w.Length > 1 && w[0] == '0'))
        {
            wynik.Watpliwosci.Add($"Identyfikatory w {Etykieta(id)} maja zera wiodace. Program porownuje je " +
                "dokladnie jak w pliku (0004 to nie 4) - w polu wlasnym pracownika musi byc ten sam zapis " +
                "(pole tekstowe). Gdy w Gratyfikancie jest pole liczbowe, zaznacz na zakladce Plik \"usuwaj " +
                "zera wiodace\".");
        }
        // Nazwisko do kontroli: kolumna tekstowa inna niz identyfikator, nazwana tak w
        // naglowku albo z wartosciami zawierajacymi spacje i litery - najpierw ta z naglowka.
        var nazwisko = kolumny
            .Where(k => k.Rodzaj == Rodzaj.Tekst && k != id && (k.Podobna(NaglowekNazwisko) || ZawieraSpacje(k)))
            .OrderByDescending(k => k.Podobna(NaglowekNazwisko))
            .ThenBy(k => k.Numer)
            .FirstOrDefault();

        var brak = new List<string>();
        if (id == null) brak.Add("identyfikatora pracownika");
        if (daty == null)
        {
            brak.Add("daty (osobna kolumna z sama data)");
            if (kolumny.Any(k => k.Rodzaj == Rodzaj.DataIGodzina))
                wynik.Watpliwosci.Add("Data jest tylko razem z godzina w kolumnach wejscia/wyjscia. " +
                    "Ta wersja programu wymaga osobnej kolumny z sama data dnia.");
        }
        if (wejscie == null) brak.Add("godziny wejscia");
        if (wyjscie == null) brak.Add("godziny wyjscia");
        if (brak.Count > 0)
            wynik.Watpliwosci.Add($"Nie rozpoznalem kolumny: {string.Join(", ", brak)}. Wskaz ja recznie.");

        // Kolumny, ktore mialyby zla nazwe w naglowku, wskazujemy numerem.
        void StosujKolumne(OpisKolumny? k, Action<int> numer, Action<string> nazwa)
        {
            if (k == null) return;
            numer(k.Numer);
            bool nazwaJednoznaczna = naglowek != null && k.Nazwa.Length > 0 &&
                kolumny.Count(x => string.Equals(x.Nazwa, k.Nazwa, StringComparison.CurrentCultureIgnoreCase)) == 1;
            nazwa(nazwaJednoznaczna ? k.Nazwa : "");
            if (naglowek != null && !nazwaJednoznaczna)
                wynik.Watpliwosci.Add(
                    $"Kolumna {k.Numer} ma {(k.Nazwa.Length == 0 ? "pusta nazwe" : $"powtorzona nazwe \"{k.Nazwa}\"")} - wskazana numerem.");
        }

        StosujKolumne(id, n => u.KolumnaIdPracownika = n, s => u.NazwaKolumnyIdPracownika = s);
        StosujKolumne(daty, n => u.KolumnaDaty = n, s => u.NazwaKolumnyDaty = s);
        StosujKolumne(wejscie, n => u.KolumnaWejscia = n, s => u.NazwaKolumnyWejscia = s);
        StosujKolumne(wyjscie, n => u.KolumnaWyjscia = n, s => u.NazwaKolumnyWyjscia = s);
        // The name column is stored by number only, 0 when none was found.
        u.KolumnaNazwiska = nazwisko?.Numer ?? 0;

        if (id != null) wynik.Opis.Add($"Identyfikator pracownika: {Etykieta(id)}");
        if (daty != null)
            wynik.Opis.Add($"Data: {Etykieta(daty)}, format {string.Join(" | ", daty.Formaty)}");
        if (wejscie != null)
            wynik.Opis.Add($"Godzina wejscia: {Etykieta(wejscie)}, format {string.Join(" | ", wejscie.Formaty)}");
        if (wyjscie != null)
            wynik.Opis.Add($"Godzina wyjscia: {Etykieta(wyjscie)}, format {string.Join(" | ", wyjscie.Formaty)}");
        if (nazwisko != null)
            wynik.Opis.Add($"Nazwisko (do kontroli zgodnosci): {Etykieta(nazwisko)}");

        // Kolumny, ktore nie sa potrzebne (nazwa pracownika, kody czytnika, procesy itp.).
        var uzyte = new HashSet<int?> { id?.Numer, daty?.Numer, wejscie?.Numer, wyjscie?.Numer, nazwisko?.Numer };
        var pominiete = kolumny.Where(k => !uzyte.Contains(k.Numer) && k.Rodzaj != Rodzaj.Pusta).Select(Etykieta).ToList();
        if (pominiete.Count > 0)
            wynik.Opis.Add($"Pomijam kolumny: {string.Join(", ", pominiete.Take(6))}" +
                           (pominiete.Count > 6 ? $" oraz {pominiete.Count - 6} innych" : ""));

        // Formaty: te, ktore pokrywaja wartosci wybranych kolumn.
        var formatyDat = Pokrycie(daty?.Wartosci ?? new List<string>(), FormatyDat);
        var czasy = new[] { wejscie, wyjscie }.Where(k => k != null).SelectMany(k => k!.Wartosci).ToList();
        var formatyGodzin = Pokrycie(czasy, FormatyGodzin);
        var formatyWspolne = Pokrycie(czasy.Where(w => !Zgodna(w, formatyGodzin)).ToList(), FormatyDatyIGodziny);

        // An empty list leaves the CSV default in place.
        if (formatyDat.Length > 0) u.FormatDaty = string.Join("|", formatyDat);
        if (formatyGodzin.Length > 0) u.FormatGodziny = string.Join("|", formatyGodzin);
        if (formatyWspolne.Length > 0) u.FormatDatyIGodziny = string.Join("|", formatyWspolne);

        // Checked only for the date column and only for slash dates.
        if (daty != null && DwuznacznaData(daty.Wartosci))
            wynik.Watpliwosci.Add("Format daty z ukosnikami moze byc dzien/miesiac albo " +
                                  "miesiac/dzien (wszystkie dni sa nie wieksze niz 12) - sprawdz w podgladzie.");

        wynik.Ustawienia = u;

        // Jedna proba odczytu, zeby powiedziec, czy to juz wystarczy.
        if (brak.Count == 0)
        {
            using (var sesja = Dziennik.RozpocznijSesje(KanalLogu.Aplikacja, "Proba odczytu: kreator ustawien pliku"))
            {
                var czyt = CzytnikPlikuRcp.Czytaj(plik, new ParametryImportu { Plik = u }, sesja);
                wynik.Rekordow = czyt.Rekordy.Count;
                wynik.Odrzuconych = czyt.Odrzuconych;
                wynik.PrzykladyOdrzuconych.AddRange(czyt.OdrzuconeLinie
                    .Take(5).Select(o => $"wiersz {o.Linia}: {o.Powod}"));
                wynik.Kompletna = !czyt.PlikOdrzucony && czyt.Rekordy.Count > 0;
                if (czyt.PlikOdrzucony)
                    wynik.Watpliwosci.Add("Odczyt probny z tymi ustawieniami nie powiodl sie - sprawdz log.");
                else if (czyt.Rekordy.Count == 0)
                    wynik.Watpliwosci.Add("Odczyt probny nie dal zadnego rekordu.");
            }
        }

        return wynik;
    }

    /// <summary>
    /// Builds a profile of column numer (1-based) from the sample rows; a row too short for the
    /// column counts as empty.
    /// </summary>
    private static OpisKolumny Opisz(int numer, string nazwa, List<WierszPliku> dane)
    {
        var k = new OpisKolumny { Numer = numer, Nazwa = nazwa };
        var pola = dane.Select(w => numer <= w.Pola.Length ? w.Pola[numer - 1].Trim() : "").ToList();
        // "-" counts as empty, like a blank field.
        k.Wartosci = pola.Where(w => w.Length > 0 && w != "-").ToList();
        // Fill ratio is non-empty values over sampled rows, e.g. 45 of 50 gives 0.9.
        k.Wypelnienie = pola.Count == 0 ? 0 : (double)k.Wartosci.Count / pola.Count;
        k.Unikalnych = k.Wartosci.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (k.Wartosci.Count == 0)
        {
            k.Rodzaj = Rodzaj.Pusta;
            return k;
        }

        // Wartosci "000000", "00:00:00" - brak danych zapisany zerami - pasuja do kazdego
        // formatu, wiec pozbywamy sie ich przed rozpoznawaniem.
        var reprezentacyjne = k.Wartosci.Where(w => !w.All(c => c == '0')).ToList();
        // If every value is zeros, they are kept so the column is still classified.
        if (reprezentacyjne.Count == 0) reprezentacyjne = k.Wartosci;

        // Najpierw jednolity rodzaj kolumny: data z godzina, sama data albo sama godzina.
        foreach (var (rodzaj, formaty) in new (Rodzaj Rodzaj, string[] Formaty)[]
                 {
                     (Rodzaj.DataIGodzina, FormatyDatyIGodziny),
                     (Rodzaj.Data, FormatyDat),
                     (Rodzaj.Godzina, FormatyGodzin),
                 })
        {
            var formatyPliku = Pokrycie(reprezentacyjne, formaty);
            if (formatyPliku.Length == 0) continue;
            if (reprezentacyjne.Count(w => Zgodna(w, formatyPliku)) / (double)reprezentacyjne.Count < Prog) continue;
            if (rodzaj == Rodzaj.Data && formatyPliku.All(f => f == "yyyyMMdd"))
            {
                // Ciag cyfr bez rozdzielnikow uznajemy za date tylko wtedy, gdy kazda
                // wartosc ma 8 znakow.
                if (!reprezentacyjne.All(w => w.Length == 8)) continue;
            }
            k.Rodzaj = rodzaj;
            k.Formaty = formatyPliku;
            return k;
        }
        // Mixed column: some values are bare times and others date with time. For 100 values with
        // 60 times, 38 combined and 2 unreadable, 98% parse, and since 60 ≥ 40 the kind is
        // Godzina, with both format lists kept.
        var godz = Pokrycie(reprezentacyjne, FormatyGodzin);
        var dataLubTekst = reprezentacyjne.Where(w => !Zgodna(w, godz)).ToList();
        var dg = Pokrycie(dataLubTekst, FormatyDatyIGodziny);
        int zgodnychZKtorymkolwiek = reprezentacyjne.Count - dataLubTekst.Count(w => !Zgodna(w, dg));
        if (godz.Length > 0 && dg.Length > 0 && zgodnychZKtorymkolwiek / (double)reprezentacyjne.Count >= Prog)
        {
            k.Rodzaj = reprezentacyjne.Count - dataLubTekst.Count >= dataLubTekst.Count
                ? Rodzaj.Godzina
                : Rodzaj.DataIGodzina;
            k.Formaty = godz.Concat(dg).ToArray();
            return k;
        }
        // Anything else, including id and name columns, is Tekst.
        k.Rodzaj = Rodzaj.Tekst;
        return k;
    }

    /// <summary>Wybiera formaty pokrywajace wartosci (najpierw najczestszy, potem kolejne dla reszty, najwyzej trzy).</summary>
    private static string[] Pokrycie(List<string> wartosci, string[] kandydaci)
    {
        var wybrane = new List<string>();
        var niepokryte = wartosci.Where(w => w.Length > 0 && !w.All(c => c == '0')).ToList();
        int pierwotna = niepokryte.Count;
        // Greedy rounds: each picks the untaken format that parses the most still-uncovered
        // values. It stops when everything is covered, no format parses any value, or three are
        // chosen. For 80 "2024-03-05" and 20 "05.03.2024", yyyy-MM-dd is picked first, then
        // dd.MM.yyyy.
        while (niepokryte.Count > 0 && wybrane.Count < 3)
        {
            string? najlepszy = null;
            int najwiecej = 0;
            foreach (var f in kandydaci)
            {
                if (wybrane.Contains(f)) continue;
                int ile = niepokryte.Count(w => DateTime.TryParseExact(w, f, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _));
                if (ile > najwiecej) { najwiecej = ile; najlepszy = f; }
            }
            if (najlepszy == null) break;
            wybrane.Add(najlepszy);
            niepokryte = niepokryte.Where(w => !DateTime.TryParseExact(w, najlepszy, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _)).ToList();
        }

        // Empty when there were no non-empty, non-zero values to cover.
        return pierwotna > 0 ? wybrane.ToArray() : Array.Empty<string>();
    }

    /// <summary>
    /// An empty format list counts as no match.
    /// </summary>
    private static bool Zgodna(string wartosc, string[] formaty)
        => formaty.Length > 0 && DateTime.TryParseExact(wartosc, formaty, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);

    /// <summary>
    /// Score for an id column. A header like "Nr ewid.", all digits and repeating values gives 3 +
    /// 3 + 2 = 8; a name-like header without an id keyword costs 4, and a single value across
    /// several rows costs 2.
    /// </summary>
    private static int PunktyId(OpisKolumny k, int wierszy)
    {
        // Identyfikator to ciag znakow bez spacji: kolumna, w ktorej wiekszosc wartosci
        // ma spacje i litery, to raczej nazwiska - nie zaliczam jej do kandydatow.
        if (ZawieraSpacje(k)) return 0;
        int suma = 0;
        if (k.Podobna(NaglowekId)) suma += 3;
        if (k.Podobna(NaglowekNazwisko) && !k.Podobna(NaglowekId)) suma -= 4;
        if (k.Wartosci.All(w => w.All(char.IsDigit))) suma += 3;
        else if (k.Wartosci.All(w => w.All(char.IsLetterOrDigit))) suma += 1;
        // Repeating values score, as with one employee appearing on many rows.
        if (k.Unikalnych < k.Wartosci.Count * 0.9) suma += 2;
        if (k.Unikalnych == 1 && wierszy > 1) suma -= 2;
        return suma;
    }

    /// <summary>
    /// True when more than half the values hold a space and a letter; with integer division, 5
    /// values need 3.
    /// </summary>
    private static bool ZawieraSpacje(OpisKolumny k) => k.Wartosci.Count(w => w.Contains(' ') &&
        w.Any(char.IsLetter)) > k.Wartosci.Count / 2;

    private static OpisKolumny? WybierzPierwsza(IEnumerable<OpisKolumny> kandydaci, Regex nazwa)
    {
        var lista = kandydaci.ToList();
        return lista.FirstOrDefault(k => k.Podobna(nazwa)) ?? lista.FirstOrDefault();
    }

    /// <summary>Dzien/miesiac i miesiac/dzien wygladaja tak samo - sprawdzamy, czy wszystkie wartosci pasuja do obu.</summary>
    private static bool DwuznacznaData(List<string> wartosci)
    {
        // Only slash dates are checked; true when all values parse both day-first and month-first,
        // e.g. "03/04/2024".
        if (wartosci.Count == 0 || !wartosci.All(w => w.Contains('/'))) return false;
        bool dMmRrrr = wartosci.All(w => DateTime.TryParseExact(w, "d/M/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _));
        bool mDRrrr = wartosci.All(w => DateTime.TryParseExact(w, "M/d/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _));
        return dMmRrrr && mDRrrr;
    }

    /// <summary>
    /// Matches date-like triples with . / or - separators, or h:mm times, anywhere in the text,
    /// e.g. "2024-03-05" or "7:30".
    /// </summary>
    private static bool WygladCzasu(string tekst)
        => Regex.IsMatch(tekst, @"\d{1,4}[./-]\d{1,2}[./-]\d{1,4}|\d{1,2}:\d{2}");

    /// <summary>
    /// Label with number, header name if any, and the first value as a sample.
    /// </summary>
    private static string Etykieta(OpisKolumny k)
        => k.Nazwa.Length > 0
            ? $"kolumna {k.Numer} \"{k.Nazwa}\" (np. {k.Wartosci.FirstOrDefault() ?? ""})"
            : $"kolumna {k.Numer} (np. {k.Wartosci.FirstOrDefault() ?? ""})";

    private static string OpisSeparatora(char s) => s switch
    {
        '\t' => "tabulator",
        ';' => "srednik (;)",
        ',' => "przecinek (,)",
        '|' => "kreska pionowa (|)",
        _ => $"'{s}'",
    };

    /// <summary>
    /// Profile of one column built by Opisz: 1-based number, header name, non-empty values, fill
    /// ratio, case-insensitive distinct count, kind and matching formats.
    /// </summary>
    private sealed class OpisKolumny
    {
        public int Numer;
        public string Nazwa = "";
        public Rodzaj Rodzaj;
        public List<string> Wartosci = new();
        public double Wypelnienie;
        public int Unikalnych;
        public string[] Formaty = Array.Empty<string>();
        public bool Podobna(Regex r) => r.IsMatch(Nazwa);
    }
    private enum Rodzaj { Pusta, Data, DataIGodzina, Godzina, Tekst }
}
