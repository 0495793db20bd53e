/*
 * Writes each ArkuszXlsx as one worksheet of a new ClosedXML workbook, in the order given. Each
 * sheet gets a bold header row from Kolumny, then one row per entry of Wiersze with its values, an
 * optional fill colour and bold font. Column widths and an optional autofilter are applied after
 * all rows are written. The file's folder is created only just before saving, so nothing is
 * written to disk until every sheet has been built.
 */
using System.IO;
using ClosedXML.Excel;

namespace GratyfikantNexoRcp.Import;

/// <summary>Zapis arkuszy <see cref="ArkuszXlsx"/> do skoroszytu Excel (.xlsx).</summary>
internal static class PlikXlsx
{
    public static void Zapisz(string plik, IEnumerable<ArkuszXlsx> arkusze)
    {
        using var skoroszyt = new XLWorkbook();
        foreach (var a in arkusze)
        {
            var ws = skoroszyt.Worksheets.Add(a.Nazwa);
            for (var i = 0; i < a.Kolumny.Length; i++) ws.Cell(1, i + 1).Value = a.Kolumny[i];
            if (a.Kolumny.Length > 0) ws.Row(1).Style.Font.Bold = true;

            // nr is the last row already written: 1 after a header, 0 without one. Because it is
            // incremented before each write, the first data row is row 2 with a header and row 1
            // without.
            var nr = a.Kolumny.Length > 0 ? 1 : 0;
            foreach (var (kolor, pogrubiony, wartosci) in a.Wiersze)
            {
                nr++;
                for (var i = 0; i < wartosci.Length; i++)
                {
                    var komorka = ws.Cell(nr, i + 1);
                    komorka.Value = XLCellValue.FromObject(wartosci[i]);
                    // A date at exactly midnight is shown as a date only; any other time of day
                    // also shows hours and minutes.
                    if (wartosci[i] is DateTime d)
                        komorka.Style.DateFormat.Format = d.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
                }
                // The colour spans the table's columns, or the row's own cells on a sheet without
                // a header.
                var szerokosc = Math.Max(a.Kolumny.Length, wartosci.Length);
                if (kolor != KolorWiersza.Brak && szerokosc > 0)
                    ws.Range(nr, 1, nr, szerokosc).Style.Fill.BackgroundColor = Kolor(kolor);
                if (pogrubiony) ws.Row(nr).Style.Font.Bold = true;
            }

            for (var i = 0; i < a.Szerokosci.Length; i++) ws.Column(i + 1).Width = a.Szerokosci[i];
            // The filter spans the header and every data row written (nr is the last one), but
            // only across the header's columns.
            if (a.Tabela && a.Kolumny.Length > 0)
                ws.Range(1, 1, Math.Max(nr, 1), a.Kolumny.Length).SetAutoFilter();
        }
        // GetFullPath first resolves a bare file name against the working directory, so
        // GetDirectoryName still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(plik))!);
        skoroszyt.SaveAs(plik);
    }

    /// <summary>Jasne tla wierszy, na ktorych czarny tekst pozostaje czytelny.</summary>
    private static XLColor Kolor(KolorWiersza kolor) => kolor switch
    {
        KolorWiersza.Czerwony => XLColor.FromHtml("#FFC7CE"),
        KolorWiersza.Zolty => XLColor.FromHtml("#FFEB9C"),
        KolorWiersza.Zielony => XLColor.FromHtml("#C6EFCE"),
        KolorWiersza.Niebieski => XLColor.FromHtml("#DDEBF7"),
        _ => XLColor.FromHtml("#E7E6E6"),
    };
}
