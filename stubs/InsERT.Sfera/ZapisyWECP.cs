// Stand-in for the ERP's SDK: time records (ZapisyWECP with SzczegolyZapisuWECP and NaglowkiEncji),
// read and written on the program's database, plus the calendar and contract reads they need.
using System.Linq.Expressions;
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Validation;
using static InsERT.Moria.Sfera.BazaSfery;

namespace InsERT.Moria.Kadry.Duze;

internal sealed class ZapisyWECP : IZapisyWECP, IZapisyWECPDane
{
    private const string Kolumny = "SELECT Id, Typ, Pracownik_Id, Okres_DataPoczatkowa, Okres_DataKoncowa, "
        + "DokumentRozliczajacy_Id, Opis, Naglowek_Id FROM ModelDanychContainer.ZapisyWECP";
    private readonly Uchwyt _uchwyt;

    internal ZapisyWECP(Uchwyt uchwyt) => _uchwyt = uchwyt;

    public IZapisyWECPDane Dane => this;

    public IZapisWECP Utworz() => new ZapisWECPObiekt(_uchwyt, new ZapisWECP { Typ = 1 });

    public IZapisWECP? Znajdz(Expression<Func<ZapisWECP, bool>> warunek) =>
        Wszystkie().FirstOrDefault(warunek.Compile()) is { } encja ? Znajdz(encja) : null;

    public IZapisWECP? Znajdz(ZapisWECP encja) => Wczytaj(encja.Id);

    public IEnumerable<ZapisWECP> Wszystkie() => _uchwyt.Baza.Wiersze(Kolumny + " ORDER BY Id").Select(Encja).ToList();

    private ZapisWECPObiekt? Wczytaj(int id)
    {
        var zapis = _uchwyt.Baza.Wiersze(Kolumny + " WHERE Id = @id", ("@id", id)).Select(Encja).FirstOrDefault();
        if (zapis is null) return null;
        var dzien = zapis.Okres!.DataPoczatkowa;
        zapis.Godziny = new GodzinyPrzepracowane
        {
            Data = dzien,
            DzienKalendarza = zapis.Pracownik is null ? null : Kalendarze.DzienPracownika(_uchwyt.Baza, zapis.Pracownik.Id, dzien),
            DzienSzczegoly = _uchwyt.Baza.Wiersze(
                    "SELECT Poczatek, Koniec, TypOkresu, TypGodzin FROM ModelDanychContainer.SzczegolyZapisuWECP "
                    + "WHERE ZapisWECP_Id = @id ORDER BY Id", ("@id", id))
                .Select(w => new DzienSzczegoly { Poczatek = Long(w[0]), Koniec = Long(w[1]), TypOkresu = Byte(w[2]), TypGodzin = Byte(w[3]) })
                .ToList(),
        };
        return new ZapisWECPObiekt(_uchwyt, zapis);
    }

    private static ZapisWECP Encja(object?[] w) => new()
    {
        Id = Int(w[0]),
        Typ = Byte(w[1]),
        Pracownik = w[2] is null ? null : new Pracownik { Id = Int(w[2]) },
        Okres = new OkresWymagany { DataPoczatkowa = Data(w[3]).Date, DataKoncowa = Data(w[4]).Date },
        DokumentRozliczajacy = w[5] is null ? null : new DokumentRozliczajacy { Id = Int(w[5]) },
        Opis = w[6] as string,
        NaglowekId = IntN(w[7]),
    };
}

internal sealed class ZapisWECPObiekt : ObiektBiznesowyBaza, IZapisWECP
{
    private readonly Uchwyt _uchwyt;

    internal ZapisWECPObiekt(Uchwyt uchwyt, ZapisWECP dane)
    {
        _uchwyt = uchwyt;
        Dane = dane;
    }

    public ZapisWECP Dane { get; }

    public WynikProby SprobujUstawicPracownikaWedlugIdPracownika(int idPracownika)
    {
        if (_uchwyt.Baza.Wiersze("SELECT Id FROM ModelDanychContainer.Pracownicy WHERE Id = @id", ("@id", idPracownika)).Count == 0)
            return new WynikProby(false, $"Nie znaleziono pracownika o Id {idPracownika}");
        Dane.Pracownik = new Pracownik { Id = idPracownika };
        return new WynikProby(true, "");
    }

