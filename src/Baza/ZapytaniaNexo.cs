/*
 * Reads a SQL Server database that keeps its tables in the ModelDanychContainer schema. It returns
 * program users, per-unit contract counts, the columns of an employee custom-fields table with
 * sample values, and a mapping from an identifier stored in one chosen column of that table to
 * employee ids and names. Each public method builds its own connection string from
 * PolaczenieMssql, opens a fresh SqlConnection and disposes it on return, so the methods share no
 * state and need no call order. Two helpers check a connection: one reports server details and
 * whether the employee table exists, the other connects to master and lists the databases that
 * contain that table.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using Pbs.Wspolne.Konfiguracja;

namespace GratyfikantNexoRcp.Baza;

/// <summary>
/// Odczyt faktycznej struktury bazy nexo. Do okna polaczenia i do zakladki Pobranie.
///
/// Identyfikator do wyplaty (RCP_ID) trzyma kazda firma w wybranej przez
/// siebie kolumnie tabeli Pracownicy_PolaWlasnePracownik_Adv2.
/// </summary>
public static class ZapytaniaNexo
{
    /// <summary>
    /// The name goes into OBJECT_ID as a parameter in the metadata queries and is spliced straight
    /// into SQL text elsewhere; because it is a constant, the splicing only ever inserts this fixed
    /// name.
    /// </summary>
    private const string TabelaPolWlasnychPracownika = "ModelDanychContainer.Pracownicy_PolaWlasnePracownik_Adv2";

    /// <summary>Uzytkownicy programu (lista wyboru).</summary>
    public static async Task<List<UzytkownikNexo>> PobierzUzytkownikowAsync(
        PolaczenieMssql polaczenie, CancellationToken ct = default)
    {
        var wynik = new List<UzytkownikNexo>();

        var cs = polaczenie.ZbudujParametry().ConnectionString;
        await using var con = new SqlConnection(cs);
        await con.OpenAsync(ct);

        // Hidden users and users in the recycle bin are filtered out on the server, and the sort
        // by Nazwa follows the server collation.
        const string sql =
            "SELECT Id, Login, Nazwa " +
            "FROM ModelDanychContainer.Uzytkownicy " +
            "WHERE Ukryty = 0 AND IsInRecycleBin = 0 " +
            "ORDER BY Nazwa";

        await using var cmd = new SqlCommand(sql, con);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        while (await r.ReadAsync(ct))
        {
            // GetGuid expects Id to be a uniqueidentifier, and GetString throws if Login or Nazwa
            // is NULL; both texts are trimmed.
            wynik.Add(new UzytkownikNexo(
                r.GetGuid(0),
                r.GetString(1).Trim(),
                r.GetString(2).Trim()));
        }

        return wynik;
    }

    /// <summary>
    /// Mapowanie RCP_ID (Pracownicy_PolaWlasnePracownik_Adv2.&lt;kolumna&gt;) ->
    /// Pracownicy.Id. <paramref name="kolumna"/> to nazwa kolumny z tej tabeli,
    /// w ktorej firma przechowuje identyfikator do wyplaty.
    /// </summary>
    public static async Task<List<PracownikNexo>> PobierzPracownikowZIdRcpAsync(
        PolaczenieMssql polaczenie,
        string kolumna,
        bool usunZeraWiodace,
        CancellationToken ct = default)
    {
        var cs = polaczenie.ZbudujParametry().ConnectionString;
        await using var con = new SqlConnection(cs);
        await con.OpenAsync(ct);

        // The column's type is looked up in sys.columns before any dynamic SQL is built.
        // TYPE_NAME(user_type_id) gives the alias name for user-defined types, so such a column
        // fails the type check below even if its base type is numeric.
        await using var cmdTypu = new SqlCommand(
            "SELECT TYPE_NAME(user_type_id) FROM sys.columns " +
            "WHERE object_id = OBJECT_ID(@tabela) AND name = @kolumna", con);
        cmdTypu.Parameters.AddWithValue("@tabela", TabelaPolWlasnychPracownika);
        cmdTypu.Parameters.AddWithValue("@kolumna", kolumna);

        // A missing column gives no row, and ExecuteScalarAsync then returns null, which `as
        // string` keeps as null and the throw reports.
        var typKolumny = await cmdTypu.ExecuteScalarAsync(ct) as string
            ?? throw new InvalidOperationException(
                $"W tabeli {TabelaPolWlasnychPracownika} nie ma kolumny {kolumna}.");

        // Kolumny pol wlasnych maja rozne typy; przyjmujemy tylko liczbowe
        // i tekstowe, a wartosc zamieniamy na napis.
        if (typKolumny is not ("int" or "bigint" or "smallint"
            or "decimal" or "nvarchar" or "varchar"))
        {
            // Every type outside the six listed names ends here, including char, nchar, tinyint,
            // numeric, bit and the date and time types.
            throw new InvalidOperationException(
                $"Kolumna {kolumna} ma typ {typKolumny} - nie moze przechowywac ID RCP.");
        }

        var wynik = new List<PracownikNexo>();

        // An identifier cannot be passed as a parameter, so the name is bracketed with each ]
        // doubled. For example, a]b becomes [a]]b] and stays a single identifier.
        var kolumnaSql = "[" + kolumna.Replace("]", "]]") + "]";

        // The CAST to nvarchar(100) lets one GetString read every accepted type; for example, int
        // 42 arrives as "42". The inner joins drop custom-field rows that have no matching
        // employee or person.
        var sql =
            $"SELECT CAST(pw.{kolumnaSql} AS nvarchar(100)), p.Id, o.Nazwisko, o.Imie " +
            $"FROM {TabelaPolWlasnychPracownika} pw " +
            "JOIN ModelDanychContainer.Pracownicy p ON p.Id = pw.Id " +
            "JOIN ModelDanychContainer.Osoby o ON o.Id = p.Osoba_Id " +
            $"WHERE pw.{kolumnaSql} IS NOT NULL";

        await using var cmd = new SqlCommand(sql, con);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        while (await r.ReadAsync(ct))
        {
            // Puste kolumny SQL zwraca jako null, nie pusty lancuch.
            if (r.IsDBNull(0))
                continue;

            // Whatever Normalizuj returns becomes IdRcp, and a null or empty result drops the row.
            // Duplicates are not removed, so one IdRcp can appear for several employees.
            var idRcp = Import.IdentyfikatorPracownika.Normalizuj(r.GetString(0), usunZeraWiodace);
            if (idRcp == null || idRcp.Length == 0)
                continue;

            // GetInt32 expects Pracownicy.Id to be int. Surname and first name become "" when NULL
            // and are trimmed otherwise.
            wynik.Add(new PracownikNexo(
                idRcp,
                r.GetInt32(1),
                r.IsDBNull(2) ? "" : r.GetString(2).Trim(),
                r.IsDBNull(3) ? "" : r.GetString(3).Trim()));
        }

        return wynik;
    }

    /// <summary>
    /// Kolumny tabeli Pracownicy_PolaWlasnePracownik_Adv2.
    /// Pomija Id i TimeStamp i dolacza kilka przykladowych wartosci.
    /// </summary>
    public static async Task<List<KolumnaPolaWlasnego>> PobierzKolumnyPolWlasnychPracownikaAsync(
        PolaczenieMssql polaczenie, CancellationToken ct = default)
    {
        var wynik = new List<KolumnaPolaWlasnego>();

        var cs = polaczenie.ZbudujParametry().ConnectionString;
        await using var con = new SqlConnection(cs);
        await con.OpenAsync(ct);

        var kolumny = new List<(string Nazwa, string Typ)>();

        // Id and TimeStamp are excluded by name, and column_id keeps the declared column order. If
        // the table does not exist, OBJECT_ID yields NULL and the list stays empty.
        const string sqlKolumny =
            "SELECT c.name, TYPE_NAME(c.user_type_id) " +
            "FROM sys.columns c " +
            "WHERE c.object_id = OBJECT_ID(@tabela) AND c.name NOT IN ('Id', 'TimeStamp') " +
            "ORDER BY c.column_id";

        // The block disposes the metadata reader before the per-column queries reuse the
        // connection, which without MARS allows only one open reader at a time.
        await using (var cmd = new SqlCommand(sqlKolumny, con))
        {
            cmd.Parameters.AddWithValue("@tabela", TabelaPolWlasnychPracownika);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                kolumny.Add((r.GetString(0), r.GetString(1)));
        }

        // There is one extra round trip per column, so N columns cost N+1 queries on the same
        // connection.
        foreach (var (nazwa, typ) in kolumny)
        {
            var kol = "[" + nazwa.Replace("]", "]]") + "]";

            // COUNT(col) counts only non-NULL values. The subquery takes up to five distinct
            // non-NULL values, casts each to nvarchar(40) and joins them with ", ". For example,
            // the values 7, 7 and 12 give a count of 3 and samples "7, 12", in no guaranteed
            // order.
            var sql =
                $"SELECT COUNT({kol}), (SELECT STRING_AGG(CAST(w AS nvarchar(40)), ', ') FROM " +
                $"(SELECT DISTINCT TOP 5 {kol} AS w FROM {TabelaPolWlasnychPracownika} WHERE {kol} IS NOT NULL) x) " +
                $"FROM {TabelaPolWlasnychPracownika}";

            await using var cmd = new SqlCommand(sql, con);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // An aggregate without GROUP BY returns exactly one row even for an empty table; there
            // COUNT is 0 and STRING_AGG is NULL, which maps to "".
            await r.ReadAsync(ct);

            wynik.Add(new KolumnaPolaWlasnego(
                nazwa,
                typ,
                r.GetInt32(0),
                r.IsDBNull(1) ? "" : r.GetString(1)));
        }

        return wynik;
    }

    /// <summary>
    /// Holds a success flag plus multi-line text built up line by line during the test.
    /// </summary>
    public sealed record WynikTestu(bool Powodzenie, string Opis);

    /// <summary>Test polaczenia: zaloguj sie i sprawdz czy jest tabela Pracownicy.</summary>
    public static async Task<WynikTestu> TestujPolaczenieAsync(
        PolaczenieMssql polaczenie, CancellationToken ct = default)
    {
        var opis = new StringBuilder();

        // Only SqlException and InvalidOperationException become a failed result, with any lines
        // already written kept in front of the message. Other exceptions, such as
        // OperationCanceledException from ct, reach the caller.
        try
        {
            var cs = polaczenie.ZbudujParametry().ConnectionString;
            await using var con = new SqlConnection(cs);
            await con.OpenAsync(ct);

            // A single row returns server name, version, edition, current database, login and a
            // 0/1 flag for the employee table in the current database.
            const string sql =
                "SELECT @@SERVERNAME, " +
                "       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)), " +
                "       CAST(SERVERPROPERTY('Edition') AS nvarchar(100)), " +
                "       DB_NAME(), " +
                "       SUSER_SNAME(), " +
                "       CASE WHEN OBJECT_ID(N'ModelDanychContainer.Pracownicy') IS NULL THEN 0 ELSE 1 END";

            await using var cmd = new SqlCommand(sql, con);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);

            opis.AppendLine($"Serwer:      {r.GetString(0)}");
            opis.AppendLine($"Wersja SQL:  {r.GetString(1)} ({r.GetString(2)})");
            opis.AppendLine($"Baza:        {r.GetString(3)}");
            opis.AppendLine($"Zalogowano:  {r.GetString(4)}");

            // The flag has to be read before CloseAsync, because a closed reader cannot return
            // column values.
            var jestNexo = r.GetInt32(5) != 0;
            // The reader is closed before the next command runs on the same connection.
            await r.CloseAsync();
            // The server details are still returned here, but the result counts as a failure.
            if (!jestNexo)
            {
                opis.AppendLine();
                opis.AppendLine("UWAGA: to nie wyglada na baze InsERT nexo " +
                                "(brak tabeli ModelDanychContainer.Pracownicy).");
                return new WynikTestu(false, opis.ToString());
            }

            await using var cmd2 = new SqlCommand(
                "SELECT COUNT(*) FROM ModelDanychContainer.Pracownicy", con);
            // COUNT(*) returns int, so the unboxing cast matches the scalar's type.
            var liczba = (int)(await cmd2.ExecuteScalarAsync(ct))!;
            opis.AppendLine($"Pracownikow w kartotece: {liczba}");
            opis.AppendLine();
            opis.AppendLine("Polaczenie dziala.");

            return new WynikTestu(true, opis.ToString());
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            opis.AppendLine("Polaczenie NIE dziala:");
            opis.AppendLine(ex.Message);
            return new WynikTestu(false, opis.ToString());
        }
    }

    /// <summary>
    /// Bazy na serwerze, ktore wygladaja jak baza nexo (maja tabele
    /// ModelDanychContainer.Pracownicy) plus liczba wszystkich baz.
    /// </summary>
    public sealed record BazyNaSerwerze(List<string> BazyNexo, int WszystkichDostepnych);

    /// <summary>
    /// Returns the names of databases that contain the employee table, plus the number of databases
    /// that passed the filter.
    /// </summary>
    public static async Task<BazyNaSerwerze> PobierzBazyNexoAsync(
        PolaczenieMssql polaczenie, CancellationToken ct = default)
    {
        // Zapytanie leci do master, zeby zawsze bylo do czego sie podlaczyc
        // i zeby od razu zobaczyc wszystkie bazy.
        var parametry = polaczenie.ZbudujParametry();
        parametry.InitialCatalog = "master";

        await using var con = new SqlConnection(parametry.ConnectionString);
        await con.OpenAsync(ct);

        // WHERE: bez systemowych, offline'owych i takich do ktorych login nie ma
        // dostepu - inaczej zapytanie mogloby sie wysypac.
        const string sql =
            "SELECT name, CASE WHEN OBJECT_ID(QUOTENAME(name) + N'.ModelDanychContainer.Pracownicy') IS NULL THEN 0 ELSE 1 END " +
            "FROM sys.databases " +
            "WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 " +
            "ORDER BY name";

        var nexo = new List<string>();
        var wszystkich = 0;

        // database_id > 4 skips the four system databases, and state = 0 keeps only online ones.
        // OBJECT_ID receives a three-part name built with QUOTENAME, so the flag is checked in
        // each listed database rather than in master.
        await using var cmd = new SqlCommand(sql, con);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        while (await r.ReadAsync(ct))
        {
            // For three accessible user databases where only A has the table, the result is
            // (["A"], 3).
            wszystkich++;
            if (r.GetInt32(1) == 1)
                nexo.Add(r.GetString(0));
        }

        return new BazyNaSerwerze(nexo, wszystkich);
    }

    /// <summary>Liczba umow per dzial (JednostkiOrganizacyjneGr).</summary>
    public sealed record Dzial(string Nazwa, int LiczbaUmow);

    /// <summary>
    /// Counts distinct contracts per unit name. The LEFT JOIN keeps units without positions, which
    /// then get 0. Units sharing a name merge into one row, and NULL names form one row shown as
    /// "".
    /// </summary>
    public static async Task<List<Dzial>> PobierzDzialyAsync(
        PolaczenieMssql polaczenie, CancellationToken ct = default)
    {
        var wynik = new List<Dzial>();

        var cs = polaczenie.ZbudujParametry().ConnectionString;
        await using var con = new SqlConnection(cs);
        await con.OpenAsync(ct);

        const string sql =
            "SELECT j.Nazwa, COUNT(DISTINCT s.UmowaPracownicza_Id) " +
            "FROM ModelDanychContainer.JednostkiOrganizacyjneGr j " +
            "LEFT JOIN ModelDanychContainer.StanowiskaWUmowiePracowniczej s ON s.JednostkaOrganizacyjna_Id = j.Id " +
            "GROUP BY j.Nazwa " +
            "ORDER BY j.Nazwa";

        await using var cmd = new SqlCommand(sql, con);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        while (await r.ReadAsync(ct))
        {
            wynik.Add(new Dzial(
                r.IsDBNull(0) ? "" : r.GetString(0).Trim(),
                r.GetInt32(1)));
        }

        return wynik;
    }

    /// <summary>Uzytkownik programu (tabela Uzytkownicy).</summary>
    public sealed record UzytkownikNexo(Guid Id, string Login, string Nazwa)
    {
        /// <summary>
        /// The Login alone is shown when name and login match ignoring case under the current
        /// culture. For example, "adm" and "ADM" give "adm", while "Admin" and "adm" give "Admin
        /// (login: adm)".
        /// </summary>
        public override string ToString() =>
            string.Equals(Nazwa, Login, StringComparison.CurrentCultureIgnoreCase)
                ? Login
                : $"{Nazwa}   (login: {Login})";
    }

    /// <summary>Pracownik z nexo o szukanym ID RCP.</summary>
    public sealed record PracownikNexo(
        string IdRcp,
        int PracownikId,
        string Nazwisko,
        string Imie);

    /// <summary>Kolumna tabeli Pracownicy_PolaWlasnePracownik_Adv2.</summary>
    public sealed record KolumnaPolaWlasnego(
        string Nazwa,
        string Typ,
        int Wypelnionych,
        string Przyklady);
}
