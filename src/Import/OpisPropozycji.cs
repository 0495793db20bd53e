using System.Text;

namespace GratyfikantNexoRcp.Import;

/// <summary>Tekst pytania kreatora ustawien pliku: co rozpoznano, watpliwosci i wynik odczytu probnego.</summary>
public static class OpisPropozycji
{
    public static string Pytanie(PropozycjaUstawien p)
    {
        var tekst = new StringBuilder("Program rozpoznal w pliku:\n");
        foreach (var opis in p.Opis) tekst.AppendLine("- " + opis);

        if (p.Watpliwosci.Count > 0)
        {
            tekst.AppendLine().AppendLine("Do sprawdzenia:");
            foreach (var watpliwosc in p.Watpliwosci) tekst.AppendLine("- " + watpliwosc);
        }

        tekst.AppendLine();
        // Without every mandatory column no trial read is made, so the counts are only shown when
        // it produced something.
        if (p.Kompletna || p.Rekordow + p.Odrzuconych > 0)
            tekst.AppendLine($"Odczyt probny z tymi ustawieniami: rekordow {p.Rekordow}, odrzuconych wierszy {p.Odrzuconych}.");
        foreach (var przyklad in p.PrzykladyOdrzuconych) tekst.AppendLine("  " + przyklad);
        if (!p.Kompletna)
            tekst.AppendLine("Ustawienia sa niepelne - po ich przyjeciu uzupelnij brakujace pola recznie.");

        tekst.AppendLine().Append("Przyjac te ustawienia? Zapis nastapi dopiero po kliknieciu Zapisz.");
        return tekst.ToString();
    }
}
