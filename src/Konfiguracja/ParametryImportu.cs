/*
 * Holds the import parameters that are stored as JSON, and answers per-department questions by
 * looking up a department rule and falling back to the general settings when none matches. Waliduj
 * gathers every problem it finds into a list and does not throw. Callers run Uporzadkuj first,
 * because validation reads names that Uporzadkuj has already trimmed.
 * PrzepiszTolerancjeOgolnaNaDzialy copies the general tolerance onto every rule, and format
 * migration relies on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>
/// Parametry importu zapisywane jako JSON: w bazie albo w pliku parametry_importu.json.
/// </summary>
public sealed class ParametryImportu
{
    /// <summary>
    /// The colon is escaped because TimeSpan custom format strings treat an unescaped colon as
    /// invalid, so this pattern reads text such as "22:00".
    /// </summary>
    public const string FormatGodziny = "hh\\:mm";

    public const int AktualnaWersjaFormatu = 6;
    
    public OkresImportu OkresImportu { get; set; }

    /// <summary>
    /// Zrodlo godzin dla działów bez indywidualnej reguły.
    /// </summary>
    public ZrodloGodzin DomyslneZrodloGodzin { get; set; }

    public bool UwzgledniajUmowyCywilnoprawne { get; set; }

    public IstniejacyWpisEcp IstniejacyWpisWEcp { get; set; }

    /// <summary>
    /// A new instance starts at the current version, so only data carrying a lower stored number is
    /// taken through UzupelnijFormat.
    /// </summary>
    public int WersjaFormatu { get; set; } = AktualnaWersjaFormatu;

    public string KatalogPlikowRcp { get; set; } = "";

    public UstawieniaPliku Plik { get; set; } = UstawieniaPliku.Punktualnik();

    public string GodzinyNocneOd { get; set; } = "22:00";

    public string GodzinyNocneDo { get; set; } = "06:00";

    public bool TolerancjaWejscieWlaczona { get; set; } = true;

    public int TolerancjaPrzedZmianaMin { get; set; } = 15;

    public bool TolerancjaWyjscieWlaczona { get; set; } = true;

    public int TolerancjaPoZmianieMin { get; set; } = 15;

    public bool ZaokraglajDoMinut { get; set; } = true;

    public int MaksymalnaObecnoscGodz { get; set; } = 16;

    public int MinimalnaZgodnoscZeZmianaProc { get; set; } = 50;

    public List<RegulaDzialu> RegulyDzialow { get; set; } = new();

    public string NazwaPolaWlasnegoIdRcp { get; set; } = "IDRCP";

    public string KolumnaPolaWlasnegoIdRcp { get; set; } = "";

    public int ProgPowtarzajacychSieBrakowOdbic { get; set; } = 3;

    public int DopuszczalnaRoznicaCzasuRzeczywistegoMin { get; set; } = 1;

    public bool TrybProbny { get; set; } = true;

    public int DniPrzechowywaniaLogow { get; set; } = 365;

    /// <summary>
    /// Parsing uses the invariant culture with the exact hour format, and the range check rejects
    /// anything outside one day. For example, "06:00" gives 6 hours and returns true, while "6.00"
    /// returns false.
    /// </summary>
    public static bool SprobujOdczytacGodzine(string tekst, out TimeSpan godzina)
        => TimeSpan.TryParseExact(tekst, FormatGodziny, CultureInfo.InvariantCulture, out godzina)
           && godzina >= TimeSpan.Zero && godzina < TimeSpan.FromDays(1);

    /// <summary>
    /// Both names are trimmed and compared case-insensitively under the current culture, and the
    /// first match wins. A null name never matches, and duplicate names are reported by Waliduj.
    /// </summary>
    private RegulaDzialu? RegulaDlaDzialu(string nazwaDzialu)
        => RegulyDzialow.FirstOrDefault(r => string.Equals(
            r.NazwaDzialu.Trim(), nazwaDzialu?.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public ZrodloGodzin ZrodloDlaDzialu(string nazwaDzialu)
        => RegulaDlaDzialu(nazwaDzialu)?.ZrodloGodzin ?? DomyslneZrodloGodzin;

    /// <summary>
    /// Built fresh from the four general tolerance properties on each access, so changing the
    /// record does not affect the object's state.
    /// </summary>
    public UstawieniaTolerancji TolerancjaOgolna => new(
        TolerancjaWejscieWlaczona, TolerancjaPrzedZmianaMin,
        TolerancjaWyjscieWlaczona, TolerancjaPoZmianieMin);

    /// <summary>
    /// The flag tells the caller whether a department rule supplied the tolerance or the general
    /// values were used.
    /// </summary>
    public (UstawieniaTolerancji Tolerancja, bool WlasnaRegula) TolerancjaDlaDzialu(string nazwaDzialu)
    {
        var regula = RegulaDlaDzialu(nazwaDzialu);
        if (regula is null) return (TolerancjaOgolna, false);

        return (new UstawieniaTolerancji(regula.TolerancjaWejscieWlaczona, regula.TolerancjaWejscieMin,
            regula.TolerancjaWyjscieWlaczona, regula.TolerancjaWyjscieMin), true);
    }

    /// <summary>
    /// Overwrites the tolerance of every rule, including rules that already had their own values.
    /// </summary>
    public void PrzepiszTolerancjeOgolnaNaDzialy()
    {
        foreach (var regula in RegulyDzialow)
        {
            regula.TolerancjaWejscieWlaczona = TolerancjaWejscieWlaczona;
            regula.TolerancjaWejscieMin = TolerancjaPrzedZmianaMin;
            regula.TolerancjaWyjscieWlaczona = TolerancjaWyjscieWlaczona;
            regula.TolerancjaWyjscieMin = TolerancjaPoZmianieMin;
        }
    }

    /// <summary>
    /// An empty result means the parameters are valid. ZapiszParametry turns a non-empty result
    /// into an exception.
    /// </summary>
    public List<string> Waliduj()
    {
        var bledy = new List<string>();

        // An empty directory is allowed; only a non-empty path that does not exist is reported.
        if (!string.IsNullOrWhiteSpace(KatalogPlikowRcp) && !Directory.Exists(KatalogPlikowRcp))
            bledy.Add($"Katalog plikow RCP nie istnieje: {KatalogPlikowRcp}");

        bledy.AddRange(Plik.Waliduj());

        var nocneOdOk = SprobujOdczytacGodzine(GodzinyNocneOd, out var od);
        var nocneDoOk = SprobujOdczytacGodzine(GodzinyNocneDo, out var @do);
        if (!nocneOdOk) bledy.Add($"Niepoprawny poczatek godzin nocnych: {GodzinyNocneOd} (format GG:MM).");
        if (!nocneDoOk) bledy.Add($"Niepoprawny koniec godzin nocnych: {GodzinyNocneDo} (format GG:MM).");
        if (nocneOdOk && nocneDoOk && od == @do)
            bledy.Add("Poczatek i koniec godzin nocnych nie moga byc takie same.");
        // Ustawowa definicja pory nocnej (art. 151^7 KP): 8 godzin miedzy 21:00 a 7:00 —
        // poczatek zawsze w przedziale 21:00-23:00.
        if (nocneOdOk && nocneDoOk)
        {
            // Example: 22:00–06:00 gives 24h − 22h + 6h = 8h and a start between 21:00 and 23:00,
            // so it passes. 20:00–04:00 is also 8h but fails because it starts before 21:00.
            if (DlugoscPrzedzialu(od, @do) != TimeSpan.FromHours(8) ||
                od < TimeSpan.FromHours(21) || od > TimeSpan.FromHours(23))
                bledy.Add("Pora nocna musi obejmowac 8 godzin miedzy 21:00 a 7:00 (art. 151^7 KP), np. 22:00-06:00.");
        }

        if (TolerancjaPrzedZmianaMin < 0)
            bledy.Add("Tolerancja ogolna na wejsciu nie moze byc ujemna.");
        if (TolerancjaPoZmianieMin < 0)
            bledy.Add("Tolerancja ogolna na wyjsciu nie moze byc ujemna.");
        foreach (var regula in RegulyDzialow.Where(r => r.TolerancjaWejscieMin < 0 || r.TolerancjaWyjscieMin < 0))
            bledy.Add($"Dzial \"{regula.NazwaDzialu.Trim()}\": liczba minut tolerancji nie moze byc ujemna.");

        if (MaksymalnaObecnoscGodz is < 8 or > 24)
            bledy.Add("Maksymalna obecnosc w jednym dniu musi byc z zakresu 8-24 godzin.");
        if (MinimalnaZgodnoscZeZmianaProc is < 0 or > 100)
            bledy.Add("Minimalna zgodnosc ze zmiana musi byc z zakresu 0-100%.");

        // Names are compared after trimming, case-insensitively under the current culture, so "
        // Magazyn" and "magazyn" count as the same department.
        var dzialy = RegulyDzialow.Select(r => r.NazwaDzialu.Trim()).ToList();
        if (dzialy.Any(string.IsNullOrEmpty))
            bledy.Add("Na liscie dzialow jest wiersz bez nazwy dzialu.");
        foreach (var powtorka in dzialy.Where(n => n.Length > 0)
                     .GroupBy(n => n, StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1))
            bledy.Add($"Dzial \"{powtorka.Key}\" wystepuje na liscie wiecej niz raz.");

        if (string.IsNullOrWhiteSpace(NazwaPolaWlasnegoIdRcp))
            bledy.Add("Nazwa pola wlasnego z ID RCP nie moze byc pusta.");

        // An empty column name is allowed. Otherwise it must start with a letter, contain only
        // letters, digits and underscores, and be at most 64 characters long.
        if (KolumnaPolaWlasnegoIdRcp.Length > 0 &&
            !Regex.IsMatch(KolumnaPolaWlasnegoIdRcp, "^[A-Za-z][A-Za-z0-9_]{0,63}$"))
            bledy.Add($"Niepoprawna nazwa kolumny pola wlasnego: {KolumnaPolaWlasnegoIdRcp}");

        if (ProgPowtarzajacychSieBrakowOdbic is < 1 or > 31)
            bledy.Add("Prog powtarzajacych sie brakow odbic musi byc z zakresu 1-31.");
        if (DopuszczalnaRoznicaCzasuRzeczywistegoMin is < 0 or > 60)
            bledy.Add("Dopuszczalna roznica czasu rzeczywistego musi byc z zakresu 0-60 minut.");
        if (DniPrzechowywaniaLogow is < 30 or > 3650)
            bledy.Add("Okres przechowywania logow musi byc z zakresu 30-3650 dni.");

        return bledy;
    }

    /// <summary>
    /// Trims the text fields and replaces the rule list with a new list sorted by department name
    /// under the current culture.
    /// </summary>
    public void Uporzadkuj()
    {
        KatalogPlikowRcp = KatalogPlikowRcp.Trim();
        NazwaPolaWlasnegoIdRcp = NazwaPolaWlasnegoIdRcp.Trim();
        KolumnaPolaWlasnegoIdRcp = KolumnaPolaWlasnegoIdRcp.Trim();
        Plik.Uporzadkuj();

        foreach (var regula in RegulyDzialow)
        {
            regula.NazwaDzialu = regula.NazwaDzialu.Trim();
            regula.Uwagi = regula.Uwagi.Trim();
        }

        RegulyDzialow = RegulyDzialow
            .OrderBy(r => r.NazwaDzialu, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// When the end is not later than the start, the interval wraps past midnight: 22:00 to 06:00
    /// gives 24h − 22h + 6h = 8h. Equal ends give a full day, a case Waliduj has already reported.
    /// </summary>
    private static TimeSpan DlugoscPrzedzialu(TimeSpan od, TimeSpan @do)
        => @do > od ? @do - od : TimeSpan.FromDays(1) - od + @do;
}
