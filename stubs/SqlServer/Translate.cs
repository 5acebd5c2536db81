// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// Translates the T-SQL syntax tree of queries and expressions into SQLite SQL with bound parameters.
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class STable { public string Name, Sql; public List<Col> Cols; }

sealed class Refs : TSqlFragmentVisitor
{
    public readonly List<SchemaObjectName> L = new();
    public override void Visit(NamedTableReference n) => L.Add(n.SchemaObject);
    public override void Visit(CreateTableStatement n) => L.Add(n.SchemaObjectName);
}

sealed class ColRefs : TSqlFragmentVisitor
{
    public bool Found;
    public override void Visit(ColumnReferenceExpression n) { if (n.ColumnType != ColumnType.Wildcard) Found = true; }
}

sealed class Tr
{
    readonly Session S; readonly Frame F;
    public SqliteConnection C; public int ExecDb;
    public readonly List<SqliteParameter> Args = new();
    readonly List<List<STable>> scopes = new();
    readonly HashSet<string> filled = new();
    public bool ForceAliases;

    public Tr(Session s, Frame f) { S = s; F = f; }

    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    public string Param(object v) { var n = "@p" + Args.Count; Args.Add(new SqliteParameter(n, v ?? DBNull.Value)); return n; }

    public int DbOf(SchemaObjectName n)
    {
        var d = n.DatabaseIdentifier?.Value;
        if (string.IsNullOrEmpty(d)) return S.Db;
        return S.DbId(d);
    }

    static readonly HashSet<string> compatViews = new(StringComparer.OrdinalIgnoreCase) { "sysdatabases", "sysprocesses", "syslogins", "sysobjects", "sysusers" };
    public static bool IsSys(SchemaObjectName n)
    {
        var sch = n.SchemaIdentifier?.Value;
        if (sch != null && (sch.Equals("sys", StringComparison.OrdinalIgnoreCase) || sch.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))) return true;
        return (sch == null || sch.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && compatViews.Contains(n.BaseIdentifier.Value);
    }

    // Chooses the SQLite connection (database) that runs the statement and attaches the others it names.
    public void Prepare(TSqlFragment frag, int? db = null)
    {
        var refs = new Refs(); frag.Accept(refs);
        var dbs = refs.L.Where(n => !IsSys(n)).Select(DbOf).Distinct().ToList();
        ExecDb = db ?? (dbs.Count == 0 || dbs.Contains(S.Db) ? S.Db : dbs[0]);
        C = S.Conn(ExecDb, begin: false);
        foreach (var d in dbs) S.Attach(C, ExecDb, d);
        S.Conn(ExecDb);
    }

    public List<Col> Columns(string schema, string table)
    {
        var rows = Session.Query(C, "SELECT name, type FROM pragma_table_info(@t, @s)", new[] { new SqliteParameter("@t", table), new SqliteParameter("@s", schema) }, out _, out _);
        return rows.Select(r => new Col((string)r[0], TType.Parse((string)r[1]) ?? TType.NVarMax)).ToList();
    }

    public STable Table(SchemaObjectName n, string alias)
    {
        string bn = n.BaseIdentifier.Value;
        if (IsSys(n))
        {
            var key = (n.SchemaIdentifier?.Value ?? "").ToLowerInvariant() + "." + bn.ToLowerInvariant();
            if (key.StartsWith("dbo.")) key = key[3..];
            var (cols, rows) = SysViews.Get(S, key, string.IsNullOrEmpty(n.DatabaseIdentifier?.Value) ? S.Db : DbOf(n));
            var tn = "sv_" + key.Replace(".", "_");
            if (filled.Add(tn))
            {
                Session.Sql(C, $"DROP TABLE IF EXISTS temp.{Q(tn)}; CREATE TEMP TABLE {Q(tn)} ({string.Join(", ", cols.Select(c => Q(c.Name) + " " + c.T.Decl + (c.T.IsString ? " COLLATE CI" : "")))})");
                var ins = $"INSERT INTO temp.{Q(tn)} VALUES ({string.Join(", ", cols.Select((_, i) => "@v" + i))})";
                foreach (var r in rows) Session.Sql(C, ins, r.Select((v, i) => new SqliteParameter("@v" + i, v ?? DBNull.Value)));
            }
            return new STable { Name = alias ?? bn, Sql = $"temp.{Q(tn)} AS {Q(alias ?? bn)}", Cols = cols };
        }
        var schema = S.Attach(C, ExecDb, DbOf(n));
        var tc = Columns(schema, bn);
        if (tc.Count == 0 || bn.StartsWith("__")) throw new SqlErr(208, $"Invalid object name '{bn}'.");
        return new STable { Name = alias ?? bn, Sql = $"{Q(schema)}.{Q(bn)}" + (alias != null ? " AS " + Q(alias) : ""), Cols = tc };
    }

