// Stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite): one client connection:
// PRELOGIN, LOGIN7, SQL batches, RPC sp_executesql; statements run on SQLite.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SerwerNexo;

internal sealed partial class Sesja(Serwer serwer, TcpClient klient)
{
    private readonly KanalTds kanal = new(klient.GetStream());
    private SqliteConnection? sqlite;
    private Dictionary<string, object?> zmienne = new();
    private long wierszy;

    public Serwer Serwer => serwer;
    public string Baza { get; private set; } = "";
    public string Login { get; private set; } = "";

    public async Task ObsluzAsync(CancellationToken ct)
    {
        try
        {
            while (await kanal.CzytajAsync(ct) is { } komunikat)
            {
                var (typ, status, dane) = komunikat;
                byte[] odpowiedz;
                switch (typ)
                {
                    case TypPakietu.Prelogin: odpowiedz = Prelogin(); break;
                    case TypPakietu.Login7:
                        var (ok, bajty) = Zaloguj(dane);
                        await kanal.WyslijAsync(TypPakietu.Odpowiedz, bajty, ct);
                        if (!ok) return;
                        kanal.RozmiarPakietu = Math.Clamp((int)BitConverter.ToUInt32(dane, 8), 512, 32767);
                        continue;
                    case TypPakietu.Wsad: odpowiedz = Wsad(dane); break;
                    case TypPakietu.Rpc: odpowiedz = Rpc(dane); break;
                    // The attention is answered with a DONE carrying the attention flag, but
                    // nothing is cancelled: each batch has already run to completion before the
                    // next message is read, whereas SQL Server stops the running batch.
                    case TypPakietu.Przerwanie:
                    {
                        var p = new Pisarz();
                        p.Done(0xFD, Pisarz.DonePrzerwane, 0, 0);
                        odpowiedz = p.Bajty();
                        break;
                    }
                    default: return;
                }
                await kanal.WyslijAsync(TypPakietu.Odpowiedz, odpowiedz, ct);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException or SocketException or InvalidDataException) { }
        finally
        {
            Zamknij();
            sqlite?.Dispose();
        }
    }

    public void Zamknij() => klient.Dispose();

    private static byte[] Prelogin()
    {
        // Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS (off).
        (byte Opcja, byte[] Dane)[] opcje = [(0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0])];
        var p = new Pisarz();
        var przesuniecie = opcje.Length * 5 + 1;
        foreach (var (opcja, dane) in opcje)
        {
            p.U8(opcja);
            p.U8((byte)(przesuniecie >> 8)); p.U8((byte)przesuniecie);
            p.U8((byte)(dane.Length >> 8)); p.U8((byte)dane.Length);
            przesuniecie += dane.Length;
        }
        p.U8(0xFF);
        foreach (var (_, dane) in opcje) p.Zapisz(dane);
        return p.Bajty();
    }

