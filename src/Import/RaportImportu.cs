/*
 * Builds the XLSX report of an import run and returns the path it was saved to. Zapisz names the
 * file from the time, the mode and the cleaned input name. It collects a summary sheet, then day
 * sheets filtered by status in order of urgency, a per-employee sheet and a full list, and passes
 * them to PlikXlsx.Zapisz. Podsumowanie and Pracownicy both group errors and skips by the same
 * reason text, built by Ogolny and then ProcesImportu.Skrot. Dni and Pracownicy colour each row
 * from the position status.
 */
using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Ui;
using Pbs.Wspolne.Konfiguracja;
using static GratyfikantNexoRcp.Ui.Opisy;

namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Raport wykonania importu (plik .xlsx): czego sie udalo, co wymaga reakcji i dlaczego, jakie zmiany
/// w zapisach Gratyfikanta. Kolejnosc arkuszy wg pilnosci (najpierw to, co trzeba reakcji).
/// </summary>
internal static class RaportImportu
{
    public static string Zapisz(WynikPrzebiegu w, UstawieniaPrzebiegu u, PolaczenieMssql c)
    {
        var tryb = w.Zapis ? "IMPORT" : "TEST";
        // Invalid file-name characters and spaces become underscores, so an input file "RCP
        // marzec.csv" gives "RCP_marzec".
        var nazwa = string.Concat(Path.GetFileNameWithoutExtension(u.Plik).Select(z => Path.GetInvalidFileNameChars().Contains(z) || z == ' ' ? '_' : z));
        // The time to the second comes first in the name, so reports in the folder sort by run
        // time.
        var plik = Path.Combine(Sciezki.KatalogRaportow, $"{DateTime.Now:yyyy-MM-dd_HHmmss}_{tryb}_{nazwa}.xlsx");

        var arkusze = new List<ArkuszXlsx> { Podsumowanie(w, u, c) };

        var bledy = w.Pozycje.Where(p => p.Status == StatusPozycji.Blad).ToList();
        var pominiete = w.Pozycje.Where(p => p.Status == StatusPozycji.Pominieta).ToList();
        // This sheet is not exclusive: a position with remarks is also listed in its status sheet,
        // and the last sheet repeats every position.
        var zUwagami = w.Pozycje.Where(p => p.Uwagi.Count > 0).ToList();
        // Both Zapisana and Gotowa count as success. Only the sheet title depends on whether this
        // is a saving run.
        var udane = w.Pozycje.Where(p => p.Status is StatusPozycji.Zapisana or StatusPozycji.Gotowa).ToList();

        arkusze.Add(Dni($"Bledy ({bledy.Count})", bledy));
        arkusze.Add(Dni($"Pominiete ({pominiete.Count})", pominiete));
        arkusze.Add(Dni($"Uwagi ({zUwagami.Count})", zUwagami));
        arkusze.Add(Dni($"{(w.Zapis ? "Zapisane" : "Gotowe do zapisu")} ({udane.Count})", udane));
        arkusze.Add(Pracownicy(w));
        arkusze.Add(Dni($"Wszystkie dni ({w.Pozycje.Count})", w.Pozycje));

        PlikXlsx.Zapisz(plik, arkusze);
        return plik;
    }