    public void Push(STable t) => scopes.Add(new List<STable> { t });
    public void Pop() => scopes.RemoveAt(scopes.Count - 1);

    // ---------- queries ----------
    public string Query(QueryExpression q, out List<Col> cols) => Query(q, out cols, null);

    public string Query(QueryExpression q, out List<Col> cols, List<string> assign)
    {
        string sql;
        switch (q)
        {
            case QuerySpecification qs: sql = Spec(qs, out cols, assign); break;
            case QueryParenthesisExpression qp: sql = Query(qp.QueryExpression, out cols, assign); break;
            case BinaryQueryExpression bq:
                {
                    var a = Query(bq.FirstQueryExpression, out cols, null);
                    var b = Query(bq.SecondQueryExpression, out _, null);
                    var op = bq.BinaryQueryExpressionType switch { BinaryQueryExpressionType.Union => bq.All ? "UNION ALL" : "UNION", BinaryQueryExpressionType.Except => "EXCEPT", _ => "INTERSECT" };
                    sql = $"SELECT * FROM ({a}) {op} SELECT * FROM ({b})";
                    break;
                }
            default: throw new SqlErr(40000, "Query form not supported by this stand-in.");
        }
        if (q is not QuerySpecification && q.OrderByClause != null)
            sql += " ORDER BY " + string.Join(", ", q.OrderByClause.OrderByElements.Select(e => X(e.Expression, out _) + (e.SortOrder == SortOrder.Descending ? " DESC" : "")));
        return sql;
    }

