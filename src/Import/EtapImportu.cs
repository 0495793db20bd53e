/*
 * Declares eight values numbered 0 to 7, so default(EtapImportu) is Plik.
 */
namespace GratyfikantNexoRcp.Import;

public enum EtapImportu
{
    Plik,
    Pracownik,
    Odbicia,
    Umowa,
    Ewidencja,
    Tolerancja,
    Sfera,
    Zapis
}
