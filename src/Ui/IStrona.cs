namespace GratyfikantNexoRcp.Ui;

/// <summary>Strona okna glownego.</summary>
public interface IStrona
{
    /// <summary>
    /// Pages that do not implement MoznaOpuscic get the default, which always allows leaving.
    /// </summary>
    void Odswiez();

    /// <summary>Czy mozna przejsc na inna strone.</summary>
    public bool MoznaOpuscic() => true;
}