    public void DlaOkresu(OkresWymagany okres)
    {
        Dane.Okres = new OkresWymagany { DataPoczatkowa = okres.DataPoczatkowa.Date, DataKoncowa = okres.DataKoncowa.Date };
        var dzien = Dane.Okres.DataPoczatkowa;
        Dane.Godziny = new GodzinyPrzepracowane
        {
            Data = dzien,
            DzienKalendarza = Dane.Pracownik is null ? null : Kalendarze.DzienPracownika(_uchwyt.Baza, Dane.Pracownik.Id, dzien),
            DzienSzczegoly = Dane.Godziny?.DzienSzczegoly ?? new List<DzienSzczegoly>(),
        };
    }

    protected override IEnumerable<(IDataError Blad, string[] Pola)> Walidacja()
    {
        if (Dane.Typ is not (1 or 2))
            yield return Blad($"Nieznany typ zapisu ewidencji: {Dane.Typ}", nameof(ZapisWECP.Typ));
        if (Dane.Pracownik is null)
            yield return Blad("Nie wskazano pracownika", nameof(ZapisWECP.Pracownik));
        if (Dane.Okres is null)
            yield return Blad("Nie wskazano okresu", nameof(ZapisWECP.Okres));
        else if (Dane.Okres.DataKoncowa < Dane.Okres.DataPoczatkowa)
            yield return Blad($"Okres konczy sie ({Dane.Okres.DataKoncowa:dd.MM.yyyy}) przed poczatkiem ({Dane.Okres.DataPoczatkowa:dd.MM.yyyy})",
                nameof(OkresWymagany.DataPoczatkowa), nameof(OkresWymagany.DataKoncowa));
        if (Dane.Godziny is not { } godziny) yield break;
        var przedzialy = godziny.DzienSzczegoly.Select((s, i) => (Nr: i + 1, P: s.Przedzial(godziny.Data))).ToList();
        foreach (var (nr, p) in przedzialy.Where(x => x.P.Do <= x.P.Od))
            yield return Blad($"Godziny nr {nr}: koniec ({p.Do:dd.MM HH:mm}) nie jest pozniej niz poczatek ({p.Od:dd.MM HH:mm})",
                nameof(DzienSzczegoly.Poczatek), nameof(DzienSzczegoly.Koniec));
        var poprawne = przedzialy.Where(x => x.P.Do > x.P.Od).OrderBy(x => x.P.Od).ToList();
        for (int i = 1; i < poprawne.Count; i++)
            if (poprawne[i].P.Od < poprawne[i - 1].P.Do)
                yield return Blad($"Godziny nr {poprawne[i].Nr} ({poprawne[i].P.Od:HH:mm}-{poprawne[i].P.Do:HH:mm}) nakladaja sie "
                    + $"na godziny nr {poprawne[i - 1].Nr} ({poprawne[i - 1].P.Od:HH:mm}-{poprawne[i - 1].P.Do:HH:mm})",
                    nameof(DzienSzczegoly.Poczatek), nameof(DzienSzczegoly.Koniec));
    }

