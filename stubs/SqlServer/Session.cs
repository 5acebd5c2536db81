// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// One login session: its database, transaction, options; runs batches, RPCs and transaction-manager requests.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class Var { public TType T; public object V; public Var(TType t, object v) { T = t; V = v; } }
sealed class Frame
{
    public Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
    public object Ret; public bool Returned;
}

sealed partial class Session
{
    readonly Server srv; readonly TdsOut o;
    public readonly int Spid; public readonly LoginInfo Login;
    public int Db; readonly int loginDb;
    readonly Dictionary<int, SqliteConnection> conns = new();
    readonly Dictionary<SqliteConnection, HashSet<int>> attached = new();
    readonly HashSet<int> begun = new();
    public int TranCount; long tranId;
    bool noCount; string dateFormat = "mdy";
    bool inProc;
    string ServerName => Environment.MachineName;
    byte DoneTok => inProc ? (byte)0xFF : (byte)0xFD;

    public Session(Server srv, TdsOut o, LoginInfo login, int db)
    {
        this.srv = srv; this.o = o; Login = login; Db = loginDb = db;
        Spid = srv.NewSpid(this);
    }

    public void Close()
    {
        try { if (TranCount > 0) EndTran(false); } catch { }
        foreach (var c in conns.Values) c.Dispose();
        conns.Clear();
        srv.Gone(this);
    }

    // Reset of a pooled connection: back to the login database, open transaction rolled back, options reset.
    public void Reset()
    {
        if (TranCount > 0) EndTran(false, silent: true);
        Db = loginDb; noCount = false; dateFormat = "mdy";
    }

    // ---------- SQLite connections, one a database, each joined to the session's transaction ----------
    public SqliteConnection Conn(int db, bool begin = true)
    {
        if (srv.Db(db) == null) throw new SqlErr(911, "Database does not exist.");
        if (!conns.TryGetValue(db, out var c)) { c = srv.Open(db); conns[db] = c; attached[c] = new HashSet<int>(); }
        // Joining with BEGIN IMMEDIATE takes SQLite's write lock on the whole file, so another
        // session's transaction on this database waits out the busy timeout and then gets 1222;
        // SQL Server locks rows or pages instead.
        if (begin && TranCount > 0 && begun.Add(db)) Sql(c, "BEGIN IMMEDIATE");
        return c;
    }

    public string Attach(SqliteConnection c, int execDb, int db)
    {
        if (db == execDb) return "main";
        if (!attached[c].Contains(db))
        {
            // SQLite cannot ATTACH inside an open transaction, so a database first needed after
            // BEGIN IMMEDIATE fails here; SQL Server has no such limit.
            if (begun.Contains(execDb)) throw new SqlErr(40000, "A cross-database statement that needs a new database inside an open transaction is not supported by this stand-in.");
            var p = srv.DbPath(db).Replace("'", "''");
            Sql(c, $"ATTACH DATABASE '{p}' AS \"db{db}\"");
            attached[c].Add(db);
        }
        return "db" + db;
    }

    public void DropConns(int db)
    {
        if (conns.Remove(db, out var c)) { attached.Remove(c); c.Dispose(); }
        foreach (var (cc, set) in attached.ToList())
            if (set.Remove(db) && !begun.Contains(conns.First(x => x.Value == cc).Key)) Sql(cc, $"DETACH DATABASE \"db{db}\"");
        begun.Remove(db);
    }

    public static int Sql(SqliteConnection c, string sql, IEnumerable<SqliteParameter> ps = null)
    {
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
        try { return cmd.ExecuteNonQuery(); } catch (SqliteException e) { throw Map(e); }
    }