    string Spec(QuerySpecification qs, out List<Col> cols, List<string> assign)
    {
        var scope = new List<STable>(); scopes.Add(scope);
        var from = qs.FromClause == null ? "" : " FROM " + string.Join(", ", qs.FromClause.TableReferences.Select(TableRef));
        var items = new List<string>(); cols = new();
        foreach (var el in qs.SelectElements)
        {
            switch (el)
            {
                case SelectStarExpression ss:
                    {
                        var q = ss.Qualifier?.Identifiers.Last().Value;
                        var ts = scope.Where(t => q == null || t.Name.Equals(q, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (ts.Count == 0) throw new SqlErr(263, "Must specify table to select from.");
                        foreach (var t in ts) foreach (var c in t.Cols)
                            { items.Add($"{Q(t.Name)}.{Q(c.Name)} AS {Q(ForceAliases ? "c" + cols.Count : c.Name)}"); cols.Add(new Col(c.Name, c.T)); }
                        break;
                    }
                case SelectScalarExpression se:
                    {
                        var x = X(se.Expression, out var t);
                        var name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null ? cr.MultiPartIdentifier.Identifiers.Last().Value : "");
                        items.Add(x + " AS " + Q(ForceAliases || name == "" ? "c" + cols.Count : name));
                        cols.Add(new Col(name, t));
                        break;
                    }
                case SelectSetVariable sv when assign != null:
                    items.Add(X(sv.Expression, out var vt) + " AS " + Q("c" + cols.Count));
                    cols.Add(new Col("", vt)); assign.Add(sv.Variable.Name);
                    break;
                default: throw new SqlErr(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            }
        }
        if (assign != null && assign.Count > 0 && assign.Count != items.Count)
            throw new SqlErr(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
        var sql = "SELECT " + (qs.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", items) + from;
        if (qs.WhereClause != null) sql += " WHERE " + P(qs.WhereClause.SearchCondition);
        if (qs.GroupByClause != null)
            sql += " GROUP BY " + string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g => g is ExpressionGroupingSpecification eg ? X(eg.Expression, out _) : throw new SqlErr(40000, "GROUP BY form not supported.")));
        if (qs.HavingClause != null) sql += " HAVING " + P(qs.HavingClause.SearchCondition);
        if (qs.OrderByClause != null)
            sql += " ORDER BY " + string.Join(", ", qs.OrderByClause.OrderByElements.Select(e => X(e.Expression, out _) + (e.SortOrder == SortOrder.Descending ? " DESC" : "")));
        if (qs.TopRowFilter != null)
        {
            if (qs.TopRowFilter.Percent) throw new SqlErr(40000, "TOP PERCENT is not supported by this stand-in.");
            sql += " LIMIT " + X(qs.TopRowFilter.Expression, out _);
        }
        scopes.RemoveAt(scopes.Count - 1);
        return sql;
    }

    string TableRef(TableReference t)
    {
        var scope = scopes[^1];
        switch (t)
        {
            case NamedTableReference n:
                { var st = Table(n.SchemaObject, n.Alias?.Value); scope.Add(st); return st.Sql; }
            case QualifiedJoin j:
                {
                    var a = TableRef(j.FirstTableReference); var b = TableRef(j.SecondTableReference);
                    var kind = j.QualifiedJoinType switch { QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN", QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN" };
                    return $"{a} {kind} {b} ON {P(j.SearchCondition)}";
                }
            case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                return $"{TableRef(u.FirstTableReference)} CROSS JOIN {TableRef(u.SecondTableReference)}";
            case JoinParenthesisTableReference jp: return "(" + TableRef(jp.Join) + ")";
            case QueryDerivedTable d:
                {
                    var sql = "(" + Query(d.QueryExpression, out var cols) + ")";
                    scope.Add(new STable { Name = d.Alias.Value, Cols = cols.Select((c, i) => new Col(c.Name == "" ? "c" + i : c.Name, c.T)).ToList() });
                    return sql + " AS " + Q(d.Alias.Value);
                }
        }
        throw new SqlErr(40000, $"Table source '{t.GetType().Name}' is not supported by this stand-in.");
    }

    // ---------- predicates ----------
    public string P(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                {
                    var op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                        _ => throw new SqlErr(40000, "Comparison not supported by this stand-in.")
                    };
                    return $"{X(c.FirstExpression, out _)} {op} {X(c.SecondExpression, out _)}";
                }
            case BooleanBinaryExpression bb:
                return $"({P(bb.FirstExpression)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {P(bb.SecondExpression)})";
            case BooleanNotExpression n: return $"NOT ({P(n.Expression)})";
            case BooleanParenthesisExpression p: return $"({P(p.Expression)})";
            case BooleanIsNullExpression isn: return $"{X(isn.Expression, out _)} IS {(isn.IsNot ? "NOT " : "")}NULL";
            case LikePredicate l:
                return $"{X(l.FirstExpression, out _)} {(l.NotDefined ? "NOT " : "")}LIKE {X(l.SecondExpression, out _)}" + (l.EscapeExpression != null ? " ESCAPE " + X(l.EscapeExpression, out _) : "");
            case InPredicate ip:
                {
                    var inner = ip.Subquery != null ? Query(ip.Subquery.QueryExpression, out _) : string.Join(", ", ip.Values.Select(v => X(v, out _)));
                    return $"{X(ip.Expression, out _)} {(ip.NotDefined ? "NOT " : "")}IN ({inner})";
                }
            case ExistsPredicate ep: return $"EXISTS ({Query(ep.Subquery.QueryExpression, out _)})";
            case BooleanTernaryExpression bt:
                return $"{X(bt.FirstExpression, out _)} {(bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {X(bt.SecondExpression, out _)} AND {X(bt.ThirdExpression, out _)}";
        }
        throw new SqlErr(40000, $"Condition '{b.GetType().Name}' is not supported by this stand-in.");
    }

