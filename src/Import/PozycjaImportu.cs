/*
 * Holds one employee day read from the RCP file, together with what matching found (employee,
 * contract, existing hours record), the times taken from RCP and from the record, and a status,
 * stage and message. Odrzuc, Pomin and Zapisano set all three of these at once through Ustaw,
 * while Uwaga only appends a note and leaves the status alone.
 */
namespace GratyfikantNexoRcp.Import;

/// <summary>Jeden dzień pracownika z pliku RCP wraz ze stanem dopasowania i zapisu.</summary>
public sealed class PozycjaImportu
{
    public int Linia { get; init; }

    public DateTime Dzien { get; init; }

    public RekordRcp Rekord { get; init; } = null!;

    public int? PracownikId { get; set; }

    public int? UmowaId { get; set; }

    public int? IstniejacyZapisGodzinId { get; set; }

    public DateTime? OdRcp { get; set; }

    public DateTime? DoRcp { get; set; }

    public DateTime? OdZapis { get; set; }

    public DateTime? DoZapis { get; set; }

    public int? ZapisWECPId { get; set; }

    public StatusPozycji Status { get; private set; }

    public EtapImportu Etap { get; private set; }

    /// <summary>
    /// Odrzuc, Pomin and Zapisano each set a status other than Gotowa, so after any of them the
    /// item is no longer active.
    /// </summary>
    public bool Aktywna => Status == StatusPozycji.Gotowa;

    public string IdRcp { get; init; } = "";

    public string NazwiskoRcp { get; init; } = "";

    public string Pracownik { get; set; } = "";

    public string Umowa { get; set; } = "";

    public string Kalendarz { get; set; } = "";

    public string Dzial { get; set; } = "";

    public string Plan { get; set; } = "";

    public string OpisTolerancji { get; set; } = "";

    public string Wyliczenie { get; set; } = "";

    public string Komunikat { get; private set; } = "";

    public List<string> Uwagi { get; } = new();

    /// <summary>
    /// Moves only the stage and keeps the current status and message.
    /// </summary>
    public void Etapem(EtapImportu etap) => Etap = etap;

    public void Odrzuc(EtapImportu etap, string komunikat) => Ustaw(StatusPozycji.Blad, etap, komunikat);

    public void Pomin(EtapImportu etap, string komunikat) => Ustaw(StatusPozycji.Pominieta, etap, komunikat);

    public void Uwaga(string tekst) => Uwagi.Add(tekst);

    /// <summary>
    /// Stores the new record id before marking the item saved at stage Zapis, so the message
    /// carries the same id, e.g. 123 gives "zapisano, ZapisWECP.Id 123".
    /// </summary>
    public void Zapisano(int zapisId)
    {
        ZapisWECPId = zapisId;
        Ustaw(StatusPozycji.Zapisana, EtapImportu.Zapis, $"zapisano, ZapisWECP.Id {zapisId}");
    }

    /// <summary>
    /// Uses the matched employee name once it is non-empty and falls back to the surname from the
    /// RCP file otherwise.
    /// </summary>
    public string Opis() => $"ID {IdRcp} {(Pracownik.Length > 0 ? Pracownik : NazwiskoRcp)}, {Dzien:dd.MM.yyyy}";

    private void Ustaw(StatusPozycji status, EtapImportu etap, string komunikat)
    {
        Status = status;
        Etap = etap;
        Komunikat = komunikat;
    }
}
