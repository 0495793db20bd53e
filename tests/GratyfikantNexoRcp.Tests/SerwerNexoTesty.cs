// The program's database code (ZapytaniaNexo, KontekstKadrowy, NipPodmiotu, KonfiguracjaWBazie) against the
// stand-in of the ERP's SQL Server (SerwerNexo: TDS on 127.0.0.1 over SQLite) with its demo database.
using GratyfikantNexoRcp.Baza;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Licencja;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

public sealed class SerwerNexoTesty : IDisposable
{
    /// <summary>
    /// Each test gets a fresh Srodowisko, which Dispose tears down after the test.
    /// </summary>
    private readonly Srodowisko _s = new();

    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task TestPolaczenia_DemoDziala_InnaBazaToNieNexo()
    {
        var wynik = await ZapytaniaNexo.TestujPolaczenieAsync(_s.Polaczenie);
        Assert.True(wynik.Powodzenie, wynik.Opis);
        // Only parts of the multi-line description are checked. The spaces after each label are
        // part of its aligned layout.
        Assert.Contains("Baza:        Nexo_Demo", wynik.Opis);
        Assert.Contains("Zalogowano:  sa", wynik.Opis);
        Assert.Contains("Pracownikow w kartotece: 7", wynik.Opis);

        // Kopia takes a lambda that changes one connection setting. This lets a test aim at
        // another database or login without editing _s.Polaczenie.
        var inna = await ZapytaniaNexo.TestujPolaczenieAsync(_s.Kopia(p => p.Baza = "Inna"));
        Assert.False(inna.Powodzenie);
        // A database without the Pracownicy table counts as a failure, and the description gives
        // that reason.
        Assert.Contains("brak tabeli ModelDanychContainer.Pracownicy", inna.Opis);
    }

    [Fact]
    public async Task TestPolaczenia_OdmowaLogowania()
    {
        var login = await ZapytaniaNexo.TestujPolaczenieAsync(_s.Kopia(p => p.Login = "gosc"));
        Assert.False(login.Powodzenie);
        Assert.Contains("Polaczenie NIE dziala:", login.Opis);
        // The description keeps the server's own login error text after the program's prefix.
        Assert.Contains("Login failed for user 'gosc'.", login.Opis);
    }

    [Fact]
    public async Task BazyNexo_TylkoBazaZTabelaPracownicy()
    {
        var bazy = await ZapytaniaNexo.PobierzBazyNexoAsync(_s.Polaczenie);
        Assert.Equal(["Nexo_Demo"], bazy.BazyNexo);
        // Two databases can be reached, but only one has the employee table, so only that one is
        // listed.
        Assert.Equal(2, bazy.WszystkichDostepnych);
    }

    [Fact]
    public async Task Uzytkownicy_BezUkrytychIUsunietych()
    {
        var u = await ZapytaniaNexo.PobierzUzytkownikowAsync(_s.Polaczenie);
        // Hidden and deleted users are left out, and the two remaining users come back in this
        // order.
        Assert.Equal(["ADMIN", "KADRY"], u.Select(x => x.Login));
        Assert.Equal(Guid.Parse(Srodowisko.IdOperatora), u[0].Id);
        // ToString gives the name, three spaces, then the login in parentheses.
        Assert.Equal("Administrator   (login: ADMIN)", u[0].ToString());
    }

    [Fact]
    public async Task PracownicyZIdRcp_KolumnaLiczbowaITekstowa()
    {
        // The third argument is false for the int column IdRcp. The ids are sorted because the
        // query's row order is not asserted.
        var liczbowa = await ZapytaniaNexo.PobierzPracownikowZIdRcpAsync(_s.Polaczenie, "IdRcp", false);
        Assert.Equal(["1", "2", "3", "4", "5", "6"], liczbowa.Select(p => p.IdRcp).Order());
        // PracownikNexo is compared by value, so a record built by hand can be found in the list.
        Assert.Contains(new ZapytaniaNexo.PracownikNexo("1", 1, "Kowalski", "Jan"), liczbowa);

        var tekstowa = await ZapytaniaNexo.PobierzPracownikowZIdRcpAsync(_s.Polaczenie, "KodRcp", true);
        // Ordinal order puts "4" before the letter codes. Only four employees have KodRcp filled
        // in.
        Assert.Equal(["4", "A001", "A002", "B006"], tekstowa.Select(p => p.IdRcp).Order(StringComparer.Ordinal));
        // The text code "4" belongs to employee 4.
        Assert.Equal(4, tekstowa.Single(p => p.IdRcp == "4").PracownikId);
    }

