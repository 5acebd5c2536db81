// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// The system views the project reads, built from the catalog and the live sessions for each statement.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class SysViews
{
    static List<Col> Cols(string spec) => spec.Split(';').Select(p => { var x = p.Trim().Split(' ', 2); return new Col(x[0], TType.Parse(x[1])); }).ToList();
    static byte[] Sid(string hex) => hex == null ? null : Convert.FromHexString(hex);
    static object Dt(DateTime d) => TType.ToDb(d);

    public static (List<Col>, List<object[]>) Get(Session s, string key, int db)
    {
        var srv = s.Server;
        List<DbInfo> dbs; List<LoginInfo> logins; List<Session> sessions;
        lock (srv.Lock) { dbs = srv.Cat.Dbs.ToList(); logins = srv.Cat.Logins.ToList(); sessions = srv.Sessions.ToList(); }
        switch (key)
        {
            case "sys.databases":
                // sys.databases offers only these four columns in this stub, while SQL Server's
                // view has many more, such as state_desc and compatibility_level.
                return (Cols("name nvarchar(128);database_id int;create_date datetime;user_access_desc nvarchar(60)"),
                    dbs.Select(d => new object[] { d.Name, (long)d.Id, Dt(d.Created), d.Access }).ToList());
            case ".sysdatabases":
                return (Cols("name nvarchar(128)"), dbs.Select(d => new object[] { d.Name }).ToList());
            case "sys.server_principals":
                {
                    var rows = logins.Select(l => new object[] { l.Name, Sid(l.Sid), "SQL_LOGIN", 0L }).ToList();
                    // Only the sysadmin and public server roles are listed in this stub, while SQL
                    // Server also lists its other fixed server roles, such as serveradmin and
                    // securityadmin.
                    rows.Add(new object[] { "sysadmin", new byte[] { 3 }, "SERVER_ROLE", 0L });
                    rows.Add(new object[] { "public", new byte[] { 2 }, "SERVER_ROLE", 0L });
                    return (Cols("name nvarchar(128);sid varbinary(85);type_desc nvarchar(60);is_disabled bit"), rows);
                }
            case "sys.sql_logins":
                return (Cols("name nvarchar(128);type char(1);is_disabled bit"), logins.Select(l => new object[] { l.Name, "S", 0L }).ToList());
            case "sys.database_principals":
                {
                    var users = Session.Query(s.Conn(db), "SELECT name, login FROM __users ORDER BY rowid", null, out _, out _);
                    var rows = new List<object[]>
                    {
                        new object[] { "public", "R", null },
                        new object[] { "dbo", "S", new byte[] { 1 } },
                        new object[] { "guest", "S", new byte[] { 0 } },
                        new object[] { "INFORMATION_SCHEMA", "S", null },
                        new object[] { "sys", "S", null },
                    };
                    foreach (var u in users)
                    {
                        var l = logins.FirstOrDefault(x => x.Name.Equals((string)u[1], StringComparison.OrdinalIgnoreCase));
                        rows.Add(new object[] { u[0], "S", l == null ? null : Sid(l.Sid) });
                    }
                    return (Cols("name nvarchar(128);type char(1);sid varbinary(85)"), rows);
                }
            case "sys.sysprocesses":
                return (Cols("spid smallint;dbid smallint;loginame nvarchar(128)"),
                    sessions.Select(x => new object[] { (long)x.Spid, (long)x.Db, x.Login.Name }).ToList());
        }
        throw new SqlErr(208, $"Invalid object name '{key.TrimStart('.')}'.");
    }
}
