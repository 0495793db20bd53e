/*
 * Declares an internal enum of four values, visible only inside this assembly; default is Tekst.
 */
namespace GratyfikantNexoRcp.Import;

internal enum RodzajPliku
{
    Tekst,
    Xls,
    Xlsx,
    HtmlLubXml
}
