/*
 * Declares three values numbered 0 to 2, so an unset field defaults to PoprzedniMiesiac.
 */
namespace GratyfikantNexoRcp.Konfiguracja;

public enum OkresImportu
{
    PoprzedniMiesiac,
    BiezacyMiesiac,
    CalyPlik
}
