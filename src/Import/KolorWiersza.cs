/*
 * Declares six values numbered 0 to 5, so an unset field holds Brak.
 */
namespace GratyfikantNexoRcp.Import;

public enum KolorWiersza
{
    Brak,
    Czerwony,
    Zolty,
    Zielony,
    Niebieski,
    Szary
}
