using System.Text.Json.Serialization;
using ExcelDataReader;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>
/// Reguła działu: źródło godzin, tolerancje spóźnienia/wcześniejszego wyjścia i uwagi.
/// </summary>
public sealed class RegulaDzialu
{
    public string NazwaDzialu { get; set; } = "";
    public ZrodloGodzin ZrodloGodzin { get; set; }
    public string Uwagi { get; set; } = "";

    /// <summary>
    /// A new rule has both tolerances switched on at 15 minutes.
    /// </summary>
    public bool TolerancjaWejscieWlaczona { get; set; } = true;
    public int TolerancjaWejscieMin { get; set; } = 15;
    public bool TolerancjaWyjscieWlaczona { get; set; } = true;
    public int TolerancjaWyjscieMin { get; set; } = 15;
}

/// <summary>
/// Tolerancja wejścia i wyjścia. Liczba minut jest zachowana także
/// przy wyłączonej tolerancji.
/// </summary>
public sealed record UstawieniaTolerancji(
    bool WejscieWlaczone, int WejscieMin, bool WyjscieWlaczone, int WyjscieMin)
{
    /// <summary>
    /// For example, (true, 10, false, 15) gives "wej. 10 min, wyj. wylaczona". A disabled side
    /// hides its minutes but keeps them.
    /// </summary>
    public string Opis() => "wej. "
        + (WejscieWlaczone ? $"{WejscieMin} min" : "wylaczona")
        + ", wyj. "
        + (WyjscieWlaczone ? $"{WyjscieMin} min" : "wylaczona");
}