    private (bool, byte[]) Zaloguj(byte[] d)
    {
        string Pole(int o) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, o), BitConverter.ToUInt16(d, o + 2) * 2);
        var uzytkownik = Pole(40);
        var haslo = Encoding.Unicode.GetString(d.AsSpan(BitConverter.ToUInt16(d, 44), BitConverter.ToUInt16(d, 46) * 2).ToArray()
            .Select(b => (byte)(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4))).ToArray());
        var baza = Pole(68);
        var windows = (d[25] & 0x80) != 0;
        var p = new Pisarz();
        // Only the login sa with an empty password is accepted, and integrated (Windows)
        // authentication is always refused, unlike SQL Server, which checks its own logins and can
        // accept Windows logins.
        if (windows || !uzytkownik.Equals("sa", StringComparison.OrdinalIgnoreCase) || haslo.Length > 0)
        {
            p.Blad(18456, 14, windows
                ? "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication."
                : $"Login failed for user '{uzytkownik}'.", serwer.Nazwa);
            p.Done(0xFD, Pisarz.DoneBlad, 0, 0);
            return (false, p.Bajty());
        }
        if (serwer.Baza(baza.Length == 0 ? "master" : baza) is not { } nazwa)
        {
            p.Blad(4060, 11, $"Cannot open database \"{baza}\" requested by the login. The login failed.", serwer.Nazwa);
            p.Blad(18456, 14, $"Login failed for user '{uzytkownik}'.", serwer.Nazwa);
            p.Done(0xFD, Pisarz.DoneBlad, 0, 0);
            return (false, p.Bajty());
        }
        Login = uzytkownik;
        Otworz(nazwa);
        p.EnvChange(1, nazwa, "master");
        p.Info(5701, $"Changed database context to '{nazwa}'.", serwer.Nazwa);
        p.EnvChangeBajty(7, Pisarz.Kolacja, []);
        p.EnvChange(2, "us_english", "");
        p.LoginAck("SerwerNexo");
        p.EnvChange(4, Math.Clamp((int)BitConverter.ToUInt32(d, 8), 512, 32767).ToString(CultureInfo.InvariantCulture), "4096");
        p.Done(0xFD, 0, 0, 0);
        return (true, p.Bajty());
    }

    private void Otworz(string baza)
    {
        sqlite?.Dispose();
        sqlite = new SqliteConnection(serwer.Polaczenie(baza));
        sqlite.Open();
        Funkcje.Zarejestruj(sqlite, this);
        using var cmd = sqlite.CreateCommand();
        // Foreign keys are not enforced on the session's connection, unlike SQL Server, which
        // enforces declared foreign key constraints.
        cmd.CommandText = "PRAGMA busy_timeout = 15000; PRAGMA foreign_keys = OFF;";
        cmd.ExecuteNonQuery();
        Baza = baza;
    }

    private byte[] Wsad(byte[] dane)
    {
        var c = new Czytnik(dane);
        c.PominNaglowki();
        return Wykonaj(Encoding.Unicode.GetString(dane, c.Pozycja, dane.Length - c.Pozycja), new(), rpc: false);
    }

    private byte[] Rpc(byte[] dane)
    {
        var c = new Czytnik(dane);
        var parametry = new Dictionary<string, object?>();
        string? tresc = null;
        try
        {
            c.PominNaglowki();
            // SqlClient calls sp_executesql by its id (0xFFFF, 10); nothing else is sent.
            if (c.U16() != 0xFFFF || c.U16() != 10) throw new BladSql(2812, "Could not find stored procedure.");
            c.U16();
            for (var n = 0; !c.Koniec && c.Dane[c.Pozycja] is not (0x80 or 0xFF); n++)
            {
                var nazwa = c.BVarchar().ToLowerInvariant();
                c.U8();
                var wartosc = c.Wartosc();
                // The second parameter, the declaration list, is read but ignored. Values are
                // bound as they came over the wire, not converted to their declared types as SQL
                // Server does.
                if (n == 0) tresc = wartosc as string;
                else if (n > 1) parametry[nazwa] = wartosc;
            }
            if (tresc == null) throw new BladSql(8009, "Niepoprawny komunikat RPC.");
        }
        catch (Exception e) when (e is BladSql or IndexOutOfRangeException or ArgumentException)
        {
            return Blad(e as BladSql ?? new BladSql(8009, "Niepoprawny komunikat RPC."), rpc: true);
        }
        return Wykonaj(tresc, parametry, rpc: true);
    }

    private byte[] Blad(BladSql e, bool rpc, Pisarz? p = null)
    {
        p ??= new Pisarz();
        p.Blad(e.Numer, e.Klasa, e.Message, serwer.Nazwa);
        if (rpc) p.Done(0xFE, Pisarz.DoneBlad, 0, 0);
        else p.Done(0xFD, Pisarz.DoneBlad, 0, 0);
        return p.Bajty();
    }

    /// <summary>Runs a batch; the response: results, counts and the closing DONE (or ERROR and DONE).</summary>
    private byte[] Wykonaj(string sql, Dictionary<string, object?> parametry, bool rpc)
    {
        var p = new Pisarz();
        zmienne = parametry;
        wierszy = 0;
        try
        {
            foreach (var w in new Parser(sql).Wszystkie()) Uruchom(w, p, rpc);
        }
        catch (BladSql e) { return Blad(e, rpc, p); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return Blad(new BladSql(50000, $"Blad serwera zastepczego ({e.GetType().Name}): {e.Message}"), rpc, p);
        }
        if (rpc) { p.StatusPowrotu(0); p.Done(0xFE, 0, 0, 0); }
        else p.Done(0xFD, 0, 0, 0);
        return p.Bajty();
    }

    private void Uruchom(Wezel w, Pisarz p, bool rpc)
    {
        switch (w)
        {
            case Blok b: foreach (var x in b.Wezly) Uruchom(x, p, rpc); break;
            case Jesli j:
                var warunek = Skalar([new Tok(R.Slowo, "CASE"), new Tok(R.Slowo, "WHEN"), new Tok(R.Znak, "("), .. j.Warunek,
                    new Tok(R.Znak, ")"), new Tok(R.Slowo, "THEN"), new Tok(R.Liczba, "1"), new Tok(R.Slowo, "ELSE"), new Tok(R.Liczba, "0"), new Tok(R.Slowo, "END")]);
                if (warunek is long and 1) Uruchom(j.Wtedy, p, rpc);
                break;
            case Instrukcja i:
                var pierwsze = i.Tokeny[0].T.ToUpperInvariant();
                var polecenie = pierwsze switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                Wykonaj(Tlumacz.Przetlumacz(i.Tokeny, serwer.SysDatabases, serwer.Nazwa), p, polecenie, rpc);
                break;
        }
    }

    /// <summary>The value of a T-SQL expression (first column of the first row).</summary>
    private object? Skalar(List<Tok> wyrazenie)
    {
        var (_, wiersze) = Zapytanie(Tlumacz.Przetlumacz([new Tok(R.Slowo, "SELECT"), .. wyrazenie], serwer.SysDatabases, serwer.Nazwa));
        return wiersze.Count > 0 ? wiersze[0][0] : null;
    }

    /// <summary>Runs one SQLite statement and writes its result set or row count.</summary>
    private void Wykonaj(string sql, Pisarz p, int polecenie, bool rpc)
    {
        var (kolumny, wiersze, zmienione) = Uruchom(sql);
        var done = rpc ? (byte)0xFF : (byte)0xFD;
        if (kolumny.Count > 0)
        {
            var typy = Typuj(kolumny, wiersze);
            p.Metadane(typy);
            foreach (var wiersz in wiersze) p.Wiersz(typy, wiersz);
            p.Done(done, Pisarz.DoneWiecej | Pisarz.DoneLiczba, 0xC1, wiersze.Count);
            wierszy = wiersze.Count;
        }
        else if (polecenie != 0)
        {
            p.Done(done, Pisarz.DoneWiecej | Pisarz.DoneLiczba, polecenie, zmienione);
            wierszy = zmienione;
        }
    }

    private (List<(string Nazwa, string? Typ)>, List<object?[]>) Zapytanie(string sql)
    {
        var (kolumny, wiersze, _) = Uruchom(sql);
        return (kolumny, wiersze);
    }

    /// <summary>Prepares, binds the parameters and variables, and steps one statement through.</summary>
    private (List<(string Nazwa, string? Typ)>, List<object?[]>, long) Uruchom(string sql)
    {
        var db = sqlite!.Handle!;
        if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt) != raw.SQLITE_OK) throw BladSqlite(db, sql);
        using (stmt)
        {
            for (var i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
            {
                var nazwa = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                object? v = nazwa switch
                {
                    "@__rowcount" => wierszy,
                    _ => zmienne.TryGetValue(nazwa, out var x) ? x : throw new BladSql(137, $"Must declare the scalar variable \"{nazwa}\".", 15),
                };
                _ = v switch
                {
                    null => raw.sqlite3_bind_null(stmt, i),
                    long l => raw.sqlite3_bind_int64(stmt, i, l),
                    double d => raw.sqlite3_bind_double(stmt, i, d),
                    byte[] b => raw.sqlite3_bind_blob(stmt, i, b),
                    _ => raw.sqlite3_bind_text(stmt, i, Typy.Tekst(v)!),
                };
            }
            var n = raw.sqlite3_column_count(stmt);
            var kolumny = Enumerable.Range(0, n)
                .Select(i => (raw.sqlite3_column_name(stmt, i).utf8_to_string(), (string?)raw.sqlite3_column_decltype(stmt, i).utf8_to_string()))
                .ToList();
            var wiersze = new List<object?[]>();
            int rc;
            while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
            {
                var wiersz = new object?[n];
                for (var i = 0; i < n; i++)
                    wiersz[i] = raw.sqlite3_column_type(stmt, i) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
                        _ => null,
                    };
                wiersze.Add(wiersz);
            }
            if (rc != raw.SQLITE_DONE) throw BladSqlite(db, sql);
            return (kolumny, wiersze, raw.sqlite3_changes(db));
        }
    }

    /// <summary>T-SQL types of the result columns: the declared type of a table column, else inferred from the values.</summary>
    private static List<Kolumna> Typuj(List<(string Nazwa, string? Typ)> kolumny, List<object?[]> wiersze)
    {
        var wynik = new List<Kolumna>();
        for (var i = 0; i < kolumny.Count; i++)
        {
            var (nazwa, typ) = kolumny[i];
            // An expression without an alias has no name in T-SQL.
            if (typ == null && !Identyfikator().IsMatch(nazwa)) nazwa = "";
            var k = Typy.ZDeklaracji(nazwa, typ);
            if (k != null)
            {
                try
                {
                    var wartosci = wiersze.Select(w => Typy.Dopasuj(k, w[i])).ToArray();
                    for (var r = 0; r < wiersze.Count; r++) wiersze[r][i] = wartosci[r];
                    if (k.Typ == TypTds.NVarChar && wartosci.Any(v => v is string { Length: > 4000 })) k = k with { Max = true };
                    wynik.Add(k);
                    continue;
                }
                catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { }
            }
            k = Typy.ZWartosci(nazwa, wiersze.Select(w => w[i]));
            foreach (var w in wiersze) w[i] = Typy.Dopasuj(k, w[i]);
            wynik.Add(k);
        }
        return wynik;
    }

    [GeneratedRegex(@"^[\p{L}_][\p{L}\p{N}_$#@]*$")]
    private static partial Regex Identyfikator();

    /// <summary>A SQLite error in the words of SQL Server where there is a counterpart.</summary>
    private static BladSql BladSqlite(sqlite3 db, string sql)
    {
        var tekst = raw.sqlite3_errmsg(db).utf8_to_string();
        var m = Regex.Match(tekst, @"^(no such table|no such column|UNIQUE constraint failed|NOT NULL constraint failed|table (\S+) already exists|near ""([^""]*)"": syntax error)(: (.*))?");
        var reszta = m.Groups[5].Value;
        return !m.Success ? new BladSql(tekst.StartsWith("Conversion failed") ? 245 : tekst.Contains("locked") ? 1222 : 50000, tekst)
            : m.Groups[1].Value switch
            {
                "no such table" => new BladSql(208, $"Invalid object name '{reszta}'."),
                "no such column" => new BladSql(207, $"Invalid column name '{reszta}'."),
                "UNIQUE constraint failed" => new BladSql(2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint ({reszta}). Cannot insert duplicate key.", 14),
                "NOT NULL constraint failed" => new BladSql(515, $"Cannot insert the value NULL into column '{reszta}'; column does not allow nulls. INSERT fails."),
                var x when x.StartsWith("table") => new BladSql(2714, $"There is already an object named '{m.Groups[2].Value}' in the database."),
                _ => new BladSql(102, $"Incorrect syntax near '{m.Groups[3].Value}'. (SQLite: {sql})", 15),
            };
    }

    /// <summary>OBJECT_ID: 'name', 'schema.name' or 'db.schema.name' (parts may be in brackets).</summary>
    public long? ObiektId(string nazwa, string? typ)
    {
        var czesci = new List<string> { "" };
        for (var i = 0; i < nazwa.Length; i++)
        {
            var c = nazwa[i];
            if (c is '[' or '"')
            {
                var koniec = c == '[' ? ']' : '"';
                for (i++; i < nazwa.Length; i++)
                {
                    if (nazwa[i] == koniec && !(i + 1 < nazwa.Length && nazwa[i + 1] == koniec)) break;
                    if (nazwa[i] == koniec) i++;
                    czesci[^1] += nazwa[i];
                }
            }
            else if (c == '.') czesci.Add("");
            else czesci[^1] += c;
        }
        // A name starting with # (a temporary table) always gives null here, whereas SQL Server
        // looks it up in tempdb.
        if (czesci.Count > 4 || czesci[^1].StartsWith('#')) return null;
        var baza = czesci.Count >= 3 ? czesci[^3].Trim() : "";
        if (baza.Length > 0 && !baza.Equals(Baza, StringComparison.OrdinalIgnoreCase))
            return serwer.ObiektIdWBazie(baza, czesci[^1].Trim(), typ);
        return ObiektId(sqlite!, czesci[^1].Trim(), typ);
    }

    public static long? ObiektId(SqliteConnection c, string obiekt, string? typ)
    {
        // Only the type codes U and V, or no code, are known here. Every other code gives null,
        // while SQL Server matches objects of any type code.
        var rodzaje = (typ ?? "").Trim().ToUpperInvariant() switch { "" => "'table', 'view'", "U" => "'table'", "V" => "'view'", _ => null };
        if (rodzaje == null) return null;
        var db = c.Handle!;
        raw.sqlite3_prepare_v2(db, $"SELECT rowid FROM main.sqlite_master WHERE type IN ({rodzaje}) AND name = ?1 COLLATE NOCASE", out sqlite3_stmt stmt);
        using (stmt)
        {
            raw.sqlite3_bind_text(stmt, 1, obiekt);
            return raw.sqlite3_step(stmt) == raw.SQLITE_ROW ? raw.sqlite3_column_int64(stmt, 0) : null;
        }
    }
}
