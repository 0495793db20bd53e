namespace GratyfikantNexoRcp.Import;

/// <summary>
/// Arkusz raportu przed zapisem do pliku .xlsx: nazwa, naglowki i szerokosci kolumn oraz wiersze
/// z kolorami.
/// </summary>
internal sealed class ArkuszXlsx
{
    public ArkuszXlsx(string nazwa, string[] kolumny, double[] szerokosci)
    {
        Nazwa = nazwa;
        Kolumny = kolumny;
        Szerokosci = szerokosci;
    }

    public string Nazwa { get; }

    /// <summary>Naglowki kolumn (pierwszy wiersz arkusza); pusta lista - arkusz bez naglowka.</summary>
    public string[] Kolumny { get; }

    /// <summary>Szerokosci kolejnych kolumn w znakach.</summary>
    public double[] Szerokosci { get; }

    /// <summary>Wiersz naglowka z filtrem (arkusz jako tabela).</summary>
    public bool Tabela { get; init; } = true;

    public List<(KolorWiersza Kolor, bool Pogrubiony, object?[] Wartosci)> Wiersze { get; } = new();

    /// <summary>
    /// Dodaje wiersz w podanym kolorze. Daty i liczby zostaja datami i liczbami, null - pusta
    /// komorka; bez wartosci - pusty wiersz.
    /// </summary>
    public void Dodaj(KolorWiersza kolor, params object?[] wartosci) => Wiersze.Add((kolor, false, wartosci));

    /// <summary>Dodaje pogrubiony wiersz bez koloru (tytul lub naglowek czesci arkusza).</summary>
    public void DodajPogrubiony(params object?[] wartosci) => Wiersze.Add((KolorWiersza.Brak, true, wartosci));
}
