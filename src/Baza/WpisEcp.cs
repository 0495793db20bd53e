namespace GratyfikantNexoRcp.Baza;

/// <summary>
/// Jeden wpis ewidencji czasu pracy z bazy Nexo (tabela ModelDanychContainer.ZapisyWECP) z powiązanym
/// typem absencji (Absencje.ZapisWECP_Id, TypyAbsencji).
/// </summary>
public sealed record WpisEcp(int Id, int PracownikId, byte Typ, DateTime Od, DateTime Do,
    bool Rozliczony, string Opis)
{
    /// <summary>
    /// Both ends are inclusive, so an entry with Od equal to Do covers that day.
    /// </summary>
    public bool Obejmuje(DateTime dzien) => Od <= dzien && Do >= dzien;
}
