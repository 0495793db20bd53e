namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>Pozycja listy bibliotek; gotowe sa oznaczone adnotacja „[gotowe]”.</summary>
public sealed record PozycjaBiblioteki(string Nazwa, bool Gotowa) {
    /// <summary>
    /// This text is what the list displays; the marker follows three spaces.
    /// </summary>
    public override string ToString() => Gotowa ? Nazwa + "   [gotowe]" : Nazwa;
}
