namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Odcinek przedziału RCP po rozcięciu na granicach pory nocnej.
/// </summary>
public sealed record Odcinek(DateTime Od, DateTime Do, bool Nocny);

/// <summary>
/// Rozcinanie przedziału na odcinki na granicach pory nocnej. Każdy odcinek dostaje nocność według
/// swojego środka.
/// </summary>
public static class PodzialGodzin
{
    /// <summary>
    /// Returns segments in time order that cover od to do with no gaps. Returns an empty list when
    /// do is not after od.
    /// </summary>
    public static List<Odcinek> Podziel(DateTime od, DateTime @do, TimeSpan nocOd, TimeSpan nocDo)
    {
        var ciecia = new SortedSet<DateTime>();
        // Scanning one day either side of the interval makes sure every night boundary that can
        // fall inside it is considered.
        for (var d = od.Date.AddDays(-1); d <= @do.Date.AddDays(1); d = d.AddDays(1))
        {
            foreach (var k in new[] { d + nocOd, d + nocDo })
            {
                // Strict comparisons keep zero-length segments out. The sorted set drops a
                // boundary that repeats.
                if (k > od && k < @do) ciecia.Add(k);
            }
        }
        var wynik = new List<Odcinek>();
        var poczatek = od;
        foreach (var k in ciecia.Append(@do))
        {
            if (k <= poczatek) continue;
            // The midpoint decides whether the segment is night work. With night 22:00–06:00, the
            // interval 20:00–02:00 gives 20–22 as day and 22–02 as night.
            wynik.Add(new Odcinek(poczatek, k, CzyNoc(poczatek + (k - poczatek) / 2, nocOd, nocDo)));
            poczatek = k;
        }
        return wynik;
    }

    /// <summary>
    /// Od i Do odcinka w tickach od początku dnia <paramref name="dzien"/> oraz status: 2 gdy odcinek
    /// zaczyna się w następnej dobie, 1 gdy kończy się w następnej dobie, 0 w pozostałych przypadkach.
    /// </summary>
    public static (long Od, long Do, byte Status) Pola(Odcinek o, DateTime dzien)
    {
        var poczatek = (o.Od - dzien.Date).Ticks;
        var koniec = (o.Do - dzien.Date).Ticks;
        // Status 2 is tested first. Example: on day 1, a segment from 23:00 to 01:00 gives Od 23h,
        // Do 25h in ticks and status 1.
        byte status = (byte)(poczatek >= TimeSpan.TicksPerDay ? 2
            : koniec >= TimeSpan.TicksPerDay ? 1
            : 0);
        return (poczatek, koniec, status);
    }

    private static bool CzyNoc(DateTime chwila, TimeSpan nocOd, TimeSpan nocDo)
    {
        var t = chwila.TimeOfDay;
        // When nocOd is later than nocDo, the night wraps past midnight. Equal bounds never count
        // as night.
        return nocOd <= nocDo ? t >= nocOd && t < nocDo : t >= nocOd || t < nocDo;
    }
}
