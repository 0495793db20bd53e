/*
 * Gives the program's data, configuration, log and report locations; most are taken directly from
 * SciezkiDanych, and only the parameters file and the report directory are composed here.
 */
using System.IO;
using Pbs.Wspolne.Konfiguracja;

namespace GratyfikantNexoRcp.Konfiguracja;

public static class Sciezki
{
    public static string KatalogAplikacji => SciezkiDanych.KatalogAplikacji;

    public static string KatalogDanych => SciezkiDanych.KatalogDanych;

    public static string KatalogKonfiguracji => SciezkiDanych.KatalogKonfiguracji;
    public static string PlikPolaczenia => SciezkiDanych.PlikPolaczenia;
    /// <summary>
    /// The file name matches PrzeniesienieUstawien.PlikParametrow, which the export and import rely
    /// on.
    /// </summary>
    public static string PlikParametrow => Path.Combine(KatalogKonfiguracji, "parametry_importu.json");
    public static string KatalogLogow => SciezkiDanych.KatalogLogow;
    public static string KatalogRaportow => Path.Combine(KatalogDanych, "raporty");
}