    private static ArkuszXlsx Podsumowanie(WynikPrzebiegu w, UstawieniaPrzebiegu u, PolaczenieMssql c)
    {
        // The sheet has no header columns, only widths for five free-form columns.
        var arkusz = new ArkuszXlsx("Podsumowanie", [],
            [34, 16, 70, 12, 50]) { Tabela = false };
        arkusz.DodajPogrubiony(w.Zapis ? "IMPORT czasu pracy z RCP do Gratyfikanta" : "TEST importu czasu pracy z RCP (bez zapisu do Gratyfikanta)");
        arkusz.Dodaj(KolorWiersza.Brak);
        arkusz.Dodaj(KolorWiersza.Brak, "Data wykonania", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        arkusz.Dodaj(KolorWiersza.Brak, "Plik RCP", Path.GetFileName(u.Plik), u.Plik);
        arkusz.Dodaj(KolorWiersza.Brak, "Okres", $"{u.Od:dd.MM.yyyy} - {u.Do:dd.MM.yyyy}");
        arkusz.Dodaj(KolorWiersza.Brak, "Pracownicy", u.TylkoIdRcp == null ? "wszyscy z pliku" : "tylko ID RCP " + IdentyfikatorPracownika.Opis(u.TylkoIdRcp));
        arkusz.Dodaj(KolorWiersza.Brak, "Baza nexo", c.Baza + " (" + c.Serwer + ')');
        arkusz.Dodaj(KolorWiersza.Brak, "Operator nexo", c.OpisOperatora);
        arkusz.Dodaj(KolorWiersza.Brak, "Czas trwania", $"{w.Czas.TotalSeconds:0} s");
        arkusz.Dodaj(KolorWiersza.Brak, "Program", "GratyfikantNexoRcp " + Program.Wersja);
        // When the run was aborted, a red row warns that all counts below are incomplete.
        if (w.BladPrzerywajacy != null)
            arkusz.Dodaj(KolorWiersza.Czerwony, "PRZEBIEG PRZERWANY", w.BladPrzerywajacy, "Wynik ponizej jest niepelny - szczegoly w logu technicznym.");
        arkusz.Dodaj(KolorWiersza.Brak);

        arkusz.DodajPogrubiony("Wynik", "Liczba dni");
        arkusz.Dodaj(KolorWiersza.Brak, "Dni z pliku w okresie", w.Pozycje.Count);
        if (w.Zapis)
            arkusz.Dodaj(KolorWiersza.Zielony, "Zapisane do Gratyfikanta", w.Ile(StatusPozycji.Zapisana));
        else
            arkusz.Dodaj(KolorWiersza.Zielony, "Gotowe do zapisu", w.Ile(StatusPozycji.Gotowa));
        arkusz.Dodaj(KolorWiersza.Czerwony, "Bledy - wymagaja reakcji", w.Ile(StatusPozycji.Blad));
        arkusz.Dodaj(KolorWiersza.Zolty, "Pominiete", w.Ile(StatusPozycji.Pominieta));
        arkusz.Dodaj(KolorWiersza.Niebieski, "Z uwagami (do sprawdzenia)", w.Pozycje.Count(p => p.Uwagi.Count > 0));
        if (w.PozaOkresem > 0)
            arkusz.Dodaj(KolorWiersza.Brak, "Dni w pliku poza okresem (nie brane)", w.PozaOkresem);
        arkusz.Dodaj(KolorWiersza.Brak);

        // Only errors and skips are grouped, by status, stage and shortened reason. Error groups
        // come first, then larger groups, so a single error still sorts above five skips.
        var grupy = w.Pozycje
            .Where(p => p.Status is StatusPozycji.Blad or StatusPozycji.Pominieta)
            .GroupBy(p => (p.Status, p.Etap, Przyczyna: ProcesImportu.Skrot(Ogolny(p.Komunikat))))
            .OrderByDescending(g => g.Key.Status == StatusPozycji.Blad ? 1 : 0)
            .ThenByDescending(g => g.Count())
            .ToList();
        if (grupy.Count > 0)
        {
            arkusz.DodajPogrubiony("Bledy i pominiecia wg przyczyny", "Status", "Przyczyna", "Liczba dni", "Osoby (ID RCP)");
            foreach (var g in grupy)
                arkusz.Dodaj(
                    g.Key.Status == StatusPozycji.Blad ? KolorWiersza.Czerwony : KolorWiersza.Zolty,
                    Etap(g.Key.Etap),
                    g.Key.Status == StatusPozycji.Blad ? "BLAD" : "pominiety",
                    g.Key.Przyczyna,
                    g.Count(),
                    IdentyfikatorPracownika.Opis(g.Select(p => p.IdRcp).Where(i => i.Length > 0).Distinct(IdentyfikatorPracownika.Porownywacz)));
            arkusz.Dodaj(KolorWiersza.Brak);
        }

        arkusz.DodajPogrubiony("Jak czytac raport");
        arkusz.Dodaj(KolorWiersza.Czerwony, "BLAD", "dzien NIE zostal zapisany i wymaga reakcji (np. uzupelnienia kartoteki, umowy, kalendarza) - po poprawce zaimportuj plik ponownie");
        arkusz.Dodaj(KolorWiersza.Zolty, "pominiety", "dzien swiadomie nie importowany (absencja w RCP, brak odbicia, dzien juz w ewidencji, umowa zlecenie)");
        arkusz.Dodaj(KolorWiersza.Niebieski, "uwagi", "dzien zapisany lub gotowy, ale cos warto sprawdzic (np. pisownia nazwiska, tolerancja)");
        arkusz.Dodaj(KolorWiersza.Zielony, w.Zapis ? "zapisany" : "gotowy", w.Zapis ? "dzien zapisany w ewidencji czasu pracy" : "dzien zostalby zapisany przy imporcie");
        arkusz.Dodaj(KolorWiersza.Brak, "Uwaga", "dzien bez wpisu Gratyfikant liczy jako przepracowany zgodnie z kalendarzem - dni z bledami i pominiete trzeba wyjasnic");
        arkusz.Dodaj(KolorWiersza.Brak);
        arkusz.Dodaj(KolorWiersza.Szary, "Logi techniczne (dla serwisu)", Path.GetFileName(w.LogPliku), Path.GetFileName(w.LogSfery));

        return arkusz;
    }

    /// <summary>Komunikat bez prefiksu "linia NN:" - do pogrupowania wg przyczyny.</summary>
    private static string Ogolny(string k)
    {
        // The prefix is cut only when the message starts with "linia " and has a colon: "linia 12:
        // brak umowy" becomes "brak umowy". Any other message is returned unchanged.
        var i = k.IndexOf(':');
        return k.StartsWith("linia ", StringComparison.Ordinal) && i > 0 ? k[(i + 1)..].Trim() : k;
    }

    private static readonly string[] KolumnyDni =
        ["Status", "ID RCP", "Pracownik", "Dzien", "Co sie stalo", "Uwagi", "Etap",
         "RCP wejscie-wyjscie", "Plan z kalendarza", "Zapisane godziny", "Tolerancja", "Wyliczenie Gratyfikanta",
         "Umowa", "Kalendarz", "Dzial", "ZapisWECP.Id", "Linia pliku"];

    /// <summary>
    /// There is one width per KolumnyDni entry, in the same order. Both arrays have 17 entries and
    /// must stay aligned.
    /// </summary>
    private static readonly double[] SzerokosciDni = [11, 8, 26, 11, 60, 40, 15, 20, 18, 14, 30, 40, 14, 20, 20, 12, 9];

    private static ArkuszXlsx Dni(string nazwa, IReadOnlyList<PozycjaImportu> pozycje)
    {
        var arkusz = new ArkuszXlsx(nazwa, KolumnyDni, SzerokosciDni);
        foreach (var p in pozycje)
        {
            var w = WierszRaportu.Z(p);
            // Zapisana stays green even with remarks. Gotowa and any other status turn blue only
            // when remarks exist.
            var kolor = p.Status switch
            {
                StatusPozycji.Blad => KolorWiersza.Czerwony,
                StatusPozycji.Pominieta => KolorWiersza.Zolty,
                StatusPozycji.Zapisana => KolorWiersza.Zielony,
                _ => p.Uwagi.Count > 0 ? KolorWiersza.Niebieski : KolorWiersza.Zielony,
            };
            arkusz.Dodaj(kolor,
                w.Status, p.IdRcp.Length == 0 ? null : p.IdRcp, w.Pracownik, p.Dzien == default ? null : p.Dzien, w.Komunikat,
                w.Uwagi, w.Etap, w.Rcp, w.Plan, w.DoZapisu, w.Tolerancja, w.Wyliczenie, w.Umowa, w.Kalendarz, w.Dzial,
                p.ZapisWECPId, p.Linia == 0 ? null : p.Linia);
        }
        return arkusz;
    }

    private static ArkuszXlsx Pracownicy(WynikPrzebiegu w)
    {
        var zapiszeni = w.Zapis ? "Zapisane" : "Gotowe";
        var arkusz = new ArkuszXlsx("Pracownicy",
            ["ID RCP", "Pracownik", "Dni w pliku", zapiszeni, "Bledy", "Pominiete", "Z uwagami", "Przyczyny bledow i pominiec"],
            [8, 28, 11, 10, 8, 11, 11, 100]);
        // Positions without an RCP id are left out of this sheet. Grouping and sorting use the
        // comparer and the ordering from IdentyfikatorPracownika.
        foreach (var grupa in w.Pozycje
                     .Where(p => p.IdRcp.Length > 0)
                     .GroupBy(p => p.IdRcp, IdentyfikatorPracownika.Porownywacz)
                     .OrderBy(g => g.Key, IdentyfikatorPracownika.Kolejnosc))
        {
            // The name is the first non-empty nexo employee name in the group, and otherwise the
            // RCP surname of the group's first position.
            var nazwa = grupa.Select(p => p.Pracownik).FirstOrDefault(s => s.Length > 0) ?? grupa.First().NazwiskoRcp;
            var bledy = grupa.Count(p => p.Status == StatusPozycji.Blad);
            var pominiete = grupa.Count(p => p.Status == StatusPozycji.Pominieta);
            // Each reason lists its days in group order, for example "brak umowy (03.03, 04.03)".
            var przyczyny = grupa
                .Where(p => p.Status is StatusPozycji.Blad or StatusPozycji.Pominieta)
                .GroupBy(p => ProcesImportu.Skrot(Ogolny(p.Komunikat)))
                .Select(x => x.Key + " (" + string.Join(", ", x.Select(p => p.Dzien.ToString("dd.MM"))) + ')');
            // A row is red if any day failed, yellow if days were only skipped, and uncoloured
            // otherwise.
            arkusz.Dodaj(bledy > 0 ? KolorWiersza.Czerwony : pominiete > 0 ? KolorWiersza.Zolty : KolorWiersza.Brak,
                grupa.Key, nazwa,
                grupa.Count(),
                grupa.Count(p => p.Status is StatusPozycji.Zapisana or StatusPozycji.Gotowa),
                bledy, pominiete,
                grupa.Count(p => p.Uwagi.Count > 0),
                string.Join("; ", przyczyny));
        }
        return arkusz;
    }
}
