// Shared test environment: a fresh temporary folder holding the program's data folder and the databases of
// the stand-in of the ERP's SQL Server (SerwerNexo, started on a free port), and the program's connection
// pointing at it (Program.Polaczenie, operator ADMIN).
using GratyfikantNexoRcp.Konfiguracja;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne;
using Pbs.Wspolne.Konfiguracja;
using SerwerNexo;

namespace GratyfikantNexoRcp.Tests;

public sealed class Srodowisko : IDisposable
{
    /// <summary>Id of the demo operator ADMIN (no password).</summary>
    public const string IdOperatora = "11111111-1111-1111-1111-111111111111";

    public string Katalog { get; } = Path.Combine(Path.GetTempPath(), "GratyfikantTesty_" + Guid.NewGuid().ToString("N"));
    public Serwer Serwer { get; }
    public PolaczenieMssql Polaczenie { get; }

    public Srodowisko()
    {
        SciezkiDanych.KatalogDanych = Path.Combine(Katalog, "dane");
        Directory.CreateDirectory(SciezkiDanych.KatalogDanych);
        Serwer = Serwer.Uruchom(0, Path.Combine(Katalog, "sql"));
        Polaczenie = new PolaczenieMssql
        {
            Serwer = $"127.0.0.1,{Serwer.Port}", Baza = "Nexo_Demo", Login = "sa", HasloZaszyfrowane = "",
            SzyfrujPolaczenie = false, OperatorNexo = "ADMIN", OperatorNexoId = IdOperatora, OperatorNexoNazwa = "Administrator",
        };
        PbsKontekst.Aplikacja = new KontekstAplikacji("GratyfikantNexoRcp", "GratyfikantNexoRcp", () => Program.Polaczenie);
        Program.Polaczenie = Polaczenie;
        Program.Parametry = new ParametryImportu();
    }

    /// <summary>A copy of the connection with changes, e.g. another database or login.</summary>
    public PolaczenieMssql Kopia(Action<PolaczenieMssql> zmiana)
    {
        var p = PlikJson.Kopia(Polaczenie);
        zmiana(p);
        return p;
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        Serwer.Dispose();
        try { Directory.Delete(Katalog, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
