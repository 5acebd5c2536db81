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
                return (Cols("name nvarchar(128);database_id int;create_date datetime;state tinyint;state_desc nvarchar(60);user_access tinyint;user_access_desc nvarchar(60);compatibility_level tinyint;collation_name nvarchar(128);owner_sid varbinary(85)"),
                    dbs.Select(d => new object[] { d.Name, (long)d.Id, Dt(d.Created), 0L, "ONLINE", d.Access == "MULTI_USER" ? 0L : 1L, d.Access, 160L, "Cyrillic_General_CI_AS", new byte[] { 1 } }).ToList());
            case ".sysdatabases": case "sys.sysdatabases":
                return (Cols("name nvarchar(128);dbid smallint;sid varbinary(85);mode smallint;status int;crdate datetime;cmptlevel tinyint;filename nvarchar(260)"),
                    dbs.Select(d => new object[] { d.Name, (long)d.Id, new byte[] { 1 }, 0L, 65536L, Dt(d.Created), 160L, srv.DbPath(d.Id) }).ToList());
            case "sys.server_principals":
                {
                    var rows = logins.Select((l, i) => new object[] { l.Name, (long)(l.Sid == "01" ? 1 : 256 + i), Sid(l.Sid), "S", "SQL_LOGIN", l.Disabled ? 1L : 0L, Dt(l.Created), Dt(l.Created), l.DefaultDb }).ToList();
                    rows.Add(new object[] { "sysadmin", 3L, new byte[] { 3 }, "R", "SERVER_ROLE", 0L, Dt(DateTime.Today), Dt(DateTime.Today), null });
                    rows.Add(new object[] { "public", 2L, new byte[] { 2 }, "R", "SERVER_ROLE", 0L, Dt(DateTime.Today), Dt(DateTime.Today), null });
                    return (Cols("name nvarchar(128);principal_id int;sid varbinary(85);type char(1);type_desc nvarchar(60);is_disabled bit;create_date datetime;modify_date datetime;default_database_name nvarchar(128)"), rows);
                }
            case "sys.sql_logins":
                return (Cols("name nvarchar(128);principal_id int;sid varbinary(85);type char(1);type_desc nvarchar(60);is_disabled bit;create_date datetime;default_database_name nvarchar(128);is_policy_checked bit;is_expiration_checked bit"),
                    logins.Select((l, i) => new object[] { l.Name, (long)(l.Sid == "01" ? 1 : 256 + i), Sid(l.Sid), "S", "SQL_LOGIN", l.Disabled ? 1L : 0L, Dt(l.Created), l.DefaultDb, 0L, 0L }).ToList());
            case ".syslogins": case "sys.syslogins":
                return (Cols("name nvarchar(128);sid varbinary(85);loginname nvarchar(128);dbname nvarchar(128);sysadmin int;isntname int;createdate datetime"),
                    logins.Select(l => new object[] { l.Name, Sid(l.Sid), l.Name, l.DefaultDb, l.Sysadmin ? 1L : 0L, 0L, Dt(l.Created) }).ToList());
            case "sys.database_principals": case ".sysusers": case "sys.sysusers":
                {
                    var users = Session.Query(s.Conn(db), "SELECT name, login, roles, created FROM __users ORDER BY rowid", null, out _, out _);
                    var rows = new List<object[]>
                    {
                        new object[] { "public", 0L, "R", "DATABASE_ROLE", null, new byte[] { 1 }, Dt(DateTime.Today), 0L, null },
                        new object[] { "dbo", 1L, "S", "SQL_USER", "dbo", new byte[] { 1 }, Dt(DateTime.Today), 0L, null },
                        new object[] { "guest", 2L, "S", "SQL_USER", "guest", new byte[] { 0 }, Dt(DateTime.Today), 0L, null },
                        new object[] { "INFORMATION_SCHEMA", 3L, "S", "SQL_USER", null, null, Dt(DateTime.Today), 0L, null },
                        new object[] { "sys", 4L, "S", "SQL_USER", null, null, Dt(DateTime.Today), 0L, null },
                    };
                    int id = 5;
                    foreach (var u in users)
                    {
                        var l = u[1] == null ? null : logins.FirstOrDefault(x => x.Name.Equals((string)u[1], StringComparison.OrdinalIgnoreCase));
                        rows.Add(new object[] { u[0], (long)id++, "S", "SQL_USER", "dbo", l == null ? null : Sid(l.Sid), u[3], 0L, u[2] });
                    }
                    foreach (var r in new[] { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" })
                        rows.Add(new object[] { r, (long)(16384 + rows.Count), "R", "DATABASE_ROLE", null, new byte[] { 1, 5 }, Dt(DateTime.Today), 1L, null });
                    var cols = Cols("name nvarchar(128);principal_id int;type char(1);type_desc nvarchar(60);default_schema_name nvarchar(128);sid varbinary(85);create_date datetime;is_fixed_role bit;roles nvarchar(4000)");
                    if (key != "sys.database_principals") cols[1].Name = "uid";
                    return (cols, rows);
                }
            case "sys.database_role_members":
                {
                    var (_, prin) = Get(s, "sys.database_principals", db);
                    var rows = new List<object[]>();
                    foreach (var u in prin.Where(p => p[8] is string))
                        foreach (var role in ((string)u[8]).Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var r = prin.FirstOrDefault(p => ((string)p[0]).Equals(role, StringComparison.OrdinalIgnoreCase));
                            if (r != null) rows.Add(new object[] { r[1], u[1] });
                        }
                    return (Cols("role_principal_id int;member_principal_id int"), rows);
                }
            case ".sysprocesses": case "sys.sysprocesses":
                return (Cols("spid smallint;kpid smallint;blocked smallint;dbid smallint;uid smallint;login_time datetime;last_batch datetime;open_tran smallint;status nvarchar(30);hostname nvarchar(128);program_name nvarchar(128);hostprocess nvarchar(10);cmd nvarchar(16);nt_domain nvarchar(128);nt_username nvarchar(128);net_library nvarchar(12);loginame nvarchar(128);sid varbinary(85)"),
                    sessions.Select(x => new object[] { (long)x.Spid, 0L, 0L, (long)x.Db, 1L, Dt(x.LoginTime), Dt(x.LastBatch), (long)x.TranCount, x == s ? "runnable" : "sleeping", x.Host, x.App, "", x == s ? "SELECT" : "AWAITING COMMAND", "", "", "TCP/IP", x.Login.Name, Sid(x.Login.Sid) }).ToList());
            case "sys.objects": case "sys.tables": case "sys.procedures": case ".sysobjects": case "sys.sysobjects":
                {
                    var c = s.Conn(db);
                    var objs = Session.Query(c, "SELECT name, 'U' FROM sqlite_master WHERE type = 'table' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%' UNION ALL SELECT name, kind FROM __modules", null, out _, out _);
                    if (key == "sys.tables") objs = objs.Where(o => (string)o[1] == "U").ToList();
                    if (key == "sys.procedures") objs = objs.Where(o => (string)o[1] == "P").ToList();
                    var cols = Cols("name nvarchar(128);object_id int;type char(2);type_desc nvarchar(60);schema_id int;create_date datetime;xtype char(2)");
                    if (key.EndsWith("sysobjects")) cols[1].Name = "id";
                    return (cols, objs.Select(o => new object[] { o[0], Session.Hash((string)o[0]), o[1], (string)o[1] switch { "U" => "USER_TABLE", "P" => "SQL_STORED_PROCEDURE", _ => "SQL_SCALAR_FUNCTION" }, 1L, Dt(DateTime.Today), o[1] }).ToList());
                }
            case "sys.columns": case "information_schema.columns":
                {
                    var c = s.Conn(db);
                    var rows = Session.Query(c, "SELECT m.name, p.name, p.type, p.cid, p.\"notnull\" FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE '\\_\\_%' ESCAPE '\\' AND m.name NOT LIKE 'sqlite%'", null, out _, out _);
                    if (key == "sys.columns")
                        return (Cols("object_id int;name nvarchar(128);column_id int;is_nullable bit"), rows.Select(r => new object[] { Session.Hash((string)r[0]), r[1], (long)r[3] + 1, (long)r[4] == 0 ? 1L : 0L }).ToList());
                    return (Cols("TABLE_CATALOG nvarchar(128);TABLE_SCHEMA nvarchar(128);TABLE_NAME nvarchar(128);COLUMN_NAME nvarchar(128);ORDINAL_POSITION int;DATA_TYPE nvarchar(128)"),
                        rows.Select(r => new object[] { srv.Db(db).Name, "dbo", r[0], r[1], (long)r[3] + 1, ((string)r[2]).Split('(')[0].ToLowerInvariant() }).ToList());
                }
            case "information_schema.tables": case "information_schema.routines":
                {
                    var c = s.Conn(db);
                    bool t = key.EndsWith("tables");
                    var rows = Session.Query(c, t ? "SELECT name, 'BASE TABLE' FROM sqlite_master WHERE type = 'table' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%'"
                        : "SELECT name, CASE kind WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END FROM __modules", null, out _, out _);
                    var p = t ? "TABLE" : "ROUTINE";
                    return (Cols($"{p}_CATALOG nvarchar(128);{p}_SCHEMA nvarchar(128);{p}_NAME nvarchar(128);{p}_TYPE nvarchar(20)"), rows.Select(r => new object[] { srv.Db(db).Name, "dbo", r[0], r[1] }).ToList());
                }
        }
        throw new SqlErr(208, $"Invalid object name '{key.TrimStart('.')}'.");
    }
}
