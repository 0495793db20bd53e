/*
 * Describes the column layout of the RCP settlement file. Each KolumnaPliku holds a column's
 * position, its code, its width and a text description. UkladZeSpecyfikacji builds the full layout
 * of 18 columns, numbered 1 to 18 in file order. The time columns (8 to 17) are minutes, each 5
 * wide, and column 18 carries the RCP absence code.
 */
using System.Collections.Generic;

namespace GratyfikantNexoRcp.Konfiguracja
{
    /// <summary>Kolumna układu pliku rozliczeniowego RCP.</summary>
    public sealed class KolumnaPliku
    {
        public int Numer { get; set; }
        public string Kod { get; set; } = "";
        public int Szerokosc { get; set; }
        public string Opis { get; set; } = "";

        /// <summary>
        /// Gives the text shown for a column in lists, for example "2 - Nazwisko" for the surname
        /// column.
        /// </summary>
        public override string ToString() => $"{Numer} - {Opis}";

        /// <summary>
        /// Builds a new list on every call, so a caller can edit or reorder its copy without
        /// changing the layout other callers get. Column 5's code is the date pattern "DD.MM.YYYY"
        /// rather than a single letter, and its width of 10 equals that pattern's length.
        /// </summary>
        public static List<KolumnaPliku> UkladZeSpecyfikacji() =>
        [
            new KolumnaPliku { Numer = 1, Kod = "U", Szerokosc = 4, Opis = "Numer ID pracownika w RCP" },
            new KolumnaPliku { Numer = 2, Kod = "N", Szerokosc = 32, Opis = "Nazwisko" },
            new KolumnaPliku { Numer = 3, Kod = "I", Szerokosc = 30, Opis = "Imie" },
            new KolumnaPliku { Numer = 4, Kod = "k", Szerokosc = 10, Opis = "Numer karty" },
            new KolumnaPliku { Numer = 5, Kod = "DD.MM.YYYY", Szerokosc = 10, Opis = "Data dnia rozliczeniowego" },
            new KolumnaPliku { Numer = 6, Kod = "e", Szerokosc = 19, Opis = "Data i godzina wejscia" },
            new KolumnaPliku { Numer = 7, Kod = "y", Szerokosc = 19, Opis = "Data i godzina wyjscia" },
            new KolumnaPliku { Numer = 8, Kod = "p", Szerokosc = 5, Opis = "Czas pracy zaliczony (min)" },
            new KolumnaPliku { Numer = 9, Kod = "r", Szerokosc = 5, Opis = "Czas rzeczywisty - obecnosc (min)" },
            new KolumnaPliku { Numer = 10, Kod = "n", Szerokosc = 5, Opis = "Czas nominalny - norma dnia (min)" },
            new KolumnaPliku { Numer = 11, Kod = "w", Szerokosc = 5, Opis = "Czas przerw (min)" },
            new KolumnaPliku { Numer = 12, Kod = "l", Szerokosc = 5, Opis = "Czas wyjsc sluzbowych (min)" },
            new KolumnaPliku { Numer = 13, Kod = "t", Szerokosc = 5, Opis = "Czas wyjsc prywatnych (min)" },
            new KolumnaPliku { Numer = 14, Kod = "s", Szerokosc = 5, Opis = "Czas spoznien (min)" },
            new KolumnaPliku { Numer = 15, Kod = "1", Szerokosc = 5, Opis = "Nadgodziny \"setki\" 100% (min)" },
            new KolumnaPliku { Numer = 16, Kod = "2", Szerokosc = 5, Opis = "Nadgodziny \"dwudziestki\" (min)" },
            new KolumnaPliku { Numer = 17, Kod = "5", Szerokosc = 5, Opis = "Nadgodziny \"piecdziesiatki\" 50% (min)" },
            new KolumnaPliku { Numer = 18, Kod = "a", Szerokosc = 5, Opis = "Absencja - kod z RCP (00000 = brak)" },
        ];
    }
}
