// Stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite): the T-SQL functions SQLite
// lacks, registered on every SQLite connection of a session (catalog functions, CAST/CONVERT, texts).
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SerwerNexo;

internal static class Funkcje
{
    /// <summary>T-SQL type names and their ids (sys.types.user_type_id).</summary>
    private static readonly (string Nazwa, int Id)[] IdTypow =
    [
        ("int", 56), ("integer", 56), ("bigint", 127), ("smallint", 52), ("tinyint", 48), ("bit", 104),
        ("nvarchar", 231), ("varchar", 167), ("nchar", 239), ("char", 175), ("ntext", 99), ("text", 35),
        ("datetime", 61), ("datetime2", 42), ("date", 40), ("smalldatetime", 58), ("uniqueidentifier", 36),
        ("decimal", 106), ("numeric", 108), ("float", 62), ("real", 59), ("money", 60),
        ("varbinary", 165), ("binary", 173), ("image", 34), ("timestamp", 189), ("xml", 241), ("sysname", 256),
    ];

    public static void Zarejestruj(SqliteConnection c, Sesja s)
    {
        void F(string nazwa, Func<object?[], object?> f) =>
            c.CreateFunction<object?>(nazwa, a => f(a.Select(x => x is DBNull ? null : x).ToArray()) ?? DBNull.Value, false);

        F("object_id", a => a[0] == null ? null : s.ObiektId(Typy.Tekst(a[0])!, a.Length > 1 ? Typy.Tekst(a[1]) : null));
        F("type_name", a => a[0] == null ? null : IdTypow.Where(x => x.Id == Convert.ToInt64(a[0])).Select(x => x.Nazwa).FirstOrDefault());
        F("tsql_typeid", a => IdTypu(Typy.Tekst(a[0])));
        F("quotename", a => a[0] == null ? null : "[" + Typy.Tekst(a[0])!.Replace("]", "]]") + "]");
        F("has_dbaccess", a => a[0] != null && s.Serwer.Baza(Typy.Tekst(a[0])!) != null ? 1L : null);
        F("db_name", _ => s.Baza);
        F("suser_sname", _ => s.Login);
        // Only two properties are answered, each with a fixed text, and every other property gives
        // null, whereas SQL Server reports many properties of the running instance.
        F("serverproperty", a => (Typy.Tekst(a[0]) ?? "").ToLowerInvariant() switch
        {
            "productversion" => "16.0.1000.6",
            "edition" => "SerwerNexo (SQLite)",
            _ => null,
        });
        F("tsql_cast", a => Rzutuj(a[0], Typy.Tekst(a[1])!));
        // Only style 104 on a value that parses as a date is honoured; any other style is ignored
        // and the value is simply cast, unlike SQL Server.
        F("tsql_convert", a => Konwertuj(Typy.Tekst(a[0])!, a[1], a.Length > 2 && a[2] != null ? (int)Convert.ToInt64(a[2]) : null));
        F("tsql_len", a => a[0] == null ? null : (long)Typy.Tekst(a[0])!.TrimEnd(' ').Length);
        F("tsql_left", a => a[0] == null || a[1] == null ? null : Typy.Tekst(a[0])![..Dlugosc(a[0], a[1])]);
        F("tsql_concat", a => string.Concat(a.Select(Typy.Tekst)));
        F("tsql_plus", a => Dodaj(a[0], a[1]));
    }

    private static int Dlugosc(object? tekst, object? n)
    {
        var l = Convert.ToInt64(n, CultureInfo.InvariantCulture);
        if (l < 0) throw new InvalidOperationException("Invalid length parameter passed to the LEFT or RIGHT function.");
        return (int)Math.Min(l, Typy.Tekst(tekst)!.Length);
    }

    public static long IdTypu(string? deklaracja)
    {
        var rdzen = (deklaracja ?? "").Split('(', ' ')[0].Trim();
        return IdTypow.Where(x => x.Nazwa.Equals(rdzen, StringComparison.OrdinalIgnoreCase)).Select(x => (long)x.Id).FirstOrDefault(231);
    }

    /// <summary>'a + b' of T-SQL: numbers add up, texts join, a text and a number add as numbers.</summary>
    private static object? Dodaj(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (a is string sa && b is string sb) return sa + sb;
        if (a is string || b is string)
        {
            var tekst = Typy.Tekst(a is string ? a : b)!;
            var liczba = a is string ? b : a;
            if (!double.TryParse(tekst, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                throw new InvalidOperationException($"Conversion failed when converting the nvarchar value '{tekst}' to data type {(liczba is long ? "int" : "float")}.");
            // '1.5' + 1 gives 2.5 here as a float, whereas SQL Server converts the text to int and
            // fails.
            return liczba is long l && d == Math.Floor(d) ? (object)(l + (long)d) : Convert.ToDouble(liczba) + d;
        }
        return a is long x && b is long y ? (object)(x + y) : Convert.ToDouble(a) + Convert.ToDouble(b);
    }

    /// <summary>CAST(v AS typ) of T-SQL on a SQLite value; the result is a SQLite value again.</summary>
    public static object? Rzutuj(object? v, string typ)
    {
        if (v == null) return null;
        var t = typ.Replace(" ", "").ToLowerInvariant();
        var nawias = t.IndexOf('(');
        var rdzen = nawias < 0 ? t : t[..nawias];
        var argument = nawias < 0 ? "" : t[(nawias + 1)..].TrimEnd(')');
        string Blad() => $"Conversion failed when converting the {(v is string ? "nvarchar" : "numeric")} value '{Typy.Tekst(v)}' to data type {rdzen}.";
        switch (rdzen)
        {
            case "int":
            {
                long l;
                if (v is long x) l = x;
                else if (v is double d) l = (long)Math.Truncate(d);
                else if (!long.TryParse(Typy.Tekst(v)!.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                    throw new InvalidOperationException(Blad());
                return l is >= int.MinValue and <= int.MaxValue ? l : throw new InvalidOperationException($"Arithmetic overflow error converting expression to data type {rdzen}.");
            }
            case "nvarchar" or "varchar":
            {
                var s = Typy.Tekst(v)!;
                var n = argument == "" ? 30 : int.TryParse(argument, out var m) ? m : int.MaxValue;
                return s.Length > n ? s[..n] : s;
            }
            // Every other target type returns the value unchanged, whereas SQL Server converts it
            // or raises a conversion error.
            default:
                return v;
        }
    }

    /// <summary>CONVERT(typ, v, 104): a date to text dd.MM.yyyy; without that style as CAST.</summary>
    private static object? Konwertuj(string typ, object? v, int? styl) =>
        v != null && styl == 104 && Typy.CzyData(Typy.Tekst(v)!, out var d)
            ? Rzutuj(d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), typ) : Rzutuj(v, typ);
}
