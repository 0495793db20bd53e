/*
 * Reads the company tax ID (NIP) from the NEXO database for licence checks and caches it per
 * server and database pair. The shared lock guards the cache, so the query runs at most once per
 * database while it keeps succeeding. Any value read is passed through Normalizuj, so callers get
 * only ten bare digits or null.
 */
namespace GratyfikantNexoRcp.Licencja;

using Microsoft.Data.SqlClient;
using Pbs.Wspolne.Konfiguracja;
using Pbs.Wspolne.Logi;

/// <summary>
/// NIP podmiotu z bazy NEXO, do sprawdzania licencji.
/// </summary>
public static class NipPodmiotu {
    /// <summary>
    /// Guards _wartosc and _dlaBazy, which are read and written together.
    /// </summary>
    private static readonly object Blokada = new();
    private static string? _wartosc;
    private static string _dlaBazy = "";

    /// <summary>NIP firmy albo null, gdy baza niedostepna. Wynik pamietany per baza.</summary>
    public static string? Odczytaj(PolaczenieMssql polaczenie) {
        if (!polaczenie.JestUzupelnione) return null;
        // The cache key joins server and database, so switching either one forces a new query.
        var klucz = $"{polaczenie.Serwer}|{polaczenie.Baza}";
        lock (Blokada) {
            if (_wartosc is not null && _dlaBazy == klucz) return _wartosc;
            try {
                using var sql = new SqlConnection(polaczenie.ZbudujParametry().ConnectionString);
                sql.Open();
                using var komenda = sql.CreateCommand();
                komenda.CommandTimeout = 15;
                komenda.CommandText = """
                    SELECT TOP 1 p.NIP FROM ModelDanychContainer.Firmy f JOIN ModelDanychContainer.Podmioty p ON p.Id = f.Firma_Podmiot_Id WHERE f.MojaFirma_FormaPrawna IS NOT NULL ORDER BY f.Id
                    """;
                // A missing row, a non-string value or a NIP without exactly ten digits returns
                // null and is not cached, so the next call queries again.
                if (Normalizuj(komenda.ExecuteScalar() as string) is not { } nip) return null;
                _wartosc = nip;
                _dlaBazy = klucz;
                return nip;
            } catch (Exception e) when (e is SqlException or InvalidOperationException) {
            Dziennik.Wpis(KanalLogu.Aplikacja, PoziomLogu.Ostrzezenie, $"Licencja: nie mozna odczytac NIP podmiotu z bazy ({e.GetType().Name}).");
            return null;
            }
        }
    }

    /// <summary>Wyciaga 10 cyfr NIP; prefiks „PL” i ewentualne spacje/myslniki sa dopuszczone.</summary>
    public static string? Normalizuj(string? nip) {
        // Null, empty and whitespace-only input all give null.
        if (string.IsNullOrWhiteSpace(nip)) return null;
        var s = nip.Trim();
        if (s.StartsWith("PL", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        // Non-digits are dropped, so "PL 123-456-78-90" gives "1234567890".
        var cyfry = new string(s.Where(char.IsDigit).ToArray());
        return cyfry.Length == 10 ? cyfry : null;
    }
}
