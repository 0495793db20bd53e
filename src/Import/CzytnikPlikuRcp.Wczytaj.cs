using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using ExcelDataReader.Exceptions;
using GratyfikantNexoRcp.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Import;

public static partial class CzytnikPlikuRcp
{
    private static readonly Regex WierszTabeli = new(@"<(?:\w+:)?(tr|row)\b[^>]*>(.*?)</(?:\w+:)?\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex KomorkaTabeli = new(@"<(?:\w+:)?(td|th|cell)\b[^>]*?(?:/>|>(.*?)</(?:\w+:)?\1\s*>)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Znacznik = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Odstepy = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Odczytuje plik (tekst z separatorami, arkusz Excel albo tabela HTML/XML) i zwraca jego wiersze
    /// po pominietych wierszach, z polami naglowka. Null, gdy pliku nie da sie odczytac - powod w
    /// <paramref name="blad"/>.
    /// </summary>
    internal static TrescPliku? Wczytaj(string plik, UstawieniaPliku u, SesjaLogu? log, out string? blad)
    {
        blad = null;
        try
        {
            var rodzaj = Rozpoznaj(plik);
            if (rodzaj != RodzajPliku.Tekst)
                log?.Info($"Rodzaj pliku rozpoznany z zawartosci: {rodzaj}");
            return rodzaj switch
            {
                RodzajPliku.Xls or RodzajPliku.Xlsx => WczytajExcel(plik, rodzaj, u, out blad),
                RodzajPliku.HtmlLubXml => WczytajTabele(plik, u),
                _ => WczytajTekst(plik, u),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or ExcelReaderException or InvalidDataException)
        {
            blad = $"S1: nie mozna odczytac pliku {Path.GetFileName(plik)}: {ex.Message}";
            return null;
        }
    }

    /// <summary>Rodzaj pliku wg jego pierwszych bajtow (rozszerzenie nie ma znaczenia).</summary>
    private static RodzajPliku Rozpoznaj(string plik)
    {
        var poczatek = new byte[512];
        int dlugosc;
        using (var strumien = Otworz(plik))
            dlugosc = strumien.ReadAtLeast(poczatek, poczatek.Length, throwOnEndOfStream: false);
        var b = poczatek.AsSpan(0, dlugosc);
        if (b.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })) return RodzajPliku.Xls;
        if (b.StartsWith("PK\x03\x04"u8)) return RodzajPliku.Xlsx;
        // Byte order marks, zero bytes of UTF-16 and white space may come before the first '<'.
        foreach (var x in b)
        {
            if (x is 0xEF or 0xBB or 0xBF or 0xFF or 0xFE or 0 || char.IsWhiteSpace((char)x)) continue;
            return x == '<' ? RodzajPliku.HtmlLubXml : RodzajPliku.Tekst;
        }
        return RodzajPliku.Tekst;
    }

    private static TrescPliku WczytajTekst(string plik, UstawieniaPliku u)
    {
        var kodowanie = u.RozpoznajKodowanie(plik);
        var linie = new List<string>();
        using (var czytnik = new StreamReader(Otworz(plik), Encoding.GetEncoding(kodowanie.Nazwa)))
        {
            while (czytnik.ReadLine() is { } linia) linie.Add(linia);
        }
        var pomin = Math.Max(u.PominWiersze, u.WierszNaglowka);
        var znak = u.ZnakSeparatora;
        var separator = znak ?? WykrywaczUkladu.Separator(linie.Skip(pomin));
        // Row numbers count every line of the file, blank ones included.
        var wiersze = linie.Select((linia, i) => new WierszPliku(i + 1, linia, Podziel(linia, separator)))
            .Where(w => w.Surowy.Trim().Length > 0).ToList();
        return Tresc(wiersze, u, kodowanie, separator, znak is null, null);
    }

    private static TrescPliku? WczytajExcel(string plik, RodzajPliku rodzaj, UstawieniaPliku u, out string? blad)
    {
        blad = null;
        var szukany = u.ArkuszExcel.Trim();
        var nazwy = new List<string>();
        string? arkusz = null;
        var wiersze = new List<WierszPliku>();
        using (var strumien = Otworz(plik))
        using (var czytnik = rodzaj == RodzajPliku.Xls
                   ? ExcelReaderFactory.CreateBinaryReader(strumien)
                   : ExcelReaderFactory.CreateOpenXmlReader(strumien))
        {
            do
            {
                nazwy.Add(czytnik.Name);
                // An empty setting takes the first sheet.
                if (arkusz is not null || (szukany.Length > 0 &&
                        !string.Equals(czytnik.Name.Trim(), szukany, StringComparison.CurrentCultureIgnoreCase)))
                    continue;
                arkusz = czytnik.Name;
                for (var nr = 1; czytnik.Read(); nr++)
                {
                    var pola = new string[czytnik.FieldCount];
                    for (var i = 0; i < pola.Length; i++) pola[i] = TekstKomorki(czytnik.GetValue(i));
                    Dodaj(wiersze, nr, pola);
                }
            } while (czytnik.NextResult());
        }
        if (arkusz is null)
        {
            blad = $"S1: w pliku {Path.GetFileName(plik)} nie ma arkusza \"{szukany}\". Arkusze w pliku: {string.Join(", ", nazwy)}";
            return null;
        }
        var kodowanie = new WynikKodowania("-", "plik Excel - kodowanie zapisane w pliku", true);
        return Tresc(wiersze, u, kodowanie, ';', false, arkusz);
    }

