// Stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite): TDS packets, the reader
// of client messages and the writer of server tokens (MS-TDS, protocol version 7.4).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SerwerNexo;

/// <summary>Message types of the TDS packet header.</summary>
internal static class TypPakietu
{
    public const byte Wsad = 1, Rpc = 3, Odpowiedz = 4, Przerwanie = 6, Login7 = 16, Prelogin = 18;
}

/// <summary>Packets over the socket: reads one whole message, writes a message split into packets.</summary>
internal sealed class KanalTds(Stream strumien)
{
    public int RozmiarPakietu { get; set; } = 4096;

    /// <summary>The next message: type, status of its first packet and data; null when the client left.</summary>
    public async Task<(byte Typ, byte Status, byte[] Dane)?> CzytajAsync(CancellationToken ct)
    {
        var dane = new MemoryStream();
        var naglowek = new byte[8];
        byte typ = 0, status = 0;
        for (var pierwszy = true; ; pierwszy = false)
        {
            if (!await CzytajDokladnieAsync(naglowek, ct)) return null;
            var dlugosc = BinaryPrimitives.ReadUInt16BigEndian(naglowek.AsSpan(2));
            if (dlugosc < 8) throw new InvalidDataException("Zla dlugosc pakietu TDS");
            var tresc = new byte[dlugosc - 8];
            if (!await CzytajDokladnieAsync(tresc, ct)) return null;
            if (pierwszy) { typ = naglowek[0]; status = naglowek[1]; }
            dane.Write(tresc);
            if ((naglowek[1] & 0x01) != 0) return (typ, status, dane.ToArray());
        }
    }

    private async Task<bool> CzytajDokladnieAsync(byte[] bufor, CancellationToken ct)
    {
        for (var przeczytano = 0; przeczytano < bufor.Length;)
        {
            var n = await strumien.ReadAsync(bufor.AsMemory(przeczytano), ct);
            if (n == 0) return false;
            przeczytano += n;
        }
        return true;
    }

    public async Task WyslijAsync(byte typ, byte[] dane, CancellationToken ct)
    {
        var porcja = RozmiarPakietu - 8;
        byte numer = 1;
        for (var pozycja = 0; ; pozycja += porcja)
        {
            var n = Math.Min(porcja, dane.Length - pozycja);
            var ostatni = pozycja + n >= dane.Length;
            var pakiet = new byte[n + 8];
            pakiet[0] = typ;
            pakiet[1] = (byte)(ostatni ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(pakiet.AsSpan(2), (ushort)pakiet.Length);
            pakiet[6] = numer++;
            dane.AsSpan(pozycja, n).CopyTo(pakiet.AsSpan(8));
            await strumien.WriteAsync(pakiet, ct);
            if (ostatni) break;
        }
        await strumien.FlushAsync(ct);
    }
}

/// <summary>Little-endian reader over a client message.</summary>
internal sealed class Czytnik(byte[] dane, int pozycja = 0)
{
    public int Pozycja = pozycja;
    public bool Koniec => Pozycja >= dane.Length;
    public byte[] Dane => dane;

    public byte U8() => dane[Pozycja++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(dane.AsSpan(Pozycja)); Pozycja += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(dane.AsSpan(Pozycja)); Pozycja += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(dane.AsSpan(Pozycja)); Pozycja += 8; return v; }
    public byte[] Bajty(int n) { var v = dane.AsSpan(Pozycja, n).ToArray(); Pozycja += n; return v; }
    public string Unicode(int znaki) { var v = Encoding.Unicode.GetString(dane, Pozycja, znaki * 2); Pozycja += znaki * 2; return v; }
    public string BVarchar() => Unicode(U8());

    /// <summary>Skips ALL_HEADERS at the start of a batch, RPC or transaction request.</summary>
    public void PominNaglowki() => Pozycja += (int)BinaryPrimitives.ReadUInt32LittleEndian(dane.AsSpan(Pozycja));

    /// <summary>Little-endian unsigned integer of n bytes.</summary>
    public ulong Liczba(int n) { ulong v = 0; for (var i = 0; i < n; i++) v |= (ulong)dane[Pozycja + i] << (8 * i); Pozycja += n; return v; }

