using System.Globalization;
using System.Text;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Sprawdza, czy nazwisko z rejestratora dotyczy tego samego człowieka co nazwisko w kartotece.
///
/// <para>Ocena porównuje zbiory członów niezależnie od ich kolejności; człony uznaje się za
/// zgodne, gdy są równe albo bardzo podobne.</para>
/// </summary>
public static class ZgodnoscNazwisk
{
    /// <summary>
    /// Człony pomijane przy porównaniu.
    /// </summary>
    private static readonly HashSet<string> Pomijane =
    [
        "pp", "gf", "jr",
    ];

    public static bool Zgodne(string rcp, string kartoteka)
    {
        var czlonyRcp = Czlony(rcp);
        var czlonyKart = Czlony(kartoteka);
        // An empty set on either side, for example a name made only of skipped members, counts as
        // a match.
        if (czlonyRcp.Count == 0 || czlonyKart.Count == 0) return true;

        // One register member may match several recorder members. "Jan Kowalski" against
        // "Kowalski" needs min(2, 1) = 1 common member.
        var wspolne = czlonyRcp.Count(x => czlonyKart.Any(y => Podobne(x, y)));

        // Wymagane dwa wspólne człony, a przy krótszym nazwisku - wszystkie jego człony.
        return wspolne >= Math.Min(2, Math.Min(czlonyRcp.Count, czlonyKart.Count));
    }

    /// <summary>
    /// Czy oba nazwiska mają dokładnie te same człony.
    /// </summary>
    public static bool Identyczne(string rcp, string kartoteka) => Czlony(rcp).SetEquals(Czlony(kartoteka));

    /// <summary>
    /// 'ł' is replaced by hand because it has no NFD decomposition and would otherwise not be
    /// stripped.
    /// </summary>
    private static HashSet<string> Czlony(string tekst)
    {
        // Małe litery, "ł" zamienione na "l", znaki diakrytyczne zdjęte przez rozkład NFD;
        // wszystko poza a-z rozdziela człony.
        var znormalizowany = tekst.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var litery = new StringBuilder();
        foreach (var c in znormalizowany)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Digits and punctuation split members, so "Nowak-Kowalska" gives two; repeated
            // members collapse in the set.
            litery.Append(c is >= 'a' and <= 'z' ? c : ' ');
        }
        return litery.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !Pomijane.Contains(t))
            .ToHashSet();
    }

    /// <summary>
    /// "kowalski" and "kowalsky" give 1 - 1/8 = 0.875 and match; "nowak" and "nowik" give exactly
    /// 0.8 and match; two-letter members one letter apart give 0.5 and do not.
    /// </summary>
    private static bool Podobne(string x, string y) => x == y || Podobienstwo(x, y) >= 0.8;

    private static double Podobienstwo(string a, string b)
    {
        var odleglosc = Levenshtein(a, b);
        // Members are never empty, so the divisor is never zero.
        return 1.0 - odleglosc / (double)Math.Max(a.Length, b.Length);
    }

    private static int Levenshtein(string a, string b)
    {
        var poprzedni = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) poprzedni[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            // A single row of the Levenshtein table; gora holds the diagonal value from the
            // previous row.
            var gora = poprzedni[0];
            poprzedni[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var obecny = poprzedni[j];
                poprzedni[j] = Math.Min(Math.Min(poprzedni[j] + 1, poprzedni[j - 1] + 1), gora + (a[i - 1] == b[j - 1] ? 0 : 1));
                gora = obecny;
            }
        }
        return poprzedni[b.Length];
    }
}
