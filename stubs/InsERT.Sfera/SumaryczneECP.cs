// Stand-in for the ERP's SDK: monthly cards (SumaryczneECP), the month's working-time figures and
// the contracts, read and written on the program's database.
using System.Linq.Expressions;
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Validation;
using static InsERT.Moria.Sfera.BazaSfery;

namespace InsERT.Moria.Kadry.Duze;

internal sealed class SumaryczneECP : ISumaryczneECP, ISumaryczneECPDane
{
    private const string Kolumny = "SELECT Id, UmowaPracownicza_Id, Miesiac, BylaEdytowana, Naglowek_Id, DniPrzepracowane, "
        + "MinutyPrzepracowane, MinutyDoPrzepracowania, MinutyNadliczbowe50, MinutyNadliczbowe100, MinutyNocne, "
        + "MinutyDoPotracenia, DniAbsencji FROM ModelDanychContainer.SumaryczneECP";
    private readonly Uchwyt _uchwyt;

    internal SumaryczneECP(Uchwyt uchwyt) => _uchwyt = uchwyt;

    public ISumaryczneECPDane Dane => this;

    public IEnumerable<SumarycznaECP> Wszystkie() => _uchwyt.Baza.Wiersze(Kolumny + " ORDER BY Id").Select(Encja).ToList();

    public SumarycznaECP? ZnajdzSumarycznaECPW(UmowaPracowniczaGr umowa, DateTime miesiac)
    {
        var pierwszy = new DateTime(miesiac.Year, miesiac.Month, 1);
        return _uchwyt.Baza.Wiersze(Kolumny + " WHERE UmowaPracownicza_Id = @u AND Miesiac >= @od AND Miesiac < @do ORDER BY Id",
            ("@u", umowa.Id), ("@od", pierwszy), ("@do", pierwszy.AddMonths(1))).Select(Encja).FirstOrDefault();
    }

    public ISumarycznaECP Utworz(UmowaPracowniczaGr umowa, DateTime miesiac)
    {
        var karta = new SumarycznaECPObiekt(_uchwyt, new SumarycznaECP
        {
            UmowaPracowniczaId = umowa.Id,
            Miesiac = new DateTime(miesiac.Year, miesiac.Month, 1),
        });
        karta.Przelicz(true, true);
        return karta;
    }

    public ISumarycznaECP? Znajdz(Expression<Func<SumarycznaECP, bool>> warunek) =>
        Wszystkie().FirstOrDefault(warunek.Compile()) is { } encja ? Znajdz(encja) : null;

    public ISumarycznaECP? Znajdz(SumarycznaECP encja) => Wczytaj(encja.Id);

    private SumarycznaECPObiekt? Wczytaj(int id)
    {
        var karta = _uchwyt.Baza.Wiersze(Kolumny + " WHERE Id = @id", ("@id", id)).Select(Encja).FirstOrDefault();
        return karta is null ? null : new SumarycznaECPObiekt(_uchwyt, karta);
    }

    private static SumarycznaECP Encja(object?[] w) => new()
    {
        Id = Int(w[0]), UmowaPracowniczaId = Int(w[1]), Miesiac = Data(w[2]).Date, BylaEdytowana = Bool(w[3]), NaglowekId = IntN(w[4]),
        DniPrzepracowane = Int(w[5]), MinutyPrzepracowane = Int(w[6]), MinutyDoPrzepracowania = Int(w[7]),
        MinutyNadliczbowe50 = Int(w[8]), MinutyNadliczbowe100 = Int(w[9]), MinutyNocne = Int(w[10]),
        MinutyDoPotracenia = Int(w[11]), DniAbsencji = Int(w[12]),
    };
}

internal sealed class SumarycznaECPObiekt : ObiektBiznesowyBaza, ISumarycznaECP
{
    private readonly Uchwyt _uchwyt;
    private readonly UmowaPracowniczaGr? _umowa;

    internal SumarycznaECPObiekt(Uchwyt uchwyt, SumarycznaECP dane)
    {
        _uchwyt = uchwyt;
        Dane = dane;
        _umowa = Kalendarze.Umowy(uchwyt.Baza, umowaId: dane.UmowaPracowniczaId).FirstOrDefault();
    }

    public SumarycznaECP Dane { get; }
    public bool BylaEdytowana => Dane.BylaEdytowana;