    /// <summary>A PLP value (nvarchar(max)): null or its bytes, joined from the chunks.</summary>
    public byte[]? Plp()
    {
        if (U64() == ulong.MaxValue) return null;
        var wynik = new MemoryStream();
        for (uint n; (n = U32()) != 0;) wynik.Write(Bajty((int)n));
        return wynik.ToArray();
    }

    /// <summary>
    /// One RPC parameter's TYPE_INFO and value, as a value for SQLite: long, string or null.
    /// Dates come as text 'yyyy-MM-dd HH:mm:ss[.fffffff]', guids as upper-case text.
    /// </summary>
    public object? Wartosc()
    {
        var typ = U8();
        switch (typ)
        {
            case 0x26 or 0x68: // INTN, BITN
            {
                U8();
                var n = U8();
                if (n == 0) return null;
                var v = Liczba(n);
                return n == 4 ? (int)v : (long)v;
            }
            case 0x6F: // DATETIMN (datetime)
            {
                U8();
                if (U8() == 0) return null;
                var dni = (int)U32();
                var czas = U32();
                return Typy.TekstDaty(new DateTime(1900, 1, 1).AddDays(dni).AddTicks((long)Math.Round(czas * (TimeSpan.TicksPerSecond / 300.0))));
            }
            case 0x24: // GUIDTYPE
            {
                U8();
                var n = U8();
                return n == 0 ? null : Typy.TekstGuid(new Guid(Bajty(16)));
            }
            case 0xE7: // NVARCHAR, nvarchar(max) as PLP
            {
                var max = U16();
                Bajty(5);
                byte[]? bajty;
                if (max == 0xFFFF) bajty = Plp();
                else
                {
                    var n = U16();
                    bajty = n == 0xFFFF ? null : Bajty(n);
                }
                return bajty == null ? null : Encoding.Unicode.GetString(bajty);
            }
            default:
                // Only INTN, BITN, DATETIMN, GUID and NVARCHAR parameters are read. Any other
                // type, such as decimal, float, varbinary or datetime2, fails with 8016, while SQL
                // Server accepts them.
                throw new BladSql(8016, $"Nieobslugiwany typ parametru TDS 0x{typ:X2}.");
        }
    }
}

/// <summary>Builds the tokens of a server response.</summary>
internal sealed class Pisarz
{
    /// <summary>Collation sent with every character column: Latin1 general, case insensitive (LCID 0x0409).</summary>
    public static readonly byte[] Kolacja = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream ms = new();
    public int Dlugosc => (int)ms.Length;
    public byte[] Bajty() => ms.ToArray();

