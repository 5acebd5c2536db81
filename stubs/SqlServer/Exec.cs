// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// Data statements (SELECT, INSERT, UPDATE, DELETE), procedure and function calls, session functions.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed partial class Session
{
    public int DbId(string name) => srv.Db(name)?.Id ?? throw new SqlErr(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");

    void Select(SelectStatement sel, Frame f)
    {
        if (sel.Into != null) throw new SqlErr(40000, "SELECT INTO is not supported by this stand-in.");
        var tr = new Tr(this, f); tr.Prepare(sel);
        var sql = tr.Query(sel.QueryExpression, out var cols);
        var rows = Query(tr.C, sql, tr.Args, out var decl, out _);
        for (int i = 0; i < cols.Count; i++)
        {
            var t = cols[i].T ?? TType.Parse(decl[i]) ?? TType.Infer(rows.Select(r => r[i]));
            if (t.IsString && !t.IsMax && rows.Any(r => r[i] is string s && s.Length > t.Len)) t = new TType(t.Kind, -1);
            // An int column whose values leave the int range is reported as bigint here; SQL
            // Server raises arithmetic overflow error 8115 instead.
            if (t.Kind == K.Int && rows.Any(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue))) t = TType.BigInt;
            cols[i].T = t;
            foreach (var r in rows)
                r[i] = t.IsString ? TType.ToText(r[i]) : t.Kind == K.VarBinary && r[i] is string s ? System.Text.Encoding.UTF8.GetBytes(s) : Coerce(r[i], t);
        }
        SendResult(cols, rows);
    }

    (STable tbl, Tr tr, string schema) Target(TableReference target, TSqlFragment stmt, Frame f)
    {
        if (target is not NamedTableReference nt || Tr.IsSys(nt.SchemaObject)) throw new SqlErr(40000, "Only plain tables can be changed by this stand-in.");
        var tr = new Tr(this, f); tr.Prepare(stmt);
        var tbl = tr.Table(nt.SchemaObject, nt.Alias?.Value);
        return (tbl, tr, Attach(tr.C, tr.ExecDb, tr.DbOf(nt.SchemaObject)));
    }

    void Insert(InsertStatement ins, Frame f)
    {
        var spec = ins.InsertSpecification;
        var (tbl, tr, schema) = Target(spec.Target, ins, f);
        var seq = Query(tr.C, $"SELECT col FROM {Tr.Q(schema)}.__seq WHERE tbl = @t", new[] { new SqliteParameter("@t", tbl.Name) }, out _, out _);
        string idCol = seq.Count > 0 ? (string)seq[0][0] : null;
        var names = spec.Columns.Count > 0 ? spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
            : tbl.Cols.Where(c => !c.Name.Equals(idCol, StringComparison.OrdinalIgnoreCase)).Select(c => c.Name).ToList();
        var types = names.Select(n => tbl.Cols.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.T ?? throw new SqlErr(207, $"Invalid column name '{n}'.")).ToList();
        if (idCol != null && names.Any(n => n.Equals(idCol, StringComparison.OrdinalIgnoreCase)))
            throw new SqlErr(544, $"Cannot insert explicit value for identity column in table '{tbl.Name}' when IDENTITY_INSERT is set to OFF.");
        string src;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource vs:
                src = "VALUES " + string.Join(", ", vs.RowValues.Select(rv =>
                {
                    if (rv.ColumnValues.Count != names.Count) throw new SqlErr(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    return "(" + string.Join(", ", rv.ColumnValues.Select((v, i) => v is DefaultLiteral ? throw new SqlErr(40000, "DEFAULT in VALUES is not supported by this stand-in.") : tr.Conv(tr.X(v, out _), types[i]))) + ")";
                }));
                break;
            case SelectInsertSource ss:
                {
                    tr.ForceAliases = true;
                    var q = tr.Query(ss.Select, out var qc);
                    if (qc.Count != names.Count) throw new SqlErr(121, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                    src = "SELECT " + string.Join(", ", names.Select((_, i) => tr.Conv(Tr.Q("c" + i), types[i]))) + $" FROM ({q})";
                    break;
                }
            default: throw new SqlErr(40000, "INSERT ... EXEC is not supported by this stand-in.");
        }
        var colList = names.Count > 0 ? " (" + string.Join(", ", names.Select(Tr.Q)) + ") " : " ";
        int n = Sql(tr.C, $"INSERT INTO {tbl.Sql}{colList}{src}", tr.Args);
        StmtDone(0xC3, n);
    }

    void Update(UpdateStatement up, Frame f)
    {
        var spec = up.UpdateSpecification;
        if (spec.FromClause != null || spec.TopRowFilter != null || spec.OutputClause != null) throw new SqlErr(40000, "UPDATE with FROM, TOP or OUTPUT is not supported by this stand-in.");
        var (tbl, tr, _) = Target(spec.Target, up, f);
        var sets = new List<string>();
        foreach (var sc in spec.SetClauses)
        {
            if (sc is not AssignmentSetClause a || a.Column == null || a.Variable != null) throw new SqlErr(40000, "Only column = value is supported in UPDATE by this stand-in.");
            var col = a.Column.MultiPartIdentifier.Identifiers.Last().Value;
            var c = tbl.Cols.FirstOrDefault(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase)) ?? throw new SqlErr(207, $"Invalid column name '{col}'.");
            if (a.AssignmentKind != AssignmentKind.Equals) throw new SqlErr(40000, "Only = is supported in UPDATE by this stand-in.");
            var v = TrInScope(tr, tbl, () => tr.X(a.NewValue, out _));
            sets.Add($"{Tr.Q(c.Name)} = {tr.Conv(v, c.T)}");
        }
        var where = spec.WhereClause == null ? "" : " WHERE " + TrInScope(tr, tbl, () => tr.P(spec.WhereClause.SearchCondition));
        int n = Sql(tr.C, $"UPDATE {tbl.Sql} SET {string.Join(", ", sets)}{where}", tr.Args);
        StmtDone(0xC5, n);
    }

    void Delete(DeleteStatement del, Frame f)
    {
        var spec = del.DeleteSpecification;
        if (spec.FromClause != null || spec.TopRowFilter != null || spec.OutputClause != null) throw new SqlErr(40000, "DELETE with FROM, TOP or OUTPUT is not supported by this stand-in.");
        var (tbl, tr, _) = Target(spec.Target, del, f);
        var where = spec.WhereClause == null ? "" : " WHERE " + TrInScope(tr, tbl, () => tr.P(spec.WhereClause.SearchCondition));
        int n = Sql(tr.C, $"DELETE FROM {tbl.Sql}{where}", tr.Args);
        StmtDone(0xC4, n);
    }

    static string TrInScope(Tr tr, STable tbl, Func<string> f) { tr.Push(tbl); try { return f(); } finally { tr.Pop(); } }

    // ---------- procedures and functions ----------
    public TSqlStatement Module(string name, string kind)
    {
        var rows = Query(Conn(Db), "SELECT text FROM __modules WHERE name = @n AND kind = @k", new[] { new SqliteParameter("@n", name), new SqliteParameter("@k", kind) }, out _, out _);
        return rows.Count == 0 ? null : Parse((string)rows[0][0]).Batches[0].Statements[0];
    }

    // EXECUTE in text: the system procedures the installer sends (sp_adduser, sp_addrolemember).
    void ExecStmt(ExecuteStatement ex, Frame f)
    {
        var spec = ex.ExecuteSpecification;
        if (spec.ExecutableEntity is not ExecutableProcedureReference pr || pr.ProcedureReference?.ProcedureReference == null || spec.Variable != null
            || pr.ProcedureReference.ProcedureReference.Name.DatabaseIdentifier != null || pr.Parameters.Any(p => p.Variable != null))
            throw new SqlErr(40000, "This form of EXECUTE is not supported by this stand-in.");
        var name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var args = pr.Parameters.Select(p => TType.ToText(Eval(p.ParameterValue, f, out _))).ToList();
        switch (name.ToLowerInvariant())
        {
            // sp_adduser login, user, role: the three-argument form that AssignPermissionsDB sends.
            case "sp_adduser" when args.Count == 3:
                CreateUser(args[1], args[0]);
                AddRoleMember(args[2], args[1]);
                break;
            case "sp_addrolemember" when args.Count == 2: AddRoleMember(args[0], args[1]); break;
            default: throw new SqlErr(40000, $"EXECUTE of '{name}' is not supported by this stand-in.");
        }
    }

    // RPC: sp_executesql and the stored procedures of the current database.
    public int CallProc(string name, List<(string name, TType t, object v)> args, Frame caller)
    {
        name = name.Split('.').Last().Trim('[', ']');
        switch (name.ToLowerInvariant())
        {
            case "sp_executesql":
                {
                    if (args.Count == 0 || args[0].v is not string stmt) throw new SqlErr(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                    var f = new Frame();
                    // The second argument, the @params declarations, is skipped unread, so each
                    // variable takes the RPC argument's own type, or one inferred from its value,
                    // rather than the type declared there as in SQL Server.
                    foreach (var a in args.Skip(2)) f.Vars[a.name] = new Var(a.t ?? TType.Infer(new[] { a.v }), a.v);
                    RunText(stmt, f);
                    return 0;
                }
        }
        if (name.StartsWith('#')) throw new SqlErr(2812, $"Could not find stored procedure '{name}'.");
        var def = Module(name, "P") as ProcedureStatementBody ?? throw new SqlErr(2812, $"Could not find stored procedure '{name}'.");
        // OUTPUT parameters are bound like input ones and their final values go nowhere, as only
        // the return code leaves this method; SQL Server sends them back to the caller.
        var frame = Bind(name, def.Parameters, args);
        bool nc = noCount; var df = dateFormat;
        try
        {
            foreach (var s in def.StatementList?.Statements ?? new List<TSqlStatement>())
                if (Exec(s, frame)) break;
        }
        finally { noCount = nc; dateFormat = df; }
        return frame.Returned && frame.Ret != null ? (int)Convert.ToInt64(frame.Ret) : 0;
    }

    Frame Bind(string name, IList<ProcedureParameter> ps, List<(string name, TType t, object v)> args)
    {
        var frame = new Frame();
        foreach (var a in args.Where(a => a.name != ""))
            if (!ps.Any(p => p.VariableName.Value.Equals(a.name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlErr(8145, $"{a.name} is not a parameter for procedure {name}.");
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i]; var pn = p.VariableName.Value; var t = TType.From(p.DataType);
            var a = args.FirstOrDefault(x => x.name.Equals(pn, StringComparison.OrdinalIgnoreCase));
            // A positional argument is matched by index even after named ones; SQL Server refuses
            // that order with error 119.
            if (a.name == null && i < args.Count && args[i].name == "") a = args[i];
            object v;
            if (a.name != null) v = Coerce(a.v, t);
            else if (p.Value != null) v = Coerce(Eval(p.Value, frame, out _), t);
            else throw new SqlErr(201, $"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
            frame.Vars[pn] = new Var(t, v);
        }
        return frame;
    }

    public object CallFunction(FunctionStatementBody def, List<(string, TType, object)> args, out TType t)
    {
        if (def.ReturnType is not ScalarFunctionReturnType rt) throw new SqlErr(40000, "Only scalar functions are supported by this stand-in.");
        t = TType.From(rt.DataType);
        var frame = Bind(def.Name.BaseIdentifier.Value, def.Parameters, args);
        bool wasProc = inProc; inProc = true;
        try { foreach (var s in def.StatementList.Statements) if (Exec(s, frame)) break; }
        finally { inProc = wasProc; }
        return Coerce(frame.Ret, t);
    }

    // ---------- session functions ----------
    public long? IsSrvRoleMember(string role) => "sysadmin".Equals(role, StringComparison.OrdinalIgnoreCase) ? (Login.Sysadmin ? 1 : 0) : null;
}
