using System.Text;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Wynik rozpoznania kodowania pliku.
/// </summary>
/// <param name="Nazwa">Nazwa kodowania rozumiana przez platformę (np. windows-1250, utf-8).</param>
/// <param name="Opis">Czytelny opis wyniku.</param>
/// <param name="Pewne">Czy wynik jest wiarygodny.</param>
public sealed record WynikKodowania(string Nazwa, string Opis, bool Pewne);

/// <summary>
/// Wykrywa kodowanie pliku z rejestratora przez kilka kolejnych prób.
///
/// Kolejność jest ważna: znacznik BOM i odczyt parami bajtów rozstrzygają UTF-16;
/// potem plik bez znaków spoza ASCII; potem poprawny utf-8 z wielobajtowymi znakami;
/// na końcu ocena polskich stron kodowych (windows-1250, iso-8859-2, ibm852).
/// </summary>
public static class WykrywaczKodowania
{
    /// <summary>Wartość ustawienia, która oddaje rozstrzyganie komputerowi.</summary>
    public const string Automatycznie = "auto";

    /// <summary>
    /// Fallback for an empty file, a pure-ASCII file and text where no Polish letters were
    /// recognised.
    /// </summary>
    private const string DomyslneKodowanie = "windows-1250";

    /// <summary>Maksymalna wielkość pliku branego pod uwagę - reszta nie zmienia wyniku, a bywają duże.</summary>
    private const int MaksymalnaProbka = 8 * 1024 * 1024;

    private const string PolskieLitery = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";

    /// <summary>
    /// The order breaks ties in the scoring, so windows-1250 wins when points are equal.
    /// </summary>
    private static readonly string[] Kandydaci = ["windows-1250", "iso-8859-2", "ibm852"];

    /// <summary>
    /// Rozpoznaje kodowanie pliku na podstawie jego początku.
    /// </summary>
    public static WynikKodowania Wykryj(string plik)
    {
        byte[] probka;
        // Sharing read, write and delete lets the recorder or another program keep the file open
        // while it is read.
        using (var strumien = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // The cast to int cannot overflow because the value is capped at 8 MiB; the rest of a
            // larger file is never read.
            var rozmiar = (int)Math.Min(strumien.Length, MaksymalnaProbka);
            probka = new byte[rozmiar];
            strumien.ReadExactly(probka);
        }
        return Wykryj(probka);
    }

