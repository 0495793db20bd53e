/*
 * Declares two values; Pomin is 0 and so is the default.
 */
namespace GratyfikantNexoRcp.Konfiguracja;

public enum IstniejacyWpisEcp
{
    Pomin,
    Nadpisz
}
