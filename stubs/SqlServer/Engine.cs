// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// Runs T-SQL batches on one SQLite connection: statement splitting and a small interpreter (ScriptDom),
// procedures and functions kept in __standin_routines__, result sets written as TDS tokens.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed class SqlError : Exception
    {
        public int Number; public byte Class;
        public SqlError(int number, string msg, byte cls = 16) : base(msg) { Number = number; Class = cls; }
    }

    /// <summary>Variables, cursors and flags of one batch / procedure / function invocation.</summary>
    sealed class Ctx
    {
        public string Src;
        public Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> VarTypes = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (List<object[]> rows, int pos)> Cursors = new(StringComparer.OrdinalIgnoreCase);
        public bool InProc, Emit = true, Returned, Break, Continue;
        public object ReturnValue;
        public int FetchStatus = -1;
    }

    sealed partial class Engine : IDisposable
    {
        public readonly TdsServer Server;
        public SqliteConnection Conn;
        public string Db;
        public TdsWriter W;
        public bool NoCount;
        public int TranCount;
        public long TxDescriptor;
        long lastRowCount;
        int routinesVersion = -1;
        readonly TranslateContext tctx = new();
        static long nextTx = 0x1000;

        public Engine(TdsServer server, string db)
        {
            Server = server; Db = server.CanonicalDbName(db);
            bool isNew = !File.Exists(server.DbPath(Db));
            Conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = server.DbPath(Db), Pooling = false, DefaultTimeout = 30 }.ToString());
            Conn.Open();
            Exec("PRAGMA busy_timeout = 15000");
            Exec("PRAGMA foreign_keys = ON");
            if (isNew) Exec("PRAGMA journal_mode = WAL");
            foreach (var other in server.DbNames)
                if (!string.Equals(other, Db, StringComparison.OrdinalIgnoreCase) && File.Exists(server.DbPath(other)))
                    Exec($"ATTACH DATABASE '{server.DbPath(other).Replace("'", "''")}' AS \"{other}\"");
            Exec("CREATE TABLE IF NOT EXISTS main.__standin_lock__ (x INTEGER)");
            Exec("CREATE TABLE IF NOT EXISTS main.__standin_routines__ (name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT, definition TEXT)");
            Functions.Register(this);
            Catalog.CreateViews(this);
            tctx.CurrentDb = Db; tctx.Databases = server.DbNames;
        }

        public void Dispose() { try { Conn?.Dispose(); } catch { } }

        public void Exec(string sql)
        {
            using var cmd = Conn.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery();
        }
        public object Scalar(string sql, Ctx ctx = null)
        {
            using var cmd = Conn.CreateCommand(); cmd.CommandText = sql;
            if (ctx != null) Bind(cmd, sql, ctx);
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }

        // ---------------- batches ----------------
        public static TSqlScript Parse(string sql)
        {
            var parser = new TSql160Parser(true);
            var script = (TSqlScript)parser.Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0)
            {
                var e = errors[0];
                throw new SqlError(102, $"Incorrect syntax (line {e.Line}, col {e.Column}): {e.Message} [SQL: {Short(sql)}]");
            }
            return script;
        }

        public static string Short(string s) { s = s.Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length > 400 ? s.Substring(0, 400) + "..." : s; }

        /// <summary>Runs a client batch (or sp_executesql text, inProc) with the given parameter values.</summary>
        public Ctx ExecBatch(string sql, Dictionary<string, object> prms, bool inProc, bool emit = true)
        {
            EnsureRoutines();
            var ctx = new Ctx { Src = sql, InProc = inProc, Emit = emit };
            if (prms != null) foreach (var kv in prms) ctx.Vars[kv.Key] = ToSqlite(kv.Value);
            var script = Parse(sql);
            foreach (var batch in script.Batches)
            {
                ExecList(batch.Statements, ctx);
                if (!inProc) ctx.Returned = false;
            }
            return ctx;
        }

        void ExecList(IList<TSqlStatement> list, Ctx ctx)
        {
            foreach (var st in list)
            {
                ExecStatement(st, ctx);
                if (ctx.Returned || ctx.Break || ctx.Continue) return;
            }
        }

        static string Text(TSqlFragment f, Ctx ctx) => ctx.Src.Substring(f.StartOffset, f.FragmentLength);

        void ExecStatement(TSqlStatement st, Ctx ctx)
        {
            switch (st)
            {
                case BeginEndBlockStatement b: ExecList(b.StatementList.Statements, ctx); return;
                case IfStatement i:
                    if (EvalBool(i.Predicate, ctx)) ExecStatement(i.ThenStatement, ctx);
                    else if (i.ElseStatement != null) ExecStatement(i.ElseStatement, ctx);
                    return;
                case WhileStatement w:
                    for (int guard = 0; guard < 10_000_000 && EvalBool(w.Predicate, ctx); guard++)
                    {
                        ExecStatement(w.Statement, ctx);
                        ctx.Continue = false;
                        if (ctx.Break) { ctx.Break = false; break; }
                        if (ctx.Returned) break;
                    }
                    return;
                case BreakStatement: ctx.Break = true; return;
                case ContinueStatement: ctx.Continue = true; return;
                case DeclareVariableStatement d:
                    foreach (var v in d.Declarations)
                    {
                        string type = v.DataType == null ? "sql_variant" : Text(v.DataType, ctx);
                        ctx.VarTypes[v.VariableName.Value] = type;
                        ctx.Vars[v.VariableName.Value] = v.Value == null ? null : ConvertTo(type, Eval(v.Value, ctx));
                    }
                    return;
                case SetVariableStatement s:
                    {
                        string name = s.Variable.Name;
                        object val = Eval(s.Expression, ctx);
                        if (s.AssignmentKind != AssignmentKind.Equals)
                            val = Scalar($"SELECT @__a {AssignOp(s.AssignmentKind)} @__b", new Ctx { Vars = { ["@__a"] = ctx.Vars.GetValueOrDefault(name), ["@__b"] = val } });
                        ctx.Vars[name] = ConvertTo(ctx.VarTypes.GetValueOrDefault(name), val);
                        return;
                    }
                case DeclareCursorStatement dc:
                    ctx.Cursors[dc.Name.Value] = (null, 0);
                    ctx.Vars["$cursor:" + dc.Name.Value] = Text(dc.CursorDefinition.Select, ctx);
                    return;
                case OpenCursorStatement oc:
                    {
                        string n = oc.Cursor.Name.Value;
                        var rows = new List<object[]>();
                        using (var cmd = Prepare((string)ctx.Vars["$cursor:" + n], ctx))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read()) { var r = new object[rd.FieldCount]; rd.GetValues(r); rows.Add(r); }
                        ctx.Cursors[n] = (rows, 0);
                        return;
                    }
                case FetchCursorStatement fc:
                    {
                        string n = fc.Cursor.Name.Value;
                        var (rows, pos) = ctx.Cursors[n];
                        if (rows == null) throw new SqlError(16917, $"Cursor {n} is not open.");
                        if (pos < rows.Count)
                        {
                            var r = rows[pos];
                            for (int k = 0; k < fc.IntoVariables.Count && k < r.Length; k++)
                                ctx.Vars[fc.IntoVariables[k].Name] = r[k] is DBNull ? null : r[k];
                            ctx.Cursors[n] = (rows, pos + 1); ctx.FetchStatus = 0;
                        }
                        else ctx.FetchStatus = -1;
                        return;
                    }
                case CloseCursorStatement cc: ctx.Cursors[cc.Cursor.Name.Value] = (null, 0); return;
                case DeallocateCursorStatement: return;
                case ReturnStatement r:
                    ctx.ReturnValue = r.Expression == null ? null : Eval(r.Expression, ctx);
                    ctx.Returned = true; return;
                case PredicateSetStatement ps:
                    if ((ps.Options & SetOptions.NoCount) != 0) NoCount = ps.IsOn;
                    return;
                case SetCommandStatement: case SetTransactionIsolationLevelStatement: case SetIdentityInsertStatement: case SetOnOffStatement: case SetRowCountStatement: case SetTextSizeStatement: case SetErrorLevelStatement: return; // SET DATEFORMAT, ISOLATION LEVEL, IDENTITY_INSERT, ... ignored
                case UseStatement: return;
                case PrintStatement: return;
                case BeginTransactionStatement: BeginTran(); return;
                case CommitTransactionStatement: CommitTran(); return;
                case RollbackTransactionStatement: RollbackTran(); return;
                case SaveTransactionStatement: return;
                case TryCatchStatement tc:
                    try { ExecList(tc.TryStatements.Statements, ctx); }
                    catch (Exception) { ExecList(tc.CatchStatements.Statements, ctx); }
                    return;
                case RaiseErrorStatement re:
                    {
                        var msg = Convert.ToString(Eval(re.FirstParameter, ctx), CultureInfo.InvariantCulture);
                        int sev = re.SecondParameter != null ? Convert.ToInt32(Eval(re.SecondParameter, ctx)) : 16;
                        if (sev > 10) throw new SqlError(50000, msg, (byte)Math.Min(sev, 16));
                        return;
                    }
                case ThrowStatement th:
                    throw new SqlError(th.ErrorNumber != null ? Convert.ToInt32(Eval(th.ErrorNumber, ctx)) : 50000,
                        th.Message != null ? Convert.ToString(Eval(th.Message, ctx)) : "Error");
                case ExecuteStatement ex: ExecExecute(ex, ctx); return;
                case ProcedureStatementBody p: StoreRoutine(p.ProcedureReference.Name.BaseIdentifier.Value, "P", Text(p, ctx)); return;
                case FunctionStatementBody f:
                    StoreRoutine(f.Name.BaseIdentifier.Value, f.ReturnType is SelectFunctionReturnType ? "IF" : f.ReturnType is ScalarFunctionReturnType ? "FN" : "TF", Text(f, ctx));
                    return;
                case DropProcedureStatement dp: foreach (var o in dp.Objects) DropRoutine(o.BaseIdentifier.Value); return;
                case DropFunctionStatement df: foreach (var o in df.Objects) DropRoutine(o.BaseIdentifier.Value); return;
                case SelectStatement sel when sel.QueryExpression is QuerySpecification qs && qs.SelectElements.Count > 0 && qs.SelectElements.All(e => e is SelectSetVariable):
                    {
                        // SELECT @a = x, @b = y FROM ...: run as a query, assign from the last row
                        string text = Text(sel, ctx); int baseOff = sel.StartOffset;
                        var sb = new StringBuilder(text);
                        foreach (var e in qs.SelectElements.Cast<SelectSetVariable>().OrderByDescending(e => e.StartOffset))
                            { sb.Remove(e.StartOffset - baseOff, e.FragmentLength); sb.Insert(e.StartOffset - baseOff, Text(e.Expression, ctx)); }
                        using var cmd = Prepare(sb.ToString(), ctx);
                        using var rd = cmd.ExecuteReader();
                        int n = 0;
                        while (rd.Read())
                        {
                            n++;
                            for (int k = 0; k < qs.SelectElements.Count; k++)
                            {
                                var name = ((SelectSetVariable)qs.SelectElements[k]).Variable.Name;
                                ctx.Vars[name] = ConvertTo(ctx.VarTypes.GetValueOrDefault(name), rd.IsDBNull(k) ? null : rd.GetValue(k));
                            }
                        }
                        lastRowCount = n;
                        return;
                    }
                case TruncateTableStatement tt:
                    RunSql("DELETE FROM " + Text(tt.TableName, ctx), ctx, 0); return;
                case SelectStatement sel2 when sel2.Into != null:
                    RunSql($"CREATE TABLE {Text(sel2.Into, ctx)} AS " + Text(sel2, ctx).Replace(" INTO " + Text(sel2.Into, ctx), " "), ctx, 0); return;
                case SelectStatement: RunSql(Text(st, ctx), ctx, TdsWriter.CmdSelect); return;
                case InsertStatement: RunSql(Text(st, ctx), ctx, TdsWriter.CmdInsert); return;
                case UpdateStatement: RunSql(Text(st, ctx), ctx, TdsWriter.CmdUpdate); return;
                case DeleteStatement: RunSql(Text(st, ctx), ctx, TdsWriter.CmdDelete); return;
                case AlterTableStatement: AlterTable(Text(st, ctx), ctx); return;
                default: RunSql(Text(st, ctx), ctx, 0); return;
            }
        }

        static string AssignOp(AssignmentKind k) => k switch { AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*", AssignmentKind.DivideEquals => "/", _ => "+" };

        void AlterTable(string text, Ctx ctx)
        {
            // ALTER TABLE t ADD col type ...  -> ADD COLUMN; constraints (DEFAULT/FK/CHECK) are ignored
            var toks = Translator.Tokenize(text);
            int add = toks.FindIndex(t => t.Is("ADD"));
            if (add < 0 || add + 1 >= toks.Count || toks[add + 1].IsAny("CONSTRAINT", "PRIMARY", "FOREIGN", "CHECK", "DEFAULT", "UNIQUE")) return;
            string table = Translator.Render(toks.GetRange(0, add)).Substring("ALTER TABLE".Length).Trim();
            string colDef = Translator.Render(toks.GetRange(add + 1, toks.Count - add - 1));
            foreach (var part in SplitTopLevelCommas(colDef))
            {
                var create = Translate($"CREATE TABLE __x__ ({part})", ctx).sql;
                int lp = create.IndexOf('('); var def = create.Substring(lp + 1, create.LastIndexOf(')') - lp - 1);
                RunSql($"ALTER TABLE {table} ADD COLUMN {def}", ctx, 0, translated: true);
            }
        }
        static IEnumerable<string> SplitTopLevelCommas(string s)
        {
            int d = 0, st = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') d++; else if (s[i] == ')') d--;
                else if (s[i] == ',' && d == 0) { yield return s.Substring(st, i - st); st = i + 1; }
            }
            yield return s.Substring(st);
        }

        // ---------------- translation and binding ----------------
        public (string sql, Ctx ctx) Translate(string tsql, Ctx ctx)
        {
            EnsureRoutines();
            tctx.IsStringParam = n => ctx.Vars.TryGetValue(n, out var v) && v is string;
            try { return (Translator.Translate(tsql, tctx), ctx); }
            catch (NotSupportedException e) { throw new SqlError(50000, e.Message + $" [SQL: {Short(tsql)}]"); }
        }

        SqliteCommand Prepare(string tsql, Ctx ctx, bool translated = false)
        {
            string sql = translated ? tsql : Translate(tsql, ctx).sql;
            var cmd = Conn.CreateCommand(); cmd.CommandText = sql;
            Bind(cmd, sql, ctx);
            return cmd;
        }

        void Bind(SqliteCommand cmd, string sql, Ctx ctx)
        {
            var seen = new HashSet<string>();
            foreach (var t in Translator.Tokenize(sql))
            {
                if (t.K != TK.Var || !seen.Add(t.T)) continue;
                object v;
                switch (t.T.ToLowerInvariant())
                {
                    case "@__rowcount": v = lastRowCount; break;
                    case "@__fetch_status": v = (long)ctx.FetchStatus; break;
                    case "@__trancount": v = (long)TranCount; break;
                    default:
                        if (!ctx.Vars.TryGetValue(t.T, out v))
                            throw new SqlError(137, $"Must declare the scalar variable \"{t.T}\".");
                        break;
                }
                cmd.Parameters.AddWithValue(t.T, v ?? DBNull.Value);
            }
        }

        /// <summary>Executes one translated statement; result sets and DONE tokens go to the writer.</summary>
        void RunSql(string tsql, Ctx ctx, int curCmd, bool translated = false)
        {
            SqliteCommand cmd;
            string sql = null;
            try { cmd = Prepare(tsql, ctx, translated); sql = cmd.CommandText; }
            catch (SqlError) { throw; }
            using (cmd)
            {
                for (int attempt = 0; ; attempt++)
                try
                {
                    using var rd = cmd.ExecuteReader();
                    bool any = false;
                    do
                    {
                        if (rd.FieldCount == 0) continue;
                        any = true;
                        int n = Results.Emit(this, rd, ctx.Emit ? W : null);
                        lastRowCount = n;
                        if (ctx.Emit) Done(ctx, curCmd == 0 ? TdsWriter.CmdSelect : curCmd, n, true);
                    } while (rd.NextResult());
                    if (!any)
                    {
                        long n = curCmd is TdsWriter.CmdInsert or TdsWriter.CmdUpdate or TdsWriter.CmdDelete ? Math.Max(0, rd.RecordsAffected) : 0;
                        lastRowCount = n;
                        if (ctx.Emit) Done(ctx, curCmd, n, curCmd != 0);
                    }
                    return;
                }
                catch (SqliteException e) when (e.SqliteErrorCode == 5 && TranCount == 0 && attempt < 300) { Thread.Sleep(50); }
                catch (SqliteException e)
                {
                    int num = e.Message.Contains("no such table") ? 208 : e.Message.Contains("no such column") ? 207 :
                              e.Message.Contains("UNIQUE constraint") ? 2627 : e.Message.Contains("syntax error") ? 102 :
                              e.Message.Contains("NOT NULL constraint") ? 515 : e.Message.Contains("already exists") ? 2714 : 50000;
                    throw new SqlError(num, $"{e.Message.Replace("SQLite Error", "SQLite error")} (code {e.SqliteExtendedErrorCode}) [SQL: {Short(tsql)}]" + (num == 102 || num == 50000 ? $" [SQLite: {Short(sql)}]" : ""));
                }
            }
        }

        void Done(Ctx ctx, int curCmd, long count, bool withCount)
        {
            int status = TdsWriter.DoneMore | (withCount && !NoCount ? TdsWriter.DoneCount : 0) | (TranCount > 0 ? TdsWriter.DoneInXact : 0);
            W.Done(ctx.InProc ? (byte)0xFF : (byte)0xFD, status, curCmd, withCount ? count : 0);
        }

        object Eval(ScalarExpression e, Ctx ctx)
        {
            switch (e)
            {
                case NullLiteral: return null;
                case IntegerLiteral i: return long.Parse(i.Value, CultureInfo.InvariantCulture);
                case StringLiteral s: return Translator.CanonicalDateString(s.Value);
                case VariableReference v:
                    if (!ctx.Vars.TryGetValue(v.Name, out var val)) throw new SqlError(137, $"Must declare the scalar variable \"{v.Name}\".");
                    return val;
            }
            return Scalar("SELECT " + Translate(Text(e, ctx), ctx).sql, ctx);
        }

        bool EvalBool(BooleanExpression b, Ctx ctx)
        {
            var v = Scalar("SELECT CASE WHEN " + Translate(Text(b, ctx), ctx).sql + " THEN 1 ELSE 0 END", ctx);
            return Convert.ToInt64(v) == 1;
        }

        // ---------------- values ----------------
        /// <summary>CLR value from TDS or C# -> value SQLite stores (long, double, string, byte[]).</summary>
        public static object ToSqlite(object v) => v switch
        {
            null => null,
            DBNull => null,
            bool b => b ? 1L : 0L,
            int i => (long)i,
            short s => (long)s,
            byte b8 => (long)b8,
            decimal d => (double)d,
            float f => (double)f,
            DateTime dt => Translator.DateText(dt),
            TimeSpan ts => "1900-01-01 " + new DateTime(ts.Ticks % TimeSpan.TicksPerDay).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture),
            Guid g => g.ToString("D").ToUpperInvariant(),
            string str => Translator.CanonicalDateString(str),
            _ => v
        };

        /// <summary>Applies a declared T-SQL type to a value (DECLARE'd variables, procedure parameters).</summary>
        public static object ConvertTo(string type, object v)
        {
            if (v == null || v is DBNull || type == null) return v is DBNull ? null : v;
            string t = type.ToLowerInvariant(); int p = t.IndexOf('('); if (p >= 0) t = t.Substring(0, p); t = t.Trim().Trim('[', ']');
            try
            {
                switch (t)
                {
                    case "int": case "bigint": case "smallint": case "tinyint": case "bit":
                        if (v is string s) return long.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var l) ? l : (object)(long)double.Parse(s, CultureInfo.InvariantCulture);
                        return Convert.ToInt64(v is double d ? Math.Truncate(d) : v, CultureInfo.InvariantCulture);
                    case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney":
                        return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    case "varchar": case "nvarchar": case "char": case "nchar": case "text": case "ntext": case "sysname":
                        return v is byte[] ? v : Convert.ToString(v, CultureInfo.InvariantCulture);
                    case "datetime": case "datetime2": case "smalldatetime": case "date":
                        { var d2 = Functions.ToDate(v); return d2 == null ? null : Translator.DateText(t == "date" ? d2.Value.Date : d2.Value); }
                }
            }
            catch (FormatException) { throw new SqlError(245, $"Conversion failed when converting the value '{v}' to data type {t}."); }
            return ToSqlite(v);
        }

        // ---------------- transactions ----------------
        public void BeginTran()
        {
            // take this database's write lock at once: a deferred transaction that read first could not write later (SQLITE_BUSY_SNAPSHOT)
            if (TranCount == 0) { Exec("BEGIN"); try { Exec("DELETE FROM main.__standin_lock__"); } catch (SqliteException) { Exec("ROLLBACK"); throw new SqlError(1222, "Lock request time out period exceeded."); } TxDescriptor = Interlocked.Increment(ref nextTx); W?.EnvChangeBytes(8, BitConverter.GetBytes(TxDescriptor), null); }
            TranCount++;
        }
        public void CommitTran()
        {
            if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--TranCount == 0) { Exec("COMMIT"); W?.EnvChangeBytes(9, null, BitConverter.GetBytes(TxDescriptor)); TxDescriptor = 0; }
        }
        public void RollbackTran()
        {
            if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            try { Exec("ROLLBACK"); } catch (SqliteException) { }
            W?.EnvChangeBytes(10, null, BitConverter.GetBytes(TxDescriptor)); TxDescriptor = 0;
        }
        public void Reset()
        {
            if (TranCount > 0) { TranCount = 0; try { Exec("ROLLBACK"); } catch (SqliteException) { } TxDescriptor = 0; }
            NoCount = false;
        }
    }
}
