// Stand-in for the maker's shared library (Pbs.Wspolne): what the program registers at start.
using System.Reflection;
using Pbs.Wspolne.Konfiguracja;

namespace Pbs.Wspolne;

/// <summary>
/// The program's registration: its name (the data folder's name), the DPAPI entropy of its
/// passwords and a function giving the current database connection.
/// </summary>
public sealed record KontekstAplikacji(string Nazwa, string EntropiaDpapi, Func<PolaczenieMssql> Polaczenie);

public static class PbsKontekst
{
    private static KontekstAplikacji? _aplikacja;

    public static KontekstAplikacji Aplikacja
    {
        get => _aplikacja ?? throw new InvalidOperationException("Kontekst aplikacji nie zostal zarejestrowany (PbsKontekst.Aplikacja).");
        set => _aplikacja = value;
    }

    /// <summary>Version of the running program (the entry assembly), e.g. "1.0.0".</summary>
    internal static string Wersja => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
}
