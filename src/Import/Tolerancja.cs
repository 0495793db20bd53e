/*
 * Fits one day's RCP entry and exit times to the nexo calendar shift using the configured entry
 * and exit tolerances, and builds a text description of every adjustment. Start and end are
 * handled separately, and a missing plan bound leaves that side exactly as clocked. After that the
 * times can be truncated to whole minutes. A warning is added when the end is not later than the
 * start.
 */
using GratyfikantNexoRcp.Konfiguracja;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Wynik przyciecia odbic pracy do kalendarza nexo.
/// </summary>
/// <param name="Od">Poczatek pracy w dniu po zastosowaniu tolerancji (przy zaokraglaniu obciety do pelnej minuty).</param>
/// <param name="Do">Koniec pracy w dniu po zastosowaniu tolerancji (przy zaokraglaniu obciety do pelnej minuty).</param>
public sealed record WynikTolerancji(DateTime Od, DateTime Do, string Opis);

/// <summary>
/// Tolerancja wejscia i wyjscia z pracy:
/// <list type="bullet">
///   <item>przyjscie wczesniej niz "Od" z kalendarza, nie wczesniej niz o ustawiona liczbe minut -
///   zaliczone jako punktualne, praca od "Od";</item>
///   <item>przyjscie wczesniej niz o ustawiona liczbe minut - obciecie wejscia o tolerancje;</item>
///   <item>przyjscie do ustawionej liczby minut spoznienia - zaliczone jako punktualne, praca od "Od";</item>
///   <item>spoznienie ponad tolerancje - praca od rzeczywistego wejscia;</item>
///   <item>wyjscie do ustawionej liczby minut po lub przed godzina "Do" z kalendarza - praca do "Do";</item>
///   <item>wyjscie pozniej niz o ustawiona liczbe minut - obciecie wyjscia o tolerancje.</item>
/// </list>
/// </summary>
public static class Tolerancja
{
    public static WynikTolerancji Zastosuj(DateTime wejscie, DateTime wyjscie,
        DateTime? planOd, DateTime? planDo, UstawieniaTolerancji tolerancja, bool zaokraglajDoMinut)
    {
        var wej = TimeSpan.FromMinutes(tolerancja.WejscieMin);
        var wyj = TimeSpan.FromMinutes(tolerancja.WyjscieMin);

        DateTime od = wejscie, @do = wyjscie;
        var opisy = new List<string>();

        if (planOd is { } poczatek)
        {
            if (!tolerancja.WejscieWlaczone)
            {
                // When tolerance is switched off, a difference is only noted and the entry time is
                // kept.
                if (wejscie != poczatek) opisy.Add("tolerancja wejscia wylaczona - wejscie bez przycinania");
            }
            else if (wejscie < poczatek)
            {
                var za = poczatek - wejscie;
                // Example with a 15-minute tolerance and an 8:00 shift: entry at 7:50 becomes
                // 8:00, while entry at 7:30 becomes 7:45 because only the tolerance is cut off.
                od = za <= wej ? poczatek : wejscie + wej;
                opisy.Add(za <= wej
                    ? $"przyjscie {Min(za)} min przed zmiana - w tolerancji, od {poczatek:HH:mm}"
                    : $"przyjscie {Min(za)} min przed zmiana - obcieto {tolerancja.WejscieMin} min");
            }
            else if (wejscie > poczatek && wejscie - poczatek <= wej)
            {
                opisy.Add($"spoznienie {Min(wejscie - poczatek)} min - w tolerancji, od {poczatek:HH:mm}");
                od = poczatek;
            }
        }

        if (planDo is { } koniec)
        {
            if (!tolerancja.WyjscieWlaczone)
            {
                if (wyjscie != koniec) opisy.Add("tolerancja wyjscia wylaczona - wyjscie bez przycinania");
            }
            else if (wyjscie > koniec)
            {
                var po = wyjscie - koniec;
                // Example with a 15-minute tolerance and a 16:00 end: exit at 16:10 becomes 16:00,
                // while exit at 16:40 becomes 16:25.
                @do = po <= wyj ? koniec : wyjscie - wyj;
                opisy.Add(po <= wyj
                    ? $"wyjscie {Min(po)} min po zmianie - w tolerancji, do {koniec:HH:mm}"
                    : $"wyjscie {Min(po)} min po zmianie - obcieto {tolerancja.WyjscieMin} min");
            }
            else if (wyjscie < koniec && koniec - wyjscie <= wyj)
            {
                opisy.Add($"wczesniejsze wyjscie {Min(koniec - wyjscie)} min - w tolerancji, do {koniec:HH:mm}");
                @do = koniec;
            }
        }

        if (planOd is null && planDo is null) opisy.Add("brak zmiany w kalendarzu - bez tolerancji");

        if (zaokraglajDoMinut)
        {
            // Seconds and smaller units are dropped and Kind is kept. Nothing is rounded up, so
            // 7:59:45 becomes 7:59.
            od = new DateTime(od.Year, od.Month, od.Day, od.Hour, od.Minute, 0, od.Kind);
            @do = new DateTime(@do.Year, @do.Month, @do.Day, @do.Hour, @do.Minute, 0, @do.Kind);
        }

        // Truncation can shorten a very short span to zero, which is why this check runs only
        // after it.
        if (@do <= od) opisy.Add("UWAGA: po przycieciu koniec nie jest pozniejszy niz poczatek");

        // An empty description means the times matched the shift, or tolerance was off and the
        // times were equal.
        return new WynikTolerancji(od, @do, opisy.Count == 0 ? "zgodnie ze zmiana" : string.Join("; ", opisy));
    }

    /// <summary>
    /// Minutes are rounded to the nearest whole number for messages only. 90 seconds prints as 2,
    /// since Math.Round rounds 1.5 to the even value 2.
    /// </summary>
    private static string Min(TimeSpan t) => ((int)Math.Round(t.TotalMinutes)).ToString();
}
