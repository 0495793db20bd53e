using GratyfikantNexoRcp.Konfiguracja;
using GratyfikantNexoRcp.Import;

namespace GratyfikantNexoRcp.Ui;

/// <summary>
/// Slowniki pokazywane uzytkownikowi. Wartosciom ustawien przypisany jest opis
/// po polsku, ktory pokazuja listy wyboru i raport.
/// </summary>
public static class Opisy
{
    /// <summary>
    /// First throws if the value has no entry in ZrodlaGodzin, so every ZrodloGodzin member needs
    /// an entry there.
    /// </summary>
    public static string Opis(ZrodloGodzin z) =>
        ZrodlaGodzin.First(o => o.Wartosc == z).Opis;

    public static string Etap(EtapImportu e) => e switch
    {
        EtapImportu.Plik => "plik",
        EtapImportu.Pracownik => "pracownik",
        EtapImportu.Odbicia => "odbicia",
        EtapImportu.Umowa => "umowa/kalendarz",
        EtapImportu.Ewidencja => "ewidencja",
        EtapImportu.Tolerancja => "tolerancja",
        EtapImportu.Sfera => "Sfera",
        EtapImportu.Zapis => "zapis",
        _ => e.ToString(),
    };

    /// <summary>
    /// Matching is exact and case-sensitive. An unknown label falls back to WejscieWyjscie instead
    /// of failing.
    /// </summary>
    public static ZrodloGodzin ZrodloZOpisu(string opis) =>
        ZrodlaGodzin.FirstOrDefault(o => o.Opis == opis)?.Wartosc ?? ZrodloGodzin.WejscieWyjscie;

    // --- kolekcje do list wyboru ---

    public static readonly Opcja<ZrodloGodzin>[] ZrodlaGodzin =
    [
        new(ZrodloGodzin.WejscieWyjscie, "od wejscia do wyjscia"),
        new(ZrodloGodzin.RozpoczecieZakonczeniePracy, "od rozpoczecia do zakonczenia pracy"),
    ];

    public static readonly Opcja<OkresImportu>[] OkresyImportu =
    [
        new(OkresImportu.PoprzedniMiesiac, "poprzedni miesiac"),
        new(OkresImportu.BiezacyMiesiac, "biezacy miesiac"),
        new(OkresImportu.CalyPlik, "caly okres z pliku"),
    ];

    public static readonly Opcja<IstniejacyWpisEcp>[] IstniejaceWpisy =
    [
        new(IstniejacyWpisEcp.Pomin, "pomin dzien i pokaz w raporcie"),
        new(IstniejacyWpisEcp.Nadpisz, "nadpisz danymi z RCP"),
    ];

    public static readonly string[] Kodowania = ["auto", "windows-1250", "utf-8", "iso-8859-2", "ibm852", "utf-16"];

#if WINDOWS
    // --- pomocnicze dla comboboxow ---

    public static void Wypelnij<T>(System.Windows.Controls.ComboBox lista,
        IEnumerable<Opcja<T>> opcje, T wybrana)
    {
        var listaOpcji = opcje.ToArray();
        lista.ItemsSource = listaOpcji;
        lista.DisplayMemberPath = nameof(Opcja<ZrodloGodzin>.Opis);
        // If wybrana matches no option, the first option is selected. With an empty list the
        // selection stays null.
        lista.SelectedItem = listaOpcji.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Wartosc, wybrana))
            ?? listaOpcji.FirstOrDefault();
    }

    /// <summary>
    /// Throws if nothing is selected or the items are Opcja of another type, so use the same T as
    /// in Wypelnij.
    /// </summary>
    public static T Wybrana<T>(System.Windows.Controls.ComboBox lista) =>
        ((Opcja<T>)lista.SelectedItem).Wartosc;
#endif
}