    /// <summary>Tabela HTML lub XML (np. arkusz XML Excela) zapisana przez rejestrator jako .xls.</summary>
    private static TrescPliku WczytajTabele(string plik, UstawieniaPliku u)
    {
        var kodowanie = u.RozpoznajKodowanie(plik);
        string tekst;
        using (var czytnik = new StreamReader(Otworz(plik), Encoding.GetEncoding(kodowanie.Nazwa)))
            tekst = czytnik.ReadToEnd();
        var wiersze = new List<WierszPliku>();
        var nr = 0;
        foreach (Match wiersz in WierszTabeli.Matches(tekst))
            Dodaj(wiersze, ++nr, KomorkaTabeli.Matches(wiersz.Groups[2].Value)
                .Select(k => TekstKomorki(Komorka(k.Groups[2].Value))).ToArray());
        return Tresc(wiersze, u, kodowanie, ';', false, "tabela HTML/XML");
    }

    /// <summary>Tekst komorki tabeli: bez znacznikow, z rozwinietymi encjami i pojedynczymi odstepami.</summary>
    private static object Komorka(string html)
    {
        // A line break becomes a space; other tags go without a trace.
        var bezZnacznikow = Znacznik.Replace(html, z => z.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase) ? " " : "");
        var tekst = Odstepy.Replace(WebUtility.HtmlDecode(bezZnacznikow), " ").Trim();
        // An XML spreadsheet stores dates as 2024-03-05T08:00:00.000; they are then written like
        // Excel dates.
        return DateTime.TryParseExact(tekst, "yyyy-MM-ddTHH:mm:ss.FFF", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var data) ? data : tekst;
    }

    /// <summary>
    /// Wartosc komorki jako tekst zgodny z formatami, ktore dopisuje <see cref="Czytaj"/>: data
    /// yyyy-MM-dd, godzina HH:mm:ss, data z godzina yyyy-MM-dd HH:mm:ss.
    /// </summary>
    private static string TekstKomorki(object? wartosc)
    {
        // A time kept as a fraction of a day may come back a hair short (15:29:59.999), so it is
        // rounded to the second.
        static long DoSekundy(long ticks) => (ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
        switch (wartosc)
        {
            case DateTime data:
                var d = new DateTime(DoSekundy(data.Ticks));
                // Excel keeps a time of day on its day zero (30.12.1899).
                var wzorzec = d.Year < 1900 ? "HH:mm:ss" : d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss";
                return d.ToString(wzorzec, CultureInfo.InvariantCulture);
            case TimeSpan czas:
                // A duration format such as [h]:mm:ss gives a TimeSpan.
                return new TimeSpan(DoSekundy(czas.Ticks)).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
            default:
                return Convert.ToString(wartosc, CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>Dodaje wiersz arkusza lub tabeli, o ile ktoras komorka nie jest pusta.</summary>
    private static void Dodaj(List<WierszPliku> wiersze, int nr, string[] pola)
    {
        if (pola.Any(p => p.Length > 0)) wiersze.Add(new WierszPliku(nr, string.Join(";", pola), pola));
    }

    /// <summary>Odcina pominiete wiersze i bierze pola naglowka.</summary>
    private static TrescPliku Tresc(List<WierszPliku> wszystkie, UstawieniaPliku u, WynikKodowania kodowanie,
        char separator, bool rozpoznany, string? arkusz)
    {
        var pomin = Math.Max(u.PominWiersze, u.WierszNaglowka);
        // The header's names are compared with the settings, so they are trimmed and lose a BOM.
        var naglowek = u.WierszNaglowka > 0
            ? wszystkie.FirstOrDefault(w => w.Nr == u.WierszNaglowka)?.Pola.Select(p => p.TrimStart('\uFEFF').Trim()).ToArray()
            : null;
        return new TrescPliku
        {
            Kodowanie = kodowanie,
            Separator = separator,
            SeparatorRozpoznany = rozpoznany,
            Naglowek = naglowek,
            Wiersze = wszystkie.Where(w => w.Nr > pomin).ToList(),
            Arkusz = arkusz,
        };
    }

    /// <summary>
    /// Sharing read, write and delete lets the recorder keep the file open while it is read.
    /// </summary>
    private static FileStream Otworz(string plik) =>
        new(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
