// Stand-in for the ERP's SDK: connection data, the connection manager and the session handle.
// Written only from what the program's files call; works on the program's own database through
// Microsoft.Data.SqlClient.
using System.Data;
using System.Security.Cryptography;
using System.Text;
using InsERT.Moria.Kadry.Duze;
using InsERT.Mox.Product;
using Microsoft.Data.SqlClient;

namespace InsERT.Moria.Sfera;

/// <summary>Where and how to connect to the ERP database.</summary>
public sealed class DanePolaczenia
{
    private DanePolaczenia(string serwer, string baza, bool autentykacjaWindows, string? login, string? haslo, bool szyfrowanie)
    {
        Serwer = serwer;
        Baza = baza;
        AutentykacjaWindows = autentykacjaWindows;
        Login = login;
        Haslo = haslo;
        Szyfrowanie = szyfrowanie;
    }

    /// <summary>Version of these libraries.</summary>
    public static string WersjaSfery => typeof(DanePolaczenia).Assembly.GetName().Version?.ToString() ?? "";

    public string Serwer { get; }
    public string Baza { get; }
    public bool AutentykacjaWindows { get; }
    public string? Login { get; }
    internal string? Haslo { get; }
    /// <summary>Whether the connection is encrypted.</summary>
    public bool Szyfrowanie { get; }

    /// <summary>Connection data given in plain text (login and password null with Windows authentication).</summary>
    public static DanePolaczenia Jawne(string serwer, string baza, bool autentykacjaWindows, string? login, string? haslo, bool szyfrowanie)
        => new(serwer, baza, autentykacjaWindows, login, haslo, szyfrowanie);

    internal string CiagPolaczenia()
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Serwer,
            InitialCatalog = Baza,
            IntegratedSecurity = AutentykacjaWindows,
            Encrypt = Szyfrowanie,
            TrustServerCertificate = true,
            ApplicationName = "Sfera",
        };
        if (!AutentykacjaWindows)
        {
            b.UserID = Login ?? "";
            b.Password = Haslo ?? "";
        }
        return b.ConnectionString;
    }
}

/// <summary>Opens sessions on the ERP database.</summary>
public sealed class MenedzerPolaczen
{
    /// <summary>Connects to the database and returns the session handle (no operator logged in yet).</summary>
    public Uchwyt Polacz(DanePolaczenia dane, ProductId produkt)
    {
        var baza = new BazaSfery(dane.CiagPolaczenia());
        try
        {
            // The database must hold the ERP's model: its user table is read once.
            baza.Wiersze("SELECT TOP 1 Id FROM ModelDanychContainer.Uzytkownicy");
        }
        catch (Exception e)
        {
            baza.Dispose();
            throw new InvalidOperationException($"Sfera: nie mozna polaczyc z baza {dane.Baza} na serwerze {dane.Serwer}: {e.Message}", e);
        }
        return new Uchwyt(baza);
    }
}

/// <summary>A session on the ERP database: operator login and access to the business-object sets.</summary>
public sealed class Uchwyt : IDisposable
{
    internal Uchwyt(BazaSfery baza) => Baza = baza;

    internal BazaSfery Baza { get; }
    /// <summary>Id of the logged operator (Uzytkownicy.Id), null before login.</summary>
    internal Guid? ZalogowanyOperator { get; private set; }

    public bool ZalogujOperatora(Guid idUzytkownika, string? haslo)
        => Zaloguj(u => u.Id == idUzytkownika, haslo);

    public bool ZalogujOperatora(string login, string? haslo)
        => Zaloguj(u => string.Equals(u.Login, login?.Trim(), StringComparison.OrdinalIgnoreCase), haslo);

    /// <summary>The set of business objects of the given type (IZapisyWECP, ISumaryczneECP,
    /// IEwidencjaCzasuPracy, IUmowyPracowniczeGr).</summary>
    public T PodajObiektTypu<T>() where T : class
    {
        object obiekt = typeof(T) switch
        {
            var t when t == typeof(IZapisyWECP) => new ZapisyWECP(this),
            var t when t == typeof(ISumaryczneECP) => new SumaryczneECP(this),
            var t when t == typeof(IEwidencjaCzasuPracy) => new EwidencjaCzasuPracy(this),
            var t when t == typeof(IUmowyPracowniczeGr) => new UmowyPracowniczeGr(this),
            _ => throw new NotSupportedException($"Sfera: nieobslugiwany typ obiektow {typeof(T).Name}"),
        };
        return (T)obiekt;
    }

