/*
 * Declares four values numbered 0 to 3, so an unassigned field holds Gotowa.
 */
namespace GratyfikantNexoRcp.Import;

public enum StatusPozycji
{
    Gotowa,
    Zapisana,
    Pominieta,
    Blad
}
