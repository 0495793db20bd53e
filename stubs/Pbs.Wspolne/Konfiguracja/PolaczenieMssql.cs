// Stand-in for the maker's shared library (Pbs.Wspolne): the SQL Server connection settings.
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace Pbs.Wspolne.Konfiguracja;

/// <summary>Connection to the ERP database, stored as JSON in polaczenie_mssql.json. Passwords are
/// kept encrypted (Szyfrowanie).</summary>
public sealed class PolaczenieMssql
{
    public string Serwer { get; set; } = "";
    public string Baza { get; set; } = "";
    public bool AutentykacjaWindows { get; set; }
    public string Login { get; set; } = "";
    public string HasloZaszyfrowane { get; set; } = "";
    public bool SzyfrujPolaczenie { get; set; }
    public bool UfajCertyfikatowiSerwera { get; set; }
    public int LimitCzasuPolaczeniaSek { get; set; } = 15;
    public string OperatorNexo { get; set; } = "";
    public string OperatorNexoId { get; set; } = "";
    public string OperatorNexoNazwa { get; set; } = "";
    public string HasloOperatoraNexoZaszyfrowane { get; set; } = "";
    public string KatalogKopiiBibliotekNexo { get; set; } = "";
    public string KatalogSdkNexo { get; set; } = "";

    /// <summary>True when nothing is missing to connect (Waliduj finds nothing).</summary>
    [JsonIgnore]
    public bool JestUzupelnione => Waliduj().Count == 0;

    /// <summary>The operator as shown to the user, e.g. "Jan Kowalski (jkowalski)".</summary>
    [JsonIgnore]
    public string OpisOperatora =>
        OperatorNexo.Length == 0 ? "(nie wybrano)"
        : OperatorNexoNazwa.Length == 0 || OperatorNexoNazwa == OperatorNexo ? OperatorNexo
        : $"{OperatorNexoNazwa} ({OperatorNexo})";

    /// <summary>Connection string parameters; the SQL password is decrypted here.</summary>
    public SqlConnectionStringBuilder ZbudujParametry()
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Serwer,
            InitialCatalog = Baza,
            IntegratedSecurity = AutentykacjaWindows,
            Encrypt = SzyfrujPolaczenie ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = UfajCertyfikatowiSerwera,
            ConnectTimeout = LimitCzasuPolaczeniaSek,
        };
        if (!AutentykacjaWindows)
        {
            b.UserID = Login;
            b.Password = Szyfrowanie.Odszyfruj(HasloZaszyfrowane);
        }
        return b;
    }

    /// <summary>Trims the texts and keeps the timeout within 5-300 seconds.</summary>
    public void Uporzadkuj()
    {
        Serwer = Serwer.Trim();
        Baza = Baza.Trim();
        Login = Login.Trim();
        OperatorNexo = OperatorNexo.Trim();
        OperatorNexoId = OperatorNexoId.Trim();
        OperatorNexoNazwa = OperatorNexoNazwa.Trim();
        KatalogKopiiBibliotekNexo = KatalogKopiiBibliotekNexo.Trim();
        KatalogSdkNexo = KatalogSdkNexo.Trim();
        LimitCzasuPolaczeniaSek = Math.Clamp(LimitCzasuPolaczeniaSek, 5, 300);
    }

    /// <summary>What is missing to connect; empty when complete.</summary>
    public List<string> Waliduj()
    {
        var bledy = new List<string>();
        if (string.IsNullOrWhiteSpace(Serwer)) bledy.Add("Nie podano serwera SQL.");
        if (string.IsNullOrWhiteSpace(Baza)) bledy.Add("Nie wybrano bazy danych.");
        if (!AutentykacjaWindows && string.IsNullOrWhiteSpace(Login)) bledy.Add("Nie podano loginu SQL.");
        return bledy;
    }
}
