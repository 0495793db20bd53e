/*
 * Writes every import position of a run as one semicolon-separated row under a fixed header into a
 * UTF-8 file. Missing dates, optional ids and a default day become empty fields, and the remarks
 * are joined with " | ".
 */
using System.Text;

namespace GratyfikantNexoRcp.Import;

/// <summary>Raport importu w CSV (opcja --raport wiersza polecen) - ten sam co XLSX, ale lekki i otwierany wszedzie.</summary>
public static class RaportCsv
{
    public static void Zapisz(WynikPrzebiegu w, string plik)
    {
        var linie = new StringBuilder();
        linie.AppendLine(
            "Status;Etap;IdRcp;PracownikId;Pracownik;NazwiskoRcp;Dzien;Umowa;UmowaId;Kalendarz;Dzial;WejscieRcp;WyjscieRcp;Plan;OdZapis;DoZapis;Tolerancja;Wyliczenie;Komunikat;Uwagi;IstniejacyZapisGodzinId;ZapisWECPId;Linia");

        foreach (var p in w.Pozycje)
            linie.AppendLine(string.Join(";", new[]
            {
                p.Status.ToString(), p.Etap.ToString(), p.IdRcp, p.PracownikId?.ToString() ?? "", p.Pracownik, p.NazwiskoRcp,
                p.Dzien == default ? "" : p.Dzien.ToString("yyyy-MM-dd"), p.Umowa, p.UmowaId?.ToString() ?? "", p.Kalendarz, p.Dzial,
                Data(p.OdRcp), Data(p.DoRcp), p.Plan, Data(p.OdZapis), Data(p.DoZapis), p.OpisTolerancji, p.Wyliczenie, p.Komunikat,
                string.Join(" | ", p.Uwagi), p.IstniejacyZapisGodzinId?.ToString() ?? "", p.ZapisWECPId?.ToString() ?? "", p.Linia.ToString(),
            }.Select(Pole)));

        // The path is made absolute first, so a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(plik))!);
        // The UTF-8 identifier is requested explicitly because the plain UTF8Encoding constructor
        // writes none.
        File.WriteAllText(plik, linie.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static string Data(DateTime? d) => d?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";

    /// <summary>
    /// A field is quoted only when it holds a semicolon, a quote or a line feed, and inner quotes
    /// are doubled, so a"b;c becomes "a""b;c".
    /// </summary>
    private static string Pole(string s) => s.Contains(';') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
