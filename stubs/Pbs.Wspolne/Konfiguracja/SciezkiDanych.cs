// Stand-in for the maker's shared library (Pbs.Wspolne): the program's folders.
namespace Pbs.Wspolne.Konfiguracja;

public static class SciezkiDanych
{
    private static string? _katalogDanych;

    /// <summary>Folder the program runs from.</summary>
    public static string KatalogAplikacji => AppContext.BaseDirectory;

    /// <summary>Data folder: under the user's local application data, named after the program.
    /// Settable so that tests can point it at a temporary folder.</summary>
    public static string KatalogDanych
    {
        get => _katalogDanych ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), PbsKontekst.Aplikacja.Nazwa);
        set => _katalogDanych = value;
    }

    public static string KatalogKonfiguracji => Path.Combine(KatalogDanych, "konfiguracja");
    public static string PlikPolaczenia => Path.Combine(KatalogKonfiguracji, "polaczenie_mssql.json");
    public static string KatalogLogow => Path.Combine(KatalogDanych, "logi");
}
