// Stand-in for the maker's shared library (Pbs.Wspolne): the licence check. The licence server
// can't be had: its stand-in (KlientLicencji) refuses every request.
using System.Text.Json.Serialization;
using Pbs.Wspolne.Konfiguracja;

namespace Pbs.Wspolne.Licencja;

public enum StanLicencji { BrakKlucza, Odrzucona }

public sealed record WynikLicencji(bool Ok, StanLicencji Stan, string Komunikat);

/// <summary>The licence key, kept encrypted in the configuration folder (licencja.json); never exported.</summary>
public sealed class UstawieniaLicencji
{
    internal static string Plik => Path.Combine(SciezkiDanych.KatalogKonfiguracji, "licencja.json");

    public string KluczZaszyfrowany { get; set; } = "";

    /// <summary>The key in plain text; empty when none is stored or it can't be decrypted here.</summary>
    [JsonIgnore]
    public string Klucz => Szyfrowanie.ProbujOdszyfrowac(KluczZaszyfrowany, PbsKontekst.Aplikacja.EntropiaDpapi, out var klucz) ? klucz : "";

    public static UstawieniaLicencji Wczytaj() =>
        File.Exists(Plik) ? PlikJson.Wczytaj<UstawieniaLicencji>(Plik) : new UstawieniaLicencji();
}

/// <summary>Stand-in of the licence server: activation, check, trial and release are all refused.</summary>
public static class KlientLicencji
{
    internal static (bool Ok, string Wiadomosc) Zapytaj(string czynnosc) =>
        (false, $"Serwer licencji odmowil: {czynnosc}.");

    public static Task<(bool Ok, string Wiadomosc)> DezaktywujAsync(string klucz, string wersja, string? nip) =>
        Task.FromResult(Zapytaj("zwolnienie stanowiska"));
}

/// <summary>The trial period, granted only by the licence server.</summary>
public static class Demo
{
    public static bool Dozwolone { get; private set; }
    public static bool Zablokowane => !Dozwolone;
    public static string Opis { get; private set; } =
        "Wersja demonstracyjna nie jest dostepna: okres probny przyznaje serwer licencji. Wprowadz klucz licencji.";

    /// <summary>Asks the licence server for the trial of this database.</summary>
    public static void Odswiez(PolaczenieMssql polaczenie, bool wymusPing)
    {
        var (ok, wiadomosc) = KlientLicencji.Zapytaj($"okres probny dla bazy {polaczenie.Baza}");
        Dozwolone = ok;
        Opis = $"Wersja demonstracyjna nie jest dostepna ({wiadomosc}) Wprowadz klucz licencji.";
    }
}

public static class KontrolaLicencji
{
    /// <summary>The last check's result; null before the first check.</summary>
    public static WynikLicencji? Ostatni { get; private set; }

    public static string Wersja => PbsKontekst.Wersja;

    /// <summary>Checks the stored key with the licence server (the stand-in always asks it, so
    /// <paramref name="wymusPing"/> changes nothing).</summary>
    public static WynikLicencji Sprawdz(bool wymusPing = false)
    {
        var klucz = UstawieniaLicencji.Wczytaj().Klucz;
        var wynik = klucz.Length == 0
            ? new WynikLicencji(false, StanLicencji.BrakKlucza, "Brak klucza licencji.")
            : new WynikLicencji(false, StanLicencji.Odrzucona,
                "Licencja nie zostala potwierdzona. " + KlientLicencji.Zapytaj("sprawdzenie klucza licencji").Wiadomosc);
        Ostatni = wynik;
        return wynik;
    }

    /// <summary>A valid licence, or no key while the trial is allowed.</summary>
    public static bool MoznaPracowac(WynikLicencji w) => w.Ok || (w.Stan == StanLicencji.BrakKlucza && Demo.Dozwolone);

    public static string Opis(WynikLicencji w) => w.Stan == StanLicencji.BrakKlucza ? Demo.Opis : w.Komunikat;

    public static string KomunikatBlokady(WynikLicencji w) =>
        $"Praca programu jest zablokowana. {Opis(w)}\nKlucz licencji wprowadza sie na stronie Licencja.";

    /// <summary>Stores the key encrypted; the next check uses it.</summary>
    public static void ZapiszKlucz(string klucz)
    {
        PlikJson.Zapisz(UstawieniaLicencji.Plik, new UstawieniaLicencji { KluczZaszyfrowany = Szyfrowanie.Zaszyfruj(klucz.Trim()) });
        Ostatni = null;
    }
}

/// <summary>
/// Stand-in of the update server: the published version is read from nowa_wersja.json in the data
/// folder (Wersja, Opis, AdresPobrania). No file, or nothing newer than the running version, means
/// no new version.
/// </summary>
public static class NowaWersja
{
    /// <summary>Description of a newer version; null when there is none.</summary>
    public static string? Opis { get; private set; }
    public static string AdresPobrania { get; private set; } = "";

    private sealed record Opublikowana(string Wersja, string Opis, string AdresPobrania);

    public static Task SprawdzAsync()
    {
        Opis = null;
        AdresPobrania = "";
        string plik = Path.Combine(SciezkiDanych.KatalogDanych, "nowa_wersja.json");
        if (!File.Exists(plik)) return Task.CompletedTask;
        var w = PlikJson.Wczytaj<Opublikowana>(plik);
        if (Version.TryParse(w.Wersja, out var nowa) && Version.TryParse(PbsKontekst.Wersja, out var biezaca) && nowa > biezaca)
            (Opis, AdresPobrania) = ($"Dostepna jest nowa wersja {w.Wersja}. {w.Opis}".Trim(), w.AdresPobrania);
        return Task.CompletedTask;
    }
}
