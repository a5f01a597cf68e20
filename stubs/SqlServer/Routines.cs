// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// Stored procedures and user functions: definitions kept as text in __standin_routines__ and interpreted.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed class RpcParam
    {
        public string Name; public bool Output; public SqlType Type; public object Value;
    }

    sealed partial class Engine
    {
        static readonly ConcurrentDictionary<string, TSqlStatement> parsedRoutines = new();

        void StoreRoutine(string name, string kind, string definition)
        {
            using (var cmd = Conn.CreateCommand())
            {
                cmd.CommandText = "INSERT OR REPLACE INTO main.__standin_routines__ (name, kind, definition) VALUES (@n, @k, @d)";
                cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@k", kind); cmd.Parameters.AddWithValue("@d", definition);
                cmd.ExecuteNonQuery();
            }
            Interlocked.Increment(ref TdsServer.RoutineVersion);
        }

        void DropRoutine(string name)
        {
            using (var cmd = Conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM main.__standin_routines__ WHERE name = @n";
                cmd.Parameters.AddWithValue("@n", name); cmd.ExecuteNonQuery();
            }
            Interlocked.Increment(ref TdsServer.RoutineVersion);
        }

        (string kind, string def) FindRoutine(string name)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT kind, definition FROM main.__standin_routines__ WHERE name = @n";
            cmd.Parameters.AddWithValue("@n", name);
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? (rd.GetString(0), rd.GetString(1)) : (null, null);
        }

        static TSqlStatement ParseRoutine(string def) =>
            parsedRoutines.GetOrAdd(def, d => Parse(d).Batches.SelectMany(b => b.Statements).First());

        /// <summary>Registers scalar functions and loads inline table functions when definitions changed.</summary>
        void EnsureRoutines()
        {
            int v = Volatile.Read(ref TdsServer.RoutineVersion);
            if (v == routinesVersion) return;
            routinesVersion = v;
            tctx.Tvfs.Clear();
            var list = new List<(string name, string kind, string def)>();
            using (var cmd = Conn.CreateCommand())
            {
                // Only kinds 'FN' and 'IF' are loaded, so a routine stored under any other kind
                // cannot be called as a function here. SQL Server also supports multi-statement
                // table-valued functions.
                cmd.CommandText = "SELECT name, kind, definition FROM main.__standin_routines__ WHERE kind IN ('FN','IF')";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) list.Add((rd.GetString(0), rd.GetString(1), rd.GetString(2)));
            }
            foreach (var (name, kind, def) in list)
            {
                var f = ParseRoutine(def) as FunctionStatementBody;
                if (f == null) continue;
                if (kind == "IF" && f.ReturnType is SelectFunctionReturnType sr)
                {
                    var sel = def.Substring(sr.SelectStatement.StartOffset, sr.SelectStatement.FragmentLength);
                    tctx.Tvfs[name] = (f.Parameters.Select(p => p.VariableName.Value).ToList(), sel);
                }
                else if (kind == "FN")
                {
                    string fname = name, fdef = def;
                    Conn.CreateFunction<object>(name, args => CallScalar(fname, fdef, args), false);
                }
            }
        }

        object CallScalar(string name, string def, object[] args)
        {
            var f = (FunctionStatementBody)ParseRoutine(def);
            var ctx = new Ctx { Src = def, InProc = true, Emit = false };
            BindParameters(f.Parameters, ctx, args.Select(a => ((string)null, a is DBNull ? null : a)).ToList(), name);
            ExecList(f.StatementList.Statements, ctx);
            var type = ((ScalarFunctionReturnType)f.ReturnType).DataType;
            var v = ConvertTo(def.Substring(type.StartOffset, type.FragmentLength), ctx.ReturnValue);
            return v ?? DBNull.Value;
        }

        void BindParameters(IList<ProcedureParameter> prms, Ctx ctx, List<(string name, object value)> args, string routine)
        {
            int pos = 0;
            foreach (var p in prms)
            {
                string type = ctx.Src.Substring(p.DataType.StartOffset, p.DataType.FragmentLength);
                ctx.VarTypes[p.VariableName.Value] = type;
                object v = null; bool set = false;
                int named = args.FindIndex(a => a.name != null && string.Equals(a.name, p.VariableName.Value, StringComparison.OrdinalIgnoreCase));
                if (named >= 0) { v = args[named].value; set = true; }
                else if (pos < args.Count && args[pos].name == null) { v = args[pos].value; set = true; }
                pos++;
                if (!set || (v is string s && s == "\u0001default"))
                {
                    if (p.Value != null) v = Eval(p.Value, ctx);
                    else if (p.Modifier != ParameterModifier.Output)
                        throw new SqlError(201, $"Procedure or function '{routine}' expects parameter '{p.VariableName.Value}', which was not supplied.");
                }
                ctx.Vars[p.VariableName.Value] = ConvertTo(type, ToSqlite(v));
            }
        }

        /// <summary>Runs a stored procedure; returns the return status and the final values of its parameters.</summary>
        public (int status, Ctx ctx) RunProcedure(string name, List<(string name, object value)> args, bool emit)
        {
            EnsureRoutines();
            var (kind, def) = FindRoutine(name);
            if (kind != "P") throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
            var p = (ProcedureStatementBody)ParseRoutine(def);
            var ctx = new Ctx { Src = def, InProc = true, Emit = emit };
            BindParameters(p.Parameters, ctx, args, name);
            bool saveNoCount = NoCount;
            try { ExecList(p.StatementList.Statements, ctx); }
            finally { NoCount = saveNoCount; }
            int status = ctx.ReturnValue == null ? 0 : Convert.ToInt32(ctx.ReturnValue, CultureInfo.InvariantCulture);
            return (status, ctx);
        }

        /// <summary>EXEC [dbo].[proc] 'a', 1 / EXEC proc @p = 1, @o = @x OUTPUT / EXEC (@sql) inside a batch.</summary>
        void ExecExecute(ExecuteStatement ex, Ctx ctx)
        {
            var spec = ex.ExecuteSpecification;
            if (spec.ExecutableEntity is ExecutableStringList sl)
            {
                var text = string.Concat(sl.Strings.Select(s => Convert.ToString(Eval(s, ctx), CultureInfo.InvariantCulture)));
                var inner = ExecBatch(text, null, ctx.InProc, ctx.Emit);
                return;
            }
            var pr = (ExecutableProcedureReference)spec.ExecutableEntity;
            string name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
            if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var sqlText = Convert.ToString(Eval(pr.Parameters[0].ParameterValue, ctx));
                var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Only named arguments after the definition string are passed on, and OUTPUT
                // values are not copied back to the caller's variables. SQL Server also binds
                // unnamed arguments in the order of the definitions and returns OUTPUT values.
                for (int i = 2; i < pr.Parameters.Count; i++)
                    if (pr.Parameters[i].Variable != null) prms[pr.Parameters[i].Variable.Name] = Eval(pr.Parameters[i].ParameterValue, ctx);
                ExecBatch(sqlText, prms, true, ctx.Emit);
                return;
            }
            var args = new List<(string, object)>();
            foreach (var a in pr.Parameters)
            {
                object v = a.ParameterValue is DefaultLiteral ? "\u0001default"
                         : a.ParameterValue is ColumnReferenceExpression cr ? string.Join(".", cr.MultiPartIdentifier.Identifiers.Select(i => i.Value)) // EXEC p abc (bare word = string)
                         : Eval(a.ParameterValue, ctx);
                args.Add((a.Variable?.Name, v));
            }
            var (status, pctx) = RunProcedure(name, args, ctx.Emit);
            // copy OUTPUT parameters back
            foreach (var a in pr.Parameters)
                if (a.IsOutput && a.ParameterValue is VariableReference target)
                {
                    string pname = a.Variable?.Name;
                    if (pname == null)
                    {
                        var p = (ProcedureStatementBody)ParseRoutine(FindRoutine(name).def);
                        pname = p.Parameters[pr.Parameters.IndexOf(a)].VariableName.Value;
                    }
                    ctx.Vars[target.Name] = pctx.Vars.GetValueOrDefault(pname);
                }
            if (spec.Variable != null) ctx.Vars[spec.Variable.Name] = (long)status;
            if (ctx.Emit)
            {
                W.ReturnStatus(status);
                W.Done(0xFE, TdsWriter.DoneMore, 0xE0, 0);
            }
        }
    }
}