    public static List<object[]> Query(SqliteConnection c, string sql, IEnumerable<SqliteParameter> ps, out List<string> decl, out List<string> names)
    {
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
        try
        {
            using var r = cmd.ExecuteReader();
            decl = new(); names = new();
            for (int i = 0; i < r.FieldCount; i++) { names.Add(r.GetName(i)); decl.Add(r.GetDataTypeName(i)); }
            var rows = new List<object[]>();
            while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null; rows.Add(row); }
            return rows;
        }
        catch (SqliteException e) { throw Map(e); }
    }

    public static SqlErr Map(SqliteException e)
    {
        var m = Regex.Match(e.Message, @"^SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline);
        string msg = m.Success ? m.Groups[1].Value : e.Message;
        if (e.InnerException is SqlErr se) return se;
        if ((m = Regex.Match(msg, @"no such table: (?:\w+\.)?(.+)")).Success) return new SqlErr(208, $"Invalid object name '{m.Groups[1].Value}'.");
        if ((m = Regex.Match(msg, @"no such column: ""?([^""\s]+)")).Success) return new SqlErr(207, $"Invalid column name '{m.Groups[1].Value}'.");
        // Every UNIQUE failure becomes 2627 naming PK_ plus the table; SQL Server names the actual
        // constraint and uses 2601 for a unique index.
        if ((m = Regex.Match(msg, @"UNIQUE constraint failed: (\w+)\.")).Success) return new SqlErr(2627, $"Violation of PRIMARY KEY constraint 'PK_{m.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{m.Groups[1].Value}'.", 14);
        if ((m = Regex.Match(msg, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success) return new SqlErr(515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table 'dbo.{m.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
        if ((m = Regex.Match(msg, @"table (?:\S+\.)?""?(\w+)""? already exists")).Success) return new SqlErr(2714, $"There is already an object named '{m.Groups[1].Value}' in the database.");
        if (msg.Contains("database is locked") || msg.Contains("database table is locked")) return new SqlErr(1222, "Lock request time out period exceeded.");
        var known = Regex.Match(msg, @"^(Conversion failed.*|.*is not a recognized.*)$");
        return new SqlErr(known.Success ? 241 : 50000, msg);
    }

    // ---------- transactions ----------
    public void BeginTran()
    {
        if (TranCount++ > 0) return;
        tranId++;
        o.EnvBin(8, BitConverter.GetBytes(tranId + ((long)Spid << 32)), null);
    }

    public void EndTran(bool commit, bool silent = false)
    {
        if (TranCount == 0) throw new SqlErr(commit ? 3902 : 3903, commit ? "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION." : "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (commit && --TranCount > 0) return;
        TranCount = 0;
        SqlErr err = null;
        foreach (var db in begun.ToList())
        {
            // Once one COMMIT fails the rest roll back, yet those already committed stay so; SQL
            // Server commits a cross-database transaction atomically.
            try { if (conns.TryGetValue(db, out var c)) Sql(c, commit && err == null ? "COMMIT" : "ROLLBACK"); }
            catch (SqlErr e) { err ??= e; }
        }
        begun.Clear();
        if (!silent) o.EnvBin(commit ? (byte)9 : (byte)10, null, BitConverter.GetBytes(tranId + ((long)Spid << 32)));
        if (err != null) throw err;
    }

    // Transaction manager request (SqlConnection.BeginTransaction / SqlTransaction.Commit / Rollback).
    public void Tm(Rd r)
    {
        int req = r.U16();
        try
        {
            switch (req)
            {
                case 5: BeginTran(); break;
                case 7: EndTran(true); break;
                case 8: if (TranCount > 0) EndTran(false); break;
                // Savepoint requests (9) land here, and the isolation level and name after a begin
                // request are never read; SQL Server handles both.
                default: throw new SqlErr(8016, $"Transaction manager request {req} is not supported by this stand-in.");
            }
            o.Done(0xFD, 0, 0, 0);
        }
        catch (SqlErr e) { Err(e); o.Done(0xFD, TdsOut.Error, 0, 0); }
    }

    // ---------- output ----------
    void Err(SqlErr e) => o.Message(false, e.Number, e.Class, e.Message, ServerName, inProc ? curProc : "");
    string curProc = "";
    public void Info(string msg, int number = 0) => o.Message(true, number, 0, msg, ServerName);
    void StmtDone(int curCmd, long count) { o.Done(DoneTok, TdsOut.More | (noCount ? 0 : TdsOut.Count), curCmd, count); }

    void SendResult(List<Col> cols, List<object[]> rows)
    {
        long mark = o.Pos;
        try
        {
            o.ColMetadata(cols);
            foreach (var r in rows) o.Row(cols, r);
        }
        catch (Exception e) { o.Rewind(mark); throw Wrap(e); }
        StmtDone(0xC1, rows.Count);
    }

    public static SqlErr Wrap(Exception e) => e as SqlErr ?? (e is SqliteException se ? Map(se) : e.InnerException is SqlErr ie ? ie
        : new SqlErr(e is OverflowException ? 8115 : e is FormatException or InvalidCastException ? 245 : 50000, e is OverflowException ? "Arithmetic overflow error converting expression to data type int." : e.Message));

    // ---------- requests ----------
    public void Batch(string sql)
    {
        inProc = false;
        int status = 0;
        try { RunText(sql, new Frame()); }
        catch (Exception e) { Err(Wrap(e)); status = TdsOut.Error; }
        o.Done(0xFD, status, 0, 0);
    }

    public void Rpc(Rd r)
    {
        while (!r.End)
        {
            string name; int n = r.U16();
            name = n == 0xFFFF ? r.U16() switch { 10 => "sp_executesql", var id => "#" + id } : r.Ucs(n);
            r.U16();
            var args = new List<(string name, TType t, object v)>();
            bool more = false;
            while (!r.End)
            {
                if (r.B[r.P] is 0xFF or 0x80) { r.P++; more = !r.End; break; }
                string pn = r.BVarChar(); r.U8();
                var (t, v) = r.TypedValue();
                args.Add((pn, t, TType.ToDb(v)));
            }
            inProc = true; curProc = name;
            int status = 0; bool err = false;
            try { status = CallProc(name, args, new Frame()); }
            catch (Exception e) { Err(Wrap(e)); err = true; }
            if (!err) o.ReturnStatus(status);
            o.Done(0xFE, (more ? TdsOut.More : 0) | (err ? TdsOut.Error : 0), 0, 0);
            inProc = false; curProc = "";
        }
    }

    // ---------- parsing and running text ----------
    static readonly Dictionary<string, TSqlScript> parsed = new();

    public static TSqlScript Parse(string sql)
    {
        lock (parsed) if (parsed.TryGetValue(sql, out var cached)) return cached;
        var p = new TSql160Parser(true);
        var frag = p.Parse(new StringReader(sql), out var errors);
        // Any parse error becomes 102 with the parser's own text; SQL Server also uses other
        // numbers, such as 156 for a misplaced keyword.
        if (errors.Count > 0) throw new SqlErr(102, errors[0].Message);
        var script = (TSqlScript)frag;
        lock (parsed) { if (parsed.Count > 500) parsed.Clear(); parsed[sql] = script; }
        return script;
    }

    public void RunText(string sql, Frame f)
    {
        // The parser splits batches at GO lines, which SQL Server rejects as a syntax error; here
        // they run in turn and a RETURN ends all that remain.
        foreach (var b in Parse(sql).Batches)
            foreach (var st in b.Statements)
                if (Exec(st, f)) return;
    }

    public static string Text(TSqlFragment f)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++) sb.Append(f.ScriptTokenStream[i].Text);
        return sb.ToString();
    }

    // Runs one statement; true when a RETURN ended the batch or procedure.
    public bool Exec(TSqlStatement st, Frame f)
    {
        switch (st)
        {
            case BeginEndBlockStatement be:
                foreach (var s in be.StatementList.Statements) if (Exec(s, f)) return true;
                return false;
            case IfStatement ifs:
                {
                    var branch = Truth(ifs.Predicate, f) ? ifs.ThenStatement : ifs.ElseStatement;
                    return branch != null && Exec(branch, f);
                }
            case ReturnStatement rs:
                f.Ret = rs.Expression == null ? 0L : Eval(rs.Expression, f, out _);
                f.Returned = true;
                return true;
            case SelectStatement sel: Select(sel, f); return false;
            case InsertStatement ins: Insert(ins, f); return false;
            case UpdateStatement up: Update(up, f); return false;
            case DeleteStatement del: Delete(del, f); return false;
            case PredicateSetStatement pss when pss.Options == SetOptions.NoCount:
                noCount = pss.IsOn;
                return false;
            case SetCommandStatement sc:
                foreach (var c in sc.Commands)
                {
                    if (c is GeneralSetCommand g && g.CommandType == GeneralSetCommandType.DateFormat)
                    {
                        var fmt = (g.Parameter is StringLiteral sl ? sl.Value : g.Parameter is IdentifierLiteral il ? il.Value : Text(g.Parameter)).ToLowerInvariant();
                        // SQL Server also accepts ymd, ydm, myd and dym.
                        if (fmt is not ("dmy" or "mdy")) throw new SqlErr(2741, "SET DATEFORMAT date order not supported.");
                        dateFormat = fmt;
                    }
                    else throw new SqlErr(40000, "SET option not supported by this stand-in: " + Text(c));
                }
                return false;
            case ExecuteStatement ex: ExecStmt(ex, f); return false;
            case UseStatement us: Use(us.DatabaseName.Value); return false;
        }
        if (Ddl(st, f)) return false;
        throw new SqlErr(40000, $"Statement '{st.GetType().Name.Replace("Statement", "")}' is not supported by this SQL Server stand-in.");
    }

    public void Use(string name)
    {
        var d = srv.Db(name) ?? throw new SqlErr(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        Db = d.Id;
        o.EnvStr(1, d.Name, "");
        Info($"Changed database context to '{d.Name}'.", 5701);
    }

    public string DateFormat => dateFormat;

    public static object Coerce(object v, TType t)
    {
        if (v == null || t == null) return v;
        switch (t.Kind)
        {
            case K.DateTime: return TType.ConvDate(v is string ? v : TType.ToText(v), "ymd");
            case K.Guid: return TType.ConvGuid(v);
            case K.Bit: return v is string s ? (s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : s.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : long.Parse(s) != 0 ? 1L : 0L) : Convert.ToDouble(v) != 0 ? 1L : 0L;
            case K.Int: case K.BigInt: case K.SmallInt:
                // No range check: 3000000000 passes as int here, while SQL Server raises overflow
                // 8115.
                if (v is string str) return long.TryParse(str.Trim(), out var l) ? l : throw new SqlErr(245, $"Conversion failed when converting the varchar value '{str}' to data type int.");
                return Convert.ToInt64(v);
            case K.NVarChar: case K.VarChar:
                {
                    var s2 = TType.ToText(v);
                    return !t.IsMax && t.Len > 0 && s2.Length > t.Len ? s2[..t.Len] : s2;
                }
        }
        return v;
    }

    // Value of an expression evaluated in the current database.
    public object Eval(ScalarExpression e, Frame f, out TType t)
    {
        switch (e)
        {
            case IntegerLiteral il: t = TType.Int; return long.Parse(il.Value);
            case StringLiteral sl: t = new TType(sl.IsNational ? K.NVarChar : K.VarChar, Math.Max(1, sl.Value.Length)); return sl.Value;
            case NullLiteral: t = null; return null;
            case VariableReference vr when f.Vars.TryGetValue(vr.Name, out var v): t = v.T; return v.V;
        }
        var tr = new Tr(this, f);
        tr.Prepare(e);
        var sql = "SELECT " + tr.X(e, out t);
        var rows = Query(tr.C, sql, tr.Args, out _, out _);
        return rows.Count > 0 ? rows[0][0] : null;
    }

    bool Truth(BooleanExpression b, Frame f)
    {
        var tr = new Tr(this, f);
        tr.Prepare(b);
        var rows = Query(tr.C, "SELECT CASE WHEN " + tr.P(b) + " THEN 1 ELSE 0 END", tr.Args, out _, out _);
        return rows.Count > 0 && rows[0][0] is long l && l == 1;
    }
}
