/*
 * Runs Program.Main with an import command and checks that a refused licence returns exit code 2.
 * The blocking message must appear both on standard error and in the one application log under
 * "logi" in the test's data folder.
 */
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Licencja;
using Xunit;

namespace GratyfikantNexoRcp.Tests;

/// <summary>The start: command-line verbs behind the licence check.</summary>
public sealed class StartTesty : IDisposable
{
    private readonly string _katalog = Path.Combine(Path.GetTempPath(), "StartTesty_" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _bledy = new();
    private readonly TextWriter _stderr = Console.Error;

    public StartTesty()
    {
        SciezkiDanych.KatalogDanych = Directory.CreateDirectory(_katalog).FullName;
        // Standard error is redirected to _bledy so the message can be read, and Dispose puts the
        // original writer back.
        Console.SetError(_bledy);
    }

    public void Dispose()
    {
        Console.SetError(_stderr);
        Directory.Delete(_katalog, true);
    }

    [Fact]
    public void Polecenie_LicencjaOdmawia_Kod2()
    {
        Assert.Equal(2, Program.Main(["import", "--plik", "x.csv", "--od", "2026-03-01"]));
        var komunikat = KontrolaLicencji.KomunikatBlokady(KontrolaLicencji.Ostatni!);
        Assert.Contains(komunikat, _bledy.ToString());
        var log = Directory.GetFiles(Path.Combine(_katalog, "logi"), "aplikacja_*.log", SearchOption.AllDirectories);
        Assert.Contains(komunikat, File.ReadAllText(Assert.Single(log)));
    }
}