    public void U8(byte v) => ms.WriteByte(v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); ms.Write(b); }
    public void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); ms.Write(b); }
    public void Zapisz(ReadOnlySpan<byte> b) => ms.Write(b);
    public void BVarchar(string s) { U8((byte)s.Length); Zapisz(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { U16(s.Length); Zapisz(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token with a 2-byte length prefix, written by the callback.</summary>
    private void ZDlugoscia(byte token, Action<Pisarz> tresc)
    {
        var wew = new Pisarz();
        tresc(wew);
        U8(token);
        U16(wew.Dlugosc);
        Zapisz(wew.Bajty());
    }

    public void EnvChange(byte typ, string nowa, string stara) =>
        ZDlugoscia(0xE3, p => { p.U8(typ); p.BVarchar(nowa); p.BVarchar(stara); });

    public void EnvChangeBajty(byte typ, byte[] nowa, byte[] stara) =>
        ZDlugoscia(0xE3, p => { p.U8(typ); p.U8((byte)nowa.Length); p.Zapisz(nowa); p.U8((byte)stara.Length); p.Zapisz(stara); });

    public void LoginAck(string program) =>
        ZDlugoscia(0xAD, p =>
        {
            p.U8(1);
            p.Zapisz([0x74, 0x00, 0x00, 0x04]); // TDS 7.4, sent high byte first
            p.BVarchar(program);
            p.Zapisz([16, 0, 0x03, 0xE8]);
        });

    public void Info(int numer, string tekst, string serwer) => Komunikat(0xAB, numer, 0, tekst, serwer);
    public void Blad(int numer, byte klasa, string tekst, string serwer) => Komunikat(0xAA, numer, klasa, tekst, serwer);

    private void Komunikat(byte token, int numer, byte klasa, string tekst, string serwer) =>
        ZDlugoscia(token, p =>
        {
            p.U32((uint)numer);
            p.U8(1);
            p.U8(klasa);
            p.UsVarchar(tekst);
            p.BVarchar(serwer);
            p.BVarchar("");
            p.U32(1);
        });

    public const int DoneWiecej = 0x01, DoneBlad = 0x02, DoneLiczba = 0x10, DonePrzerwane = 0x20;

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, int status, int polecenie, long wierszy)
    {
        U8(token);
        U16(status);
        U16(polecenie);
        U64((ulong)wierszy);
    }

    public void StatusPowrotu(int v) { U8(0x79); U32((uint)v); }

    public void Metadane(IReadOnlyList<Kolumna> kolumny)
    {
        U8(0x81);
        U16(kolumny.Count);
        foreach (var k in kolumny)
        {
            // Every column is announced as nullable, even one declared NOT NULL, and with user
            // type 0, whereas SQL Server reports each column's declared nullability.
            U32(0);
            U16(0x0001); // nullable
            switch (k.Typ)
            {
                case TypTds.Int or TypTds.BigInt or TypTds.SmallInt or TypTds.TinyInt:
                    U8(0x26); U8((byte)k.Rozmiar); break;
                case TypTds.Bit: U8(0x68); U8(1); break;
                case TypTds.Float: U8(0x6D); U8(8); break;
                // Decimal is always sent with precision 38 whatever precision was declared, unlike
                // SQL Server.
                case TypTds.Decimal: U8(0x6A); U8(17); U8(38); U8(k.Skala); break;
                case TypTds.DateTime: U8(0x6F); U8(8); break;
                // Date columns go out as datetime2(7) too, so the client gets a date-and-time
                // value rather than the date type SQL Server would send.
                case TypTds.DateTime2: U8(0x2A); U8(7); break;
                case TypTds.Guid: U8(0x24); U8(16); break;
                // All character types, including varchar, char and text, come back as Unicode
                // nvarchar(4000) or nvarchar(max), always with the fixed Kolacja. SQL Server keeps
                // each column's declared type, length and collation.
                case TypTds.NVarChar: U8(0xE7); U16(k.Max ? 0xFFFF : 8000); Zapisz(Kolacja); break;
                // Binary, image, timestamp and rowversion columns all come back as varbinary here.
                case TypTds.VarBinary: U8(0xA5); U16(k.Max ? 0xFFFF : 8000); break;
            }
            BVarchar(k.Nazwa);
        }
    }

    /// <summary>ROW (0xD1) of values already converted by Typy.Dopasuj.</summary>
    public void Wiersz(IReadOnlyList<Kolumna> kolumny, object?[] wartosci)
    {
        U8(0xD1);
        for (var i = 0; i < kolumny.Count; i++)
        {
            var k = kolumny[i];
            var v = wartosci[i];
            if (k.Typ is TypTds.NVarChar or TypTds.VarBinary)
            {
                var bajty = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                if (k.Max)
                {
                    if (bajty == null) { U64(ulong.MaxValue); continue; }
                    U64((ulong)bajty.Length);
                    if (bajty.Length > 0) { U32((uint)bajty.Length); Zapisz(bajty); }
                    U32(0);
                }
                else if (bajty == null) U16(0xFFFF);
                else { U16(bajty.Length); Zapisz(bajty); }
                continue;
            }
            if (v == null) { U8(0); continue; }
            switch (k.Typ)
            {
                case TypTds.Int or TypTds.BigInt or TypTds.SmallInt or TypTds.TinyInt:
                    U8((byte)k.Rozmiar);
                    var l = (long)v;
                    for (var b = 0; b < k.Rozmiar; b++) U8((byte)(l >> (8 * b)));
                    break;
                case TypTds.Bit: U8(1); U8((byte)((long)v != 0 ? 1 : 0)); break;
                case TypTds.Float: U8(8); U64((ulong)BitConverter.DoubleToInt64Bits((double)v)); break;
                case TypTds.Decimal:
                {
                    var d = Math.Round((decimal)v, k.Skala);
                    var mantysa = new System.Numerics.BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, k.Skala));
                    var bajty = new byte[16];
                    mantysa.TryWriteBytes(bajty, out _, isUnsigned: true);
                    U8(17); U8((byte)(d < 0 ? 0 : 1)); Zapisz(bajty);
                    break;
                }
                case TypTds.DateTime:
                {
                    var d = (DateTime)v;
                    U8(8);
                    U32((uint)(d.Date - new DateTime(1900, 1, 1)).Days);
                    U32((uint)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                }
                case TypTds.DateTime2:
                {
                    var d = (DateTime)v;
                    U8(8);
                    var czas = (ulong)d.TimeOfDay.Ticks;
                    for (var b = 0; b < 5; b++) U8((byte)(czas >> (8 * b)));
                    var dni = (uint)(d.Date - DateTime.MinValue).Days;
                    for (var b = 0; b < 3; b++) U8((byte)(dni >> (8 * b)));
                    break;
                }
                case TypTds.Guid: U8(16); Zapisz(((Guid)v).ToByteArray()); break;
            }
        }
    }
}

internal enum TypTds { Int, BigInt, SmallInt, TinyInt, Bit, Float, Decimal, NVarChar, DateTime, DateTime2, Guid, VarBinary }

/// <summary>A result column: name and TDS type (size for integers, scale for decimal, max for PLP).</summary>
internal sealed record Kolumna(string Nazwa, TypTds Typ, int Rozmiar = 0, byte Skala = 0, bool Max = false);

/// <summary>An error sent back to the client as an ERROR token (and a SqlException there).</summary>
internal sealed class BladSql(int numer, string tekst, byte klasa = 16) : Exception(tekst)
{
    public int Numer { get; } = numer;
    public byte Klasa { get; } = klasa;
}

/// <summary>Conversions between SQLite values and the T-SQL types of results.</summary>
internal static class Typy
{
    private static readonly string[] FormatyDat =
        ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyyMMdd", "yyyy-MM-dd HH:mm"];

    public static string TekstDaty(DateTime d) =>
        d.ToString(d.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);

    public static string TekstGuid(Guid g) => g.ToString("D").ToUpperInvariant();

    public static bool CzyData(string s, out DateTime d) =>
        DateTime.TryParseExact(s.Trim(), FormatyDat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>T-SQL type of a SQLite declared type ("NVARCHAR(-1)", "datetime", "INTEGER"), null when unknown.</summary>
    public static Kolumna? ZDeklaracji(string nazwa, string? deklaracja)
    {
        if (string.IsNullOrWhiteSpace(deklaracja)) return null;
        var d = deklaracja.Trim().ToLowerInvariant();
        var nawias = d.IndexOf('(');
        var rdzen = (nawias < 0 ? d : d[..nawias]).Trim();
        var argumenty = nawias < 0 ? "" : d[(nawias + 1)..].TrimEnd(')', ' ');
        return rdzen switch
        {
            "int" or "integer" => new Kolumna(nazwa, TypTds.Int, 4),
            "bigint" => new Kolumna(nazwa, TypTds.BigInt, 8),
            "smallint" => new Kolumna(nazwa, TypTds.SmallInt, 2),
            "tinyint" => new Kolumna(nazwa, TypTds.TinyInt, 1),
            "bit" => new Kolumna(nazwa, TypTds.Bit),
            "float" or "real" or "double" => new Kolumna(nazwa, TypTds.Float),
            "decimal" or "numeric" or "money" or "smallmoney" => new Kolumna(nazwa, TypTds.Decimal,
                Skala: argumenty.Split(',') is [_, var s] && byte.TryParse(s.Trim(), out var sk) ? sk : (byte)(rdzen.EndsWith("money") ? 4 : 0)),
            "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext" or "sysname" or "xml" =>
                new Kolumna(nazwa, TypTds.NVarChar, Max: argumenty is "-1" or "max" || rdzen is "text" or "ntext" or "xml"),
            "datetime" or "smalldatetime" => new Kolumna(nazwa, TypTds.DateTime),
            "datetime2" or "date" => new Kolumna(nazwa, TypTds.DateTime2),
            "uniqueidentifier" => new Kolumna(nazwa, TypTds.Guid),
            "varbinary" or "binary" or "image" or "blob" or "timestamp" or "rowversion" =>
                new Kolumna(nazwa, TypTds.VarBinary, Max: argumenty is "-1" or "max" || rdzen is "image" or "blob"),
            _ => null,
        };
    }

    /// <summary>Type of an expression column, inferred from its values.</summary>
    public static Kolumna ZWartosci(string nazwa, IEnumerable<object?> wartosci)
    {
        // Expression columns are typed from the values of this one result, unlike SQL Server,
        // which types an expression statically. The same query may therefore give int in one run
        // and bigint in another. Text that parses as a date comes back as datetime2, and a column
        // of only nulls as nvarchar.
        var w = wartosci.Where(v => v != null).ToList();
        if (w.Count == 0) return new Kolumna(nazwa, TypTds.NVarChar);
        if (w.All(v => v is long))
            return w.All(v => (long)v! is >= int.MinValue and <= int.MaxValue)
                ? new Kolumna(nazwa, TypTds.Int, 4) : new Kolumna(nazwa, TypTds.BigInt, 8);
        if (w.All(v => v is long or double)) return new Kolumna(nazwa, TypTds.Float);
        if (w.All(v => v is byte[])) return new Kolumna(nazwa, TypTds.VarBinary, Max: w.Any(v => ((byte[])v!).Length > 8000));
        if (w.All(v => v is string s && s.Length >= 19 && CzyData(s, out _))) return new Kolumna(nazwa, TypTds.DateTime2);
        return new Kolumna(nazwa, TypTds.NVarChar, Max: w.Any(v => Tekst(v)!.Length > 4000));
    }

    /// <summary>A SQLite value as text (numbers in invariant culture), null stays null.</summary>
    public static string? Tekst(object? v) => v switch
    {
        null => null,
        string s => s,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] b => Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    /// <summary>A SQLite value converted for the column's type (the form Pisarz.Wiersz writes); throws when it does not fit.</summary>
    public static object? Dopasuj(Kolumna k, object? v)
    {
        if (v == null) return null;
        switch (k.Typ)
        {
            case TypTds.Int or TypTds.BigInt or TypTds.SmallInt or TypTds.TinyInt or TypTds.Bit:
            {
                var l = v switch
                {
                    long x => x,
                    double x => (long)x,
                    string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) => x,
                    string s when bool.TryParse(s.Trim(), out var x) => x ? 1 : 0,
                    _ => throw new FormatException(),
                };
                var (min, max) = k.Typ switch
                {
                    TypTds.Int => (int.MinValue, int.MaxValue),
                    TypTds.SmallInt => (short.MinValue, short.MaxValue),
                    TypTds.TinyInt => (0, 255),
                    _ => (long.MinValue, long.MaxValue),
                };
                if (k.Typ != TypTds.Bit && (l < min || l > max)) throw new OverflowException();
                return l;
            }
            case TypTds.Float:
                return v is string s1 ? double.Parse(s1, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            case TypTds.Decimal:
                return v is string s2 ? decimal.Parse(s2, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            case TypTds.DateTime or TypTds.DateTime2:
                return v is string s3 && CzyData(s3, out var d) ? d : throw new FormatException();
            case TypTds.Guid:
                return v is byte[] { Length: 16 } g ? new Guid(g) : Guid.Parse(Tekst(v)!);
            case TypTds.VarBinary:
                return v as byte[] ?? Encoding.UTF8.GetBytes(Tekst(v)!);
            default:
                return Tekst(v);
        }
    }
}
