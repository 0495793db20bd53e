/*
 * Declares four values numbered 0 to 3, so default(StanWczytania) is Wczytano, not Brak.
 */
namespace GratyfikantNexoRcp.Konfiguracja;

public enum StanWczytania
{
    Wczytano,

    Brak,

    Uszkodzony,

    BazaNiedostepna
}