    protected override bool ZapiszWBazie()
    {
        var b = _uchwyt.Baza;
        var okres = Dane.Okres!;
        // Another hours or absence record of the employee in the period blocks the save.
        var inny = b.Wiersze("SELECT Id, Typ FROM ModelDanychContainer.ZapisyWECP WHERE Pracownik_Id = @p "
                + "AND Okres_DataPoczatkowa <= @do AND Okres_DataKoncowa >= @od AND Id <> @id",
                ("@p", Dane.Pracownik!.Id), ("@od", okres.DataPoczatkowa), ("@do", okres.DataKoncowa), ("@id", Dane.Id))
            .FirstOrDefault(w => Byte(w[1]) is 1 or 2);
        if (inny is not null)
            return Odmowa($"Pracownik ma juz w tym okresie zapis ewidencji (Id {Int(inny[0])}, typ {Byte(inny[1])})", nameof(ZapisWECP.Okres));
        var parametry = new (string, object?)[]
        {
            ("@typ", Dane.Typ), ("@p", Dane.Pracownik.Id), ("@od", okres.DataPoczatkowa), ("@do", okres.DataKoncowa), ("@opis", Dane.Opis),
        };
        if (Dane.Id == 0)
        {
            Dane.NaglowekId = b.Wstaw("INSERT INTO ModelDanychContainer.NaglowkiEncji (UtworzonoOperatorId, Utworzono) VALUES (@op, @kiedy)",
                ("@op", _uchwyt.Operator), ("@kiedy", DateTime.Now));
            Dane.Id = b.Wstaw("INSERT INTO ModelDanychContainer.ZapisyWECP (Typ, Pracownik_Id, Okres_DataPoczatkowa, Okres_DataKoncowa, "
                + "DokumentRozliczajacy_Id, Opis, Naglowek_Id) VALUES (@typ, @p, @od, @do, NULL, @opis, @nagl)",
                parametry.Append(("@nagl", Dane.NaglowekId)).ToArray());
        }
        else
        {
            if (Rozliczony() is { } dokument)
                return Odmowa($"Zapis jest rozliczony wynagrodzeniem (dokument Id {dokument}) - nie mozna go zmienic", nameof(ZapisWECP.DokumentRozliczajacy));
            b.Wykonaj("UPDATE ModelDanychContainer.ZapisyWECP SET Typ = @typ, Pracownik_Id = @p, Okres_DataPoczatkowa = @od, "
                + "Okres_DataKoncowa = @do, Opis = @opis WHERE Id = @id", parametry.Append(("@id", Dane.Id)).ToArray());
            b.Wykonaj("DELETE FROM ModelDanychContainer.SzczegolyZapisuWECP WHERE ZapisWECP_Id = @id", ("@id", Dane.Id));
        }
        foreach (var s in Dane.Godziny?.DzienSzczegoly ?? new List<DzienSzczegoly>())
            b.Wstaw("INSERT INTO ModelDanychContainer.SzczegolyZapisuWECP (ZapisWECP_Id, Poczatek, Koniec, TypOkresu, TypGodzin) "
                + "VALUES (@z, @pocz, @kon, @typOkresu, @typGodzin)",
                ("@z", Dane.Id), ("@pocz", s.Poczatek), ("@kon", s.Koniec), ("@typOkresu", s.TypOkresu), ("@typGodzin", s.TypGodzin));
        return true;
    }

    protected override bool UsunZBazy()
    {
        var b = _uchwyt.Baza;
        var wiersz = Dane.Id == 0 ? null : b.Wiersze("SELECT DokumentRozliczajacy_Id, Naglowek_Id FROM ModelDanychContainer.ZapisyWECP WHERE Id = @id",
            ("@id", Dane.Id)).FirstOrDefault();
        if (wiersz is null)
            return Odmowa($"Zapis ewidencji Id {Dane.Id} nie istnieje w bazie", nameof(ZapisWECP.Id));
        if (wiersz[0] is not null)
            return Odmowa($"Zapis jest rozliczony wynagrodzeniem (dokument Id {Int(wiersz[0])}) - nie mozna go usunac",
                nameof(ZapisWECP.DokumentRozliczajacy));
        b.Wykonaj("DELETE FROM ModelDanychContainer.SzczegolyZapisuWECP WHERE ZapisWECP_Id = @id", ("@id", Dane.Id));
        b.Wykonaj("DELETE FROM ModelDanychContainer.Absencje WHERE ZapisWECP_Id = @id", ("@id", Dane.Id));
        b.Wykonaj("DELETE FROM ModelDanychContainer.ZapisyWECP WHERE Id = @id", ("@id", Dane.Id));
        if (wiersz[1] is not null)
            b.Wykonaj("DELETE FROM ModelDanychContainer.NaglowkiEncji WHERE Id = @id", ("@id", Int(wiersz[1])));
        return true;
    }

    /// <summary>Id of the settling payroll document as stored now, or null.</summary>
    private int? Rozliczony() => _uchwyt.Baza.Wiersze(
        "SELECT DokumentRozliczajacy_Id FROM ModelDanychContainer.ZapisyWECP WHERE Id = @id", ("@id", Dane.Id))
        .Select(w => IntN(w[0])).FirstOrDefault();
}

