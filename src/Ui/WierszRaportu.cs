/*
 * Turns a PozycjaImportu into display strings for the report grid. Z maps the status, stage, date
 * and time ranges to text, Znacznik derives a row marker from Status and Uwagi, and ZawieraTekst
 * backs text filtering. The properties are init-only, so a row does not change once built.
 */
using GratyfikantNexoRcp.Import;

namespace GratyfikantNexoRcp.Ui;

/// <summary>
/// Jeden wiersz raportu importu w postaci tekstowej, gotowej do wyswietlenia w siatce.
/// </summary>
internal sealed class WierszRaportu
{
    public string Status { get; init; } = "";
    public string Etap { get; init; } = "";
    public string IdRcp { get; init; } = "";
    public string Pracownik { get; init; } = "";
    public string Dzien { get; init; } = "";
    public string Komunikat { get; init; } = "";
    public string Uwagi { get; init; } = "";
    public string Rcp { get; init; } = "";
    public string Plan { get; init; } = "";
    public string DoZapisu { get; init; } = "";
    public string Wyliczenie { get; init; } = "";
    public string Tolerancja { get; init; } = "";
    public string Umowa { get; init; } = "";
    public string Kalendarz { get; init; } = "";
    public string Dzial { get; init; } = "";
    public string ZapisId { get; init; } = "";
    public string Linia { get; init; } = "";

    /// <summary>
    /// Any status not listed shows as "gotowy", and an empty Pracownik falls back to NazwiskoRcp. A
    /// default Dzien shows as empty. A range whose end date is later than Dzien gets " (+1)"; for
    /// example, 22:00:00 on the 5th to 06:00:00 on the 6th shows "22:00:00-06:00:00 (+1)". DoZapisu
    /// depends only on OdZapis and shows minutes, not seconds.
    /// </summary>
    public static WierszRaportu Z(PozycjaImportu p) => new()
    {
        Status = p.Status switch
        {
            StatusPozycji.Blad => "BLAD",
            StatusPozycji.Pominieta => "pominiety",
            StatusPozycji.Zapisana => "zapisany",
            _ => "gotowy",
        },
        Etap = Opisy.Etap(p.Etap),
        IdRcp = p.IdRcp,
        Pracownik = p.Pracownik.Length > 0 ? p.Pracownik : p.NazwiskoRcp,
        Dzien = p.Dzien == default ? "" : p.Dzien.ToString("dd.MM.yyyy"),
        Umowa = p.Umowa,
        Kalendarz = p.Kalendarz,
        Dzial = p.Dzial,
        Rcp = p.OdRcp is null && p.DoRcp is null ? "" :
            $"{p.OdRcp:HH:mm:ss}-{p.DoRcp:HH:mm:ss}" +
            (p.DoRcp?.Date > p.Dzien ? " (+1)" : ""),
        Plan = p.Plan,
        DoZapisu = p.OdZapis is null ? "" :
            $"{p.OdZapis:HH:mm}-{p.DoZapis:HH:mm}" +
            (p.DoZapis?.Date > p.Dzien ? " (+1)" : ""),
        Tolerancja = p.OpisTolerancji,
        Wyliczenie = p.Wyliczenie,
        Komunikat = p.Komunikat,
        Uwagi = string.Join("; ", p.Uwagi),
        ZapisId = p.ZapisWECPId?.ToString() ?? "",
        Linia = p.Linia.ToString(),
    };

    /// <summary>
    /// These cases compare against the literal Status texts set in Z, so both places must change
    /// together; a ready row with remarks gets "uwagi".
    /// </summary>
    public string Znacznik => Status switch
    {
        "BLAD" => "blad",
        "pominiety" => "pominiety",
        "zapisany" => "zapisany",
        _ => Uwagi.Length > 0 ? "uwagi" : "",
    };

    /// <summary>
    /// Eight fields are searched, case-insensitively in the current culture; Status, Etap, Rcp,
    /// Plan and DoZapisu are not searched. An empty phrase matches every row.
    /// </summary>
    public bool ZawieraTekst(string fraza) => new[]
    {
        IdRcp, Pracownik, Dzien, Umowa, Kalendarz, Komunikat, Uwagi, Tolerancja,
    }.Any(s => s.Contains(fraza, StringComparison.CurrentCultureIgnoreCase));
}
