/*
 * Holds the outcome of a settings import and renders it as a multi-line text summary built from
 * the source folder, bulleted descriptions, optional warnings and an optional backup folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pbs.Wspolne.Konfiguracja;

namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>
/// Wynik importu ustawien: zrodlo, przeniesione elementy, ostrzezenia i katalog kopii.
/// </summary>
public sealed record WynikImportuUstawien(
    string KatalogZrodla,
    ParametryImportu Parametry,
    PolaczenieMssql Polaczenie,
    IReadOnlyList<string> Opis,
    IReadOnlyList<string> Ostrzezenia,
    string? KatalogKopii)
{
    public string Podsumowanie()
    {
        var linie = new List<string> { $"Zrodlo: {KatalogZrodla}" };
        linie.AddRange(Opis.Select(o => $"- {o}"));
        // The warnings block, with its blank separator and header, is added only when at least one
        // warning exists.
        if (Ostrzezenia.Count > 0)
        {
            linie.Add("");
            linie.Add("Do uzupelnienia:");
            linie.AddRange(Ostrzezenia.Select(o => $"- {o}"));
        }

        // When KatalogKopii is null, the backup line is omitted.
        if (KatalogKopii is not null)
        {
            linie.Add("");
            linie.Add($"Kopia ustawien sprzed importu: {KatalogKopii}");
        }

        // With no warnings and no backup, the result is the source line plus one line per Opis
        // entry.
        return string.Join(Environment.NewLine, linie);
    }
}
