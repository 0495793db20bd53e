/*
 * Imports attendance hours from a recorder file into working-time records, day by day. Rejected
 * file lines and in-period records each become a PozycjaImportu. A record must match exactly one
 * employee by a custom field and be checked against contracts, calendars and existing time entries
 * loaded from SQL. Its start and end are then checked, and the day is built through Sfera with the
 * shift-coverage check and tolerance applied. Each stage loops only over items still active, so
 * anything rejected or skipped earlier is never touched again and the stage order matters. Two log
 * sessions, a summary and an Excel report record the run, in test mode as well as in save mode.
 */
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GratyfikantNexoRcp.Baza;
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Logi;
using GratyfikantNexoRcp.Sfera;
using InsERT.Moria.Kadry.Duze;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Przebieg importu godzin z rejestratora do Gratyfikanta, czytany od gory do dolu:
/// czytaj plik S1 - dopasuj pracownikow K1 - kontekst kadrowy z bazy - tolerancja - zapis przez Sfere.
/// Kazdy etap zostawia slad w <see cref="PozycjaImportu"/>, ktorego raport Excel jest widokiem.
/// </summary>
public static class ProcesImportu
{
    /// <summary>Znacznik zapisywany w opisie zdarzenia w Gratyfikancie - po nim poznajemy, ze godziny sa z importu.</summary>
    public const string ZnacznikImportu = "[Import RCP]";