    public void Przelicz(bool nadpiszReczneZmiany, bool wyczyscZnacznikEdycji)
    {
        if (wyczyscZnacznikEdycji) Dane.BylaEdytowana = false;
        if (_umowa is null || (Dane.BylaEdytowana && !nadpiszReczneZmiany)) return;
        var k = WyliczenieMiesiaca.Wylicz(_uchwyt.Baza, _umowa, Dane.Miesiac);
        Dane.DniPrzepracowane = k.LiczbaDniPrzepracowanych;
        Dane.MinutyPrzepracowane = Minuty(k.Przepracowane);
        Dane.MinutyDoPrzepracowania = Minuty(k.DoPrzepracowania);
        Dane.MinutyNadliczbowe50 = Minuty(k.Nadliczbowe50);
        Dane.MinutyNadliczbowe100 = Minuty(k.Nadliczbowe100);
        Dane.MinutyNocne = Minuty(k.Nocne);
        Dane.MinutyDoPotracenia = Minuty(k.DoPotracenia);
        Dane.DniAbsencji = k.LiczbaDniUrlopu + k.LiczbaDniAbsencjiZasilkowych + k.LiczbaDniInnejNieobecnosci;
    }

    protected override IEnumerable<(IDataError Blad, string[] Pola)> Walidacja()
    {
        if (_umowa is null)
            yield return Blad($"Nie znaleziono umowy Id {Dane.UmowaPracowniczaId}", nameof(SumarycznaECP.UmowaPracowniczaId));
        else if (!WyliczenieMiesiaca.Zakres(_umowa, Dane.Miesiac, out _, out _))
            yield return Blad($"Umowa {_umowa.Sygnatura} nie obowiazuje w miesiacu {Dane.Miesiac:MM.yyyy}",
                nameof(SumarycznaECP.UmowaPracowniczaId), nameof(SumarycznaECP.Miesiac));
    }

    protected override bool ZapiszWBazie()
    {
        var b = _uchwyt.Baza;
        var parametry = new (string, object?)[]
        {
            ("@edyt", Dane.BylaEdytowana), ("@dni", Dane.DniPrzepracowane), ("@przep", Dane.MinutyPrzepracowane),
            ("@doPrzep", Dane.MinutyDoPrzepracowania), ("@n50", Dane.MinutyNadliczbowe50), ("@n100", Dane.MinutyNadliczbowe100),
            ("@noc", Dane.MinutyNocne), ("@potr", Dane.MinutyDoPotracenia), ("@abs", Dane.DniAbsencji),
        };
        if (Dane.Id == 0)
        {
            var istnieje = b.Wiersze("SELECT Id FROM ModelDanychContainer.SumaryczneECP WHERE UmowaPracownicza_Id = @u AND Miesiac >= @od AND Miesiac < @do",
                ("@u", Dane.UmowaPracowniczaId), ("@od", Dane.Miesiac), ("@do", Dane.Miesiac.AddMonths(1))).FirstOrDefault();
            if (istnieje is not null)
                return Odmowa($"Umowa ma juz karte miesieczna za {Dane.Miesiac:MM.yyyy} (Id {Int(istnieje[0])})", nameof(SumarycznaECP.Miesiac));
            Dane.NaglowekId = b.Wstaw("INSERT INTO ModelDanychContainer.NaglowkiEncji (UtworzonoOperatorId, Utworzono) VALUES (@op, @kiedy)",
                ("@op", _uchwyt.Operator), ("@kiedy", DateTime.Now));
            Dane.Id = b.Wstaw("INSERT INTO ModelDanychContainer.SumaryczneECP (UmowaPracownicza_Id, Miesiac, BylaEdytowana, Naglowek_Id, "
                + "DniPrzepracowane, MinutyPrzepracowane, MinutyDoPrzepracowania, MinutyNadliczbowe50, MinutyNadliczbowe100, MinutyNocne, "
                + "MinutyDoPotracenia, DniAbsencji) VALUES (@u, @m, @edyt, @nagl, @dni, @przep, @doPrzep, @n50, @n100, @noc, @potr, @abs)",
                parametry.Concat(new (string, object?)[] { ("@u", Dane.UmowaPracowniczaId), ("@m", Dane.Miesiac), ("@nagl", Dane.NaglowekId) }).ToArray());
            return true;
        }
        if (b.Wykonaj("UPDATE ModelDanychContainer.SumaryczneECP SET BylaEdytowana = @edyt, DniPrzepracowane = @dni, "
                + "MinutyPrzepracowane = @przep, MinutyDoPrzepracowania = @doPrzep, MinutyNadliczbowe50 = @n50, "
                + "MinutyNadliczbowe100 = @n100, MinutyNocne = @noc, MinutyDoPotracenia = @potr, DniAbsencji = @abs WHERE Id = @id",
                parametry.Append(("@id", Dane.Id)).ToArray()) == 0)
            return Odmowa($"Karta miesieczna Id {Dane.Id} nie istnieje w bazie", nameof(SumarycznaECP.Id));
        return true;
    }

