// Stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite): the T-SQL subset the program
// and the SDK stand-in send, split into statements (IF, BEGIN...END) and each plain
// statement translated to SQLite. Functions SQLite lacks are the tsql_* functions of Funkcje.cs.
using System.Text;

namespace SerwerNexo;

/// <summary>
/// Splits a T-SQL batch into tokens and then into a tree of plain statements, IF nodes and
/// BEGIN...END blocks, and rewrites each plain statement into SQLite text. Functions are renamed or
/// replaced, CAST, CONVERT and '+' chains become tsql_* calls, and TOP becomes LIMIT. The dbo. and
/// ModelDanychContainer. prefixes are dropped, sys.columns and sys.databases become subqueries, and
/// CREATE TABLE columns take SQLite forms.
/// </summary>
internal enum R { Slowo, Nazwa, Tekst, Liczba, Parametr, Zmienna, Znak, Surowy }

/// <summary>A token: word, [name], 'text', number, @parameter, @@variable, symbol or ready SQLite text.</summary>
internal sealed record Tok(R R, string T)
{
    public bool Jest(string slowo) => R == R.Slowo && T.Equals(slowo, StringComparison.OrdinalIgnoreCase);
    public bool JestJednym(params string[] slowa) => R == R.Slowo && slowa.Any(s => T.Equals(s, StringComparison.OrdinalIgnoreCase));
    public bool Znak(string z) => R == R.Znak && T == z;
    public bool Identyfikator => R is R.Slowo or R.Nazwa;
}

internal abstract record Wezel;
internal sealed record Instrukcja(List<Tok> Tokeny) : Wezel;
internal sealed record Jesli(List<Tok> Warunek, Wezel Wtedy) : Wezel;
internal sealed record Blok(List<Wezel> Wezly) : Wezel;

/// <summary>Tokenizer and parser of a T-SQL batch.</summary>
internal sealed class Parser
{
    private static readonly HashSet<string> Poczatki = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "BEGIN", "CREATE", "INSERT", "UPDATE", "DELETE", "SELECT",
    };

    private readonly List<Tok> t;
    private int i;

    public Parser(string sql) => t = Tokeny(sql);

    public static List<Tok> Tokeny(string s)
    {
        var wynik = new List<Tok>();
        for (var i = 0; i < s.Length;)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                var k = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = k < 0 ? s.Length : k + 2;
                continue;
            }
            if ((c is 'N' or 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
            if (c is '\'' or '[' or '"')
            {
                var koniec = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= s.Length) throw new BladSql(105, $"Unclosed quotation mark after the character string '{sb}'.", 15);
                    if (s[i] == koniec)
                    {
                        if (i + 1 < s.Length && s[i + 1] == koniec) { sb.Append(koniec); i++; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i]);
                }
                wynik.Add(new Tok(c == '\'' ? R.Tekst : R.Nazwa, sb.ToString()));
                continue;
            }
            var start = i;
            if (c == '@')
            {
                var zmienna = i + 1 < s.Length && s[i + 1] == '@';
                i += zmienna ? 2 : 1;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$')) i++;
                wynik.Add(new Tok(zmienna ? R.Zmienna : R.Parametr, s[start..i].ToLowerInvariant()));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < s.Length && s[i] is 'e' or 'E') { i++; if (i < s.Length && s[i] is '+' or '-') i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
                wynik.Add(new Tok(R.Liczba, s[start..i]));
                continue;
            }
            if (char.IsLetter(c) || c is '_' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$')) i++;
                wynik.Add(new Tok(R.Slowo, s[start..i]));
                continue;
            }
            var dwa = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (dwa is "<=" or ">=" or "<>" or "!=" or "||" or "!<" or "!>") { wynik.Add(new Tok(R.Znak, dwa)); i += 2; continue; }
            wynik.Add(new Tok(R.Znak, c.ToString()));
            i++;
        }
        return wynik;
    }

    public List<Wezel> Wszystkie()
    {
        var wynik = new List<Wezel>();
        while (true)
        {
            PominSredniki();
            if (i >= t.Count) return wynik;
            wynik.Add(Nastepna());
        }
    }

    private void PominSredniki() { while (i < t.Count && t[i].Znak(";")) i++; }
    private bool Nast(string slowo) => i < t.Count && t[i].Jest(slowo);

    private Wezel Nastepna()
    {
        PominSredniki();
        if (i >= t.Count) throw new BladSql(102, "Incorrect syntax near the end of the batch.", 15);
        var a = t[i];
        // An IF takes only one statement or one BEGIN...END block and has no ELSE branch, so a
        // following ELSE becomes the first token of a plain statement, unlike SQL Server, which
        // accepts IF...ELSE.
        if (a.Jest("IF"))
        {
            i++;
            var warunek = DoKonca();
            return new Jesli(warunek, Nastepna());
        }
        if (a.Jest("BEGIN"))
        {
            i++;
            var wezly = new List<Wezel>();
            while (true)
            {
                PominSredniki();
                if (i >= t.Count) throw new BladSql(102, "Incorrect syntax: brak END po BEGIN.", 15);
                if (Nast("END")) { i++; return new Blok(wezly); }
                wezly.Add(Nastepna());
            }
        }
        return new Instrukcja(DoKonca());
    }

    /// <summary>
    /// Tokens up to the end of a statement (or of an IF condition): ';', END outside CASE, or a keyword
    /// that starts another statement.
    /// </summary>
    private List<Tok> DoKonca()
    {
        var wynik = new List<Tok>();
        var start = i;
        int glebokosc = 0, przypadki = 0;
        for (; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Znak("(")) glebokosc++;
            else if (x.Znak(")")) glebokosc--;
            else if (glebokosc == 0)
            {
                if (x.Znak(";")) break;
                if (x.Jest("CASE")) przypadki++;
                else if (x.Jest("END")) { if (przypadki > 0) przypadki--; else break; }
                else if (i > start && przypadki == 0 && x.R == R.Slowo && Poczatki.Contains(x.T)) break;
            }
            wynik.Add(x);
        }
        return wynik;
    }
}

