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

    public static bool IsSys(SchemaObjectName n)
    {
        var sch = n.SchemaIdentifier?.Value;
        if (sch != null && sch.Equals("sys", StringComparison.OrdinalIgnoreCase)) return true;
        return (sch == null || sch.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && n.BaseIdentifier.Value.Equals("sysdatabases", StringComparison.OrdinalIgnoreCase);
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
    public string Query(QueryExpression qe, out List<Col> cols)
    {
        // Only a single SELECT is translated, so UNION, EXCEPT and INTERSECT, which SQL Server
        // accepts, are rejected in this stub.
        if (qe is not QuerySpecification qs) throw new SqlErr(40000, "Query form not supported by this stand-in.");
        if (qs.UniqueRowFilter == UniqueRowFilter.Distinct || qs.GroupByClause != null || qs.HavingClause != null || qs.TopRowFilter?.Percent == true)
            throw new SqlErr(40000, "DISTINCT, GROUP BY, HAVING and TOP PERCENT are not supported by this stand-in.");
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
                default: throw new SqlErr(40000, "Variable assignment in SELECT is not supported by this stand-in.");
            }
        }
        var sql = "SELECT " + string.Join(", ", items) + from;
        if (qs.WhereClause != null) sql += " WHERE " + P(qs.WhereClause.SearchCondition);
        if (qs.OrderByClause != null)
            sql += " ORDER BY " + string.Join(", ", qs.OrderByClause.OrderByElements.Select(e => X(e.Expression, out _) + (e.SortOrder == SortOrder.Descending ? " DESC" : "")));
        if (qs.TopRowFilter != null) sql += " LIMIT " + X(qs.TopRowFilter.Expression, out _);
        scopes.RemoveAt(scopes.Count - 1);
        return sql;
    }

    string TableRef(TableReference t)
    {
        // Only named tables are accepted as sources, so joins and derived tables, which SQL Server
        // supports, fail here.
        if (t is not NamedTableReference n) throw new SqlErr(40000, $"Table source '{t.GetType().Name}' is not supported by this stand-in.");
        var st = Table(n.SchemaObject, n.Alias?.Value); scopes[^1].Add(st); return st.Sql;
    }

    // ---------- predicates ----------
    public string P(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                {
                    // Only =, < and <> are mapped, so >, >=, <= and != fail in this stub, though
                    // SQL Server accepts them.
                    var op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.NotEqualToBrackets => "<>",
                        _ => throw new SqlErr(40000, "Comparison not supported by this stand-in.")
                    };
                    return $"{X(c.FirstExpression, out _)} {op} {X(c.SecondExpression, out _)}";
                }
            case BooleanBinaryExpression bb:
                return $"({P(bb.FirstExpression)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {P(bb.SecondExpression)})";
            case BooleanNotExpression n: return $"NOT ({P(n.Expression)})";
            case BooleanParenthesisExpression p: return $"({P(p.Expression)})";
            case BooleanIsNullExpression isn: return $"{X(isn.Expression, out _)} IS {(isn.IsNot ? "NOT " : "")}NULL";
            // The pattern goes to SQLite's LIKE, which knows only % and _, so T-SQL bracket sets
            // such as [a-c] are matched here as plain characters rather than as character ranges.
            case LikePredicate l when l.EscapeExpression == null:
                return $"{X(l.FirstExpression, out _)} {(l.NotDefined ? "NOT " : "")}LIKE {X(l.SecondExpression, out _)}";
            case ExistsPredicate ep: return $"EXISTS ({Query(ep.Subquery.QueryExpression, out _)})";
        }
        throw new SqlErr(40000, $"Condition '{b.GetType().Name}' is not supported by this stand-in.");
    }

    // ---------- expressions ----------
    public string X(ScalarExpression e, out TType t)
    {
        t = null;
        switch (e)
        {
            // An integer literal beyond int's range is typed bigint here, whereas SQL Server types
            // it as numeric.
            case IntegerLiteral il: t = long.Parse(il.Value) > int.MaxValue ? TType.BigInt : TType.Int; return il.Value;
            case StringLiteral sl: t = new TType(sl.IsNational ? K.NVarChar : K.VarChar, Math.Max(1, sl.Value.Length)); return Lit(sl.Value);
            case BinaryLiteral bl: t = new TType(K.VarBinary, Math.Max(1, (bl.Value.Length - 2) / 2)); return "X'" + bl.Value[2..] + (bl.Value.Length % 2 == 1 ? "0" : "") + "'";
            case VariableReference vr:
                if (!F.Vars.TryGetValue(vr.Name, out var v)) throw new SqlErr(137, $"Must declare the scalar variable \"{vr.Name}\".");
                t = v.T; return Param(v.V);
            case ColumnReferenceExpression cr: return Column(cr, out t);
            case BinaryExpression be when be.BinaryExpressionType == BinaryExpressionType.Add:
                {
                    var a = X(be.FirstExpression, out var ta); var b = X(be.SecondExpression, out var tb);
                    t = ta?.IsString == true ? ta : tb?.IsString == true ? tb : ta?.Kind == K.BigInt || tb?.Kind == K.BigInt ? TType.BigInt : ta ?? tb;
                    if (t?.IsString == true) t = new TType(t.Kind, -1);
                    if (ta != null && tb != null && !ta.IsString && !tb.IsString && ta.Kind != K.DateTime && tb.Kind != K.DateTime) return $"({a} + {b})";
                    return $"t_plus({a}, {b})";
                }
            case FunctionCall fc: return Func(fc, out t);
            case ScalarSubquery sq:
                {
                    var sql = Query(sq.QueryExpression, out var cols);
                    t = cols.Count > 0 ? cols[0].T : null; return "(" + sql + ")";
                }
        }
        throw new SqlErr(40000, $"Expression '{e.GetType().Name}' is not supported by this stand-in.");
    }

    // Converts a value going into a column or variable of type t.
    public string Conv(string x, TType t) => t.Kind switch
    {
        K.DateTime => $"t_dt({x}, '{S.DateFormat}')",
        K.Guid => $"t_guid({x})",
        K.Bit => $"t_bit({x})",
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
        // A column not found in any scope is passed to SQLite unresolved. SQL Server would instead
        // raise error 207 for an invalid column name.
        return qual != null ? $"{Q(qual)}.{Q(col)}" : Q(col);
    }

    string Func(FunctionCall fc, out TType t)
    {
        t = null;
        var name = fc.FunctionName.Value.ToUpperInvariant();
        var ps = fc.Parameters;
        string A(int i) => X(ps[i], out _);
        string A0(out TType at) => X(ps[0], out at);
        if (fc.CallTarget == null)
            switch (name)
            {
                case "GETDATE" when ps.Count == 0: t = TType.DateTime; return "t_getdate()";
                case "UPPER": return $"upper({A0(out t)})";
                case "COUNT": t = TType.Int; return $"count({(fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "")}{A(0)})";
                case "MAX": return $"max({A0(out t)})";
                // DB_NAME with no argument falls through to UserFunc and fails with error 195
                // here, while SQL Server returns the current database name.
                case "DB_NAME" when ps.Count == 1: t = TType.NVar128; return $"t_dbname({A(0)})";
                case "IS_SRVROLEMEMBER" when ps.Count == 1: t = TType.Int; return Param(S.IsSrvRoleMember(TType.ToText(S.Eval(ps[0], F, out _))));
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
        // SQL Server lets user function arguments reference columns and evaluates the function per
        // row. This stub evaluates each argument once before the query runs and rejects column
        // references.
        if (cr.Found) throw new SqlErr(40000, $"This stand-in calls '{name}' only with values, not columns.");
        var args = fc.Parameters.Select(p => { var v = S.Eval(p, F, out var pt); return ("", pt, v); }).ToList();
        var v = S.CallFunction((FunctionStatementBody)def, args, out t);
        return Param(v);
    }
}
