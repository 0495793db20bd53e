namespace GratyfikantNexoRcp.Ui;

/// <summary>Strona okna glownego.</summary>
public interface IStrona
{
    /// <summary>Odswieza strone po wejsciu na nia i po zmianie konfiguracji.</summary>
    void Odswiez();

    /// <summary>
    /// Czy mozna przejsc na inna strone. Pages that do not implement it get the default, which
    /// always allows leaving.
    /// </summary>
    public bool MoznaOpuscic() => true;
}
