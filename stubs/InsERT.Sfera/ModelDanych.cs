// Stand-in for the ERP's SDK: entities of the data model (rows of the ERP database tables).
// Written only from what the program's files call; works on the program's own database.
namespace InsERT.Moria.ModelDanych;

/// <summary>Employee (table Pracownicy).</summary>
public class Pracownik
{
    public int Id { get; set; }
}

/// <summary>Payroll document that settled a time record (ZapisyWECP.DokumentRozliczajacy_Id).</summary>
public class DokumentRozliczajacy
{
    public int Id { get; set; }
}

/// <summary>Period of days, both ends inclusive.</summary>
public class OkresWymagany
{
    public DateTime DataPoczatkowa { get; set; }
    public DateTime DataKoncowa { get; set; }
}

/// <summary>A duration in ticks.</summary>
public class CzasTrwaniaWymagany
{
    public CzasTrwaniaWymagany(long ticks) => Ticks = ticks;
    public long Ticks { get; }
}

/// <summary>
/// One span of a day (worked hours or a calendar shift). Poczatek and Koniec are ticks from 00:00 of
/// the day; TypOkresu 0 = same day, 1 = the end is on the next day, 2 = both on the next day.
/// TypGodzin 0 = day hours, 1 = night hours.
/// </summary>
public class DzienSzczegoly
{
    public long Poczatek { get; set; }
    public long Koniec { get; set; }
    public byte TypOkresu { get; set; }
    public byte TypGodzin { get; set; }

    /// <summary>The span as moments, for the given day. Values of 24 h and more are already past midnight.</summary>
    internal (DateTime Od, DateTime Do) Przedzial(DateTime dzien)
    {
        DateTime Chwila(long t, bool koniec) => dzien.Date.AddTicks(t)
            .AddDays(t < TimeSpan.TicksPerDay && (TypOkresu == 2 || (koniec && TypOkresu == 1)) ? 1 : 0);
        return (Chwila(Poczatek, false), Chwila(Koniec, true));
    }
}

/// <summary>Day of a detailed calendar (DniKalendarza) with its shift hours (GodzinyDniaKalendarza).
/// TypDnia 0 = working day, 1 = day off, 2 = holiday.</summary>
public class DzienKalendarza
{
    public int Id { get; set; }
    public DateTime Data { get; set; }
    public byte TypDnia { get; set; }
    public List<DzienSzczegoly> Szczegoly { get; set; } = new();

    /// <summary>Planned spans of the day (working days only), merged where they touch.</summary>
    internal List<(DateTime Od, DateTime Do)> Plan()
    {
        var wynik = new List<(DateTime Od, DateTime Do)>();
        if (TypDnia != 0) return wynik;
        foreach (var p in Szczegoly.Select(s => s.Przedzial(Data)).Where(p => p.Do > p.Od).OrderBy(p => p.Od))
        {
            if (wynik.Count > 0 && p.Od <= wynik[^1].Do)
                wynik[^1] = (wynik[^1].Od, p.Do > wynik[^1].Do ? p.Do : wynik[^1].Do);
            else
                wynik.Add(p);
        }
        return wynik;
    }

    internal long PlanTicks() => Plan().Sum(p => (p.Do - p.Od).Ticks);
}

/// <summary>Hours of one day of a time record: the worked spans and the figures computed from them
/// against the plan of the calendar day.</summary>
public class GodzinyPrzepracowane
{
    /// <summary>Day the spans are counted from.</summary>
    public DateTime Data { get; set; }
    public DzienKalendarza? DzienKalendarza { get; set; }
    public List<DzienSzczegoly> DzienSzczegoly { get; set; } = new();

    public CzasTrwaniaWymagany PrzepracowaneSuma => new(Wylicz().Suma);
    public CzasTrwaniaWymagany PrzepracowaneNocne => new(Wylicz().Nocne);
    /// <summary>Worked time outside the plan of a working day (day and night).</summary>
    public CzasTrwaniaWymagany NadliczbowePlatne => new(Wylicz().Platne);
    /// <summary>The night part of NadliczbowePlatne.</summary>
    public CzasTrwaniaWymagany NadliczbowePlatneNocne => new(Wylicz().PlatneNocne);
    /// <summary>Time worked on a day off or a holiday, to be settled with time off.</summary>
    public CzasTrwaniaWymagany NadliczboweDoRozliczenia => new(Wylicz().DoRozliczenia);
    /// <summary>Planned time of a working day that was not worked.</summary>
    public CzasTrwaniaWymagany AbsencjiDoPotracenia => new(Wylicz().Niedobor);

