// Stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite): the command line.
// dotnet run --project stubs/SerwerNexo -- [--port 14330] [--dane <folder>]
using System.Globalization;

namespace SerwerNexo;

/// <summary>
/// Reads --port and --dane option pairs, starts the server, prints its bound port, then blocks
/// until Ctrl+C or process exit.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var port = 14330;
        var dane = "dane";
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--dane": dane = args[i + 1]; break;
                default: Console.Error.WriteLine($"Nieznana opcja {args[i]}. Uzycie: --port N (0 = wolny) --dane FOLDER"); return 2;
            }
        }
        using var serwer = Serwer.Uruchom(port, dane);
        Console.WriteLine($"SerwerNexo nasluchuje na 127.0.0.1:{serwer.Port} (bazy w {serwer.KatalogDanych}; login sa bez hasla).");
        Console.WriteLine($"Port: {serwer.Port}");
        var koniec = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; koniec.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => koniec.Set();
        koniec.Wait();
        return 0;
    }
}