/// <summary>Contracts and their calendar days.</summary>
internal static class Kalendarze
{
    internal static List<UmowaPracowniczaGr> Umowy(BazaSfery b, int? pracownikId = null, int? umowaId = null)
        => b.Wiersze("SELECT Id, Pracownik_Id, Typ, Sygnatura_PelnaSygnatura, PierwszyDzienObowiazywania, OstatniDzienObowiazywania "
                + "FROM ModelDanychContainer.UmowyPracownicze ORDER BY Id")
            .Select(w => new UmowaPracowniczaGr
            {
                Id = Int(w[0]), PracownikId = Int(w[1]), Typ = Byte(w[2]), Sygnatura = (w[3] as string ?? "").Trim(),
                PierwszyDzienObowiazywania = Data(w[4]).Date, OstatniDzienObowiazywania = DataN(w[5])?.Date,
            })
            .Where(u => (pracownikId is null || u.PracownikId == pracownikId) && (umowaId is null || u.Id == umowaId))
            .ToList();

    /// <summary>The calendar day in force on the day for the employee's contract (an employment
    /// contract, Typ 1, first), or null.</summary>
    internal static DzienKalendarza? DzienPracownika(BazaSfery b, int pracownikId, DateTime dzien)
    {
        foreach (var umowa in Umowy(b, pracownikId).Where(u => u.ObowiazujeW(dzien)).OrderBy(u => u.Typ == 1 ? 0 : 1))
            if (DniUmowy(b, umowa.Id, dzien, dzien).TryGetValue(dzien.Date, out var d))
                return d;
        return null;
    }

    /// <summary>Calendar days of the contract from od to do (inclusive), each from the calendar
    /// assigned last on or before that day (by DataOd, then Lp).</summary>
    internal static Dictionary<DateTime, DzienKalendarza> DniUmowy(BazaSfery b, int umowaId, DateTime od, DateTime @do)
    {
        var przydzialy = b.Wiersze("SELECT Kalendarz_Id, DataOd FROM ModelDanychContainer.KalendarzeWUmowiePracowniczej "
                + "WHERE UmowaPracownicza_Id = @u ORDER BY DataOd, Lp", ("@u", umowaId))
            .Select(w => (Kalendarz: Int(w[0]), Od: Data(w[1]).Date)).ToList();
        var wynik = new Dictionary<DateTime, DzienKalendarza>();
        var koniecZakresu = @do.Date.AddDays(1);
        for (int i = 0; i < przydzialy.Count; i++)
        {
            var poczatek = przydzialy[i].Od > od.Date ? przydzialy[i].Od : od.Date;
            var koniec = i + 1 < przydzialy.Count && przydzialy[i + 1].Od < koniecZakresu ? przydzialy[i + 1].Od : koniecZakresu;
            if (koniec <= poczatek) continue;
            foreach (var d in DniKalendarza(b, przydzialy[i].Kalendarz, poczatek, koniec))
                wynik[d.Data] = d;
        }
        return wynik;
    }

    private static IEnumerable<DzienKalendarza> DniKalendarza(BazaSfery b, int kalendarz, DateTime od, DateTime doWylacznie)
    {
        (string, object?)[] p = { ("@k", kalendarz), ("@od", od), ("@do", doWylacznie) };
        var dni = b.Wiersze("SELECT Id, Data, TypDnia FROM ModelDanychContainer.DniKalendarza "
                + "WHERE Kalendarz_Id = @k AND Data >= @od AND Data < @do", p)
            .Select(w => new DzienKalendarza { Id = Int(w[0]), Data = Data(w[1]).Date, TypDnia = Byte(w[2]) })
            .ToDictionary(d => d.Id);
        foreach (var w in b.Wiersze("SELECT g.DzienKalendarza_Id, g.Poczatek, g.Koniec, g.TypOkresu "
                     + "FROM ModelDanychContainer.GodzinyDniaKalendarza g JOIN ModelDanychContainer.DniKalendarza d ON d.Id = g.DzienKalendarza_Id "
                     + "WHERE d.Kalendarz_Id = @k AND d.Data >= @od AND d.Data < @do ORDER BY g.Id", p))
            if (dni.TryGetValue(Int(w[0]), out var dzien))
                dzien.Szczegoly.Add(new DzienSzczegoly { Poczatek = Long(w[1]), Koniec = Long(w[2]), TypOkresu = Byte(w[3]) });
        return dni.Values;
    }
}
