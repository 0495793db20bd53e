using GratyfikantNexoRcp.Konfiguracja;

namespace GratyfikantNexoRcp.Import;

/// <summary>Jeden rekord odczytany z pliku RCP.</summary>
public sealed record RekordRcp(
    int Linia,
    string IdRcp,
    string Nazwisko,
    DateTime Dzien,
    DateTime? Wejscie,
    DateTime? Wyjscie,
    DateTime? RozpoczeciePracy,
    DateTime? ZakonczeniePracy,
    int KodAbsencji)
{
    /// <summary>Rekord bez absencji ma tylko jedno z odbic: wejscie albo wyjscie.</summary>
    public bool BrakOdbicia => KodAbsencji == 0 && (Wejscie is null ^ Wyjscie is null);
}

/// <summary>Linia pliku pominieta przy odczycie wraz z powodem (odczyt jej nie przerywa).</summary>
public sealed record OdrzuconaLinia(int Linia, string Powod, string Fragment);

/// <summary>
/// Outcome of reading one file: the records accepted and the lines skipped with their reasons.
/// </summary>
public sealed class WynikCzytania
{
    public List<RekordRcp> Rekordy { get; } = new();
    /// <summary>
    /// A rejected line is listed here and reading continues with the next line.
    /// </summary>
    public List<OdrzuconaLinia> OdrzuconeLinie { get; } = new();
    public int Linii { get; set; }
    public int Odrzuconych { get; set; }
    public bool PlikOdrzucony { get; set; }
}

/// <summary>Surowy wiersz pliku po rozbiciu na pola oddzielone separatorem.</summary>
internal sealed record WierszPliku(int Nr, string Surowy, string[] Pola);

/// <summary>Zawartosc pliku RCP przygotowana do odczytu.</summary>
internal sealed class TrescPliku
{
    public required WynikKodowania Kodowanie { get; init; }
    /// <summary>
    /// Always a concrete character, even when the setting is "auto". SeparatorRozpoznany then tells
    /// whether it was detected.
    /// </summary>
    public required char Separator { get; init; }
    /// <summary>Czy separator zostal rozpoznany automatycznie.</summary>
    public required bool SeparatorRozpoznany { get; init; }
    /// <summary>Zawartosc kolumn z wiersza naglowka (gdy jest).</summary>
    public string[]? Naglowek { get; init; }
    /// <summary>Wiersze pliku z rekordami.</summary>
    public required List<WierszPliku> Wiersze { get; init; }
    /// <summary>Nazwa odczytanego arkusza skoroszytu Excel (null dla plikow CSV).</summary>
    public string? Arkusz { get; init; }
}
