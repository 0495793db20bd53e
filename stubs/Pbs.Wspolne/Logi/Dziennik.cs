// Stand-in for the maker's shared library (Pbs.Wspolne): the program's logs.
using System.Diagnostics;
using System.Text.Json;
using Pbs.Wspolne.Konfiguracja;

namespace Pbs.Wspolne.Logi;

public enum PoziomLogu { Informacja, Ostrzezenie, Blad }

/// <summary>A log channel: a folder under KatalogLogow. A monthly channel writes to
/// {nazwa}_yyyy-MM.log; any other gets a new file for every session (run).</summary>
public sealed record KanalLogu(string Nazwa, bool Miesieczny)
{
    public static readonly KanalLogu Aplikacja = new("aplikacja", true);
    public static readonly KanalLogu ZmianyKonfiguracji = new("zmiany_konfiguracji", true);
}

public static class Dziennik
{
    // One lock for every write, so lines of parallel threads never mix.
    private static readonly object Blokada = new();

    public static string Katalog(KanalLogu kanal) => Path.Combine(SciezkiDanych.KatalogLogow, kanal.Nazwa);

    /// <summary>One entry with time and level.</summary>
    public static void Wpis(KanalLogu kanal, PoziomLogu poziom, string tekst) =>
        Dopisz(PlikKanalu(kanal), Linia(poziom, tekst));

    /// <summary>Text written as it is (e.g. a block of changes).</summary>
    public static void Blok(KanalLogu kanal, string tekst) =>
        Dopisz(PlikKanalu(kanal), tekst.EndsWith('\n') ? tekst : tekst + Environment.NewLine);

    /// <summary>Starts a session: on a monthly channel its entries go to the month's file, on any
    /// other to a new file.</summary>
    public static SesjaLogu RozpocznijSesje(KanalLogu kanal, string tytul)
    {
        string sciezka;
        lock (Blokada)
        {
            sciezka = PlikKanalu(kanal);
            if (!kanal.Miesieczny)
            {
                // Two runs in the same second get separate files.
                var bazowa = sciezka[..^4];
                for (int i = 2; File.Exists(sciezka); i++) sciezka = $"{bazowa}_{i}.log";
            }
            Dopisz(sciezka, Linia(PoziomLogu.Informacja, $"=== START: {tytul} | {Kontekst()}"));
        }
        return new SesjaLogu(sciezka, tytul);
    }

    /// <summary>Who and where: user, machine and program version.</summary>
    public static string Kontekst() =>
        $"uzytkownik {Environment.UserDomainName}\\{Environment.UserName}, komputer {Environment.MachineName}, wersja {PbsKontekst.Wersja}";

    /// <summary>Deletes log files not written for more than <paramref name="dni"/> days; returns how many.</summary>
    public static int UsunStare(int dni)
    {
        if (!Directory.Exists(SciezkiDanych.KatalogLogow)) return 0;
        var granica = DateTime.Now.AddDays(-dni);
        int usuniete = 0;
        foreach (var plik in Directory.EnumerateFiles(SciezkiDanych.KatalogLogow, "*.log", SearchOption.AllDirectories))
        {
            try
            {
                if (File.GetLastWriteTime(plik) >= granica) continue;
                File.Delete(plik);
                usuniete++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file in use stays until the next start.
            }
        }
        return usuniete;
    }

    internal static string Linia(PoziomLogu poziom, string tekst) =>
        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{poziom.ToString().ToUpperInvariant()}] {tekst}{Environment.NewLine}";

    internal static void Dopisz(string sciezka, string tekst)
    {
        lock (Blokada)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sciezka)!);
            File.AppendAllText(sciezka, tekst);
        }
    }

    private static string PlikKanalu(KanalLogu kanal) => Path.Combine(Katalog(kanal),
        kanal.Miesieczny ? $"{kanal.Nazwa}_{DateTime.Now:yyyy-MM}.log" : $"{kanal.Nazwa}_{DateTime.Now:yyyy-MM-dd_HHmmss}.log");
}

/// <summary>A run's log; Dispose writes its end.</summary>
public sealed class SesjaLogu : IDisposable
{
    private readonly string _tytul;
    private readonly Stopwatch _czas = Stopwatch.StartNew();
    private bool _zamknieta;

    internal SesjaLogu(string sciezka, string tytul)
    {
        Sciezka = sciezka;
        _tytul = tytul;
    }

    public string Sciezka { get; }

    public void Info(string tekst) => Pisz(PoziomLogu.Informacja, tekst);
    public void Ostrzezenie(string tekst) => Pisz(PoziomLogu.Ostrzezenie, tekst);
    public void Blad(string tekst) => Pisz(PoziomLogu.Blad, tekst);

    /// <summary>Writes the run's parameters as JSON.</summary>
    public void ZapiszParametry(object parametry) =>
        Pisz(PoziomLogu.Informacja, "Parametry:" + Environment.NewLine + JsonSerializer.Serialize(parametry, parametry.GetType(), PlikJson.Opcje));

    public void Dispose()
    {
        if (_zamknieta) return;
        _zamknieta = true;
        Pisz(PoziomLogu.Informacja, $"=== KONIEC: {_tytul} ({_czas.Elapsed.TotalSeconds:0.0} s)");
    }

    private void Pisz(PoziomLogu poziom, string tekst) => Dziennik.Dopisz(Sciezka, Dziennik.Linia(poziom, tekst));
}
