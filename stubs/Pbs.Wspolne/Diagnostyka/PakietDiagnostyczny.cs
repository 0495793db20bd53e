// Stand-in for the maker's shared library (Pbs.Wspolne): the diagnostic package and the ERP's
// diagnostic tool.
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Licencja;
using Pbs.Wspolne.Logi;
using Pbs.Wspolne.Sfera;

namespace Pbs.Wspolne.Diagnostyka;

public static class PakietDiagnostyczny
{
    public static string ProponowanaNazwa() => $"{PbsKontekst.Aplikacja.Nazwa}_diagnostyka_{DateTime.Now:yyyy-MM-dd_HHmm}.zip";

    /// <summary>ZIP of the logs and the configuration (passwords and the licence key left out)
    /// with a short system summary.</summary>
    public static void Utworz(string sciezka, Action<string> postep)
    {
        using var zip = new ZipArchive(new FileStream(sciezka, FileMode.Create), ZipArchiveMode.Create);
        postep("Zbieranie dziennikow...");
        foreach (var plik in Pliki(SciezkiDanych.KatalogLogow))
            Dodaj(zip, "logi/" + Path.GetRelativePath(SciezkiDanych.KatalogLogow, plik), Czytaj(plik));
        postep("Zbieranie konfiguracji...");
        foreach (var plik in Pliki(SciezkiDanych.KatalogKonfiguracji))
        {
            if (Path.GetFileName(plik).StartsWith("licencja.json", StringComparison.OrdinalIgnoreCase)) continue;
            var tekst = BezHasel(Czytaj(plik));
            if (tekst is not null)
                Dodaj(zip, "konfiguracja/" + Path.GetRelativePath(SciezkiDanych.KatalogKonfiguracji, plik), tekst);
        }
        postep("Opis systemu...");
        Dodaj(zip, "system.txt", Podsumowanie());
        postep("Zapisywanie pakietu...");
    }

    private static IEnumerable<string> Pliki(string katalog) =>
        Directory.Exists(katalog) ? Directory.EnumerateFiles(katalog, "*", SearchOption.AllDirectories) : [];

    // Logs may still be open for writing.
    private static string Czytaj(string plik)
    {
        using var czytnik = new StreamReader(new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return czytnik.ReadToEnd();
    }

    private static void Dodaj(ZipArchive zip, string nazwa, string tekst)
    {
        using var pisarz = new StreamWriter(zip.CreateEntry(nazwa.Replace('\\', '/')).Open());
        pisarz.Write(tekst);
    }

    /// <summary>JSON with every "Haslo" value blanked; a file that is not JSON is left out when it
    /// mentions a password.</summary>
    private static string? BezHasel(string tekst)
    {
        JsonNode? wezel;
        try { wezel = JsonNode.Parse(tekst); }
        catch (JsonException) { return tekst.Contains("haslo", StringComparison.OrdinalIgnoreCase) ? null : tekst; }
        Wyczysc(wezel);
        return wezel?.ToJsonString(PlikJson.Opcje) ?? tekst;

        static void Wyczysc(JsonNode? w)
        {
            if (w is JsonObject o)
                foreach (var nazwa in o.Select(p => p.Key).ToList())
                    if (nazwa.Contains("Haslo", StringComparison.OrdinalIgnoreCase))
                        o[nazwa] = string.IsNullOrEmpty(o[nazwa]?.ToString()) ? "(puste)" : "(ukryte)";
                    else Wyczysc(o[nazwa]);
            else if (w is JsonArray t)
                foreach (var e in t) Wyczysc(e);
        }
    }

    private static string Podsumowanie()
    {
        var c = PbsKontekst.Aplikacja.Polaczenie();
        return $"""
            Program: {PbsKontekst.Aplikacja.Nazwa} {PbsKontekst.Wersja}
            Utworzono: {DateTime.Now:yyyy-MM-dd HH:mm:ss}
            {Dziennik.Kontekst()}
            System: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), .NET {Environment.Version}
            Katalog programu: {SciezkiDanych.KatalogAplikacji}
            Katalog danych: {SciezkiDanych.KatalogDanych}
            Serwer SQL: {c.Serwer}, baza: {c.Baza}, logowanie: {(c.AutentykacjaWindows ? "Windows" : "SQL " + c.Login)}, operator: {c.OpisOperatora}
            Licencja: {(KontrolaLicencji.Ostatni is { } l ? KontrolaLicencji.Opis(l) : "nie sprawdzono")}

            {BibliotekiNexo.Diagnoza(c)}
            """;
    }
}

/// <summary>The ERP's diagnostic tool in KatalogSdkNexo.</summary>
public static class NarzedzieDiagnostyczne
{
    /// <summary>Path of the tool (an exe with "Diagnost" in its name), or null.</summary>
    public static string? Znajdz()
    {
        var katalog = PbsKontekst.Aplikacja.Polaczenie().KatalogSdkNexo;
        return Directory.Exists(katalog) ? Directory.EnumerateFiles(katalog, "*Diagnost*.exe").FirstOrDefault() : null;
    }

    public static void UruchomOkno()
    {
        var plik = Znajdz() ?? throw new InvalidOperationException("Nie znaleziono narzedzia diagnostycznego w katalogu SDK nexo.");
        Process.Start(new ProcessStartInfo(plik) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(plik)! });
    }
}