    /// <summary>
    /// Rozpoznaje kodowanie na podstawie podanych bajtów.
    /// </summary>
    public static WynikKodowania Wykryj(byte[] b)
    {
        if (b.Length == 0)
            return new WynikKodowania(DomyslneKodowanie, "plik jest pusty", false);

        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return new WynikKodowania("utf-8", "UTF-8 (znacznik BOM na poczatku pliku)", true);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return new WynikKodowania("utf-16", "UTF-16 (znacznik BOM na poczatku pliku)", true);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return new WynikKodowania("utf-16BE", "UTF-16 big endian (znacznik BOM na poczatku pliku)", true);

        // UTF-16 bez znacznika rozstrzyga odczyt parami bajtów: tekst łaciński w UTF-16
        // ma co drugi bajt zerowy.
        var pary = b.Length / 2;
        // The pair test needs at least 16 bytes; shorter input goes on to the later checks.
        if (pary >= 8)
        {
            var zeraParzyste = 0;
            var zeraNieparzyste = 0;
            for (var i = 0; i + 1 < b.Length; i += 2)
            {
                if (b[i] == 0) zeraParzyste++;
                if (b[i + 1] == 0) zeraNieparzyste++;
            }
            // With 100 pairs, more than 30 zero odd bytes and fewer than 5 zero even bytes means
            // little endian, since 'A' is stored as 41 00.
            if (zeraNieparzyste > pary * 0.3 && zeraParzyste < pary * 0.05)
                return new WynikKodowania("utf-16", "UTF-16 (co drugi bajt zerowy)", true);
            if (zeraParzyste > pary * 0.3 && zeraNieparzyste < pary * 0.05)
                return new WynikKodowania("utf-16BE", "UTF-16 big endian (co drugi bajt zerowy)", true);
        }

        // This must come before the UTF-8 check, because pure ASCII is also valid UTF-8 and would
        // otherwise be reported as utf-8.
        if (b.All(x => x < 128))
            return new WynikKodowania(DomyslneKodowanie, "plik zawiera tylko znaki bez polskich liter - kodowanie nie ma znaczenia", true);

        if (CzyPoprawnyUtf8(b))
            return new WynikKodowania("utf-8", "UTF-8 (poprawne sekwencje wielobajtowe)", true);

        var wyniki = new List<(string Nazwa, int Wynik, int Polskich)>();
        foreach (var kandydat in Kandydaci)
        {
            var tekst = Encoding.GetEncoding(kandydat).GetString(b);
            var (wynik, polskichWTekscie) = Ocen(tekst);
            wyniki.Add((kandydat, wynik, polskichWTekscie));
        }

        var kolejnosc = wyniki
            .OrderByDescending(o => o.Wynik)
            .ThenBy(o => Array.IndexOf(Kandydaci, o.Nazwa))
            .ToList();
        // There are always three candidates, so index 1 exists. Best 10 and second 6 is certain;
        // best 10 and second 8 is not.
        var (nazwa, najlepszy, polskich) = kolejnosc[0];
        var drugi = kolejnosc[1];

        // Wynik jest pewny, gdy najlepsza strona ma co najmniej 3 punkty
        // i wyprzedza drugą o co najmniej 3.
        var pewne = najlepszy >= 3 && najlepszy - drugi.Wynik >= 3;

        // A score of zero or below means penalties outweighed any Polish letters, so no page is
        // trusted.
        if (najlepszy <= 0)
            return new WynikKodowania(DomyslneKodowanie, "nie rozpoznano polskich liter - przyjeto windows-1250", false);

        return new WynikKodowania(nazwa,
            $"{nazwa} (polskich liter w slowach: {polskich}{(pewne ? ")" : ", wynik niepewny - sprawdz podglad pliku)")}",
            pewne);
    }

    /// <summary>
    /// Zwraca kodowanie wskazane w ustawieniach albo rozpoznaje je z pliku, gdy ustawienie to "auto".
    /// </summary>
    public static WynikKodowania Rozpoznaj(string ustawienie, string plik)
    {
        // Null throws here. "AUTO" with surrounding spaces also selects detection.
        if (string.Equals(ustawienie.Trim(), Automatycznie, StringComparison.OrdinalIgnoreCase))
            return Wykryj(plik);

        // The name is not checked here; an unknown name fails only when an Encoding is built from
        // it.
        return new WynikKodowania(ustawienie.Trim(), ustawienie.Trim() + " (wskazane w ustawieniach)", true);
    }

    /// <summary>
    /// Buduje kodowanie o podanej nazwie. W trybie rygorystycznym błędne bajty zgłaszają wyjątek
    /// zamiast być zastępowane.
    /// </summary>
    public static Encoding Utworz(string nazwa, bool rygorystycznie)
    {
        if (!rygorystycznie)
            return Encoding.GetEncoding(nazwa);
        return Encoding.GetEncoding(nazwa, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    private static bool CzyPoprawnyUtf8(byte[] b)
    {
        // throwOnInvalidBytes turns an invalid sequence into a DecoderFallbackException from
        // GetCharCount.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        // Próbka mogła uciąć znak wielobajtowy na końcu - sprawdzamy też bez ostatnich bajtów.
        for (var ucinanie = 0; ucinanie <= 3 && ucinanie < b.Length; ucinanie++)
        {
            try
            {
                // Dropping up to 3 trailing bytes covers a 4-byte character cut off by the sample
                // limit; at least one byte always remains.
                encoding.GetCharCount(b, 0, b.Length - ucinanie);
                // What is left after the cut must still hold a multibyte character.
                return ucinanie == 0 || b.Take(b.Length - ucinanie).Any(x => x >= 128);
            }
            catch (DecoderFallbackException) { }
        }
        return false;
    }

    private static (int Wynik, int Polskich) Ocen(string tekst)
    {
        var wynik = 0;
        var polskich = 0;
        for (var i = 0; i < tekst.Length; i++)
        {
            var znak = tekst[i];
            // Characters below 128 decode the same in every candidate page, so they do not affect
            // the score.
            if (znak < 128) continue;

            if (PolskieLitery.Contains(znak))
            {
                // A letter next to another letter scores 2, an isolated one scores 1; "źle" gives
                // 2 for the ź.
                var wSlowie = (i > 0 && char.IsLetter(tekst[i - 1])) ||
                              (i + 1 < tekst.Length && char.IsLetter(tekst[i + 1]));
                wynik += wSlowie ? 2 : 1;
                if (wSlowie) polskich++;
                continue;
            }

            // Znak zastępczy albo znak sterujący, inna litera spoza polskiego alfabetu
            // lub inny symbol obniżają ocenę strony kodowej.
            if (znak == '\uFFFD' || (znak >= 0x80 && znak <= 0x9F))
                wynik -= 6;
            else if (char.IsLetter(znak))
                wynik -= 2;
            else
                wynik -= 3;
        }
        return (wynik, polskich);
    }
}
