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
        c.CreateFunction("t_getdate", () => DateTime.Now.ToString(TType.DtFmt, CultureInfo.InvariantCulture), false);
        c.CreateFunction("t_dt", (object v, string fmt) => TType.ConvDate(v, fmt), true);
        c.CreateFunction("t_guid", (object v) => TType.ConvGuid(v), true);
        c.CreateFunction("t_bit", (object v) => Null(v) ? null : (object)(v switch
        {
            string s => s.Trim().ToLowerInvariant() switch { "true" => 1L, "false" => 0L, var x => long.TryParse(x, out var l) ? (l != 0 ? 1L : 0L) : throw new SqlErr(245, $"Conversion failed when converting the varchar value '{s}' to data type bit.") },
            _ => Convert.ToInt64(v) != 0 ? 1L : 0L
        }), true);
        c.CreateFunction("t_plus", (object a, object b) =>
        {
            if (Null(a) || Null(b)) return null;
            // A string on either side concatenates here; SQL Server converts by type precedence
            // instead, so '1' + 2 gives 3 there, not '12'.
            if (a is string || b is string) return (object)(TType.ToText(a) + TType.ToText(b));
            return Convert.ToInt64(a) + Convert.ToInt64(b);
        }, true);
        c.CreateFunction("t_dbname", (object id) => Null(id) ? null : srv.Db((int)Convert.ToInt64(id))?.Name, false);
    }
}