    protected override bool UsunZBazy()
    {
        var b = _uchwyt.Baza;
        var wiersz = Dane.Id == 0 ? null : b.Wiersze("SELECT Naglowek_Id FROM ModelDanychContainer.SumaryczneECP WHERE Id = @id",
            ("@id", Dane.Id)).FirstOrDefault();
        if (wiersz is null)
            return Odmowa($"Karta miesieczna Id {Dane.Id} nie istnieje w bazie", nameof(SumarycznaECP.Id));
        b.Wykonaj("DELETE FROM ModelDanychContainer.SumaryczneECP WHERE Id = @id", ("@id", Dane.Id));
        if (wiersz[0] is not null)
            b.Wykonaj("DELETE FROM ModelDanychContainer.NaglowkiEncji WHERE Id = @id", ("@id", Int(wiersz[0])));
        return true;
    }

    private static int Minuty(long ticks) => (int)Math.Round((double)ticks / TimeSpan.TicksPerMinute);
}

internal sealed class EwidencjaCzasuPracy : IEwidencjaCzasuPracy
{
    private readonly Uchwyt _uchwyt;

    internal EwidencjaCzasuPracy(Uchwyt uchwyt) => _uchwyt = uchwyt;

    public ISumarycznaEwidencjaCzasuPracy KartaMiesieczna(UmowaPracowniczaGr umowa, DateTime dzien)
        => WyliczenieMiesiaca.Wylicz(_uchwyt.Baza, umowa, dzien);
}

internal sealed class UmowyPracowniczeGr : IUmowyPracowniczeGr, IUmowyPracowniczeDane
{
    private readonly Uchwyt _uchwyt;

    internal UmowyPracowniczeGr(Uchwyt uchwyt) => _uchwyt = uchwyt;

    public IUmowyPracowniczeDane Dane => this;

    public IEnumerable<UmowaPracowniczaGr> Wszystkie() => Kalendarze.Umowy(_uchwyt.Baza);
}

/// <summary>Figures of one month of a contract, from its calendar days and the employee's records.</summary>
internal sealed class WyliczenieMiesiaca : ISumarycznaEwidencjaCzasuPracy
{
    public DateTime Miesiac { get; private init; }
    public int UmowaPracowniczaId { get; private init; }
    public int LiczbaDniRoboczych { get; private set; }
    public int LiczbaDniPrzepracowanych { get; private set; }
    public decimal LiczbaGodzinPrzepracowanych => Godziny(Przepracowane);
    public decimal LiczbaGodzinDoPrzepracowania => Godziny(DoPrzepracowania);
    /// <summary>Paid overtime of working days, day hours.</summary>
    public decimal LiczbaGodzinNadliczbowych50 => Godziny(Nadliczbowe50);
    /// <summary>Paid overtime at night, and work on days off and holidays.</summary>
    public decimal LiczbaGodzinNadliczbowych100 => Godziny(Nadliczbowe100);
    public decimal LiczbaGodzinPrzepracowanychNocnych => Godziny(Nocne);
    public decimal LiczbaGodzinAbsencjiDoPotracenia => Godziny(DoPotracenia);
    /// <summary>Working days of absences named as leave.</summary>
    public int LiczbaDniUrlopu { get; private set; }
    /// <summary>Calendar days of absences paid from allowances (sickness, care, maternity...).</summary>
    public int LiczbaDniAbsencjiZasilkowych { get; private set; }
    /// <summary>Working days of the other absences.</summary>
    public int LiczbaDniInnejNieobecnosci { get; private set; }
    /// <summary>Worked hours plus planned hours covered by absences, minus the hours to work.</summary>
    public decimal BilansGodzin => Godziny(Przepracowane + Usprawiedliwione - DoPrzepracowania);

    internal long Przepracowane, DoPrzepracowania, Nadliczbowe50, Nadliczbowe100, Nocne, DoPotracenia, Usprawiedliwione;

    private static readonly string[] Zasilkowe = { "chorob", "zasil", "opiek", "macierz", "rodzicielsk", "rehabilit" };

    /// <summary>Days of the month of the given day on which the contract is in force.</summary>
    internal static bool Zakres(UmowaPracowniczaGr umowa, DateTime dzien, out DateTime od, out DateTime @do)
    {
        var pierwszy = new DateTime(dzien.Year, dzien.Month, 1);
        var ostatni = pierwszy.AddMonths(1).AddDays(-1);
        od = umowa.PierwszyDzienObowiazywania.Date > pierwszy ? umowa.PierwszyDzienObowiazywania.Date : pierwszy;
        @do = umowa.OstatniDzienObowiazywania is { } koniec && koniec.Date < ostatni ? koniec.Date : ostatni;
        return od <= @do;
    }