    /// <summary>
    /// Runs synchronously, blocking on the async queries with GetAwaiter().GetResult().
    /// Cancellation and any other exception are caught and stored in BladPrzerywajacy instead of
    /// propagating, and the Excel report is still attempted afterwards. The summary is logged on
    /// normal completion and on cancellation, but not after another exception.
    /// </summary>
    public static WynikPrzebiegu Wykonaj(UstawieniaPrzebiegu u, ParametryImportu p, PolaczenieMssql c,
        IProgress<string>? postep = null, CancellationToken ct = default)
    {
        var czas = Stopwatch.StartNew();
        // The fingerprint is computed before anything is read, from file metadata, period, ID
        // filter and parameters, so two runs over unchanged inputs get the same value.
        var wynik = new WynikPrzebiegu { Zapis = u.Zapis, Odcisk = Odcisk(u, p) };
        var tryb = u.Zapis ? "IMPORT" : "TEST (bez zapisu)";

        // This session is disposed only when the method returns, so it also receives the
        // report-writing messages at the end.
        using var log = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ZapisSfera,
            $"{tryb}: {u.Plik}, okres {u.Od:dd.MM.yyyy}-{u.Do:dd.MM.yyyy}"
            + (u.TylkoIdRcp == null ? "" : ", tylko ID " + IdentyfikatorPracownika.Opis(u.TylkoIdRcp)));
        wynik.LogSfery = log.Sciezka;
        try
        {
            log.ZapiszParametry(p);

            // --- plik RCP (S1) -------------------------------------------------------
            postep?.Report("Wczytywanie pliku RCP...");
            WynikCzytania czyt;
            // The file-reading log has its own session, closed before the rejection check so its
            // file is complete even when the whole file is refused.
            using (var logPliku = Dziennik.RozpocznijSesje(KanalyGratyfikanta.ImportPliku, $"{tryb}: {u.Plik}"))
            {
                wynik.LogPliku = logPliku.Sciezka;
                logPliku.ZapiszParametry(p);
                czyt = CzytnikPlikuRcp.Czytaj(u.Plik, p, logPliku);
            }
            // Throwing here lands in the general catch below: no items are processed, but a report
            // is still written.
            if (czyt.PlikOdrzucony)
                throw new InvalidOperationException("Plik RCP odrzucony w calosci (S1) - szczegoly w logu import_pliku.");

            // Rejected lines are kept as items already rejected at the file stage, so they appear
            // in the report next to the records.
            foreach (var linia in czyt.OdrzuconeLinie)
            {
                var odrzucona = new PozycjaImportu { Linia = linia.Linia, NazwiskoRcp = linia.Fragment };
                odrzucona.Odrzuc(EtapImportu.Plik, $"linia {linia.Linia}: {linia.Powod}");
                wynik.Pozycje.Add(odrzucona);
            }
            // porzadek: pracownik, dzien
            foreach (var r in czyt.Rekordy.OrderBy(r => r.IdRcp, IdentyfikatorPracownika.Kolejnosc)
                                          .ThenBy(r => r.Dzien))
            {
                // The ID filter is applied first, so out-of-period records of employees outside
                // the filter are not counted in PozaOkresem.
                if (u.TylkoIdRcp != null && !u.TylkoIdRcp.Contains(r.IdRcp)) continue;
                // Only the date parts are compared, so with Od at 05.03 14:00 a record for 05.03
                // is still inside the period.
                if (r.Dzien < u.Od.Date || r.Dzien > u.Do.Date) { wynik.PozaOkresem++; continue; }
                wynik.Pozycje.Add(new PozycjaImportu
                {
                    Linia = r.Linia, IdRcp = r.IdRcp, NazwiskoRcp = r.Nazwisko, Dzien = r.Dzien, Rekord = r
                });
            }
            log.Info($"Plik: rekordow {czyt.Rekordy.Count}, odrzuconych linii {czyt.OdrzuconeLinie.Count}, "
                   + $"poza okresem {wynik.PozaOkresem}, do przetworzenia {wynik.Pozycje.Count(x => x.Aktywna)}");

            // --- pracownik (K1) ---------------------------------------------------------
            postep?.Report("Dopasowanie pracownikow...");
            // May throw when no column is configured and the database has no single integer
            // column, which aborts the run.
            var kolumna = UstalKolumnePola(p, c, log);
            var pracownicy = ZapytaniaNexo.PobierzPracownikowZIdRcpAsync(c, kolumna,
                p.Plik.UsunZeraWiodace, ct).GetAwaiter().GetResult();
            // Grouping before ToDictionary keeps employees sharing one ID value together in a list
            // instead of failing on a duplicate key, so the ambiguity is reported per record
            // below.
            var wgRcp = pracownicy.GroupBy(x => x.IdRcp, IdentyfikatorPracownika.Porownywacz)
                                  .ToDictionary(g => g.Key, g => g.ToList(), IdentyfikatorPracownika.Porownywacz);

            foreach (var poz in wynik.Pozycje.Where(x => x.Aktywna))
            {
                poz.Etapem(EtapImportu.Pracownik);
                if (!wgRcp.TryGetValue(poz.IdRcp, out var pasujacy))
                {
                    poz.Odrzuc(EtapImportu.Pracownik,
                        $"K1: brak pracownika z {p.NazwaPolaWlasnegoIdRcp} = {poz.IdRcp} - uzupelnij pole w kartotece");
                    continue;
                }
                // Several employees with the same ID value reject the day and list all their
                // names, because no choice between them can be made.
                if (pasujacy.Count > 1)
                {
                    poz.Odrzuc(EtapImportu.Pracownik,
                        $"{p.NazwaPolaWlasnegoIdRcp} = {poz.IdRcp} ma kilku pracownikow: "
                        + string.Join(", ", pasujacy.Select(x => x.Nazwisko + " " + x.Imie)));
                    continue;
                }
                // A clear mismatch of names blocks the day, while a mere spelling difference
                // (Zgodne true, Identyczne false) only adds a note.
                var osoba = pasujacy[0];
                // przy wyraznej roznicy nazw godzin nie wpisujemy nigdy
                if (!ZgodnoscNazwisk.Zgodne(poz.NazwiskoRcp, osoba.Nazwisko + " " + osoba.Imie))
                {
                    poz.Odrzuc(EtapImportu.Pracownik,
                        $"{p.NazwaPolaWlasnegoIdRcp} = {poz.IdRcp} jest w kartotece u '{osoba.Nazwisko} {osoba.Imie}', "
                      + $"a w RCP ten numer ma '{poz.NazwiskoRcp}' - sprawdz pole {p.NazwaPolaWlasnegoIdRcp} "
                      + "(godziny trafilyby do innej osoby)");
                    continue;
                }
                poz.PracownikId = osoba.PracownikId;
                poz.Pracownik = osoba.Nazwisko + " " + osoba.Imie;
                if (!ZgodnoscNazwisk.Identyczne(poz.NazwiskoRcp, poz.Pracownik))
                    poz.Uwaga($"pisownia w RCP ('{poz.NazwiskoRcp}') rozni sie od kartoteki ('{poz.Pracownik}')");
            }
            // absencji z pliku nie ruszamy - pominiecie dalszych etapow
            foreach (var poz in wynik.Pozycje.Where(x => x.Aktywna && x.Rekord.KodAbsencji != 0))
                poz.Pomin(EtapImportu.Odbicia, $"absencja w RCP (kod {poz.Rekord.KodAbsencji}) - absencje wprowadza sie w Gratyfikancie");

            // --- kontekst kadrowy z bazy (umowa / kalendarz / ewidencja) -----------------
            postep?.Report("Odczyt umow, kalendarzy i ewidencji z bazy...");
            // Holds one entry per still-active day, so the same employee can appear many times.
            var ids = wynik.Pozycje.Where(x => x.Aktywna && x.PracownikId != null)
                                   .Select(x => x.PracownikId!.Value).ToList();
            var kontekst = KontekstKadrowy.WczytajAsync(c, ids, u.Od, u.Do, ct).GetAwaiter().GetResult();
            log.Info($"Kontekst z bazy: umow {kontekst.Umowy.Count}, wpisow kalendarzy {kontekst.Kalendarze.Count}, "
                   + $"stanowisk {kontekst.Dzialy.Count}, wpisow ECP w okresie {kontekst.Wpisy.Count}");

            foreach (var poz in wynik.Pozycje.Where(x => x.Aktywna))
            {
                poz.Etapem(EtapImportu.Umowa);
                // Among the contracts in force that day, Typ 1 is preferred; another contract is
                // used only when civil-law contracts are allowed. For example, an employee with
                // only a civil-law contract and that flag off is skipped, not rejected, while one
                // with no contract at all is rejected.
                var umowy = kontekst.Umowy.Where(x => x.PracownikId == poz.PracownikId && x.ObowiazujeW(poz.Dzien)).ToList();
                var umowa = umowy.FirstOrDefault(x => x.Typ == 1)
                         ?? (p.UwzgledniajUmowyCywilnoprawne ? umowy.FirstOrDefault() : null);
                if (umowa == null)
                {
                    if (umowy.Count > 0)
                        poz.Pomin(EtapImportu.Umowa, "tylko umowa cywilnoprawna ("
                            + string.Join(", ", umowy.Select(x => x.Sygnatura)) + ") - etap 2");
                    else
                        poz.Odrzuc(EtapImportu.Umowa, "brak umowy obowiazujacej w tym dniu");
                    continue;
                }
                poz.UmowaId = umowa.Id;
                poz.Umowa = umowa.Sygnatura;
                // A missing calendar entry rejects the day; a calendar with Szczegolowosc other
                // than 1 is accepted with a note and labelled "(zbiorczy)".
                var wpis = KontekstKadrowy.NaDzien(kontekst.Kalendarze, umowa.Id, poz.Dzien);
                poz.Kalendarz = wpis == null ? "" : wpis.Nazwa + (wpis.Szczegolowosc == 1 ? "" : " (zbiorczy)");
                if (wpis == null)
                    poz.Odrzuc(EtapImportu.Umowa, $"umowa {umowa.Sygnatura} nie ma kalendarza w tym dniu");
                else if (wpis.Szczegolowosc != 1)
                    poz.Uwaga($"kalendarz '{wpis.Nazwa}' rozlicza zbiorczo - tolerancja nie ma godzin zmiany do porownania");
                // An empty name means no department, which later selects the general tolerance and
                // hours source.
                poz.Dzial = KontekstKadrowy.NaDzien(kontekst.Dzialy, umowa.Id, poz.Dzien)?.Nazwa ?? "";
            }
            // dzial bez wlasnych ustawien bierze tolerancje i zrodlo godzin ogolne
            var dzialyBezUstawien = wynik.Pozycje.Where(x => x.Aktywna && x.Dzial.Length > 0
                                                          && !p.TolerancjaDlaDzialu(x.Dzial).WlasnaRegula)
                                                 .Select(x => x.Dzial).Distinct(StringComparer.CurrentCultureIgnoreCase)
                                                 .OrderBy(x => x).ToList();
            // Department names are collected case-insensitively and sorted; this is only a
            // warning, and those days continue with the general settings.
            if (dzialyBezUstawien.Count > 0)
                log.Ostrzezenie("Dzialy bez wlasnych ustawien (zastosowano tolerancje i zrodlo godzin ogolne): "
                    + string.Join(", ", dzialyBezUstawien) + " - dopisz je w Ustawieniach importu, zakladka Dzialy "
                    + "(Pobierz / odswiez dzialy z Gratyfikanta).");

            // --- ewidencja czasu pracy ------------------------------------------------------
            foreach (var poz in wynik.Pozycje.Where(x => x.Aktywna))
            {
                // The checks run in a fixed order: a day already settled in payroll is rejected
                // even if it also has an absence or hours.
                poz.Etapem(EtapImportu.Ewidencja);
                var wpisyDnia = kontekst.Wpisy.Where(w => w.PracownikId == poz.PracownikId && w.Obejmuje(poz.Dzien)).ToList();
                if (wpisyDnia.Any(w => w.Rozliczony))
                {
                    poz.Odrzuc(EtapImportu.Ewidencja,
                        "dzien jest juz rozliczony wynagrodzeniem - zmiana mozliwa tylko po wycofaniu listy plac");
                    continue;
                }
                // A Typ 2 entry on the day is an absence, which conflicts with presence in the
                // file and rejects the day.
                var absencja = wpisyDnia.FirstOrDefault(w => w.Typ == 2);
                if (absencja != null)
                {
                    poz.Odrzuc(EtapImportu.Ewidencja,
                        $"w Gratyfikancie jest absencja '{absencja.Opis}' ({absencja.Od:dd.MM}-{absencja.Do:dd.MM}), a w RCP obecnosc - wyjasnij z kadrami");
                    continue;
                }
                var istnieje = wpisyDnia.FirstOrDefault(w => w.Typ == 1);
                if (istnieje != null)
                {
                    // The Id is stored before deciding, so the save step can delete and replace
                    // that entry.
                    poz.IstniejacyZapisGodzinId = istnieje.Id;
                    // In analysis without saving, an existing entry never skips the day, so it
                    // still goes through tolerance and Sfera validation. Otherwise the parameter
                    // either skips the day or lets it replace the old entry.
                    if (u.Analiza && !u.Zapis)
                    {
                        poz.Uwaga($"dzien ma juz godziny w ewidencji (ZapisWECP.Id {istnieje.Id}) - w analizie sprawdzany dalej");
                    }
                    else if (p.IstniejacyWpisWEcp == IstniejacyWpisEcp.Pomin)
                    {
                        poz.Pomin(EtapImportu.Ewidencja, $"dzien ma juz godziny w ewidencji (ZapisWECP.Id {istnieje.Id}) - pominiety wg parametrow");
                        continue;
                    }
                    else
                        poz.Uwaga($"istniejace godziny (ZapisWECP.Id {istnieje.Id}) zostana zastapione");
                }
                // A Typ 0 entry only adds a note and does not stop the day.
                if (wpisyDnia.Any(w => w.Typ == 0))
                    poz.Uwaga("w tym dniu jest wyjatek w planie pracy");
            }

            // --- zapis przez Sfere ---------------------------------------------------------
            // zrodlo godzin wg dzialu: wejscie-wyjscie albo czas pracy
            foreach (var poz in wynik.Pozycje.Where(x => x.Aktywna))
            {
                // The department decides whether work start/end or entry/exit punches are used as
                // the day's interval.
                poz.Etapem(EtapImportu.Odbicia);
                var r = poz.Rekord;
                DateTime? odRcp, doRcp;
                if (p.ZrodloDlaDzialu(poz.Dzial) == ZrodloGodzin.RozpoczecieZakonczeniePracy)
                { odRcp = r.RozpoczeciePracy; doRcp = r.ZakonczeniePracy; }
                else
                { odRcp = r.Wejscie; doRcp = r.Wyjscie; }
                poz.OdRcp = odRcp; poz.DoRcp = doRcp;
                // When both ends are missing, the message names the missing start.
                if (odRcp == null || doRcp == null)
                {
                    poz.Odrzuc(EtapImportu.Odbicia,
                        odRcp == null
                            ? "W2: brak wejscia - uzupelnij w rejestratorze albo pliku"
                            : "W1: brak wyjscia - uzupelnij w rejestratorze albo pliku (dzien w toku?)");
                    continue;
                }
                var obecnosc = doRcp.Value - odRcp.Value;
                // For example, with a 16 h limit, 07:00 to 07:30 next day gives 24:30 and is
                // rejected, with the message showing "24:30".
                if (obecnosc > TimeSpan.FromHours(p.MaksymalnaObecnoscGodz))
                {
                    poz.Odrzuc(EtapImportu.Odbicia,
                        $"obecnosc {(int)obecnosc.TotalHours}:{obecnosc.Minutes:00} dluzsza niz {p.MaksymalnaObecnoscGodz} h "
                      + $"({odRcp:dd.MM HH:mm}-{doRcp:dd.MM HH:mm}) - prawdopodobnie niedomkniete odbicie, popraw w RCP");
                    continue;
                }
                // zmiana wykraczajaca poza dzien kalendarza (nocka) - info, nie blokada
                if (doRcp.Value.Date > poz.Dzien)
                    poz.Uwaga("zmiana przez polnoc");
            }

            // When no item is left active, Sfera is not started at all.
            var doZapisu = wynik.Pozycje.Where(x => x.Aktywna).ToList();
            if (doZapisu.Count > 0)
            {
                postep?.Report($"Uruchamianie Sfery ({doZapisu.Count} dni do sprawdzenia)...");
                // One Sfera session serves every day of the run and is disposed after the loop.
                using var sfera = SesjaSfery.Uruchom(c, log);
                var licznik = 0;
                foreach (var poz in doZapisu)
                {
                    // Cancellation is checked before each day; the exception filter below lets it
                    // pass to the outer catch, which stops the run.
                    ct.ThrowIfCancellationRequested();
                    // Progress is reported on every tenth day and on the last one, for example at
                    // 10, 20 and 25 for 25 days.
                    if (++licznik % 10 == 0 || licznik == doZapisu.Count)
                        postep?.Report($"{(u.Zapis ? "Zapis" : "Test")} przez Sfere: {licznik} z {doZapisu.Count}");
                    try
                    {
                        // Any other exception for one day becomes a Sfera-stage rejection of that
                        // day, and the loop continues with the next.
                        PrzetworzWSferze(sfera!, poz, p, u.Zapis, log);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        poz.Odrzuc(EtapImportu.Sfera, "wyjatek Sfery: " + e.GetBaseException().Message);
                        log.Blad($"{poz.Opis()}: wyjatek\n{e}");
                    }
                }
            }
            Podsumuj(wynik, log);
        }
        catch (OperationCanceledException)
        {
            wynik.BladPrzerywajacy = "Przerwano na zadanie uzytkownika.";
            log.Ostrzezenie(wynik.BladPrzerywajacy);
            Podsumuj(wynik, log);
        }
        catch (Exception e)
        {
            wynik.BladPrzerywajacy = e.GetBaseException().Message;
            log.Blad($"Przebieg przerwany:\n{e}");
        }

