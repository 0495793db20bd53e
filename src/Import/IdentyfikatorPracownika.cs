/*
 * Normalizes, parses and orders employee IDs from the RCP file, treating IDs case-insensitively
 * and, when asked, ignoring leading zeros on all-digit IDs. Also holds PozycjaMiesiaca, one
 * reported row with a mutable status and messages, and WynikOperacji, a list of such rows with a
 * log, an optional fatal error and a per-status count.
 */
namespace GratyfikantNexoRcp.Import;

/// <summary>Porownywanie i normalizacja identyfikatora pracownika z RCP.
/// Identyfikator moze byc wpisywany z zerami wiodacymi ("007") lub bez nich.</summary>
public static class IdentyfikatorPracownika
{
    public static StringComparer Porownywacz => StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Null becomes "". Zeros are stripped only from all-ASCII-digit IDs, so "007" gives "7", "000"
    /// gives "0" and "A07" stays unchanged.
    /// </summary>
    public static string Normalizuj(string tekst, bool usunZeraWiodace = false)
    {
        var wynik = (tekst ?? "").Trim();
        if (usunZeraWiodace && wynik.Length > 0 && wynik.All(char.IsAsciiDigit))
        {
            wynik = wynik.TrimStart('0');
            return wynik.Length == 0 ? "0" : wynik;
        }
        return wynik;
    }

    /// <summary>
    /// Entries are split on commas and semicolons and normalized, and blanks are dropped. Null is
    /// returned when nothing usable remains, not an empty set.
    /// </summary>
    public static HashSet<string>? ZListy(string tekst, bool usunZeraWiodace = false)
    {
        if (string.IsNullOrWhiteSpace(tekst)) return null;
        var zbior = new HashSet<string>(Porownywacz);
        foreach (var element in tekst.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var normalizowany = Normalizuj(element, usunZeraWiodace);
            if (normalizowany.Length > 0) zbior.Add(normalizowany);
        }
        return zbior.Count > 0 ? zbior : null;
    }

    public static string Opis(IEnumerable<string> identyfikatory) =>
        string.Join(", ", identyfikatory.OrderBy(x => x, Kolejnosc));

    /// <summary>Sortowanie liczbowe, gdy oba identyfikatory sa liczbami ("002" przed "10"),
    /// porzadkowe - gdy nie.</summary>
    public static System.Collections.Generic.IComparer<string> Kolejnosc { get; } = System.Collections.Generic.Comparer<string>.Create(
        (a, b) =>
        {
            var aLiczba = a.Length > 0 && a.All(char.IsAsciiDigit);
            var bLiczba = b.Length > 0 && b.All(char.IsAsciiDigit);
            if (aLiczba && bLiczba)
            {
                var aBez0 = a.TrimStart('0');
                var bBez0 = b.TrimStart('0');
                if (aBez0.Length != bBez0.Length) return aBez0.Length.CompareTo(bBez0.Length);
                var porownanie = string.CompareOrdinal(aBez0, bBez0);
                return porownanie != 0 ? porownanie : string.CompareOrdinal(a, b);
            }
            return aLiczba != bLiczba ? (aLiczba ? -1 : 1) : StringComparer.OrdinalIgnoreCase.Compare(a, b);
        });
}

public sealed class PozycjaMiesiaca
{
    public string IdRcp { get; init; } = "";
    public string Pracownik { get; init; } = "";
    public string Dzien { get; init; } = "";
    public string Umowa { get; init; } = "";
    public string Status { get; set; } = "";
    public string Komunikat { get; set; } = "";
    public string Szczegoly { get; set; } = "";
}

public sealed class WynikOperacji
{
    public List<PozycjaMiesiaca> Pozycje { get; } = [];
    public string Log { get; set; } = "";
    public string? BladPrzerywajacy { get; set; }

    /// <summary>
    /// The status must match exactly, including case.
    /// </summary>
    public int Ile(string status) => Pozycje.Count(p => p.Status == status);
}
