using InsERT.Moria.Kadry.Duze;
using InsERT.Moria.Sfera;

namespace GratyfikantNexoRcp.Sfera;

/// <summary>Skroty do zbiorow obiektow biznesowych Sfery uzywanych przez program (przez ogolny dostep uchwytu).</summary>
public static class UchwytRozszerzenia
{
    /// <summary>Zapisy elektronicznej ewidencji czasu pracy (ZapisWECP).</summary>
    public static IZapisyWECP ZapisyWECP(this Uchwyt uchwyt) => uchwyt.PodajObiektTypu<IZapisyWECP>();

    /// <summary>Karty miesieczne - zbiorcza ewidencja czasu pracy (SumarycznaECP).</summary>
    public static ISumaryczneECP SumaryczneECP(this Uchwyt uchwyt) => uchwyt.PodajObiektTypu<ISumaryczneECP>();

    /// <summary>Wyliczenia ewidencji czasu pracy (karta miesieczna umowy).</summary>
    public static IEwidencjaCzasuPracy EwidencjaCzasuPracy(this Uchwyt uchwyt) => uchwyt.PodajObiektTypu<IEwidencjaCzasuPracy>();

    /// <summary>Umowy pracownicze.</summary>
    public static IUmowyPracowniczeGr UmowyPracowniczeGr(this Uchwyt uchwyt) => uchwyt.PodajObiektTypu<IUmowyPracowniczeGr>();
}
