// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// SQLite functions and the case-insensitive collation that the translated T-SQL uses.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Funcs
{
    static bool Null(object v) => v is null or DBNull;

    public static void Register(SqliteConnection c, Server srv)
    {
        c.CreateCollation("CI", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        c.CreateFunction("upper", (string s) => s?.ToUpperInvariant(), true);
        c.CreateFunction("lower", (string s) => s?.ToLowerInvariant(), true);
        c.CreateFunction("t_getdate", () => DateTime.Now.ToString(TType.DtFmt, CultureInfo.InvariantCulture), false);
        c.CreateFunction("t_getutcdate", () => DateTime.UtcNow.ToString(TType.DtFmt, CultureInfo.InvariantCulture), false);
        c.CreateFunction("t_newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        c.CreateFunction("t_dt", (object v, string fmt) => TType.ConvDate(v, fmt), true);
        c.CreateFunction("t_guid", (object v) => TType.ConvGuid(v), true);
        c.CreateFunction("t_bit", (object v) => Null(v) ? null : (object)(v switch
        {
            string s => s.Trim().ToLowerInvariant() switch { "true" => 1L, "false" => 0L, var x => long.TryParse(x, out var l) ? (l != 0 ? 1L : 0L) : throw new SqlErr(245, $"Conversion failed when converting the varchar value '{s}' to data type bit.") },
            double d => d != 0 ? 1L : 0L,
            _ => Convert.ToInt64(v) != 0 ? 1L : 0L
        }), true);
        c.CreateFunction("t_plus", (object a, object b) =>
        {
            if (Null(a) || Null(b)) return null;
            if (a is string || b is string) return (object)(TType.ToText(a) + TType.ToText(b));
            if (a is long x && b is long y) return x + y;
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
        }, true);
        c.CreateFunction("t_dbname", (object id) => Null(id) ? null : srv.Db((int)Convert.ToInt64(id))?.Name, false);
        c.CreateFunction("t_dbid", (object n) => Null(n) ? null : (object)(long?)srv.Db(TType.ToText(n))?.Id, false);
        c.CreateFunction("t_dateadd", (string part, object n, object d) =>
        {
            if (Null(n) || Null(d)) return null;
            var t = DateTime.ParseExact((string)TType.ConvDate(d, "ymd"), TType.DtFmt, CultureInfo.InvariantCulture);
            double k = Convert.ToDouble(n, CultureInfo.InvariantCulture);
            t = Part(part) switch
            {
                "y" => t.AddYears((int)k), "m" => t.AddMonths((int)k), "d" => t.AddDays(k), "h" => t.AddHours(k),
                "mi" => t.AddMinutes(k), "s" => t.AddSeconds(k), "ms" => t.AddMilliseconds(k), "w" => t.AddDays(7 * k),
                _ => throw new SqlErr(155, $"'{part}' is not a recognized dateadd option.")
            };
            return t.ToString(TType.DtFmt, CultureInfo.InvariantCulture);
        }, false);
        c.CreateFunction("t_datediff", (string part, object a, object b) =>
        {
            if (Null(a) || Null(b)) return null;
            DateTime x = DateTime.ParseExact((string)TType.ConvDate(a, "ymd"), TType.DtFmt, CultureInfo.InvariantCulture),
                     y = DateTime.ParseExact((string)TType.ConvDate(b, "ymd"), TType.DtFmt, CultureInfo.InvariantCulture);
            return (object)(Part(part) switch
            {
                "y" => (long)(y.Year - x.Year), "m" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month),
                "d" => (long)(y.Date - x.Date).TotalDays, "h" => (long)Math.Floor((y - x).TotalHours), "mi" => (long)Math.Floor((y - x).TotalMinutes),
                "s" => (long)Math.Floor((y - x).TotalSeconds), "ms" => (long)(y - x).TotalMilliseconds, "w" => (long)(y.Date - x.Date).TotalDays / 7,
                _ => throw new SqlErr(155, $"'{part}' is not a recognized datediff option.")
            });
        }, false);
        c.CreateFunction("t_datepart", (string part, object d) =>
        {
            if (Null(d)) return null;
            var t = DateTime.ParseExact((string)TType.ConvDate(d, "ymd"), TType.DtFmt, CultureInfo.InvariantCulture);
            return (object)(long)(Part(part) switch { "y" => t.Year, "m" => t.Month, "d" => t.Day, "h" => t.Hour, "mi" => t.Minute, "s" => t.Second, "ms" => t.Millisecond, _ => throw new SqlErr(155, $"'{part}' is not a recognized datepart option.") });
        }, true);
    }

    static string Part(string p) => p.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "y", "month" or "mm" or "m" => "m", "day" or "dd" or "d" or "dayofyear" or "dy" => "d",
        "hour" or "hh" => "h", "minute" or "mi" or "n" => "mi", "second" or "ss" or "s" => "s", "millisecond" or "ms" => "ms",
        "week" or "wk" or "ww" => "w", var x => x
    };
}
