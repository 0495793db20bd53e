// Stand-in for the maker's shared library (Pbs.Wspolne): check of the ERP's SDK libraries.
using System.Diagnostics;
using System.Text;
using Pbs.Wspolne.Konfiguracja;

namespace Pbs.Wspolne.Sfera;

public static class BibliotekiNexo
{
    /// <summary>What the SDK folder and the library copy folder hold: found or not, the InsERT*.dll
    /// files and their versions.</summary>
    public static string Diagnoza(PolaczenieMssql polaczenie)
    {
        var opis = new StringBuilder();
        Opisz(opis, "Katalog SDK nexo", polaczenie.KatalogSdkNexo);
        Opisz(opis, "Katalog kopii bibliotek nexo", polaczenie.KatalogKopiiBibliotekNexo);
        return opis.ToString();
    }

    private static void Opisz(StringBuilder opis, string nazwa, string katalog)
    {
        if (string.IsNullOrWhiteSpace(katalog)) { opis.AppendLine($"{nazwa}: nie wskazano."); return; }
        if (!Directory.Exists(katalog)) { opis.AppendLine($"{nazwa}: nie znaleziono katalogu {katalog}."); return; }
        var pliki = Directory.GetFiles(katalog, "InsERT*.dll").Order(StringComparer.OrdinalIgnoreCase).ToList();
        opis.AppendLine($"{nazwa}: {katalog} - bibliotek InsERT*.dll: {pliki.Count}");
        foreach (var plik in pliki)
            opis.AppendLine($"  {Path.GetFileName(plik)} {FileVersionInfo.GetVersionInfo(plik).FileVersion ?? "(brak wersji)"}");
    }
}
