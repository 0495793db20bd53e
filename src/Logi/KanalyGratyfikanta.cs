/*
 * Two extra log channels for file import and Sfera writes, both created with the flag false.
 */
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Logi;

public static class KanalyGratyfikanta {
    public static readonly KanalLogu ImportPliku = new("import_pliku", false);
    public static readonly KanalLogu ZapisSfera = new("zapis_sfera", false);
}
