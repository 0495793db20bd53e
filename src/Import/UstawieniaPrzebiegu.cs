/*
 * Parameters of one import run: date range, whether to save, optional RCP id filter, analysis flag
 * and file path.
 */
namespace GratyfikantNexoRcp.Import;

/// <summary>Parametry przebiegu importu.</summary>
public sealed class UstawieniaPrzebiegu
{
    public DateTime Od { get; init; }

    public DateTime Do { get; init; }

    public bool Zapis { get; init; }

    public HashSet<string>? TylkoIdRcp { get; set; }

    public bool Analiza { get; set; }

    public string Plik { get; init; } = "";
}