    [Fact]
    public async Task PracownicyZIdRcp_BrakKolumnyIKolumnaNieliczbowa()
    {
        var brak = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ZapytaniaNexo.PobierzPracownikowZIdRcpAsync(_s.Polaczenie, "NieMaTakiej", false));
        // A column that does not exist and a datetime column each raise InvalidOperationException,
        // with a message naming the problem.
        Assert.Contains("nie ma kolumny NieMaTakiej", brak.Message);

        var data = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ZapytaniaNexo.PobierzPracownikowZIdRcpAsync(_s.Polaczenie, "DataBadania", false));
        Assert.Contains("ma typ datetime", data.Message);
    }

    [Fact]
    public async Task KolumnyPolWlasnych_ZTypamiLiczbaWypelnionychIPrzykladami()
    {
        var k = await ZapytaniaNexo.PobierzKolumnyPolWlasnychPracownikaAsync(_s.Polaczenie);
        // Custom fields come back in this order, with their SQL type and the number of rows that
        // have a value.
        Assert.Equal(["IdRcp", "KodRcp", "DataBadania"], k.Select(x => x.Nazwa));
        Assert.Equal(["int", "nvarchar", "datetime"], k.Select(x => x.Typ));
        Assert.Equal([6, 4, 2], k.Select(x => x.Wypelnionych));
        // The samples are one comma-and-space string. They are sorted before comparing because
        // their order is not fixed.
        Assert.Equal(["1", "2", "3", "4", "5"], k[0].Przyklady.Split(", ").Order());
        // Text samples keep their leading zeros, as in "0004".
        Assert.Contains("0004", k[1].Przyklady);
    }

    [Fact]
    public async Task Dzialy_LiczbaUmowWKazdym()
    {
        var d = await ZapytaniaNexo.PobierzDzialyAsync(_s.Polaczenie);
        // Departments come back sorted by name. "Serwis" appears even though it has no contracts,
        // with a count of 0.
        Assert.Equal(
            [new("Biuro", 2), new("Magazyn", 3), new("Produkcja", 4), new ZapytaniaNexo.Dzial("Serwis", 0)], d);
    }

    [Fact]
    public async Task KontekstKadrowy_UmowyKalendarzeDzialyIWpisyMarca()
    {
        // Employee 7 is listed twice, yet only seven contracts come back, so duplicate ids do not
        // duplicate rows. The end of the range includes a time, 14:00.
        var k = await KontekstKadrowy.WczytajAsync(_s.Polaczenie, [1, 2, 3, 4, 5, 6, 7, 7],
            new DateTime(2026, 3, 1), new DateTime(2026, 3, 31, 14, 0, 0));

        // Contract 8 of employee 1 ended in 2023; contract 3 ends mid-month; contract 5 is a civil one.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], k.Umowy.Select(u => u.Id).Order());
        Assert.Equal(new DateTime(2026, 3, 15), k.Umowy.Single(u => u.Id == 3).Do);
        Assert.Equal(2, k.Umowy.Single(u => u.Id == 5).Typ);
        Assert.Null(k.Umowy.Single(u => u.Id == 1).Do);

        // NaDzien picks the entry in force on the given day. Employee 2 is on the day shift until
        // 27.02 and on the night calendar from 01.03.
        Assert.Equal("Jednozmianowy 8-16", KontekstKadrowy.NaDzien(k.Kalendarze, 2, new DateTime(2026, 2, 27))!.Nazwa);
        Assert.Equal(new OkresowyWpis(2, new DateTime(2026, 3, 1), "Nocny 22-6", 1), KontekstKadrowy.NaDzien(k.Kalendarze, 2, new DateTime(2026, 3, 2)));
        Assert.Equal(0, KontekstKadrowy.NaDzien(k.Kalendarze, 6, new DateTime(2026, 3, 2))!.Szczegolowosc);
        // The department of employee 2 changes between 09.03 and 10.03.
        Assert.Equal("Produkcja", KontekstKadrowy.NaDzien(k.Dzialy, 2, new DateTime(2026, 3, 9))!.Nazwa);
        Assert.Equal("Magazyn", KontekstKadrowy.NaDzien(k.Dzialy, 2, new DateTime(2026, 3, 10))!.Nazwa);

        Assert.Equal([1, 2, 3, 4, 5], k.Wpisy.Select(w => w.Id).Order());
        Assert.True(k.Wpisy.Single(w => w.Id == 3).Rozliczony);
        // WpisEcp is compared as a whole value, covering the period 04.03 to 06.03, the
        // not-settled flag and the description.
        Assert.Equal(new WpisEcp(4, 2, 2, new DateTime(2026, 3, 4), new DateTime(2026, 3, 6), false, "Urlop wypoczynkowy"),
            k.Wpisy.Single(w => w.Id == 4));

        // An empty employee list gives no contracts and no error.
        Assert.Empty((await KontekstKadrowy.WczytajAsync(_s.Polaczenie, [], DateTime.Today, DateTime.Today)).Umowy);
    }

    [Fact]
    public void NipPodmiotu_ZWlasnejFirmy()
    {
        Assert.Equal("5250001234", NipPodmiotu.Odczytaj(_s.Polaczenie));
    }

    [Fact]
    public void KonfiguracjaWBazie_TabelaPrzyPierwszymZapisie_NadpisaniePrefiksIUsuniecie()
    {
        var c = _s.Polaczenie;
        // Before the first save, reading gives null, a prefix read gives an empty list, and
        // deleting gives false. None of these throws.
        Assert.Null(KonfiguracjaWBazie.Odczytaj(c, KonfiguracjaWBazie.KluczParametrow));
        Assert.Empty(KonfiguracjaWBazie.OdczytajPrefiks(c, KonfiguracjaWBazie.PrefiksUstawienPliku));
        Assert.False(KonfiguracjaWBazie.Usun(c, "ustawienia_pliku/a"));

        KonfiguracjaWBazie.Zapisz(c, KonfiguracjaWBazie.KluczParametrow, "{}");
        // Saving the same key again replaces its value, so only {"x":1} remains.
        KonfiguracjaWBazie.Zapisz(c, KonfiguracjaWBazie.KluczParametrow, "{\"x\":1}");
        KonfiguracjaWBazie.Zapisz(c, "ustawienia_pliku/b", "{\"b\":1}");
        KonfiguracjaWBazie.Zapisz(c, "ustawienia_pliku/a", "{\"a\":1}");
        Assert.Equal("{\"x\":1}", KonfiguracjaWBazie.Odczytaj(c, KonfiguracjaWBazie.KluczParametrow));
        // Prefix results are sorted by key, so "a" comes before "b" even though "b" was saved
        // first.
        Assert.Equal([("ustawienia_pliku/a", "{\"a\":1}"), ("ustawienia_pliku/b", "{\"b\":1}")],
            KonfiguracjaWBazie.OdczytajPrefiks(c, KonfiguracjaWBazie.PrefiksUstawienPliku));

        Assert.True(KonfiguracjaWBazie.Usun(c, "ustawienia_pliku/a"));
        // Usun returns true only when a row was really removed, so a second delete of the same key
        // gives false.
        Assert.False(KonfiguracjaWBazie.Usun(c, "ustawienia_pliku/a"));
        Assert.Single(KonfiguracjaWBazie.OdczytajPrefiks(c, KonfiguracjaWBazie.PrefiksUstawienPliku));

        // A refused login surfaces as InvalidOperationException saying the configuration is
        // unavailable.
        var blad = Assert.Throws<InvalidOperationException>(() => KonfiguracjaWBazie.Odczytaj(_s.Kopia(p => p.Login = "gosc"), "x"));
        Assert.Contains("jest niedostepna", blad.Message);
    }
}
