// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// Column/variable types and the value conversions between T-SQL, SQLite storage and TDS.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

enum K { Int, BigInt, SmallInt, Bit, NVarChar, VarChar, DateTime, VarBinary, Guid }

sealed class TType
{
    public K Kind; public int Len;
    public TType(K k, int len = 0) { Kind = k; Len = len; }
    public static readonly TType Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit), DateTime = new(K.DateTime),
        Guid = new(K.Guid), NVarMax = new(K.NVarChar, -1), NVar128 = new(K.NVarChar, 128),
        VarBinMax = new(K.VarBinary, -1), SmallInt = new(K.SmallInt);
    public bool IsString => Kind is K.NVarChar or K.VarChar;
    public bool IsMax => Len < 0;

    // The declared type kept in SQLite (max written as -1 so SQLite's type grammar takes it).
    public string Decl => Kind switch
    {
        K.NVarChar => $"nvarchar({Len})", K.VarChar => $"varchar({Len})", K.VarBinary => $"varbinary({Len})",
        K.Guid => "uniqueidentifier",
        _ => Kind.ToString().ToLowerInvariant()
    };

    public static TType Parse(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        decl = decl.Trim().ToLowerInvariant();
        string name = decl, args = null;
        int p = decl.IndexOf('(');
        if (p > 0) { name = decl[..p].Trim(); args = decl[(p + 1)..].TrimEnd(')'); }
        int a0 = args == null ? 1 : args.Trim() == "max" ? -1 : int.TryParse(args, out var n) ? n : 0;
        switch (name)
        {
            case "int": return Int;
            case "bigint": return BigInt;
            case "smallint": return SmallInt;
            case "bit": return Bit;
            case "nvarchar": return new(K.NVarChar, a0);
            // char is read as a variable-length varchar in this stub, unlike SQL Server, where
            // char(n) is fixed length and pads values with trailing spaces.
            case "varchar": case "char": return new(K.VarChar, a0);
            case "datetime": return DateTime;
            case "varbinary": return new(K.VarBinary, a0);
            case "uniqueidentifier": return Guid;
        }
        // Any other type name, such as decimal, float or date, gives null here and so error 2715
        // in From, unlike SQL Server, which accepts those types.
        return null;
    }

    public static TType From(DataTypeReference dt)
    {
        if (dt is SqlDataTypeReference s)
        {
            string name = s.SqlDataTypeOption.ToString().ToLowerInvariant();
            var ps = s.Parameters.Select(x => x is MaxLiteral ? "max" : x.Value).ToList();
            var t = Parse(ps.Count > 0 ? $"{name}({string.Join(",", ps)})" : name);
            if (t != null) return t;
        }
        throw new SqlErr(2715, $"Column, parameter, or variable: Cannot find data type {dt?.Name?.BaseIdentifier?.Value}.");
    }

    // ---- values: SQLite-side representation ----
    public const string DtFmt = "yyyy-MM-dd HH:mm:ss.fff";

    // C# value (from TDS or the catalog) -> what we keep in SQLite.
    public static object ToDb(object v)
    {
        switch (v)
        {
            case null or DBNull: return null;
            case bool b: return b ? 1L : 0L;
            case int or short or byte or long: return Convert.ToInt64(v);
            case System.DateTime dt: return dt.ToString(DtFmt, CultureInfo.InvariantCulture);
            case System.Guid g: return g.ToString().ToUpperInvariant();
        }
        return v;
    }

    public static object ConvDate(object v, string fmt)
    {
        if (v is null or DBNull) return null;
        if (v is not string s) throw new SqlErr(241, "Conversion failed when converting date and/or time from character string.");
        s = s.Trim();
        string[] isoF = { DtFmt, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss.FFFFFFF" };
        if (System.DateTime.TryParseExact(s, isoF, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString(DtFmt, CultureInfo.InvariantCulture);
        // numeric date in the session's DATEFORMAT order, then an optional time
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(\d{1,4})[./-](\d{1,2})[./-](\d{1,4})(?:[ T]+(\d{1,2}):(\d{2})(?::(\d{2})(?:[.:](\d{1,3}))?)?\s*([AaPp][Mm])?)?$");
        if (m.Success)
        {
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), c = int.Parse(m.Groups[3].Value);
            int y, mo, dd;
            if (m.Groups[1].Value.Length == 4) { y = a; mo = b; dd = c; }
            else if (fmt == "dmy") { dd = a; mo = b; y = c; }
            else if (fmt == "ymd") { y = a; mo = b; dd = c; }
            else { mo = a; dd = b; y = c; }
            // A two-digit year always lands in 2000 to 2099 in this stub, unlike SQL Server, whose
            // default two-digit year cutoff of 2049 reads 50 to 99 as 1950 to 1999.
            if (y < 100) y += 2000;
            int h = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0, mi = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0;
            int sec = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0, ms = m.Groups[7].Success ? int.Parse(m.Groups[7].Value.PadRight(3, '0')) : 0;
            if (m.Groups[8].Success) { bool pm = char.ToLower(m.Groups[8].Value[0]) == 'p'; if (h == 12) h = 0; if (pm) h += 12; }
            try { return new System.DateTime(y, mo, dd, h, mi, sec, ms).ToString(DtFmt, CultureInfo.InvariantCulture); } catch { }
        }
        if (System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return d.ToString(DtFmt, CultureInfo.InvariantCulture);
        throw new SqlErr(241, "Conversion failed when converting date and/or time from character string.");
    }

    public static object ConvGuid(object v)
    {
        if (v is null or DBNull) return null;
        if (v is byte[] b && b.Length == 16) return new System.Guid(b).ToString().ToUpperInvariant();
        if (v is string s && System.Guid.TryParse(s, out var g)) return g.ToString().ToUpperInvariant();
        throw new SqlErr(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
    }

    // Type of a value when nothing declared it.
    public static TType Infer(IEnumerable<object> vals)
    {
        TType t = null;
        foreach (var v in vals)
        {
            TType c = v switch
            {
                long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt,
                byte[] => VarBinMax, string s => s.Length > 4000 ? NVarMax : new TType(K.NVarChar, 4000),
                _ => null
            };
            if (c == null) continue;
            if (t == null || (t.Kind == K.Int && c.Kind == K.BigInt) || (t.IsString && c.IsMax)) t = c;
        }
        return t ?? Int;
    }

    public static string ToText(object v) => v switch
    {
        null or DBNull => null,
        byte[] b => Encoding.UTF8.GetString(b), _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };
}

sealed class SqlErr : Exception
{
    public int Number; public byte Class;
    public SqlErr(int number, string msg, byte cls = 16) : base(msg) { Number = number; Class = cls; }
}