    // ---------- expressions ----------
    public string X(ScalarExpression e, out TType t)
    {
        t = null;
        switch (e)
        {
            case IntegerLiteral il: t = long.Parse(il.Value) > int.MaxValue ? TType.BigInt : TType.Int; return il.Value;
            case NumericLiteral nl: t = TType.Float; return nl.Value;
            case RealLiteral rl: t = TType.Float; return rl.Value;
            case MoneyLiteral ml: t = TType.Float; return ml.Value.TrimStart('$');
            case StringLiteral sl: t = new TType(sl.IsNational ? K.NVarChar : K.VarChar, Math.Max(1, sl.Value.Length)); return Lit(sl.Value);
            case NullLiteral: return "NULL";
            case BinaryLiteral bl: t = new TType(K.VarBinary, Math.Max(1, (bl.Value.Length - 2) / 2)); return "X'" + bl.Value[2..] + (bl.Value.Length % 2 == 1 ? "0" : "") + "'";
            case VariableReference vr:
                if (!F.Vars.TryGetValue(vr.Name, out var v)) throw new SqlErr(137, $"Must declare the scalar variable \"{vr.Name}\".");
                t = v.T; return Param(v.V);
            case GlobalVariableExpression g: return Param(S.Global(g.Name, out t));
            case ColumnReferenceExpression cr: return Column(cr, out t);
            case ParenthesisExpression pe: return "(" + X(pe.Expression, out t) + ")";
            case UnaryExpression ue:
                {
                    var x = X(ue.Expression, out t);
                    return ue.UnaryExpressionType switch { UnaryExpressionType.Negative => "(-" + x + ")", UnaryExpressionType.Positive => x, _ => "(~" + x + ")" };
                }
            case BinaryExpression be:
                {
                    var a = X(be.FirstExpression, out var ta); var b = X(be.SecondExpression, out var tb);
                    t = ta?.IsString == true ? ta : tb?.IsString == true ? tb : ta?.Kind == K.BigInt || tb?.Kind == K.BigInt ? TType.BigInt : ta ?? tb;
                    if (be.BinaryExpressionType == BinaryExpressionType.Add)
                    {
                        if (t?.IsString == true) t = new TType(t.Kind, -1);
                        if (ta != null && tb != null && !ta.IsString && !tb.IsString && ta.Kind != K.DateTime && tb.Kind != K.DateTime) return $"({a} + {b})";
                        return $"t_plus({a}, {b})";
                    }
                    var op = be.BinaryExpressionType switch
                    {
                        BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*", BinaryExpressionType.Divide => "/",
                        BinaryExpressionType.Modulo => "%", BinaryExpressionType.BitwiseAnd => "&", BinaryExpressionType.BitwiseOr => "|",
                        _ => throw new SqlErr(40000, "Operator not supported by this stand-in.")
                    };
                    return $"({a} {op} {b})";
                }
            case FunctionCall fc: return Func(fc, out t);
            case CastCall cc: t = TType.From(cc.DataType); return Conv(X(cc.Parameter, out _), t, true);
            case ConvertCall cv: t = TType.From(cv.DataType); return Conv(X(cv.Parameter, out _), t, true);
            case TryCastCall tc: t = TType.From(tc.DataType); return Conv(X(tc.Parameter, out _), t, true);
            case SearchedCaseExpression sc:
                {
                    var parts = new List<string>(); TType tt = null;
                    foreach (var w in sc.WhenClauses) { parts.Add($"WHEN {P(w.WhenExpression)} THEN {X(w.ThenExpression, out var wt)}"); tt ??= wt; }
                    var els = sc.ElseExpression != null ? " ELSE " + X(sc.ElseExpression, out var et) : "";
                    t = tt; return "CASE " + string.Join(" ", parts) + els + " END";
                }
            case SimpleCaseExpression sce:
                {
                    var parts = new List<string>(); TType tt = null;
                    foreach (var w in sce.WhenClauses) { parts.Add($"WHEN {X(w.WhenExpression, out _)} THEN {X(w.ThenExpression, out var wt)}"); tt ??= wt; }
                    var els = sce.ElseExpression != null ? " ELSE " + X(sce.ElseExpression, out _) : "";
                    t = tt; return $"CASE {X(sce.InputExpression, out _)} " + string.Join(" ", parts) + els + " END";
                }
            case CoalesceExpression ce:
                {
                    var xs = ce.Expressions.Select(x => { var s = X(x, out var xt); return (s, xt); }).ToList();
                    t = xs.Select(x => x.xt).FirstOrDefault(x => x != null); return "coalesce(" + string.Join(", ", xs.Select(x => x.s)) + ")";
                }
            case NullIfExpression ni: return $"nullif({X(ni.FirstExpression, out t)}, {X(ni.SecondExpression, out _)})";
            case IIfCall ii: return $"CASE WHEN {P(ii.Predicate)} THEN {X(ii.ThenExpression, out t)} ELSE {X(ii.ElseExpression, out _)} END";
            case ScalarSubquery sq:
                {
                    var sql = Query(sq.QueryExpression, out var cols);
                    t = cols.Count > 0 ? cols[0].T : null; return "(" + sql + ")";
                }
            case LeftFunctionCall lf: return $"substr({X(lf.Parameters[0], out t)}, 1, {X(lf.Parameters[1], out _)})";
            case RightFunctionCall rf:
                {
                    var n = X(rf.Parameters[1], out _);
                    return $"CASE WHEN {n} <= 0 THEN '' ELSE substr({X(rf.Parameters[0], out t)}, -({n})) END";
                }
            case ParameterlessCall pc:
                if (pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp) { t = TType.DateTime; return "t_getdate()"; }
                t = TType.NVar128;
                return Param(pc.ParameterlessCallType == ParameterlessCallType.SystemUser ? S.Login.Name : S.UserName());
        }
        throw new SqlErr(40000, $"Expression '{e.GetType().Name}' is not supported by this stand-in.");
    }