        // Time is taken before the report is written, so report writing is not included.
        wynik.Czas = czas.Elapsed;
        try
        {
            // Only I/O and access errors are caught here; any other exception from report writing
            // leaves the method.
            wynik.Raport = RaportImportu.Zapisz(wynik, u, c);
            log.Info($"Raport Excel: {wynik.Raport}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { wynik.BladRaportu = e.Message; log.Blad($"Nie zapisano raportu Excel: {e.Message}"); }
        return wynik;
    }

    // --- zapis pojedynczego dnia przez Sfere ---------------------------------------------------

    private static void PrzetworzWSferze(Uchwyt sfera, PozycjaImportu poz, ParametryImportu p, bool zapis,
        SesjaLogu log)
    {
        // Builds a new time entry for one day in Sfera: employee, one-day period, coverage check
        // against the calendar plan, tolerance, split into pieces, validation, and in save mode
        // replacement of an existing entry. Each failure rejects the item and returns early; the
        // entry object is disposed when the method ends.
        poz.Etapem(EtapImportu.Sfera);
        using var obj = UchwytRozszerzenia.ZapisyWECP(sfera).Utworz();
        // Typ 1 is the same type that the existing-entries check treats as hours already recorded.
        obj.Dane.Typ = 1;

        var ustaw = obj.SprobujUstawicPracownikaWedlugIdPracownika(poz.PracownikId!.Value);
        if (!ustaw.Wynik) { poz.Odrzuc(EtapImportu.Sfera, "Sfera nie ustawila pracownika: " + ustaw.Komunikat); return; }

        // okres jednego dnia
        obj.DlaOkresu(new OkresWymagany { DataPoczatkowa = poz.Dzien, DataKoncowa = poz.Dzien });
        // Godziny is read after the period has been set; when it is null, nothing further can be
        // filled in.
        var godziny = obj.Dane.Godziny;
        if (godziny == null) { poz.Odrzuc(EtapImportu.Sfera, "Sfera nie utworzyla obiektu godzin przepracowanych"); return; }

        // --- tolerancja ----------------------------------------------------------------------------
        poz.Etapem(EtapImportu.Tolerancja);
        var (planOd, planDo, planOpis) = PlanDnia(godziny.DzienKalendarza, poz.Dzien);
        poz.Plan = planOpis;
        var dz = godziny.DzienKalendarza;
        // TypDnia 2 is described as a holiday and any other non-zero type as a day off; this adds
        // a note only.
        if (dz != null && dz.TypDnia != 0)
            poz.Uwaga($"praca w dniu {(dz.TypDnia == 2 ? "swiatecznym" : "wolnym")} wg kalendarza - "
                    + "Gratyfikant policzy caly czas jako nadgodziny");

        // The check runs only when the plan has both ends and the minimum is above zero. For
        // example, plan 06:00-14:00 and recorder 10:00-18:00 overlap 4 of 8 planned hours, giving
        // 50%, which is rejected when the minimum is 60. No overlap counts as 0%.
        if (planOd != null && planDo != null && p.MinimalnaZgodnoscZeZmianaProc > 0)
        {
            var cDo = Min(poz.DoRcp!.Value, planDo.Value);
            var pokrycie = cDo - Max(poz.OdRcp!.Value, planOd.Value);
            var pokrycieProc = pokrycie <= TimeSpan.Zero ? 0
                : (int)Math.Round(100.0 * pokrycie / (planDo.Value - planOd.Value));
            if (pokrycieProc < p.MinimalnaZgodnoscZeZmianaProc)
            {
                poz.Odrzuc(EtapImportu.Tolerancja,
                    $"zmiana niezgodna z kalendarzem: RCP {poz.OdRcp:HH:mm}-{poz.DoRcp:HH:mm}, "
                  + $"kalendarz '{poz.Kalendarz}' {planOpis} (pokrycie {pokrycieProc}%) - popraw kalendarz/harmonogram "
                  + "w Gratyfikancie albo wyjasnij z kadrami");
                return;
            }
        }
        // tolerancja wg dzialu; bez dopasowania - ustawienia ogolne
        var (ustawienia, wlasne) = p.TolerancjaDlaDzialu(poz.Dzial);
        // The plan ends may be null here, for example on a day off, and are passed on as they are.
        var tolerancja = Tolerancja.Zastosuj(poz.OdRcp!.Value, poz.DoRcp!.Value, planOd, planDo, ustawienia, p.ZaokraglajDoMinut);
        poz.OdZapis = tolerancja.Od;
        poz.DoZapis = tolerancja.Do;
        // The description records whether the department's own settings or the general ones were
        // used.
        poz.OpisTolerancji = $"{tolerancja.Opis} [{(wlasne ? "dzial" : "ogolna")}: {ustawienia.Opis()}]";
        // Tolerance can shorten the interval to nothing, and such a day is rejected instead of
        // being saved empty.
        if (tolerancja.Do <= tolerancja.Od)
        { poz.Odrzuc(EtapImportu.Tolerancja, $"po tolerancji brak czasu pracy ({tolerancja.Od:HH:mm}-{tolerancja.Do:HH:mm}) - {tolerancja.Opis}"); return; }

        // --- zapis -------------------------------------------------------------------------------
        poz.Etapem(EtapImportu.Sfera);
        ParametryImportu.SprobujOdczytacGodzine(p.GodzinyNocneOd, out var nocOd);
        ParametryImportu.SprobujOdczytacGodzine(p.GodzinyNocneDo, out var nocDo);
        // Each piece returned by Podziel becomes one detail row, with TypGodzin 1 for pieces
        // marked as night and 0 otherwise; Pola turns its times into fields relative to the day.
        foreach (var o in PodzialGodzin.Podziel(tolerancja.Od, tolerancja.Do, nocOd, nocDo))
        {
            var pola = PodzialGodzin.Pola(o, poz.Dzien);
            godziny.DzienSzczegoly.Add(new DzienSzczegoly { Poczatek = pola.Od, Koniec = pola.Do, TypOkresu = pola.Status, TypGodzin = o.Nocny ? (byte)1 : (byte)0 });
        }

        // The totals are read after the detail rows are added, so they show Sfera's own
        // calculation for the day.
        poz.Wyliczenie = Wyliczenie(godziny);
        obj.Dane.Opis = OpisDnia(poz, tolerancja);

        // Only messages whose Waga starts with "Error" block the save; the rest become notes.
        // MoznaZapisac false also blocks, even with no error message.
        var bledySfery = OpisObiektow.Bledy(obj);
        foreach (var b in bledySfery.Where(b => !b.Waga.StartsWith("Error")))
            poz.Uwaga("Sfera: " + b.Komunikat);
        var bledy = bledySfery.Where(b => b.Waga.StartsWith("Error")).ToList();
        if (bledy.Count > 0 || !obj.MoznaZapisac)
        {
            poz.Odrzuc(EtapImportu.Sfera, bledy.Count > 0 ? string.Join("; ", bledy.Select(b => b.Komunikat))
                                                          : "Sfera: MoznaZapisac = false");
            log.Blad(poz.Opis() + ": walidacja Sfery\n" + string.Join("\n", bledySfery));
            return;
        }

        // Test mode ends after validation and writes nothing; the day keeps its state from the
        // earlier stages.
        if (!zapis)
        {
            log.Info($"TEST {poz.Opis()}: RCP {poz.OdRcp:dd.MM HH:mm:ss}-{poz.DoRcp:dd.MM HH:mm:ss}, plan {poz.Plan}, "
                   + $"do zapisu {tolerancja.Od:HH:mm}-{tolerancja.Do:HH:mm} ({tolerancja.Opis}) -> {poz.Wyliczenie}");
            return;
        }

        poz.Etapem(EtapImportu.Zapis);
        ZapisWECP? usuniety = null;
        // The old entry is deleted before the new one is saved. If it cannot be found or deleted,
        // the day is rejected and the new entry is not saved. Its data is kept for a restore.
        if (poz.IstniejacyZapisGodzinId is { } stary)
        {
            // istniejacy dzien: najpierw usun stare godziny, potem zapisz nowe
            using var istniejacy = UchwytRozszerzenia.ZapisyWECP(sfera).Znajdz(z => z.Id == stary);
            if (istniejacy == null || !istniejacy.Usun())
            { poz.Odrzuc(EtapImportu.Zapis, $"nie udalo sie usunac istniejacych godzin (ZapisWECP.Id {stary})" + (istniejacy == null ? "" : ": " + string.Join("; ", OpisObiektow.Bledy(istniejacy).Select(b => b.Komunikat)))); return; }
            usuniety = istniejacy.Dane;
            log.Info($"{poz.Opis()}: usunieto istniejace godziny ZapisWECP.Id {stary} (nadpisanie)");
        }
        if (!obj.Zapisz())
        {
            var bledyZapisu = OpisObiektow.Bledy(obj);
            poz.Odrzuc(EtapImportu.Zapis, string.Join("; ", bledyZapisu.Select(b => b.Komunikat)));
            log.Blad(poz.Opis() + ": Zapisz() == false\n" + string.Join("\n", bledyZapisu));
            // The deleted hours are saved again, so a failed save leaves the day as it was.
            if (usuniety != null)
            {
                // The restore creates a new entry from the deleted one's employee, period, detail
                // rows and description, so it gets a new Id. Failure is only logged, because the
                // item is already rejected.
                using var kopia = UchwytRozszerzenia.ZapisyWECP(sfera).Utworz();
                kopia.SprobujUstawicPracownikaWedlugIdPracownika(usuniety.Pracownik!.Id);
                kopia.DlaOkresu(usuniety.Okres!);
                kopia.Dane.Godziny!.DzienSzczegoly.AddRange(usuniety.Godziny!.DzienSzczegoly);
                kopia.Dane.Opis = usuniety.Opis;
                if (kopia.Zapisz()) log.Info($"{poz.Opis()}: przywrocono usuniete godziny jako ZapisWECP.Id {kopia.Dane.Id}");
                else log.Blad($"{poz.Opis()}: nie przywrocono usunietych godzin ZapisWECP.Id {poz.IstniejacyZapisGodzinId}");
            }
            return;
        }
        // The item records the new entry's Id.
        poz.Zapisano(obj.Dane.Id);
        log.Info($"ZAPISANO {poz.Opis()}: ZapisWECP.Id {obj.Dane.Id}, {tolerancja.Od:HH:mm}-{tolerancja.Do:HH:mm} ({tolerancja.Opis}) -> {poz.Wyliczenie}");
    }

    /// <summary>
    /// Builds the entry description from the import marker, the raw recorder times with seconds,
    /// "(nast. dzien)" when the end falls after the day, the saved interval and the tolerance
    /// description.
    /// </summary>
    private static string OpisDnia(PozycjaImportu poz, WynikTolerancji t)
    {
        var dopisekNastepnegoDnia = poz.DoRcp!.Value.Date > poz.Dzien ? " (nast. dzien)" : "";
        return $"{ZnacznikImportu} RCP wej. {poz.OdRcp:HH:mm:ss}, wyj. {poz.DoRcp:HH:mm:ss}{dopisekNastepnegoDnia}; "
             + $"zapisano {t.Od:HH:mm}-{t.Do:HH:mm}; {t.Opis}";
    }

    /// <summary>
    /// Used by the coverage check to clip the recorder interval to the planned one.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>Okres planowy dnia z kalendarza (tylko dzien roboczy) - szczegoly sa czasami od 00:00 dnia, mostek +1.</summary>
    private static (DateTime? od, DateTime? @do, string opis) PlanDnia(DzienKalendarza? dzien, DateTime data)
    {
        // Without a calendar day there is no plan, so the coverage check is skipped and tolerance
        // gets null plan ends.
        if (dzien == null) return (null, null, "brak dnia kalendarza");
        var typ = dzien.TypDnia switch { 0 => "roboczy", 1 => "wolny", 2 => "swiateczny", _ => $"typ {dzien.TypDnia}" };
        var szczegoly = dzien.Szczegoly?.ToList() ?? new List<DzienSzczegoly>();
        // A non-working day or a working day without detail rows also yields no plan; only the
        // description differs.
        if (dzien.TypDnia != 0 || szczegoly.Count == 0)
            return (null, null, $"dzien {typ}" + (szczegoly.Count == 0 && dzien.TypDnia == 0 ? ", bez godzin zmiany" : ""));
        // Converts a detail offset in ticks from midnight into a date-time on the given day. A day
        // is added when the offset is below a full day and the row has TypOkresu 2, or it is an
        // end with TypOkresu 1. For example, on 10.03 a row 22:00-06:00 with TypOkresu 1 gives
        // 10.03 22:00 to 11.03 06:00 and the text "22:00-06:00 (+1)".
        DateTime Do(DzienSzczegoly s, bool koniec) => data.AddTicks(koniec ? s.Koniec : s.Poczatek)
            .AddDays((koniec ? s.Koniec : s.Poczatek) < TimeSpan.TicksPerDay
                     && (s.TypOkresu == 2 || (koniec && s.TypOkresu == 1)) ? 1 : 0);
        // The plan spans the earliest start and latest end over all rows, so gaps between rows
        // count as planned time.
        var od = szczegoly.Min(s => Do(s, false));
        var @do = szczegoly.Max(s => Do(s, true));
        return (od, @do, $"{od:HH:mm}-{@do:HH:mm}" + (@do.Date > data ? " (+1)" : ""));
    }

    /// <summary>
    /// Null is shown as "-"; other values use the hours and minutes format.
    /// </summary>
    internal static string CzasTekst(CzasTrwaniaWymagany? c) => c == null ? "-" : TimeSpan.FromTicks(c.Ticks).ToString("h\\:mm");
    internal static bool CzyNiezerowy(CzasTrwaniaWymagany? c) => c != null && c.Ticks != 0;

    /// <summary>
    /// The worked total is always present; night hours, overtime kinds and shortfall are appended
    /// only when non-zero.
    /// </summary>
    private static string Wyliczenie(GodzinyPrzepracowane g)
    {
        var sb = new StringBuilder("przepracowane " + CzasTekst(g.PrzepracowaneSuma));
        if (CzyNiezerowy(g.PrzepracowaneNocne)) sb.Append($", nocne {CzasTekst(g.PrzepracowaneNocne)}");
        if (CzyNiezerowy(g.NadliczbowePlatne)) sb.Append($", nadgodziny {CzasTekst(g.NadliczbowePlatne)}");
        if (CzyNiezerowy(g.NadliczbowePlatneNocne)) sb.Append($", nadgodziny nocne {CzasTekst(g.NadliczbowePlatneNocne)}");
        if (CzyNiezerowy(g.NadliczboweDoRozliczenia)) sb.Append($", nadgodziny do rozliczenia {CzasTekst(g.NadliczboweDoRozliczenia)}");
        if (CzyNiezerowy(g.AbsencjiDoPotracenia)) sb.Append($", niedobor {CzasTekst(g.AbsencjiDoPotracenia)}");
        return sb.ToString();
    }

    /// <summary>
    /// Logs counts per status and a breakdown of ready or saved items by status and stage. After
    /// that come every error with its plan, skipped days grouped per employee, stage and shortened
    /// message with their dates, and notes of items that are not errors.
    /// </summary>
    private static void Podsumuj(WynikPrzebiegu w, SesjaLogu log)
    {
        log.Info($"PODSUMOWANIE ({(w.Zapis ? "import" : "test")}): pozycji {w.Pozycje.Count}, gotowych {w.Ile(StatusPozycji.Gotowa)}, "
               + $"zapisanych {w.Ile(StatusPozycji.Zapisana)}, pominietych {w.Ile(StatusPozycji.Pominieta)}, bledow {w.Ile(StatusPozycji.Blad)}, "
               + $"z uwagami {w.Pozycje.Count(p => p.Uwagi.Count > 0)}, poza okresem {w.PozaOkresem}\n"
               + string.Join("\n", w.Pozycje.Where(p => p.Status is StatusPozycji.Gotowa or StatusPozycji.Zapisana)
                                            .GroupBy(p => $"{p.Status} / {p.Etap}")
                                            .OrderByDescending(g => g.Count()).Select(g => $"  {g.Count()} x {g.Key}")));
        var bledy = w.Pozycje.Where(p => p.Status == StatusPozycji.Blad).ToList();
        if (bledy.Count > 0)
            log.Info($"BLEDY ({bledy.Count}):\n" + string.Join("\n",
                bledy.Select(p => $"  {p.Opis()} [{p.Etap}]: {p.Komunikat}" + (p.Plan.Length > 0 ? " | plan " + p.Plan : ""))));
        // Shortening the message merges skips that differ only by the entry Id; the ID is
        // upper-cased so case variants group together.
        var pominiete = w.Pozycje.Where(p => p.Status == StatusPozycji.Pominieta)
            .GroupBy(p => (IdRcp: p.IdRcp.ToUpperInvariant(), Nazwisko: p.Pracownik.Length > 0 ? p.Pracownik : p.NazwiskoRcp, p.Etap, Skrot: Skrot(p.Komunikat)))
            .OrderBy(g => g.Key.Etap).ThenBy(g => g.Key.IdRcp, IdentyfikatorPracownika.Kolejnosc).ToList();
        if (pominiete.Count > 0)
            log.Info($"POMINIETE ({w.Ile(StatusPozycji.Pominieta)} dni):\n" + string.Join("\n",
                pominiete.Select(g => $"  ID {g.Key.IdRcp} {g.Key.Nazwisko} [{g.Key.Etap}] {g.Count()} dni "
                                    + $"({string.Join(", ", g.Select(p => p.Dzien.ToString("dd.MM")))}): {g.Key.Skrot}")));
        var uwagi = w.Pozycje.Where(p => p.Uwagi.Count > 0 && p.Status != StatusPozycji.Blad).ToList();
        if (uwagi.Count > 0)
            log.Info($"UWAGI ({uwagi.Count} dni):\n" + string.Join("\n",
                uwagi.Select(p => "  " + p.Opis() + ": " + string.Join("; ", p.Uwagi))));
    }

    /// <summary>Komunikat pomijania bez numeru zapisu WECP - zeby grupowanie w logu bylo porownywalne.</summary>
    internal static string Skrot(string komunikat)
    {
        // Cuts the text at "(ZapisWECP.Id" and drops everything after it. For example, "dzien ma
        // juz godziny w ewidencji (ZapisWECP.Id 17) - pominiety wg parametrow" becomes "dzien ma
        // juz godziny w ewidencji". Since i must be above 0, a message starting with that text
        // stays whole.
        var i = komunikat.IndexOf("(ZapisWECP.Id", StringComparison.Ordinal);
        return i > 0 ? komunikat[..i].TrimEnd() : komunikat;
    }

    /// <summary>Odcisk obrazu wejscia - plik, okres, wybrane ID i parametry.</summary>
    public static string Odcisk(UstawieniaPrzebiegu u, ParametryImportu p)
    {
        // A missing file contributes length -1 and time 0. Any change to file size, write time,
        // period, ID filter or serialized parameters changes the result, which is the first 16 hex
        // characters of the SHA-256 hash.
        var fi = new FileInfo(u.Plik);
        var skladnik = $"{fi.FullName}|{(fi.Exists ? fi.Length : -1)}|{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}|"
                     + $"{u.Od:yyyyMMdd}|{u.Do:yyyyMMdd}|{(u.TylkoIdRcp == null ? "" : IdentyfikatorPracownika.Opis(u.TylkoIdRcp))}|"
                     + JsonSerializer.Serialize(p, PlikJson.Opcje);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(skladnik)))[..16];
    }

    /// <summary>Kolumna pola wlasnego z ID RCP. Jesli konfiguracja jej nie wskazuje - gdy w bazie jest
    /// dokladnie jedna kolumna liczbowa, bierzemy ja, inaczej odmawiamy.</summary>
    internal static string UstalKolumnePola(ParametryImportu p, PolaczenieMssql c, SesjaLogu log)
    {
        // A configured column always wins. Otherwise exactly one column of type "int" must exist;
        // zero or several throw, which aborts the run in Wykonaj.
        if (p.KolumnaPolaWlasnegoIdRcp.Length > 0) return p.KolumnaPolaWlasnegoIdRcp;
        var kandydaci = ZapytaniaNexo.PobierzKolumnyPolWlasnychPracownikaAsync(c, default).GetAwaiter().GetResult()
                                     .Where(x => x.Typ == "int").ToList();
        if (kandydaci.Count != 1)
            throw new InvalidOperationException(
                $"Nie wskazano kolumny pola {p.NazwaPolaWlasnegoIdRcp}, a w bazie jest {kandydaci.Count} kolumn liczbowych "
              + "- wskaz ja w panelu parametrow.");
        // The fallback is logged as a warning so the choice made by the code is visible.
        log.Ostrzezenie($"Kolumna pola {p.NazwaPolaWlasnegoIdRcp} nie jest wskazana w konfiguracji - "
                      + $"przyjeto jedyna kolumne liczbowa {kandydaci[0].Nazwa}.");
        return kandydaci[0].Nazwa;
    }
}