    internal static WyliczenieMiesiaca Wylicz(BazaSfery b, UmowaPracowniczaGr umowa, DateTime dzien)
    {
        var k = new WyliczenieMiesiaca { Miesiac = new DateTime(dzien.Year, dzien.Month, 1), UmowaPracowniczaId = umowa.Id };
        if (!Zakres(umowa, dzien, out var od, out var @do)) return k;
        var dni = Kalendarze.DniUmowy(b, umowa.Id, od, @do);
        k.LiczbaDniRoboczych = dni.Values.Count(d => d.TypDnia == 0);
        k.DoPrzepracowania = dni.Values.Sum(d => d.PlanTicks());

        (string, object?)[] p = { ("@p", umowa.PracownikId), ("@od", od), ("@do", @do) };
        var szczegoly = b.Wiersze("SELECT s.ZapisWECP_Id, s.Poczatek, s.Koniec, s.TypOkresu, s.TypGodzin "
                + "FROM ModelDanychContainer.SzczegolyZapisuWECP s JOIN ModelDanychContainer.ZapisyWECP z ON z.Id = s.ZapisWECP_Id "
                + "WHERE z.Pracownik_Id = @p AND z.Typ = 1 AND z.Okres_DataPoczatkowa >= @od AND z.Okres_DataPoczatkowa <= @do ORDER BY s.Id", p)
            .ToLookup(w => Int(w[0]), w => new DzienSzczegoly { Poczatek = Long(w[1]), Koniec = Long(w[2]), TypOkresu = Byte(w[3]), TypGodzin = Byte(w[4]) });
        var zapisy = b.Wiersze("SELECT z.Id, z.Typ, z.Okres_DataPoczatkowa, z.Okres_DataKoncowa, ISNULL(t.Nazwa, '') "
            + "FROM ModelDanychContainer.ZapisyWECP z "
            + "LEFT JOIN ModelDanychContainer.Absencje a ON a.ZapisWECP_Id = z.Id "
            + "LEFT JOIN ModelDanychContainer.TypyAbsencji t ON t.Id = a.Typ_Id "
            + "WHERE z.Pracownik_Id = @p AND z.Okres_DataPoczatkowa <= @do AND z.Okres_DataKoncowa >= @od ORDER BY z.Id", p);

        var dniPracy = new HashSet<DateTime>();
        var dniAbsencji = new HashSet<DateTime>();
        foreach (var w in zapisy.DistinctBy(w => Int(w[0])))
        {
            var (typ, poczatek, koniec, nazwa) = (Byte(w[1]), Data(w[2]).Date, Data(w[3]).Date, (w[4] as string ?? "").ToLowerInvariant());
            if (typ == 1 && poczatek >= od)
            {
                var s = new GodzinyPrzepracowane
                {
                    Data = poczatek, DzienKalendarza = dni.GetValueOrDefault(poczatek), DzienSzczegoly = szczegoly[Int(w[0])].ToList(),
                }.Wylicz();
                if (s.Suma > 0) dniPracy.Add(poczatek);
                k.Przepracowane += s.Suma;
                k.Nocne += s.Nocne;
                k.Nadliczbowe50 += s.Platne - s.PlatneNocne;
                k.Nadliczbowe100 += s.PlatneNocne + s.DoRozliczenia;
                k.DoPotracenia += s.Niedobor;
            }
            else if (typ == 2)
            {
                bool zasilkowa = Zasilkowe.Any(nazwa.Contains);
                for (var d = poczatek > od ? poczatek : od; d <= koniec && d <= @do; d = d.AddDays(1))
                {
                    var dk = dni.GetValueOrDefault(d);
                    bool roboczy = dk?.TypDnia == 0;
                    if (zasilkowa) k.LiczbaDniAbsencjiZasilkowych++;
                    else if (roboczy && nazwa.Contains("urlop")) k.LiczbaDniUrlopu++;
                    else if (roboczy) k.LiczbaDniInnejNieobecnosci++;
                    if (roboczy && dniAbsencji.Add(d)) k.Usprawiedliwione += dk!.PlanTicks();
                }
            }
        }
        k.LiczbaDniPrzepracowanych = dniPracy.Count;
        return k;
    }

    private static decimal Godziny(long ticks) => Math.Round((decimal)ticks / TimeSpan.TicksPerHour, 2);
}