    internal SumyDnia Wylicz()
    {
        var plan = DzienKalendarza?.Plan() ?? new List<(DateTime Od, DateTime Do)>();
        bool roboczy = DzienKalendarza?.TypDnia == 0;
        bool wolny = DzienKalendarza is { TypDnia: not 0 };
        long suma = 0, nocne = 0, pozaPlanem = 0, pozaPlanemNocne = 0, wPlanie = 0;
        foreach (var s in DzienSzczegoly)
        {
            var p = s.Przedzial(Data);
            if (p.Do <= p.Od) continue;
            long dlugosc = (p.Do - p.Od).Ticks;
            long wspolne = plan.Sum(x => Wspolne(p, x));
            suma += dlugosc;
            wPlanie += wspolne;
            pozaPlanem += dlugosc - wspolne;
            if (s.TypGodzin == 1)
            {
                nocne += dlugosc;
                pozaPlanemNocne += dlugosc - wspolne;
            }
        }
        long planu = plan.Sum(x => (x.Do - x.Od).Ticks);
        return new SumyDnia(suma, nocne,
            roboczy ? pozaPlanem : 0,
            roboczy ? pozaPlanemNocne : 0,
            wolny ? suma : 0,
            roboczy ? Math.Max(0, planu - wPlanie) : 0);
    }

    internal static long Wspolne((DateTime Od, DateTime Do) a, (DateTime Od, DateTime Do) b)
    {
        var od = a.Od > b.Od ? a.Od : b.Od;
        var @do = a.Do < b.Do ? a.Do : b.Do;
        return @do > od ? (@do - od).Ticks : 0;
    }
}

/// <summary>Figures of one day, in ticks.</summary>
internal readonly record struct SumyDnia(long Suma, long Nocne, long Platne, long PlatneNocne, long DoRozliczenia, long Niedobor);

/// <summary>Electronic time record (ZapisyWECP). Typ 1 = hours worked, 2 = absence.</summary>
public class ZapisWECP
{
    public int Id { get; set; }
    public byte Typ { get; set; }
    public Pracownik? Pracownik { get; set; }
    public OkresWymagany? Okres { get; set; }
    /// <summary>Set when payroll has settled the record.</summary>
    public DokumentRozliczajacy? DokumentRozliczajacy { get; set; }
    public string? Opis { get; set; }
    public GodzinyPrzepracowane? Godziny { get; set; }
    internal int? NaglowekId { get; set; }
}

/// <summary>Employment contract (UmowyPracownicze).</summary>
public class UmowaPracowniczaGr
{
    public int Id { get; set; }
    public int PracownikId { get; set; }
    public byte Typ { get; set; }
    public string Sygnatura { get; set; } = "";
    public DateTime PierwszyDzienObowiazywania { get; set; }
    public DateTime? OstatniDzienObowiazywania { get; set; }

    internal bool ObowiazujeW(DateTime dzien)
        => PierwszyDzienObowiazywania.Date <= dzien.Date && (OstatniDzienObowiazywania is null || OstatniDzienObowiazywania.Value.Date >= dzien.Date);
}

/// <summary>Monthly time card of a contract (SumaryczneECP), with the figures stored at its last calculation.</summary>
public class SumarycznaECP
{
    public int Id { get; set; }
    public int UmowaPracowniczaId { get; set; }
    /// <summary>First day of the month.</summary>
    public DateTime Miesiac { get; set; }
    public bool BylaEdytowana { get; set; }
    public int DniPrzepracowane { get; set; }
    public int MinutyPrzepracowane { get; set; }
    public int MinutyDoPrzepracowania { get; set; }
    public int MinutyNadliczbowe50 { get; set; }
    public int MinutyNadliczbowe100 { get; set; }
    public int MinutyNocne { get; set; }
    public int MinutyDoPotracenia { get; set; }
    public int DniAbsencji { get; set; }
    internal int? NaglowekId { get; set; }
}
