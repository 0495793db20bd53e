using System.Text.RegularExpressions;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Zgaduje znak rozdzielający pola i początek danych w pliku tekstowym z rejestratora.
/// </summary>
public static class WykrywaczUkladu
{
    /// <summary>
    /// The order matters: on equal scores the earlier character is kept, and ';' is also the
    /// default.
    /// </summary>
    private static readonly char[] Kandydaci = [';', ',', '\t', '|'];

    private const int ProbaWierszy = 40;

    private static readonly Regex WygladDaty = new(@"\b\d{1,4}[./-]\d{1,2}[./-]\d{1,4}\b", RegexOptions.Compiled);
    private static readonly Regex WygladGodziny = new(@"\b\d{1,2}:\d{2}\b", RegexOptions.Compiled);

    public static char Separator(IEnumerable<string> wiersze)
    {
        // Blank lines are skipped, and at most 40 non-blank lines are examined.
        var proba = wiersze.Where(w => w.Trim().Length > 0).Take(ProbaWierszy).ToList();
        if (proba.Count == 0) return ';';

        char? najlepszy = null;
        var najlepszaWielkosc = 0;
        // Pierwszeństwo ma znak występujący w każdym wierszu tyle samo razy
        // (plik to tabela, nie wolny tekst); dalej decyduje większa liczba wystąpień.
        var trafienieRowne = false;
        foreach (var kandydat in Kandydaci)
        {
            var ocena = proba.Select(w => Policz(w, kandydat)).ToList();
            var min = ocena.Min();
            var stala = min > 0 && ocena.All(liczba => liczba == min);
            // Median of the counts, taking the upper middle value when the count is even.
            var srodek = ocena.OrderBy(l => l).ElementAt(ocena.Count / 2);
            var wielkosc = stala ? min : srodek;
            // A zero median means the character is missing from at least half the rows.
            if (wielkosc == 0) continue;
            // A character with a constant count replaces one without. Among equals, only a larger
            // count replaces, so 5 ';' in every row beats ',' with median 8.
            if (najlepszy is null || (stala && !trafienieRowne) || (stala == trafienieRowne && wielkosc > najlepszaWielkosc))
            {
                najlepszy = kandydat;
                najlepszaWielkosc = wielkosc;
                trafienieRowne = stala;
            }
        }
        return najlepszy ?? ';';
    }

    /// <summary>
    /// Szuka pierwszego wiersza z danymi (co najmniej dwa dopasowania daty lub godziny), zwraca jego
    /// indeks; null - w pierwszych 200 wierszach go nie ma.
    /// </summary>
    public static int? WierszePrzedDanymi(IReadOnlyList<string> wiersze)
    {
        // The returned index equals the number of header lines before the data.
        for (var i = 0; i < Math.Min(wiersze.Count, 200); i++)
        {
            // "12.03.2024 08:00" gives 1 + 1 = 2 matches; two times such as "08:00 16:00" also
            // qualify.
            if (WygladDaty.Matches(wiersze[i]).Count + WygladGodziny.Matches(wiersze[i]).Count >= 2)
                return i;
        }
        return null;
    }

    private static int Policz(string wiersz, char znak)
    {
        var licznik = 0;
        var wCudzyslowie = false;
        foreach (var c in wiersz)
        {
            // A separator inside a quoted field is not counted; a doubled quote toggles twice and
            // leaves the state unchanged.
            if (c == '"') wCudzyslowie = !wCudzyslowie;
            else if (c == znak && !wCudzyslowie) licznik++;
        }
        return licznik;
    }
}
