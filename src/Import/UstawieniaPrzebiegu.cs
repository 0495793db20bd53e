namespace GratyfikantNexoRcp.Import;

/// <summary>Parametry przebiegu importu.</summary>
public sealed class UstawieniaPrzebiegu
{
    public DateTime Od { get; init; }

    public DateTime Do { get; init; }

    public bool Zapis { get; init; }

    public HashSet<string>? TylkoIdRcp { get; init; }

    public bool Analiza { get; init; }

    public string Plik { get; init; } = "";
}
