using System.Text;

namespace GratyfikantNexoRcp.Import;

/// <summary>Podglad pliku z separatorami na zakladce ustawien: opis zawartosci i propozycja wiersza naglowka.</summary>
internal static class OpisPodgladu
{
    private const int WierszyPodgladu = 5;

    /// <summary>
    /// Indeks (od 0) wiersza pliku z pierwszymi danymi i proponowany wiersz naglowka (od 1, 0 - plik
    /// bez naglowka); oba null, gdy w pliku nie ma wierszy z data i godzina.
    /// </summary>
    /// <param name="surowa">Plik odczytany bez pomijania wierszy i bez naglowka.</param>
    public static (int? PierwszyWierszDanych, int? ProponowanyNaglowek) ProponowanyNaglowek(TrescPliku surowa)
    {
        var poczatek = WykrywaczUkladu.WierszePrzedDanymi(surowa.Wiersze.Select(w => w.Surowy).ToList());
        if (poczatek is not int i) return (null, null);
        // The index counts only non-blank rows; the file's own row number is reported instead.
        // The row just above the data is proposed as the header, since that hides everything
        // before the data.
        return (surowa.Wiersze[i].Nr - 1, i == 0 ? 0 : surowa.Wiersze[i - 1].Nr);
    }

    public static string NazwaSeparatora(char s) => s switch
    {
        '\t' => "tabulator",
        ';' => "srednik (;)",
        ',' => "przecinek (,)",
        '|' => "kreska pionowa (|)",
        _ => $"'{s}'",
    };

    /// <summary>Opis odczytanego pliku: format, naglowek, liczba wierszy i pol oraz pierwsze wiersze danych.</summary>
    public static string Opisz(TrescPliku tresc, string separator)
    {
        var opis = new StringBuilder();
        if (tresc.Arkusz is not null)
            opis.AppendLine($"Plik Excel, arkusz: {tresc.Arkusz}");
        else
        {
            opis.AppendLine($"Kodowanie: {tresc.Kodowanie.Opis}");
            opis.AppendLine($"Separator: {separator}{(tresc.SeparatorRozpoznany ? " (rozpoznany automatycznie)" : "")}");
        }
        opis.AppendLine(tresc.Naglowek is null
            ? "Naglowek: brak (kolumny wskazane numerami)"
            : $"Naglowek: {string.Join(" | ", tresc.Naglowek.Select((n, i) => $"{i + 1}. {n}"))}");
        if (tresc.Wiersze.Count == 0)
            return opis.Append("Po pominietych wierszach nie ma zadnych danych.").ToString();

        var min = tresc.Wiersze.Min(w => w.Pola.Length);
        var max = tresc.Wiersze.Max(w => w.Pola.Length);
        opis.AppendLine($"Wierszy danych: {tresc.Wiersze.Count}, pol w wierszu: {(min == max ? $"{min}" : $"od {min} do {max}")}");
        opis.AppendLine("Pierwsze wiersze:");
        foreach (var w in tresc.Wiersze.Take(WierszyPodgladu))
        {
            var pola = string.Join(" | ", w.Pola.Select(p => p.Trim()));
            opis.AppendLine($"  wiersz {w.Nr}: {(pola.Length > 120 ? pola[..120] + "..." : pola)}");
        }
        return opis.ToString().TrimEnd();
    }
}