    public void Dispose() => Baza.Dispose();

    /// <summary>Id of the logged operator; saving needs one.</summary>
    internal Guid Operator => ZalogowanyOperator ?? throw new InvalidOperationException("Sfera: nie zalogowano operatora");

    private bool Zaloguj(Func<(Guid Id, string Login), bool> ktory, string? haslo)
    {
        ZalogowanyOperator = null;
        var uzytkownik = Baza.Wiersze("SELECT Id, Login, Ukryty, IsInRecycleBin, HasloSkrot FROM ModelDanychContainer.Uzytkownicy")
            .Select(w => (Id: BazaSfery.Guid(w[0]), Login: (w[1] as string ?? "").Trim(),
                          Ukryty: BazaSfery.Bool(w[2]), Usuniety: BazaSfery.Bool(w[3]), Skrot: w[4] as string))
            .FirstOrDefault(u => ktory((u.Id, u.Login)));
        if (uzytkownik.Login is null || uzytkownik.Ukryty || uzytkownik.Usuniety) return false;
        if (!string.Equals(uzytkownik.Skrot ?? "", Skrot(haslo) ?? "", StringComparison.OrdinalIgnoreCase)) return false;
        ZalogowanyOperator = uzytkownik.Id;
        return true;
    }

    /// <summary>Lowercase hex SHA-256 of the UTF-8 password; null for an empty password.</summary>
    internal static string? Skrot(string? haslo)
        => string.IsNullOrEmpty(haslo) ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(haslo))).ToLowerInvariant();
}

/// <summary>One open connection of a session; every statement takes its values as parameters.</summary>
internal sealed class BazaSfery : IDisposable
{
    private readonly SqlConnection _polaczenie;

    internal BazaSfery(string ciagPolaczenia)
    {
        _polaczenie = new SqlConnection(ciagPolaczenia);
        _polaczenie.Open();
    }

    /// <summary>All rows of a query, DBNull given as null.</summary>
    internal List<object?[]> Wiersze(string sql, params (string Nazwa, object? Wartosc)[] parametry)
    {
        using var komenda = Komenda(sql, parametry);
        using var czytnik = komenda.ExecuteReader();
        var wynik = new List<object?[]>();
        while (czytnik.Read())
        {
            var w = new object?[czytnik.FieldCount];
            for (int i = 0; i < w.Length; i++) w[i] = czytnik.IsDBNull(i) ? null : czytnik.GetValue(i);
            wynik.Add(w);
        }
        return wynik;
    }

    /// <summary>Runs a statement and returns the number of rows it affected.</summary>
    internal int Wykonaj(string sql, params (string Nazwa, object? Wartosc)[] parametry)
    {
        using var komenda = Komenda(sql, parametry);
        return komenda.ExecuteNonQuery();
    }

    /// <summary>Runs an INSERT and returns the new row's identity.</summary>
    internal int Wstaw(string sql, params (string Nazwa, object? Wartosc)[] parametry)
    {
        using var komenda = Komenda(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", parametry);
        return Convert.ToInt32(komenda.ExecuteScalar());
    }

    public void Dispose() => _polaczenie.Dispose();

    private SqlCommand Komenda(string sql, (string Nazwa, object? Wartosc)[] parametry)
    {
        var komenda = new SqlCommand(sql, _polaczenie);
        foreach (var (nazwa, wartosc) in parametry)
        {
            var p = komenda.Parameters.AddWithValue(nazwa, wartosc ?? DBNull.Value);
            if (wartosc is DateTime) p.SqlDbType = SqlDbType.DateTime;
        }
        return komenda;
    }

    internal static int Int(object? v) => Convert.ToInt32(v);
    internal static int? IntN(object? v) => v is null ? null : Convert.ToInt32(v);
    internal static long Long(object? v) => Convert.ToInt64(v);
    internal static byte Byte(object? v) => Convert.ToByte(v);
    internal static bool Bool(object? v) => v is not null && Convert.ToBoolean(v);
    internal static DateTime Data(object? v) => Convert.ToDateTime(v);
    internal static DateTime? DataN(object? v) => v is null ? null : Convert.ToDateTime(v);
    internal static Guid Guid(object? v) => v switch
    {
        System.Guid g => g,
        byte[] b => new System.Guid(b),
        _ => System.Guid.Parse(Convert.ToString(v) ?? ""),
    };
}
