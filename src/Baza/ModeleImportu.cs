namespace GratyfikantNexoRcp.Baza;

/// <summary>
/// Umowa pracownika - wystarcza do dopasowania pracownika i do podziału według dat.
/// </summary>
public sealed record UmowaNexo(int Id, int PracownikId, byte Typ, string Sygnatura, DateTime Od, DateTime? Do)
{
    /// <summary>Czy umowa obowiązuje w podanym dniu; umowa bez daty końca obowiązuje bezterminowo.</summary>
    public bool ObowiazujeW(DateTime dzien) => Od <= dzien && (Do is null || Do >= dzien);
}

/// <summary>
/// Wpis okresowy przypisany do umowy, obowiązujący od podanej daty.
/// </summary>
public sealed record OkresowyWpis(int UmowaId, DateTime Od, string Nazwa, byte Szczegolowosc);
