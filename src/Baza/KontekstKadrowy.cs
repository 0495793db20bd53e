/*
 * Loads, over one open SQL Server connection, the contracts of the given employees that overlap
 * the date range, then the calendar and department periods of those contracts, then the
 * time-record entries that overlap the range. Each result goes into its own list. The contracts
 * must be read first because the two period queries filter on their ids, and both queries are
 * skipped when no contract was found. NaDzien then picks, for one contract and day, the last
 * period whose start is not after that day, so it depends on the period lists being in start-date
 * order.
 */
using Microsoft.Data.SqlClient;
using Pbs.Wspolne.Konfiguracja;

namespace GratyfikantNexoRcp.Baza;

/// <summary>
/// Jednorazowy odczyt bazy Nexo: umowy pracowników (nakładkowe — jeden pracownik może mieć kilka),
/// ich kalendarze i działy obowiązujące okresowo oraz wpisy ECP. Historyczne stany ustalane są per
/// umowa + dzień.
/// </summary>
public sealed class KontekstKadrowy
{
    public List<UmowaNexo> Umowy { get; } = new();
    public List<OkresowyWpis> Kalendarze { get; } = new();
    public List<OkresowyWpis> Dzialy { get; } = new();
    public List<WpisEcp> Wpisy { get; } = new();

    public static async Task<KontekstKadrowy> WczytajAsync(PolaczenieMssql polaczenie,
        IReadOnlyCollection<int> pracownicy, DateTime od, DateTime @do,
        CancellationToken ct = default)
    {
        var k = new KontekstKadrowy();
        // An empty employee collection returns an empty context without opening a connection.
        if (pracownicy.Count == 0) return k;
        // Ids are ints and are joined into the IN lists as text, with duplicates removed:
        // employees {5, 7, 5} give "5,7". The dates go in as parameters.
        var lista = string.Join(",", pracownicy.Distinct());

        await using var con = new SqlConnection(polaczenie.ZbudujParametry().ConnectionString);
        await con.OpenAsync(ct);

        // A contract overlaps the range when it starts on or before @do and either has no end date
        // (open-ended) or ends on or after @od.
        await using (var cmd = Polecenie(con,
            $"""
            SELECT u.Id, u.Pracownik_Id, u.Typ, u.Sygnatura_PelnaSygnatura, u.PierwszyDzienObowiazywania, u.OstatniDzienObowiazywania
            FROM ModelDanychContainer.UmowyPracownicze u
            WHERE u.Pracownik_Id IN ({lista}) AND u.PierwszyDzienObowiazywania <= @do
              AND (u.OstatniDzienObowiazywania IS NULL OR u.OstatniDzienObowiazywania >= @od)
            """, od, @do))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                k.Umowy.Add(new UmowaNexo(r.GetInt32(0), r.GetInt32(1), Convert.ToByte(r.GetValue(2)),
                    r.IsDBNull(3) ? "" : r.GetString(3), r.GetDateTime(4),
                    r.IsDBNull(5) ? null : r.GetDateTime(5)));

        if (k.Umowy.Count > 0)
        {
            var umowy = string.Join(",", k.Umowy.Select(u => u.Id).Distinct());
            // No date filter is applied here, so periods that started before @od are loaded too,
            // and NaDzien can find the period in force on the first day of the range. Ordering by
            // DataOd and then Lp makes the later row on the same date win in NaDzien's
            // LastOrDefault.
            await using (var cmd = Polecenie(con,
                $"""
                SELECT ku.UmowaPracownicza_Id, ku.DataOd, k.Nazwa, k.TypSzczegolowosciKalendarza
                FROM ModelDanychContainer.KalendarzeWUmowiePracowniczej ku
                JOIN ModelDanychContainer.Kalendarze k ON k.Id = ku.Kalendarz_Id
                WHERE ku.UmowaPracownicza_Id IN ({umowy})
                ORDER BY ku.DataOd, ku.Lp
                """, od, @do))
            await using (var r = await cmd.ExecuteReaderAsync(ct))
                while (await r.ReadAsync(ct))
                    k.Kalendarze.Add(new OkresowyWpis(r.GetInt32(0), r.GetDateTime(1), r.GetString(2).Trim(),
                        Convert.ToByte(r.GetValue(3))));

            // Departments come from the position assignments of each contract. The fourth value is
            // fixed at 0 because these rows have no calendar type.
            await using (var cmd = Polecenie(con,
                $"""
                SELECT s.UmowaPracownicza_Id, s.DataOd, j.Nazwa
                FROM ModelDanychContainer.StanowiskaWUmowiePracowniczej s
                JOIN ModelDanychContainer.JednostkiOrganizacyjneGr j ON j.Id = s.JednostkaOrganizacyjna_Id
                WHERE s.UmowaPracownicza_Id IN ({umowy})
                ORDER BY s.DataOd, s.LP
                """, od, @do))
            await using (var r = await cmd.ExecuteReaderAsync(ct))
                while (await r.ReadAsync(ct))
                    k.Dzialy.Add(new OkresowyWpis(r.GetInt32(0), r.GetDateTime(1), r.GetString(2).Trim(), 0));
        }

        // The left joins keep entries that have no absence, and those get an empty name. The CASE
        // turns the presence of a settlement document into 0 or 1, which is read back as a bool.
        await using (var cmd = Polecenie(con,
            $"""
            SELECT z.Id, z.Pracownik_Id, z.Typ, z.Okres_DataPoczatkowa, z.Okres_DataKoncowa,
                   CASE WHEN z.DokumentRozliczajacy_Id IS NULL THEN 0 ELSE 1 END,
                   ISNULL(t.Nazwa, '')
            FROM ModelDanychContainer.ZapisyWECP z
            LEFT JOIN ModelDanychContainer.Absencje a ON a.ZapisWECP_Id = z.Id
            LEFT JOIN ModelDanychContainer.TypyAbsencji t ON t.Id = a.Typ_Id
            WHERE z.Pracownik_Id IN ({lista}) AND z.Okres_DataPoczatkowa <= @do AND z.Okres_DataKoncowa >= @od
            """, od, @do))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                k.Wpisy.Add(new WpisEcp(r.GetInt32(0), r.GetInt32(1), Convert.ToByte(r.GetValue(2)),
                    r.GetDateTime(3), r.GetDateTime(4), r.GetInt32(5) == 1, r.GetString(6).Trim()));

        return k;
    }

    /// <summary>Wpis obowiązujący w danej umowie na dany dzień (ostatni z dat &lt;= dzien).</summary>
    public static OkresowyWpis? NaDzien(IEnumerable<OkresowyWpis> wpisy, int umowaId, DateTime dzien) =>
        wpisy.Where(w => w.UmowaId == umowaId && w.Od <= dzien).LastOrDefault();

    /// <summary>
    /// Every query gets both parameters. The caller owns and disposes the returned command.
    /// </summary>
    private static SqlCommand Polecenie(SqlConnection con, string sql, DateTime od, DateTime @do)
    {
        var cmd = new SqlCommand(sql, con);
        // The time of day is dropped, so the range bounds compare as whole days.
        cmd.Parameters.AddWithValue("@od", od.Date);
        cmd.Parameters.AddWithValue("@do", @do.Date);
        return cmd;
    }
}
