// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// Definitions: databases, logins, users and roles, tables, procedures and functions, BACKUP DATABASE.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed partial class Session
{
    public Server Server => srv;
    static readonly string[] dbRoles = { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter", "public" };

    /// <summary>
    /// Only sysadmin passes, whereas SQL Server also admits principals holding the needed
    /// permission, such as dbcreator members for CREATE DATABASE and securityadmin members for
    /// logins.
    /// </summary>
    void NeedSysadmin() { if (!Login.Sysadmin) throw new SqlErr(15247, "User does not have permission to perform this action.", 14); }
    void NoTran(string what) { if (TranCount > 0) throw new SqlErr(226, $"{what} statement not allowed within multi-statement transaction."); }

    bool Ddl(TSqlStatement st, Frame f)
    {
        switch (st)
        {
            case CreateDatabaseStatement cd:
                {
                    NoTran("CREATE DATABASE"); NeedSysadmin();
                    var name = cd.DatabaseName.Value; int id;
                    lock (srv.Lock)
                    {
                        if (srv.Db(name) != null) throw new SqlErr(1801, $"Database '{name}' already exists. Choose a different database name.");
                        id = srv.Cat.NextDbId++;
                        foreach (var x in new[] { "", "-wal", "-shm" }) File.Delete(srv.DbPath(id) + x);
                        srv.InitDbFile(id);
                        srv.Cat.Dbs.Add(new DbInfo { Name = name, Id = id, Created = DateTime.Now });
                    }
                    srv.Save();
                    return true;
                }
            case DropDatabaseStatement dd:
                NoTran("DROP DATABASE"); NeedSysadmin();
                foreach (var n in dd.Databases)
                {
                    var d = srv.Db(n.Value);
                    if (d == null) throw new SqlErr(3701, $"Cannot drop the database '{n.Value}', because it does not exist or you do not have permission.");
                    if (d.Id == 1) throw new SqlErr(3708, $"Cannot drop the database '{d.Name}' because it is a system database.");
                    // In use while any session, a sleeping pooled one too, has it as its database.
                    lock (srv.Lock) if (srv.Sessions.Any(s => s.Db == d.Id)) throw new SqlErr(3702, $"Cannot drop database \"{d.Name}\" because it is currently in use.");
                    DropConns(d.Id);
                    lock (srv.Lock) srv.Cat.Dbs.Remove(d);
                    srv.Save();
                    foreach (var x in new[] { "", "-wal", "-shm" }) try { File.Delete(srv.DbPath(d.Id) + x); } catch (IOException) { }
                }
                return true;
            case AlterDatabaseModifyNameStatement mn:
                {
                    NeedSysadmin();
                    var d = srv.Db(mn.DatabaseName.Value) ?? throw new SqlErr(5011, $"User does not have permission to alter database '{mn.DatabaseName.Value}', the database does not exist, or the database is not in a state that allows access checks.");
                    if (srv.Db(mn.NewDatabaseName.Value) != null) throw new SqlErr(1801, $"Database '{mn.NewDatabaseName.Value}' already exists. Choose a different database name.");
                    // Sessions using the database are not checked; SQL Server fails the rename
                    // with error 5030 when it cannot lock the database exclusively.
                    lock (srv.Lock) d.Name = mn.NewDatabaseName.Value;
                    srv.Save();
                    Info($"The database name '{mn.NewDatabaseName.Value}' has been set.", 5022);
                    return true;
                }
            case AlterDatabaseSetStatement ds:
                {
                    NeedSysadmin();
                    var d = srv.Db(ds.DatabaseName.Value) ?? throw new SqlErr(5011, $"User does not have permission to alter database '{ds.DatabaseName.Value}', the database does not exist, or the database is not in a state that allows access checks.");
                    foreach (var opt in ds.Options)
                    {
                        var k = opt.OptionKind.ToString();
                        // A WITH ROLLBACK clause is ignored and other sessions stay connected,
                        // while SQL Server's SET SINGLE_USER waits for them or, with ROLLBACK
                        // IMMEDIATE, disconnects them.
                        if (k is "SingleUser" or "MultiUser") lock (srv.Lock) d.Access = k == "SingleUser" ? "SINGLE_USER" : "MULTI_USER";
                        else throw new SqlErr(40000, $"ALTER DATABASE option {k} is not supported by this stand-in.");
                    }
                    srv.Save();
                    return true;
                }
            case CreateLoginStatement cl:
                {
                    NeedSysadmin();
                    if (cl.Source is not PasswordCreateLoginSource ps) throw new SqlErr(40000, "Only CREATE LOGIN ... WITH PASSWORD is supported by this stand-in.");
                    if (ps.Password is not StringLiteral pw || ps.Options.Any(x => x.OptionKind != PrincipalOptionKind.CheckPolicy))
                        throw new SqlErr(40000, "Only CREATE LOGIN ... WITH PASSWORD = N'...' [, CHECK_POLICY] is supported by this stand-in.");
                    // The password is kept as given and CHECK_POLICY is ignored; SQL Server stores
                    // a hash and, with CHECK_POLICY ON, its default, enforces password policy.
                    var l = new LoginInfo { Name = cl.Name.Value, Password = pw.Value, Sid = Convert.ToHexString(Guid.NewGuid().ToByteArray()), Created = DateTime.Now };
                    lock (srv.Lock)
                    {
                        if (srv.Login(l.Name) != null) throw new SqlErr(15025, $"The server principal '{l.Name}' already exists.");
                        srv.Cat.Logins.Add(l);
                    }
                    srv.Save();
                    return true;
                }
            case DropLoginStatement dl:
                {
                    NeedSysadmin();
                    var l = srv.Login(dl.Name.Value);
                    if (l == null || l.Sid == "01") throw new SqlErr(15151, $"Cannot drop the login '{dl.Name.Value}', because it does not exist or you do not have permission.");
                    // A login with an open session is removed too; SQL Server refuses that with
                    // error 15434.
                    lock (srv.Lock) srv.Cat.Logins.Remove(l);
                    srv.Save();
                    return true;
                }
            case CreateUserStatement cu:
                if (cu.UserLoginOption?.UserLoginOptionType != UserLoginOptionType.Login) throw new SqlErr(40000, "Only CREATE USER ... FOR LOGIN is supported by this stand-in.");
                CreateUser(cu.Name.Value, cu.UserLoginOption.Identifier.Value);
                return true;
            case CreateTableStatement ct: CreateTable(ct, f); return true;
            case CreateProcedureStatement pb:
                SaveModule(pb.ProcedureReference.Name.BaseIdentifier.Value, "P", pb); return true;
            case CreateFunctionStatement fb:
                SaveModule(fb.Name.BaseIdentifier.Value, "FN", fb); return true;
            case BackupDatabaseStatement bd: Backup(bd, f); return true;
        }
        return false;
    }

    // ---------- users and roles of the current database ----------
    void CreateUser(string user, string login)
    {
        // No permission is checked here; SQL Server requires ALTER ANY USER in the database.
        if (srv.Login(login) == null) throw new SqlErr(15007, $"'{login}' is not a valid login or you do not have permission.");
        var c = Conn(Db);
        if (user.Equals("dbo", StringComparison.OrdinalIgnoreCase) || dbRoles.Contains(user, StringComparer.OrdinalIgnoreCase) || Query(c, "SELECT 1 FROM __users WHERE name = @n", new[] { new SqliteParameter("@n", user) }, out _, out _).Count > 0)
            throw new SqlErr(15023, $"User, group, or role '{user}' already exists in the current database.");
        if (Query(c, "SELECT 1 FROM __users WHERE login = @l", new[] { new SqliteParameter("@l", login) }, out _, out _).Count > 0 || login.Equals("sa", StringComparison.OrdinalIgnoreCase))
            throw new SqlErr(15063, "The login already has an account under a different user name.");
        Sql(c, "INSERT INTO __users(name, login, roles, created) VALUES (@n, @l, '', @d)", new[] { new SqliteParameter("@n", user), new SqliteParameter("@l", login), new SqliteParameter("@d", TType.ToDb(DateTime.Now)) });
    }

    void AddRoleMember(string role, string user)
    {
        var r = dbRoles.FirstOrDefault(x => x.Equals(role, StringComparison.OrdinalIgnoreCase)) ?? throw new SqlErr(15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.");
        var c = Conn(Db);
        var rows = Query(c, "SELECT roles FROM __users WHERE name = @n", new[] { new SqliteParameter("@n", user ?? "") }, out _, out _);
        if (rows.Count == 0) throw new SqlErr(15410, $"User or role '{user}' does not exist in this database.");
        var roles = ((string)rows[0][0] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!roles.Contains(r)) roles.Add(r);
        Sql(c, "UPDATE __users SET roles = @r WHERE name = @n", new[] { new SqliteParameter("@r", string.Join(",", roles)), new SqliteParameter("@n", user) });
    }

    // ---------- tables ----------
    (string sql, TType t, bool identity) ColumnSql(ColumnDefinition cd, Tr tr)
    {
        if (cd.ComputedColumnExpression != null) throw new SqlErr(40000, "Computed columns are not supported by this stand-in.");
        var t = TType.From(cd.DataType);
        var sb = new StringBuilder(Tr.Q(cd.ColumnIdentifier.Value) + " " + t.Decl);
        if (t.IsString || t.Kind == K.Guid) sb.Append(" COLLATE CI");
        bool id = cd.IdentityOptions != null;
        foreach (var c in cd.Constraints)
        {
            if (c is NullableConstraintDefinition n && !n.Nullable && !id) sb.Append(" NOT NULL");
            else if (c is UniqueConstraintDefinition u) sb.Append(u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE");
        }
        if (cd.DefaultConstraint != null) sb.Append(" DEFAULT (" + tr.Conv(tr.X(cd.DefaultConstraint.Expression, out _), t).Replace($"'{DateFormat}'", "'ymd'") + ")");
        return (sb.ToString(), t, id);
    }

    void CreateTable(CreateTableStatement ct, Frame f)
    {
        var n = ct.SchemaObjectName;
        var tr = new Tr(this, f); tr.Prepare(ct, n.DatabaseIdentifier == null ? Db : tr.DbOf(n));
        var name = n.BaseIdentifier.Value;
        if (name.StartsWith('#')) throw new SqlErr(40000, "Temporary tables are not supported by this stand-in.");
        if (ct.Definition.TableConstraints.Count > 0) throw new SqlErr(40000, "Table constraints are not supported by this stand-in.");
        var parts = new List<string>(); string idCol = null; long seed = 1, inc = 1;
        foreach (var cd in ct.Definition.ColumnDefinitions)
        {
            var (sql, _, id) = ColumnSql(cd, tr);
            parts.Add(sql);
            if (id)
            {
                idCol = cd.ColumnIdentifier.Value;
                if (cd.IdentityOptions.IdentitySeed != null) seed = Convert.ToInt64(Eval(cd.IdentityOptions.IdentitySeed, f, out _));
                if (cd.IdentityOptions.IdentityIncrement != null) inc = Convert.ToInt64(Eval(cd.IdentityOptions.IdentityIncrement, f, out _));
            }
        }
        Sql(tr.C, $"CREATE TABLE {Tr.Q(name)} ({string.Join(", ", parts)})", tr.Args);
        if (idCol != null)
        {
            Sql(tr.C, "INSERT OR REPLACE INTO __seq(tbl, col, val, inc) VALUES (@t, @c, @v, @i)", new[] { new SqliteParameter("@t", name), new SqliteParameter("@c", idCol), new SqliteParameter("@v", seed - inc), new SqliteParameter("@i", inc) });
            var qt = Tr.Q(name); var qc = Tr.Q(idCol); var lt = Tr.Lit(name);
            Sql(tr.C, $"CREATE TRIGGER {Tr.Q("__id_" + name)} AFTER INSERT ON {qt} WHEN NEW.{qc} IS NULL BEGIN " +
                $"UPDATE __seq SET val = val + inc WHERE tbl = {lt}; UPDATE {qt} SET {qc} = (SELECT val FROM __seq WHERE tbl = {lt}) WHERE rowid = NEW.rowid; END");
        }
    }

    void SaveModule(string name, string kind, TSqlStatement st)
    {
        var c = Conn(Db);
        if (Query(c, "SELECT 1 FROM __modules WHERE name = @n UNION ALL SELECT 1 FROM sqlite_master WHERE name = @n COLLATE NOCASE", new[] { new SqliteParameter("@n", name) }, out _, out _).Count > 0)
            throw new SqlErr(2714, $"There is already an object named '{name}' in the database.");
        Sql(c, "INSERT INTO __modules(name, kind, text, created) VALUES (@n, @k, @t, @d)",
            new[] { new SqliteParameter("@n", name), new SqliteParameter("@k", kind), new SqliteParameter("@t", Text(st)), new SqliteParameter("@d", TType.ToDb(DateTime.Now)) });
    }

    // ---------- BACKUP DATABASE ----------
    sealed class BackupSet { public string Database { get; set; } public DateTime Date { get; set; } public DateTime? Expires { get; set; } public long Length { get; set; } }
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("SSBAK001");

    /// <summary>
    /// Paths are remapped: C:\Backup\app.bak goes under srv.Data as backup/C/Backup/app.bak, the
    /// colon dropped, and a path starting with / is kept with backslashes as separators; SQL Server
    /// writes to the literal path on its own host.
    /// </summary>
    string MapPath(string p)
    {
        if (p.StartsWith('/')) return Path.Combine(p.Split('\\'));
        var parts = p.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(x => x.TrimEnd(':')).ToArray();
        return Path.Combine(new[] { srv.Data, "backup" }.Concat(parts).ToArray());
    }

    static List<(BackupSet, byte[])> ReadSets(string file)
    {
        var res = new List<(BackupSet, byte[])>();
        if (!File.Exists(file)) return res;
        using var r = new BinaryReader(File.OpenRead(file));
        if (r.BaseStream.Length < 12 || !r.ReadBytes(8).SequenceEqual(Magic)) return res;
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            var set = JsonSerializer.Deserialize<BackupSet>(r.ReadString());
            res.Add((set, r.ReadBytes((int)r.ReadInt64())));
        }
        return res;
    }

    void Backup(BackupDatabaseStatement bd, Frame f)
    {
        // No permission is checked; SQL Server requires BACKUP DATABASE permission, which db_owner
        // and db_backupoperator members hold.
        if (TranCount > 0) throw new SqlErr(3021, "Cannot perform a backup or restore operation within a transaction.");
        var dbName = bd.DatabaseName.Identifier?.Value;
        var d = srv.Db(dbName) ?? throw new SqlErr(911, $"Database '{dbName}' does not exist. Make sure that the name is entered correctly.");
        if (bd.Devices.Count != 1 || bd.Devices[0].DeviceType != DeviceType.Disk || bd.Devices[0].PhysicalDevice == null)
            throw new SqlErr(40000, "This stand-in backs up to one DISK device only.");
        var device = TType.ToText(Eval(bd.Devices[0].PhysicalDevice, f, out _));
        bool init = false; int retain = 0;
        foreach (var o in bd.Options)
        {
            switch (o.OptionKind)
            {
                case BackupOptionKind.Init: init = true; break;
                case BackupOptionKind.NoInit: init = false; break;
                case BackupOptionKind.RetainDays: retain = (int)Convert.ToInt64(Eval(o.Value, f, out _)); break;
                default: throw new SqlErr(40000, $"BACKUP option {o.OptionKind} is not supported by this stand-in.");
            }
        }
        var file = MapPath(device);
        var sets = ReadSets(file);
        if (init)
        {
            var live = sets.Select(s => s.Item1.Expires).Where(e => e > DateTime.Now).OrderByDescending(e => e).FirstOrDefault();
            if (live != null)
            {
                o.Message(false, 4030, 16, $"The medium on device '{device}' expires on {live.Value.ToString("MMM dd yyyy hh:mm:ss:ffftt", CultureInfo.InvariantCulture)} and cannot be overwritten.", ServerName);
                throw new SqlErr(3013, "BACKUP DATABASE is terminating abnormally.");
            }
            sets.Clear();
        }
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var tmp = Path.Combine(srv.Data, $"backup-{Guid.NewGuid():N}.tmp");
        byte[] data;
        using (var c = srv.Open(d.Id))
        {
            Sql(c, $"VACUUM INTO '{tmp.Replace("'", "''")}'");
        }
        data = File.ReadAllBytes(tmp); File.Delete(tmp);
        var now = DateTime.Now;
        sets.Add((new BackupSet { Database = d.Name, Date = now, Expires = retain > 0 ? now.AddDays(retain) : null, Length = data.Length }, data));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (var w = new BinaryWriter(File.Create(file)))
        {
            w.Write(Magic); w.Write(sets.Count);
            foreach (var (s, b) in sets) { w.Write(JsonSerializer.Serialize(s)); w.Write((long)b.Length); w.Write(b); }
        }
        // Pages are the copy's bytes over 8192, at least 1: a 100,000-byte copy reports 12, not
        // the pages SQL Server would read.
        long pages = Math.Max(1, data.Length / 8192);
        double secs = Math.Max(0.001, watch.Elapsed.TotalSeconds);
        // Only the data file is reported; SQL Server sends a 4035 message for the log file as
        // well.
        o.Message(true, 4035, 0, $"Processed {pages} pages for database '{d.Name}', file '{d.Name}' on file {sets.Count}.", ServerName);
        o.Message(true, 3014, 0, $"BACKUP DATABASE successfully processed {pages} pages in {secs.ToString("0.000", CultureInfo.InvariantCulture)} seconds ({(data.Length / 1048576.0 / secs).ToString("0.000", CultureInfo.InvariantCulture)} MB/sec).", ServerName);
    }
}
