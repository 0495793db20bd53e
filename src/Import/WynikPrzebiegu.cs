/*
 * Collects the items of one analysis or save run with the file fingerprint, logs, report text,
 * optional report and aborting errors, the count of rows outside the period and the run time.
 */
namespace GratyfikantNexoRcp.Import;

/// <summary>Wynik przebiegu analizy albo zapisu.</summary>
public sealed class WynikPrzebiegu
{
    public List<PozycjaImportu> Pozycje { get; } = new();

    public string Odcisk { get; init; } = "";

    public bool Zapis { get; init; }

    public string LogPliku { get; set; } = "";

    public string LogSfery { get; set; } = "";

    public string Raport { get; set; } = "";

    public string? BladRaportu { get; set; }

    /// <summary>Liczba wierszy poza wskazanym okresem.</summary>
    public int PozaOkresem { get; set; }

    public string? BladPrzerywajacy { get; set; }

    public TimeSpan Czas { get; set; }

    /// <summary>
    /// Scans the whole Pozycje list on each call and counts the items with the given status.
    /// </summary>
    public int Ile(StatusPozycji s) => Pozycje.Count(p => p.Status == s);
}