/// <summary>Translation of one plain T-SQL statement to SQLite.</summary>
internal static class Tlumacz
{
    /// <summary>Element of a statement: a token or a parenthesized group.</summary>
    private sealed record El(Tok? Tok, List<El>? Grupa)
    {
        public bool Znak(string z) => Tok?.Znak(z) == true;
        public bool Jest(string s) => Tok?.Jest(s) == true;
    }

    private static readonly HashSet<string> Zastrzezone = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "LIKE", "BETWEEN", "EXISTS", "CASE", "WHEN", "THEN",
        "ELSE", "END", "AS", "ON", "JOIN", "INNER", "OUTER", "CROSS", "FULL", "GROUP", "ORDER", "BY", "HAVING",
        "UNION", "ALL", "DISTINCT", "TOP", "VALUES", "SET", "INTO", "INSERT", "UPDATE", "DELETE", "ASC", "DESC", "WITH",
        "IF", "BEGIN", "DEFAULT", "CONSTRAINT", "PRIMARY", "KEY", "REFERENCES",
    };

    private static readonly HashSet<string> Tekstowe = new(StringComparer.OrdinalIgnoreCase)
        { "nvarchar", "varchar", "nchar", "char", "ntext", "text", "sysname", "uniqueidentifier" };

    private static readonly Dictionary<string, string> Nazwy = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ISNULL"] = "ifnull", ["LEN"] = "tsql_len", ["LEFT"] = "tsql_left",
        ["STRING_AGG"] = "group_concat", ["CONCAT"] = "tsql_concat", ["CONVERT"] = "tsql_convert",
    };

    private static readonly Dictionary<string, string> BezArgumentow = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SYSUTCDATETIME"] = "strftime('%Y-%m-%d %H:%M:%S', 'now')",
        ["SCOPE_IDENTITY"] = "last_insert_rowid()",
    };

    /// <summary>The statement as SQLite text. bazy gives the rows of sys.databases; serwer is @@SERVERNAME.</summary>
    public static string Przetlumacz(List<Tok> tokeny, Func<string> bazy, string serwer)
    {
        var i = 0;
        var els = Drzewo(tokeny, ref i);
        if (els.Count > 2 && els[0].Jest("CREATE") && els[1].Jest("TABLE"))
        {
            var g = els.FindIndex(e => e.Grupa != null);
            if (g > 0)
            {
                els[g] = new El(null, Podziel(els[g].Grupa!).SelectMany((d, n) => (n > 0 ? [Przecinek] : new List<El>()).Concat(Kolumna(d))).ToList());
                els.RemoveRange(g + 1, els.Count - g - 1);
            }
        }
        var wynik = new StringBuilder();
        Tok? poprzedni = null;
        foreach (var x in Poziom(els, bazy, serwer))
        {
            if (poprzedni != null && !x.Znak(".") && !poprzedni.Znak(".")) wynik.Append(' ');
            wynik.Append(x.R switch
            {
                R.Tekst => "'" + x.T.Replace("'", "''") + "'",
                R.Nazwa => "\"" + x.T.Replace("\"", "\"\"") + "\"",
                _ => x.T,
            });
            poprzedni = x;
        }
        return wynik.ToString();
    }

    private static readonly El Przecinek = new(new Tok(R.Znak, ","), null);
    private static El S(string slowo) => new(new Tok(R.Slowo, slowo), null);

    private static List<El> Drzewo(List<Tok> t, ref int i)
    {
        var wynik = new List<El>();
        while (i < t.Count)
        {
            var x = t[i++];
            if (x.Znak(")")) return wynik;
            wynik.Add(x.Znak("(") ? new El(null, Drzewo(t, ref i)) : new El(x, null));
        }
        return wynik;
    }

    private static List<List<El>> Podziel(List<El> els)
    {
        var wynik = new List<List<El>> { new() };
        foreach (var e in els)
            if (e.Znak(",")) wynik.Add(new List<El>());
            else wynik[^1].Add(e);
        return wynik;
    }

    /// <summary>A column or table constraint of CREATE TABLE in SQLite's form.</summary>
    private static List<El> Kolumna(List<El> d)
    {
        if (d.Count < 2) return d;
        var wynik = new List<El> { d[0] };
        var typ = d[1].Tok?.T ?? "";
        var k = 2;
        var argumenty = k < d.Count && d[k].Grupa != null ? d[k++].Grupa : null;
        wynik.Add(d[1]);
        if (argumenty != null) wynik.Add(new El(null, argumenty.Any(e => e.Jest("MAX")) ? [new El(new Tok(R.Liczba, "-1"), null)] : argumenty));
        if (Tekstowe.Contains(typ)) { wynik.Add(S("COLLATE")); wynik.Add(S("NOCASE")); }
        for (; k < d.Count; k++)
        {
            wynik.Add(d[k]);
            if (d[k].Jest("DEFAULT") && k + 1 < d.Count && d[k + 1].Tok is { R: R.Slowo } f && !f.Jest("NULL"))
            {
                var n = k + 2 < d.Count && d[k + 2].Grupa != null ? 2 : 1;
                wynik.Add(new El(null, d.GetRange(k + 1, n)));
                k += n;
            }
        }
        return wynik;
    }

    private static bool Operand(List<El> els, int p, out int koniec)
    {
        koniec = p;
        if (p >= els.Count) return false;
        var e = els[p];
        if (e.Grupa != null) { koniec = p + 1; return true; }
        var t = e.Tok!;
        if (t.R is R.Tekst or R.Liczba or R.Parametr or R.Zmienna || t.Jest("NULL")) { koniec = p + 1; return true; }
        if (!t.Identyfikator || (t.R == R.Slowo && Zastrzezone.Contains(t.T))) return false;
        if (p + 1 < els.Count && els[p + 1].Grupa != null) { koniec = p + 2; return true; }
        koniec = p + 1;
        while (koniec + 1 < els.Count && els[koniec].Znak(".") && els[koniec + 1].Tok?.Identyfikator == true) koniec += 2;
        return true;
    }

    /// <summary>
    /// 'a + b + c' becomes tsql_plus(tsql_plus(a, b), c), which adds numbers and joins texts as T-SQL does,
    /// unless an operator of higher precedence stands next to the chain.
    /// </summary>
    private static List<El> Plusy(List<El> els)
    {
        for (var p = 0; p < els.Count; p++)
        {
            if (!Operand(els, p, out var k)) continue;
            var operandy = new List<List<El>> { els.GetRange(p, k - p) };
            while (k < els.Count && els[k].Znak("+") && Operand(els, k + 1, out var k2))
            {
                operandy.Add(els.GetRange(k + 1, k2 - k - 1));
                k = k2;
            }
            var przed = p > 0 ? els[p - 1].Tok : null;
            var po = k < els.Count ? els[k].Tok : null;
            if (operandy.Count > 1 && !(przed is { R: R.Znak } && przed.T is "*" or "/" or "%" or "-" or "+" or "~" or "||")
                && !(po is { R: R.Znak } && po.T is "*" or "/" or "%"))
            {
                var suma = operandy[0];
                foreach (var o in operandy.Skip(1))
                    suma = [S("tsql_plus"), new El(null, [.. suma, Przecinek, .. o])];
                els = [.. els.Take(p), .. suma, .. els.Skip(k)];
                p += suma.Count - 1;
            }
            else p = k - 1;
        }
        return els;
    }

    private static string Tekst(List<El> els) =>
        string.Join(" ", els.Select(e => e.Grupa != null ? "(" + Tekst(e.Grupa) + ")" : e.Tok!.T)).Replace(" ( ", "(").Replace(" (", "(");

    private static List<Tok> Poziom(List<El> els, Func<string> bazy, string serwer)
    {
        els = Plusy(els);
        var wy = new List<Tok>();
        string? limit = null;
        List<Tok> Grupa(List<El> g) => [new Tok(R.Znak, "("), .. Poziom(g, bazy, serwer), new Tok(R.Znak, ")")];
        for (var k = 0; k < els.Count; k++)
        {
            var e = els[k];
            if (e.Grupa != null) { wy.AddRange(Grupa(e.Grupa)); continue; }
            var t = e.Tok!;
            var nastepna = k + 1 < els.Count ? els[k + 1] : null;
            var argumenty = nastepna?.Grupa;
            if (t.Identyfikator && (t.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) || t.T.Equals("ModelDanychContainer", StringComparison.OrdinalIgnoreCase))
                && nastepna?.Znak(".") == true && k + 2 < els.Count && els[k + 2].Tok?.Identyfikator == true)
            {
                k++;
                continue;
            }
            if (t.Jest("sys") && nastepna?.Znak(".") == true && k + 2 < els.Count && els[k + 2].Tok?.JestJednym("columns", "databases") == true)
            {
                wy.Add(new Tok(R.Surowy, els[k + 2].Jest("columns") ? SysColumns : bazy()));
                k += 2;
                continue;
            }
            if (t.R == R.Slowo && argumenty != null)
            {
                k++;
                if (BezArgumentow.TryGetValue(t.T, out var gotowe)) { wy.Add(new Tok(R.Surowy, gotowe)); continue; }
                if (t.Jest("CAST"))
                {
                    var jako = argumenty.FindLastIndex(a => a.Jest("AS"));
                    if (jako < 0) throw new BladSql(102, "Incorrect syntax near 'CAST'.", 15);
                    wy.Add(new Tok(R.Slowo, "tsql_cast"));
                    wy.AddRange(Grupa([.. argumenty.Take(jako), Przecinek, new El(new Tok(R.Tekst, Tekst(argumenty.Skip(jako + 1).ToList())), null)]));
                    continue;
                }
                if (t.Jest("CONVERT"))
                {
                    var przecinek = argumenty.FindIndex(a => a.Znak(","));
                    if (przecinek < 0) throw new BladSql(102, $"Incorrect syntax near '{t.T}'.", 15);
                    argumenty = [new El(new Tok(R.Tekst, Tekst(argumenty.Take(przecinek).ToList())), null), .. argumenty.Skip(przecinek)];
                }
                wy.Add(new Tok(R.Slowo, Nazwy.TryGetValue(t.T, out var nazwa) ? nazwa : t.T));
                wy.AddRange(Grupa(argumenty));
                continue;
            }
            if (t.Jest("TOP") && wy.Count > 0 && wy[^1].JestJednym("SELECT", "DISTINCT") && nastepna != null)
            {
                limit = nastepna.Grupa != null ? "(" + string.Join(" ", Poziom(nastepna.Grupa, bazy, serwer).Select(x => x.T)) + ")" : nastepna.Tok!.T;
                k++;
                continue;
            }
            if (t.R == R.Zmienna)
            {
                // Only @@ROWCOUNT and @@SERVERNAME are known here, and any other @@ name throws
                // error 137, unlike SQL Server, which also defines others such as @@VERSION and
                // @@IDENTITY.
                wy.Add(t.T switch
                {
                    "@@rowcount" => new Tok(R.Parametr, "@__rowcount"),
                    "@@servername" => new Tok(R.Tekst, serwer),
                    _ => throw new BladSql(137, $"Must declare the scalar variable \"{t.T}\".", 15),
                });
                continue;
            }
            wy.Add(t);
        }
        if (limit != null) { wy.Add(new Tok(R.Slowo, "LIMIT")); wy.Add(new Tok(R.Surowy, limit)); }
        return wy;
    }

    /// <summary>sys.columns of the current database: object_id, name, column_id, user_type_id, system_type_id, is_nullable.</summary>
    private const string SysColumns =
        "(SELECT m.rowid AS object_id, p.name AS name, p.cid + 1 AS column_id, tsql_typeid(p.type) AS user_type_id, " +
        "tsql_typeid(p.type) AS system_type_id, 1 - p.\"notnull\" AS is_nullable " +
        "FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type IN ('table', 'view'))";
}
