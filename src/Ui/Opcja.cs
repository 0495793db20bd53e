namespace GratyfikantNexoRcp.Ui;

/// <summary>Pozycja listy wyboru: wartosc z opisem pokazywanym na ekranie.</summary>
public sealed record Opcja<T>(T Wartosc, string Opis)
{
    /// <summary>
    /// Controls without DisplayMemberPath still show the description.
    /// </summary>
    public override string ToString() => Opis;
}