    // Converts a value going into a column or variable of type t.
    public string Conv(string x, TType t, bool cast = false) => t.Kind switch
    {
        K.DateTime => $"t_dt({x}, '{S.DateFormat}')",
        K.Guid => $"t_guid({x})",
        K.Bit => $"t_bit({x})",
        K.Int or K.BigInt or K.SmallInt or K.TinyInt when cast => $"CAST({x} AS INTEGER)",
        K.NVarChar or K.VarChar when cast => t.IsMax ? $"CAST({x} AS TEXT)" : $"substr(CAST({x} AS TEXT), 1, {t.Len})",
        K.VarBinary when cast => $"CAST({x} AS BLOB)",
        K.Float or K.Decimal when cast => $"CAST({x} AS REAL)",
        _ => x
    };

    string Column(ColumnReferenceExpression cr, out TType t)
    {
        t = null;
        if (cr.ColumnType == ColumnType.Wildcard) return "*";
        var ids = cr.MultiPartIdentifier.Identifiers;
        var col = ids[^1].Value; var qual = ids.Count >= 2 ? ids[^2].Value : null;
        for (int i = scopes.Count - 1; i >= 0; i--)
            foreach (var st in scopes[i])
            {
                if (qual != null && !st.Name.Equals(qual, StringComparison.OrdinalIgnoreCase)) continue;
                var c = st.Cols.FirstOrDefault(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
                if (c == null) continue;
                t = c.T;
                return qual != null || i < scopes.Count - 1 ? $"{Q(st.Name)}.{Q(c.Name)}" : Q(c.Name);
            }
        return qual != null ? $"{Q(qual)}.{Q(col)}" : Q(col);
    }

    string Func(FunctionCall fc, out TType t)
    {
        t = null;
        var name = fc.FunctionName.Value.ToUpperInvariant();
        var ps = fc.Parameters;
        string A(int i) => X(ps[i], out _);
        string A0(out TType at) => X(ps[0], out at);
        string Part(int i) => Lit(ps[i] is StringLiteral s ? s.Value : Session.Text(ps[i]).Trim());
        if (fc.CallTarget == null)
            switch (name)
            {
                case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": t = TType.DateTime; return "t_getdate()";
                case "GETUTCDATE": case "SYSUTCDATETIME": t = TType.DateTime; return "t_getutcdate()";
                case "NEWID": t = TType.Guid; return "t_newid()";
                case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": return $"{name.ToLowerInvariant()}({A0(out t)})";
                case "LEN": t = TType.Int; return $"length(rtrim({A(0)}))";
                case "DATALENGTH": t = TType.Int; return $"length(CAST({A(0)} AS BLOB))";
                case "SUBSTRING": return $"substr({A0(out t)}, {A(1)}, {A(2)})";
                case "REPLACE": return $"replace({A0(out t)}, {A(1)}, {A(2)})";
                case "CHARINDEX": t = TType.Int; return $"instr({A(1)}, {A(0)})";
                case "ISNULL": return $"ifnull({A0(out t)}, {A(1)})";
                case "CONCAT": t = TType.NVarMax; return "(" + string.Join(" || ", ps.Select(p => $"ifnull({X(p, out _)}, '')")) + ")";
                case "COUNT": case "COUNT_BIG":
                    t = name == "COUNT" ? TType.Int : TType.BigInt;
                    return $"count({(fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "")}{A(0)})";
                case "SUM": case "MIN": case "MAX": case "AVG":
                    return $"{name.ToLowerInvariant()}({(fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "")}{A0(out t)})";
                case "ABS": case "FLOOR": return $"{name.ToLowerInvariant()}({A0(out t)})";
                case "ROUND": return $"round({A0(out t)}, {A(1)})";
                case "CEILING": return $"ceil({A0(out t)})";
                case "YEAR": case "MONTH": case "DAY": t = TType.Int; return $"t_datepart('{name}', {A(0)})";
                case "DATEPART": t = TType.Int; return $"t_datepart({Part(0)}, {A(1)})";
                case "DATEADD": t = TType.DateTime; return $"t_dateadd({Part(0)}, {A(1)}, {A(2)})";
                case "DATEDIFF": t = TType.Int; return $"t_datediff({Part(0)}, {A(1)}, {A(2)})";
                case "DB_NAME": t = TType.NVar128; return ps.Count == 0 ? Param(S.DbName) : $"t_dbname({A(0)})";
                case "DB_ID": t = TType.SmallInt; return ps.Count == 0 ? Param((long)S.Db) : $"t_dbid({A(0)})";
                case "IS_SRVROLEMEMBER": t = TType.Int; return Param(S.IsSrvRoleMember(TType.ToText(S.Eval(ps[0], F, out _)), ps.Count > 1 ? TType.ToText(S.Eval(ps[1], F, out _)) : null));
                case "IS_MEMBER": t = TType.Int; return Param(S.IsMember(TType.ToText(S.Eval(ps[0], F, out _))));
                case "SUSER_SNAME": case "SUSER_NAME": case "ORIGINAL_LOGIN": t = TType.NVar128; return Param(S.Login.Name);
                case "USER_NAME": t = TType.NVar128; return Param(S.UserName());
                case "HOST_NAME": t = TType.NVar128; return Param(S.Host);
                case "APP_NAME": t = TType.NVar128; return Param(S.App);
                case "SCOPE_IDENTITY": case "IDENT_CURRENT": t = TType.BigInt; return Param(S.Global("@@IDENTITY", out _));
                case "OBJECT_ID": t = TType.Int; return Param(S.ObjectId(TType.ToText(S.Eval(ps[0], F, out _))));
                case "SERVERPROPERTY": t = TType.NVar128; return Param(S.ServerProperty(TType.ToText(S.Eval(ps[0], F, out _))));
            }
        return UserFunc(fc, out t);
    }

    string UserFunc(FunctionCall fc, out TType t)
    {
        var name = fc.FunctionName.Value;
        var cr = new ColRefs();
        foreach (var p in fc.Parameters) p.Accept(cr);
        var def = S.Module(name, "FN");
        if (def == null) throw new SqlErr(195, $"'{name}' is not a recognized built-in function name.");
        if (cr.Found) throw new SqlErr(40000, $"This stand-in calls '{name}' only with values, not columns.");
        var args = fc.Parameters.Select(p => { var v = S.Eval(p, F, out var pt); return ("", pt, v); }).ToList();
        var v = S.CallFunction((FunctionStatementBody)def, args, out t);
        return Param(v);
    }
}
