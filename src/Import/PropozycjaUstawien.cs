using GratyfikantNexoRcp.Konfiguracja;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Wynik kreatora ustawien pliku: proponowane ustawienia, opis tego, co rozpoznano, watpliwosci
/// i wynik probnego odczytu.
/// </summary>
public sealed class PropozycjaUstawien
{
    /// <summary>Proponowane ustawienia; null, gdy pliku nie udalo sie rozpoznac (powod w <see cref="Blad"/>).</summary>
    public UstawieniaPliku? Ustawienia { get; set; }

    public string? Blad { get; set; }

    /// <summary>Co rozpoznano: kodowanie, separator, naglowek, kolumny i formaty.</summary>
    public List<string> Opis { get; } = new();

    /// <summary>Rzeczy do sprawdzenia przez uzytkownika.</summary>
    public List<string> Watpliwosci { get; } = new();

    /// <summary>
    /// Set only after a trial read, which runs only when every mandatory column was recognised.
    /// </summary>
    public bool Kompletna { get; set; }

    public int Rekordow { get; set; }

    public int Odrzuconych { get; set; }

    /// <summary>Pierwsze odrzucone wiersze probnego odczytu z powodami.</summary>
    public List<string> PrzykladyOdrzuconych { get; } = new();
}
