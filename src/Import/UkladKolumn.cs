/*
 * Holds the column index of each of nine imported fields and reports the highest of those indexes.
 */
using System.Linq;

namespace GratyfikantNexoRcp.Import;

internal sealed record UkladKolumn(
    int Id,
    int Data,
    int Wejscie,
    int Wyjscie,
    int Rozpoczecie,
    int Zakonczenie,
    int Absencja,
    int Czas,
    int Nazwisko)
{
    /// <summary>
    /// Takes the maximum over all nine indexes, so indexes 0 through 8 give 8, whatever field holds
    /// it.
    /// </summary>
    public int Najwyzsza =>
        new[]
        {
            Id, Data, Wejscie, Wyjscie, Rozpoczecie, Zakonczenie, Absencja, Czas, Nazwisko
        }.Max();
}
