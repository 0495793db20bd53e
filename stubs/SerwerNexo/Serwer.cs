// Stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite): the listener and the
// databases, one SQLite file per database (<name>.db in the data folder) plus an empty master.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SerwerNexo;

public sealed class Serwer : IDisposable
{
    /// <summary>Databases made on start when their file is missing, from the embedded scripts.</summary>
    private static readonly (string Baza, string Skrypt)[] Demo = [("Nexo_Demo", "NexoDemo.sql"), ("Inna", "Inna.sql")];

    private readonly TcpListener nasluch;
    private readonly CancellationTokenSource stop = new();
    private readonly List<(Sesja Sesja, Task Zadanie)> sesje = new();
    private readonly Task petla;

    public int Port { get; }
    public string KatalogDanych { get; }

    /// <summary>@@SERVERNAME.</summary>
    public string Nazwa { get; } = Environment.MachineName.ToUpperInvariant();

    private Serwer(string katalog, int port)
    {
        KatalogDanych = Path.GetFullPath(katalog);
        Directory.CreateDirectory(KatalogDanych);
        foreach (var (baza, skrypt) in Demo) UtworzBaze(baza, skrypt);
        nasluch = new TcpListener(IPAddress.Loopback, port);
        nasluch.Start();
        Port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
        petla = Task.Run(AkceptujAsync);
    }

    /// <summary>Starts listening on 127.0.0.1:port (0 = a free port) over the databases in katalogDanych.</summary>
    public static Serwer Uruchom(int port, string katalogDanych) => new(katalogDanych, port);

    private void UtworzBaze(string baza, string skrypt)
    {
        var plik = Path.Combine(KatalogDanych, baza + ".db");
        if (File.Exists(plik)) return;
        var tymczasowy = plik + ".tmp";
        File.Delete(tymczasowy);
        using (var strumien = Assembly.GetExecutingAssembly().GetManifestResourceStream(skrypt)!)
        using (var czytnik = new StreamReader(strumien))
        using (var c = new SqliteConnection($"Data Source={tymczasowy};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = czytnik.ReadToEnd();
            cmd.ExecuteNonQuery();
        }
        File.Move(tymczasowy, plik);
    }

    private async Task AkceptujAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient klient;
            try { klient = await nasluch.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            klient.NoDelay = true;
            var sesja = new Sesja(this, klient);
            lock (sesje)
            {
                sesje.RemoveAll(s => s.Zadanie.IsCompleted);
                sesje.Add((sesja, Task.Run(() => sesja.ObsluzAsync(stop.Token))));
            }
        }
    }

    /// <summary>Names of the databases: master and the .db files of the data folder, by name.</summary>
    internal List<string> Bazy() =>
        ["master", .. Directory.GetFiles(KatalogDanych, "*.db").Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Where(n => !n.Equals("master", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>The database's name as stored, or null when there is none by that name.</summary>
    internal string? Baza(string nazwa) => Bazy().FirstOrDefault(b => b.Equals(nazwa.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>database_id: 1 for master, 5 on for the files (2-4 are the system databases a real server has).</summary>
    internal long? IdBazy(string nazwa)
    {
        var i = Bazy().FindIndex(b => b.Equals(nazwa.Trim(), StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : i == 0 ? 1 : i + 4;
    }

    /// <summary>Connection string of the database's SQLite file, or the in-memory master.</summary>
    internal string Polaczenie(string baza) =>
        baza.Equals("master", StringComparison.OrdinalIgnoreCase) ? "Data Source=:memory:"
        : $"Data Source={Path.Combine(KatalogDanych, baza + ".db")};Pooling=False";

    /// <summary>The rows of sys.databases (name, database_id, state) as a SQLite subquery.</summary>
    internal string SysDatabases() =>
        "(" + string.Join(" UNION ALL ", Bazy().Select(b => $"SELECT '{b.Replace("'", "''")}' AS name, {IdBazy(b)} AS database_id, 0 AS state")) + ")";

    /// <summary>OBJECT_ID in another database than the session's.</summary>
    internal long? ObiektIdWBazie(string baza, string obiekt, string? typ)
    {
        if (Baza(baza) is not { } nazwa || nazwa == "master") return null;
        using var c = new SqliteConnection(Polaczenie(nazwa) + ";Mode=ReadOnly");
        c.Open();
        return Sesja.ObiektId(c, obiekt, typ);
    }

    public void Dispose()
    {
        stop.Cancel();
        nasluch.Stop();
        Task[] zadania;
        lock (sesje)
        {
            foreach (var (sesja, _) in sesje) sesja.Zamknij();
            zadania = sesje.Select(s => s.Zadanie).ToArray();
        }
        Task.WaitAll(zadania, TimeSpan.FromSeconds(5));
        try { petla.Wait(TimeSpan.FromSeconds(1)); } catch (AggregateException) { }
    }
}
