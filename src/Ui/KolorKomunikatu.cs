/*
 * Declares four values numbered 0 to 3, so default(KolorKomunikatu) is Szary.
 */
namespace GratyfikantNexoRcp.Ui;

public enum KolorKomunikatu
{
    Szary,
    Sukces,
    Blad,
    Ostrzezenie
}
