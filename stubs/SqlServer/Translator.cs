// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// Token-based rewriter from the T-SQL the service sends to SQLite SQL (one statement at a time).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    enum TK { Word, QIdent, Str, Var, SysVar, Num, Op, LP, RP, Comma, Dot, Semi }

    sealed class Tok
    {
        public TK K; public string T; public bool Sp;
        public Tok(TK k, string t, bool sp = true) { K = k; T = t; Sp = sp; }
        public bool Is(string word) => K == TK.Word && string.Equals(T, word, StringComparison.OrdinalIgnoreCase);
        public bool IsAny(params string[] words) { foreach (var w in words) if (Is(w)) return true; return false; }
        public bool IsName => K == TK.Word || K == TK.QIdent;
        public override string ToString() => T;
    }

    /// <summary>What the translator needs to know about the connection.</summary>
    sealed class TranslateContext
    {
        public string CurrentDb;
        public IReadOnlyList<string> Databases;                         // all known database names
        public Dictionary<string, (List<string> prms, string body)> Tvfs = new(StringComparer.OrdinalIgnoreCase);
        public Func<string, bool> IsStringParam = _ => false;            // true when @name is bound to a text value
    }

    static class Translator
    {
        // ---------------- tokenizer ----------------
        public static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0, n = s.Length; bool sp = true;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { sp = true; i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; sp = true; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int depth = 0;
                    while (i < n)
                    {
                        if (i + 1 < n && s[i] == '/' && s[i + 1] == '*') { depth++; i += 2; }
                        else if (i + 1 < n && s[i] == '*' && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                        else i++;
                    }
                    sp = true; continue;
                }
                int st = i;
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; st = i; }
                if (c == '\'')
                {
                    i++;
                    while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') i += 2; else break; } else i++; }
                    i++; list.Add(new Tok(TK.Str, s.Substring(st, Math.Min(i, n) - st), sp));
                }
                else if (c == '[')
                {
                    var sb = new StringBuilder(); i++;
                    while (i < n) { if (s[i] == ']') { if (i + 1 < n && s[i + 1] == ']') { sb.Append(']'); i += 2; } else break; } else sb.Append(s[i++]); }
                    i++; list.Add(new Tok(TK.QIdent, sb.ToString(), sp));
                }
                else if (c == '"')
                {
                    var sb = new StringBuilder(); i++;
                    while (i < n) { if (s[i] == '"') { if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; } else break; } else sb.Append(s[i++]); }
                    i++; list.Add(new Tok(TK.QIdent, sb.ToString(), sp));
                }
                else if (c == '@')
                {
                    i++; bool sys = i < n && s[i] == '@'; if (sys) i++;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                    list.Add(new Tok(sys ? TK.SysVar : TK.Var, s.Substring(st, i - st), sp));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                    { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; list.Add(new Tok(TK.Str, "X'" + s.Substring(st + 2, i - st - 2) + "'", sp)); sp = false; continue; }
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                    list.Add(new Tok(TK.Num, s.Substring(st, i - st), sp));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                    list.Add(new Tok(TK.Word, s.Substring(st, i - st), sp));
                }
                else if (c == '(') { i++; list.Add(new Tok(TK.LP, "(", sp)); }
                else if (c == ')') { i++; list.Add(new Tok(TK.RP, ")", sp)); }
                else if (c == ',') { i++; list.Add(new Tok(TK.Comma, ",", sp)); }
                else if (c == '.') { i++; list.Add(new Tok(TK.Dot, ".", sp)); }
                else if (c == ';') { i++; list.Add(new Tok(TK.Semi, ";", sp)); }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : null;
                    if (two is "<>" or "!=" or ">=" or "<=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=") { i += 2; list.Add(new Tok(TK.Op, two, sp)); }
                    else { i++; list.Add(new Tok(TK.Op, c.ToString(), sp)); }
                }
                sp = false;
            }
            return list;
        }

        public static string Render(List<Tok> toks)
        {
            var sb = new StringBuilder();
            Tok prev = null;
            foreach (var t in toks)
            {
                if (sb.Length > 0 && (t.Sp || (prev != null && Wordy(prev) && Wordy(t)))) sb.Append(' ');
                prev = t;
                sb.Append(t.K == TK.QIdent ? "\"" + t.T.Replace("\"", "\"\"") + "\"" : t.T);
            }
            return sb.ToString();
        }

        static bool Wordy(Tok t) => t.K is TK.Word or TK.QIdent or TK.Num or TK.Str or TK.Var or TK.SysVar;

        static int Match(List<Tok> t, int lp)
        {
            int d = 0;
            for (int i = lp; i < t.Count; i++)
            {
                if (t[i].K == TK.LP) d++;
                else if (t[i].K == TK.RP) { d--; if (d == 0) return i; }
            }
            return t.Count - 1;
        }

        /// <summary>End (exclusive) of the query scope starting at i: the closing paren of the enclosing level, a ';' or the end.</summary>
        static int ScopeEnd(List<Tok> t, int i)
        {
            int d = 0;
            for (int j = i; j < t.Count; j++)
            {
                if (t[j].K == TK.LP) d++;
                else if (t[j].K == TK.RP) { if (d == 0) return j; d--; }
                else if (t[j].K == TK.Semi && d == 0) return j;
            }
            return t.Count;
        }

        // ---------------- main entry ----------------
        public static string Translate(string tsql, TranslateContext ctx)
        {
            var t = Tokenize(tsql);
            t = Names(t, ctx);
            t = InlineTvfs(t, ctx, 0);
            Literals(t);
            t = Functions(t, ctx);
            t = Top(t);
            t = OffsetFetch(t);
            t = Output(t);
            t = UnionParens(t);
            t = UpdatableCte(t);
            t = Concat(t, ctx);
            t = SelectNames(t);
            t = Ddl(t);
            return Render(t);
        }

        static readonly Regex IsoDate = new(@"^\d{4}-\d{1,2}-\d{1,2}([ T]\d{1,2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?$", RegexOptions.Compiled);

        /// <summary>Canonical stored form of a date: 'yyyy-MM-dd' at midnight, else 'yyyy-MM-dd HH:mm:ss.fff'.</summary>
        public static string DateText(DateTime d) =>
            d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        public static string CanonicalDateString(string s)
        {
            if (s == null || s.Length < 8 || s.Length > 30 || !IsoDate.IsMatch(s.Trim())) return s;
            return DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? DateText(d) : s;
        }

        static void Literals(List<Tok> t)
        {
            foreach (var k in t)
                if (k.K == TK.Str && k.T.StartsWith("'") && k.T.Length >= 10 && k.T.Length <= 32)
                {
                    var inner = k.T.Substring(1, k.T.Length - 2);
                    var c = CanonicalDateString(inner);
                    if (c != inner) k.T = "'" + c + "'";
                }
        }

        // ---------------- names ----------------
        static readonly Dictionary<string, string> SysViews = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sys.objects"] = "sys_objects", ["sys.tables"] = "sys_tables", ["sys.columns"] = "sys_columns", ["sys.procedures"] = "sys_procedures",
            ["INFORMATION_SCHEMA.TABLES"] = "information_schema_tables", ["INFORMATION_SCHEMA.COLUMNS"] = "information_schema_columns",
            ["INFORMATION_SCHEMA.ROUTINES"] = "information_schema_routines",
        };

        static List<Tok> Names(List<Tok> t, TranslateContext ctx)
        {
            var o = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].IsName || (i > 0 && t[i - 1].K == TK.Dot)) { o.Add(t[i]); continue; }
                // collect a dotted chain: parts may be empty (a..b)
                var parts = new List<Tok> { t[i] }; int j = i + 1;
                while (j < t.Count && t[j].K == TK.Dot && !t[j].Sp)
                {
                    if (j + 1 < t.Count && t[j + 1].K == TK.Dot) { parts.Add(null); j++; continue; }
                    if (j + 1 < t.Count && (t[j + 1].IsName || (t[j + 1].K == TK.Op && t[j + 1].T == "*"))) { parts.Add(t[j + 1]); j += 2; }
                    else break;
                }
                if (parts.Count == 1) { o.Add(t[i]); continue; }
                string Key(int a, int b) => string.Join(".", parts.GetRange(a, b).Select(p => p?.T ?? ""));
                if (parts.Count == 2 && SysViews.TryGetValue(Key(0, 2), out var v)) { o.Add(new Tok(TK.Word, v, t[i].Sp)); i = j - 1; continue; }
                string db = ctx.Databases?.FirstOrDefault(d => string.Equals(d, parts[0]?.T, StringComparison.OrdinalIgnoreCase));
                if (parts.Count >= 3 && db != null)
                {
                    var last = parts[parts.Count - 1];
                    if (parts.Count == 4) { o.Add(t[i]); continue; }
                    if (!string.Equals(db, ctx.CurrentDb, StringComparison.OrdinalIgnoreCase))
                    {
                        if (parts.Count == 3 && SysViews.TryGetValue(Key(1, 2), out var sv)) { o.Add(new Tok(TK.Word, sv, t[i].Sp)); i = j - 1; continue; }
                        o.Add(new Tok(TK.QIdent, db, t[i].Sp)); o.Add(new Tok(TK.Dot, ".", false));
                        o.Add(new Tok(last.K, last.T, false));
                    }
                    else o.Add(new Tok(last.K, last.T, t[i].Sp));
                    i = j - 1; continue;
                }
                if (parts.Count >= 2 && parts[0] != null && string.Equals(parts[0].T, "dbo", StringComparison.OrdinalIgnoreCase))
                {
                    o.Add(new Tok(parts[1].K, parts[1].T, t[i].Sp));
                    for (int k = 2; k < parts.Count; k++) { o.Add(new Tok(TK.Dot, ".", false)); o.Add(new Tok(parts[k].K, parts[k].T, false)); }
                    i = j - 1; continue;
                }
                o.Add(t[i]); // ordinary alias.column: leave as is
            }
            return o;
        }

        // ---------------- inline table-valued functions ----------------
        static List<Tok> InlineTvfs(List<Tok> t, TranslateContext ctx, int depth)
        {
            if (ctx.Tvfs.Count == 0 || depth > 5) return t;
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (!t[i].IsName || t[i + 1].K != TK.LP || !ctx.Tvfs.TryGetValue(t[i].T, out var f)) continue;
                if (!(t[i - 1].IsAny("FROM", "JOIN", "APPLY") || t[i - 1].K == TK.Comma)) continue;
                int close = Match(t, i + 1);
                var args = SplitArgs(t, i + 2, close);
                var body = InlineTvfs(Names(Tokenize(f.body), ctx), ctx, depth + 1);
                var sub = new List<Tok> { new Tok(TK.LP, "(", t[i].Sp) };
                foreach (var b in body)
                {
                    int pi = b.K == TK.Var ? f.prms.FindIndex(p => string.Equals(p, b.T, StringComparison.OrdinalIgnoreCase)) : -1;
                    if (pi >= 0)
                    {
                        sub.Add(new Tok(TK.LP, "(", b.Sp));
                        if (pi < args.Count) sub.AddRange(args[pi].Select(a => new Tok(a.K, a.T, a.Sp))); else sub.Add(new Tok(TK.Word, "NULL"));
                        sub.Add(new Tok(TK.RP, ")", false));
                    }
                    else sub.Add(new Tok(b.K, b.T, b.Sp));
                }
                sub.Add(new Tok(TK.RP, ")"));
                // an alias is required for a subquery in SQLite's FROM only when referenced; add one if none follows
                bool hasAlias = close + 1 < t.Count && (t[close + 1].IsName && !t[close + 1].IsAny("WHERE", "ORDER", "GROUP", "JOIN", "INNER", "LEFT", "RIGHT", "CROSS", "OUTER", "ON", "UNION", "HAVING") || t[close + 1].Is("AS"));
                if (!hasAlias) sub.Add(new Tok(TK.QIdent, t[i].T));
                t.RemoveRange(i, close - i + 1); t.InsertRange(i, sub);
            }
            return t;
        }

        static List<List<Tok>> SplitArgs(List<Tok> t, int from, int to)
        {
            var res = new List<List<Tok>>(); var cur = new List<Tok>(); int d = 0;
            for (int i = from; i < to; i++)
            {
                if (t[i].K == TK.LP) d++; else if (t[i].K == TK.RP) d--;
                if (t[i].K == TK.Comma && d == 0) { res.Add(cur); cur = new List<Tok>(); continue; }
                cur.Add(t[i]);
            }
            if (cur.Count > 0 || res.Count > 0) res.Add(cur);
            return res;
        }

        // ---------------- functions, hints, system variables ----------------
        static readonly HashSet<string> DatePartFns = new(StringComparer.OrdinalIgnoreCase) { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME" };
        static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase) { "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "NOWAIT", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "READCOMMITTED", "SERIALIZABLE", "REPEATABLEREAD" };

        static List<Tok> Functions(List<Tok> t, TranslateContext ctx)
        {
            var o = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                bool call = i + 1 < t.Count && t[i + 1].K == TK.LP && k.K == TK.Word;
                if (k.K == TK.SysVar)
                {
                    string name = k.T.ToUpperInvariant();
                    // @@ERROR always gives 0 and @@SPID always gives 51. @@VERSION and
                    // @@SERVERNAME give fixed text, and any other system variable gives NULL. SQL
                    // Server instead reports the last error number, the real session id, and its
                    // real version and name.
                    string rep = name switch
                    {
                        "@@IDENTITY" => "last_insert_rowid()",
                        "@@ROWCOUNT" => "@__rowcount",
                        "@@FETCH_STATUS" => "@__fetch_status",
                        "@@TRANCOUNT" => "@__trancount",
                        "@@ERROR" => "0",
                        "@@SPID" => "51",
                        "@@VERSION" => "'Microsoft SQL Server stand-in (SQLite)'",
                        "@@SERVERNAME" => "'STANDIN'",
                        _ => "NULL"
                    };
                    o.Add(new Tok(rep.StartsWith("@") ? TK.Var : TK.Word, rep, k.Sp)); continue;
                }
                if (k.Is("CURRENT_TIMESTAMP")) { o.Add(new Tok(TK.Word, "GETDATE()", k.Sp)); continue; }
                // WITH (NOLOCK) / (NOLOCK) table hints
                if ((k.K == TK.LP || (k.Is("WITH") && i + 1 < t.Count && t[i + 1].K == TK.LP)))
                {
                    int lp = k.K == TK.LP ? i : i + 1;
                    // Table hints such as NOLOCK or UPDLOCK are removed together with their
                    // parentheses, so none of SQL Server's locking or isolation behaviour is
                    // imitated.
                    if (lp + 1 < t.Count && TableHints.Contains(t[lp + 1].T) && t[lp + 1].K == TK.Word)
                    { i = Match(t, lp); continue; }
                }
                // Query hints in OPTION (...) are dropped whole and have no effect here.
                if (k.Is("OPTION") && i + 1 < t.Count && t[i + 1].K == TK.LP) { i = Match(t, i + 1); continue; }
                // A collation other than NOCASE, BINARY or RTRIM is removed together with the
                // COLLATE word. The comparison then uses the column's stored SQLite collation, not
                // the collation the query names as in SQL Server.
                if (k.Is("COLLATE") && i + 1 < t.Count && !t[i + 1].IsAny("NOCASE", "BINARY", "RTRIM")) { i++; continue; }
                if (!call) { o.Add(k); continue; }
                string fn = k.T.ToUpperInvariant();
                switch (fn)
                {
                    case "GETDATE": case "SYSDATETIME": case "GETUTCDATE":
                        {
                            int close = Match(t, i + 1);
                            o.Add(new Tok(TK.Word, fn == "GETUTCDATE" ? "strftime('%Y-%m-%d %H:%M:%f','now')" : "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", k.Sp));
                            i = close; continue;
                        }
                    case "ISNULL": case "COALESCE":
                        {
                            // COALESCE(SUM(x), 0) is of SUM's type (float over float columns); SQLite would give the integer 0 for no rows.
                            int close = Match(t, i + 1);
                            if (t[i + 2].Is("SUM") && t[close - 1].K == TK.Num && t[close - 1].T == "0" && t[close - 2].K == TK.Comma)
                                t[close - 1] = new Tok(TK.Num, "0.0", t[close - 1].Sp);
                            o.Add(fn == "ISNULL" ? new Tok(TK.Word, "ifnull", k.Sp) : k); continue;
                        }
                    case "SUBSTRING": o.Add(new Tok(TK.Word, "substr", k.Sp)); continue;
                    case "LEFT": o.Add(new Tok(TK.Word, "__left", k.Sp)); continue;
                    case "RIGHT": o.Add(new Tok(TK.Word, "__right", k.Sp)); continue;
                    // IDENT_CURRENT ignores its table argument and gives the last rowid inserted
                    // on this connection. SQL Server returns the last identity generated for that
                    // table by any session.
                    case "SCOPE_IDENTITY": case "IDENT_CURRENT": { int close = Match(t, i + 1); o.Add(new Tok(TK.Word, "last_insert_rowid()", k.Sp)); i = close; continue; }
                    case "OBJECT_ID":
                        {
                            int close = Match(t, i + 1);
                            var inner = Functions(t.GetRange(i + 2, close - i - 2), ctx);
                            var args = SplitArgs(inner, 0, inner.Count);
                            o.Add(new Tok(TK.LP, "(", k.Sp));
                            o.AddRange(Tokenize("SELECT object_id FROM sys_objects WHERE name = __objname("));
                            o.AddRange(args.Count > 0 ? args[0] : new List<Tok> { new Tok(TK.Word, "NULL") });
                            o.Add(new Tok(TK.RP, ")", false)); o.Add(new Tok(TK.RP, ")", false));
                            i = close; continue;
                        }
                    case "CAST": case "TRY_CAST": case "CONVERT": case "TRY_CONVERT":
                        {
                            int close = Match(t, i + 1);
                            var inner = Functions(t.GetRange(i + 2, close - i - 2), ctx);
                            List<Tok> expr, type, style = null;
                            if (fn.EndsWith("CAST"))
                            {
                                int asAt = -1, d = 0;
                                for (int j = 0; j < inner.Count; j++)
                                {
                                    if (inner[j].K == TK.LP) d++; else if (inner[j].K == TK.RP) d--;
                                    else if (d == 0 && inner[j].Is("AS")) asAt = j;
                                }
                                if (asAt < 0) { o.Add(k); continue; }
                                expr = inner.GetRange(0, asAt); type = inner.GetRange(asAt + 1, inner.Count - asAt - 1);
                            }
                            else
                            {
                                var args = SplitArgs(inner, 0, inner.Count);
                                if (args.Count < 2) { o.Add(k); continue; }
                                type = args[0]; expr = args[1]; if (args.Count > 2) style = args[2];
                            }
                            string typeText = string.Concat(type.Select(x => x.T)).Replace("'", "");
                            o.Add(new Tok(TK.Word, "__cast", k.Sp)); o.Add(new Tok(TK.LP, "(", false));
                            o.AddRange(expr); o.Add(new Tok(TK.Comma, ",", false)); o.Add(new Tok(TK.Str, "'" + typeText + "'"));
                            if (style != null) { o.Add(new Tok(TK.Comma, ",", false)); o.AddRange(style); }
                            o.Add(new Tok(TK.RP, ")", false));
                            i = close; continue;
                        }
                }
                if (DatePartFns.Contains(fn) && i + 2 < t.Count && (t[i + 2].IsName || t[i + 2].K == TK.Str))
                {
                    o.Add(k); o.Add(t[i + 1]);
                    var p = t[i + 2].T.Trim('\'');
                    o.Add(new Tok(TK.Str, "'" + p + "'", t[i + 2].Sp));
                    i += 2; continue;
                }
                o.Add(k);
            }
            return o;
        }

        // ---------------- TOP n -> LIMIT n ----------------
        static List<Tok> Top(List<Tok> t)
        {
            for (int guard = 0; guard < 200; guard++)
            {
                int at = -1;
                for (int i = 0; i < t.Count; i++)
                {
                    if (!t[i].Is("SELECT")) continue;
                    int j = i + 1;
                    if (j < t.Count && t[j].IsAny("DISTINCT", "ALL")) j++;
                    if (j < t.Count && t[j].Is("TOP")) { at = i; break; }
                }
                if (at < 0) return t;
                int top = at + 1; if (!t[top].Is("TOP")) top++;
                List<Tok> expr; int after;
                if (t[top + 1].K == TK.LP) { int c = Match(t, top + 1); expr = t.GetRange(top + 1, c - top); after = c + 1; }
                else { expr = new List<Tok> { t[top + 1] }; after = top + 2; }
                // PERCENT is dropped, so TOP 10 PERCENT limits the result to 10 rows, not to ten
                // percent of the rows as SQL Server does.
                if (after < t.Count && t[after].Is("PERCENT")) after++;
                // WITH TIES is dropped, so rows tied with the last one are cut off instead of
                // being returned as in SQL Server.
                if (after + 1 < t.Count && t[after].Is("WITH") && t[after + 1].Is("TIES")) after += 2;
                int end = ScopeEnd(t, after);
                var lim = new List<Tok> { new Tok(TK.Word, "LIMIT") };
                lim.AddRange(expr.Select(x => new Tok(x.K, x.T, x.Sp)));
                t.InsertRange(end, lim);
                t.RemoveRange(top, after - top);
            }
            return t;
        }

        // ---------------- OFFSET n ROWS FETCH NEXT m ROWS ONLY ----------------
        static List<Tok> OffsetFetch(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("OFFSET")) continue;
                int j = i + 1, d = 0; var off = new List<Tok>();
                while (j < t.Count && !(d == 0 && t[j].IsAny("ROWS", "ROW"))) { if (t[j].K == TK.LP) d++; else if (t[j].K == TK.RP) d--; off.Add(t[j]); j++; }
                if (j >= t.Count) continue;
                j++;
                List<Tok> fetch = null;
                if (j < t.Count && t[j].Is("FETCH"))
                {
                    j += 2; fetch = new List<Tok>(); d = 0;
                    while (j < t.Count && !(d == 0 && t[j].IsAny("ROWS", "ROW"))) { if (t[j].K == TK.LP) d++; else if (t[j].K == TK.RP) d--; fetch.Add(t[j]); j++; }
                    j++; if (j < t.Count && t[j].Is("ONLY")) j++;
                }
                var rep = new List<Tok> { new Tok(TK.Word, "LIMIT"), new Tok(TK.LP, "(") };
                if (fetch != null) rep.AddRange(fetch); else rep.Add(new Tok(TK.Num, "-1"));
                rep.Add(new Tok(TK.RP, ")")); rep.Add(new Tok(TK.Word, "OFFSET")); rep.Add(new Tok(TK.LP, "("));
                rep.AddRange(off); rep.Add(new Tok(TK.RP, ")"));
                t.RemoveRange(i, j - i); t.InsertRange(i, rep);
                i += rep.Count - 1;
            }
            return t;
        }

        // ---------------- OUTPUT INSERTED/DELETED -> RETURNING ----------------
        static List<Tok> Output(List<Tok> t)
        {
            int start = 0;
            // A statement that begins with a common table expression keeps any OUTPUT clause
            // untranslated, although SQL Server accepts OUTPUT there.
            if (t.Count > 0 && t[0].Is("WITH")) return t;
            if (t.Count == 0 || !t[start].IsAny("INSERT", "UPDATE", "DELETE")) return t;
            var verb = t[start].T.ToUpperInvariant();
            if (verb == "INSERT" && t.Count > 1 && !t[1].Is("INTO")) t.Insert(1, new Tok(TK.Word, "INTO"));
            int outAt = -1, d = 0;
            for (int i = start; i < t.Count; i++)
            {
                if (t[i].K == TK.LP) d++; else if (t[i].K == TK.RP) d--;
                else if (d == 0 && t[i].Is("OUTPUT")) { outAt = i; break; }
            }
            List<Tok> list = null;
            if (outAt >= 0)
            {
                int j = outAt + 1; d = 0; list = new List<Tok>();
                string[] stops = verb == "INSERT" ? new[] { "VALUES", "SELECT", "DEFAULT", "WITH" } : verb == "UPDATE" ? new[] { "WHERE", "FROM" } : new[] { "FROM", "WHERE" };
                while (j < t.Count)
                {
                    if (t[j].K == TK.LP) d++; else if (t[j].K == TK.RP) d--;
                    if (d == 0 && (t[j].IsAny(stops) || t[j].K == TK.Semi)) break;
                    // OUTPUT ... INTO is refused with an exception, whereas SQL Server writes the
                    // output rows into the named table.
                    if (d == 0 && t[j].Is("INTO")) throw new NotSupportedException("OUTPUT ... INTO is not supported by the SQL Server stand-in");
                    if (t[j].IsAny("INSERTED", "DELETED") && j + 1 < t.Count && t[j + 1].K == TK.Dot) { j += 2; t[j].Sp = true; continue; }
                    list.Add(t[j]); j++;
                }
                t.RemoveRange(outAt, j - outAt);
            }
            if (verb == "DELETE")
            {
                // DELETE t [OUTPUT ..] FROM t WHERE .. -> DELETE FROM t WHERE ..;  DELETE t WHERE .. -> DELETE FROM t WHERE ..
                if (t.Count > 1 && !t[1].Is("FROM"))
                {
                    int from = -1; d = 0;
                    for (int i = 1; i < t.Count; i++) { if (t[i].K == TK.LP) d++; else if (t[i].K == TK.RP) d--; else if (d == 0 && t[i].Is("FROM")) { from = i; break; } }
                    if (from > 1) t.RemoveRange(1, from - 1); else t.Insert(1, new Tok(TK.Word, "FROM"));
                }
            }
            if (list != null && list.Count > 0)
            {
                int end = t.Count; while (end > 0 && t[end - 1].K == TK.Semi) end--;
                var ret = new List<Tok> { new Tok(TK.Word, "RETURNING") }; ret.AddRange(list);
                t.InsertRange(end, ret);
            }
            return t;
        }

        // ---------------- (SELECT ..) UNION (SELECT ..) ----------------
        static List<Tok> UnionParens(List<Tok> t)
        {
            bool IsSetOp(int i) => i >= 0 && i < t.Count && t[i].IsAny("UNION", "EXCEPT", "INTERSECT");
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].K != TK.LP || i + 1 >= t.Count || !t[i + 1].Is("SELECT")) continue;
                int c = Match(t, i);
                bool before = IsSetOp(i - 1) || (i >= 2 && t[i - 1].Is("ALL") && IsSetOp(i - 2));
                bool after = IsSetOp(c + 1);
                bool stmtStart = i == 0 || t[i - 1].K == TK.Semi;
                if ((before && (after || c + 1 >= t.Count || t[c + 1].K == TK.Semi || t[c + 1].K == TK.RP || t[c + 1].Is("ORDER"))) || (stmtStart && after))
                { t.RemoveAt(c); t.RemoveAt(i); i--; }
            }
            return t;
        }

        // ---------------- WITH x AS (SELECT TOP n .. FROM T ..) UPDATE x SET .. ----------------
        static List<Tok> UpdatableCte(List<Tok> t)
        {
            if (t.Count < 6 || !t[0].Is("WITH") || !t[1].IsName || !t[2].Is("AS") || t[3].K != TK.LP) return t;
            int c = Match(t, 3);
            if (c + 2 >= t.Count || !t[c + 1].IsAny("UPDATE", "DELETE")) return t;
            bool upd = t[c + 1].Is("UPDATE");
            int nameAt = upd ? c + 2 : (t[c + 2].Is("FROM") ? c + 3 : c + 2);
            if (!string.Equals(t[nameAt].T, t[1].T, StringComparison.OrdinalIgnoreCase)) return t;
            var inner = t.GetRange(4, c - 4);
            int from = inner.FindIndex(x => x.Is("FROM"));
            if (from < 0 || !inner[0].Is("SELECT")) return t;
            var table = inner[from + 1];
            var sel = new List<Tok> { new Tok(TK.Word, "SELECT"), new Tok(TK.Word, "rowid") };
            sel.AddRange(inner.GetRange(from, inner.Count - from));
            var rest = t.GetRange(nameAt + 1, t.Count - nameAt - 1);
            int where = rest.FindIndex(x => x.Is("WHERE"));
            var o = new List<Tok> { new Tok(TK.Word, upd ? "UPDATE" : "DELETE") };
            if (!upd) o.Add(new Tok(TK.Word, "FROM"));
            o.Add(new Tok(table.K, table.T));
            if (where >= 0) { o.AddRange(rest.GetRange(0, where + 1)); o.Add(new Tok(TK.LP, "(")); o.AddRange(rest.GetRange(where + 1, rest.Count - where - 1)); o.Add(new Tok(TK.RP, ")")); o.Add(new Tok(TK.Word, "AND")); }
            else { o.AddRange(rest); o.Add(new Tok(TK.Word, "WHERE")); }
            o.AddRange(Tokenize("rowid IN (")); o.AddRange(sel); o.Add(new Tok(TK.RP, ")"));
            return o;
        }

        // ---------------- SELECT col: the column named as written ----------------
        // SQLite names an unaliased column by its declared spelling (GeoLocationId), SQL Server as the
        // query writes it (GeolocationId); a dynamic Dapper row is case-sensitive. So a select-list
        // element that is only a column name (x or t.x) gets AS "x" as written.
        static List<Tok> SelectNames(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("SELECT")) continue;
                int j = i + 1, d = 0, start = j;
                if (j < t.Count && t[j].IsAny("DISTINCT", "ALL")) start = ++j;
                for (; j <= t.Count; j++)
                {
                    bool end = j == t.Count || t[j].K == TK.Semi || (d == 0 && (t[j].K == TK.RP || t[j].IsAny("FROM", "INTO", "WHERE", "UNION", "ORDER", "GROUP")));
                    if (end || (d == 0 && t[j].K == TK.Comma))
                    {
                        int n = j - start;
                        var last = t[j - 1];
                        bool bare = (n == 1 || (n == 3 && t[start].IsName && t[start + 1].K == TK.Dot)) && last.IsName &&
                                    !last.IsAny("NULL", "DISTINCT", "ALL", "CURRENT_TIMESTAMP", "rowid");
                        if (bare) { t.InsertRange(j, new[] { new Tok(TK.Word, "AS"), new Tok(TK.QIdent, last.T) }); j += 2; }
                        if (end) break;
                        start = j + 1;
                    }
                    else if (t[j].K == TK.LP) d++;
                    else if (t[j].K == TK.RP) d--;
                }
            }
            return t;
        }

        // ---------------- string + ----------------
        static List<Tok> Concat(List<Tok> t, TranslateContext ctx)
        {
            // A + between two column expressions, with no string literal, text parameter or
            // earlier || in the chain, stays +. SQLite evaluates that as numeric addition, while
            // SQL Server concatenates two strings.
            bool IsText(Tok k) => k.K == TK.Str && !k.T.StartsWith("X'") || (k.K == TK.Var && ctx.IsStringParam(k.T));
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (t[i].K != TK.Op || t[i].T != "+") continue;
                // left operand: the token before (a literal/param) or a chain already converted
                bool text = IsText(t[i - 1]) || IsText(t[i + 1]);
                if (!text)
                {
                    // look back over the previous operand for a '||' in the same chain
                    int j = i - 1, d = 0;
                    while (j >= 0)
                    {
                        if (t[j].K == TK.RP) d++; else if (t[j].K == TK.LP) { if (d == 0) break; d--; }
                        else if (d == 0 && (t[j].K == TK.Comma || t[j].K == TK.Semi || (t[j].K == TK.Word && IsClauseWord(t[j])) || (t[j].K == TK.Op && t[j].T != "||" && t[j].T != "+"))) break;
                        if (d == 0 && t[j].K == TK.Op && t[j].T == "||") { text = true; break; }
                        if (d == 0 && t[j].K == TK.Op && t[j].T == "+") break;
                        j--;
                    }
                }
                if (text) t[i].T = "||";
            }
            return t;
        }
        static bool IsClauseWord(Tok k) => k.IsAny("SELECT", "WHERE", "AND", "OR", "ON", "SET", "WHEN", "THEN", "ELSE", "LIKE", "AS", "FROM", "BY", "IN", "NOT", "CASE", "END", "VALUES", "RETURN");

        // ---------------- DDL: CREATE TABLE / INDEX ----------------
        static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier", "xml" };

        static List<Tok> Ddl(List<Tok> t)
        {
            if (t.Count < 3 || !t[0].Is("CREATE")) return t;
            if (t[1].Is("TABLE")) return CreateTable(t);
            int k = 1;
            if (t[k].Is("UNIQUE")) k++;
            if (t[k].IsAny("CLUSTERED", "NONCLUSTERED")) { t.RemoveAt(k); }
            if (k < t.Count && t[k].Is("INDEX"))
            {
                int on = t.FindIndex(x => x.Is("ON")); if (on < 0) return t;
                int lp = t.FindIndex(on, x => x.K == TK.LP); if (lp < 0) return t;
                int c = Match(t, lp);
                var r = t.GetRange(0, c + 1);
                // IF NOT EXISTS makes re-creating an existing index a silent no-op, where SQL
                // Server raises an error. Everything after the column list (INCLUDE, a filter
                // WHERE, WITH options) is cut off. A filtered unique index therefore becomes
                // unique over all rows.
                r.Insert(k + 1, new Tok(TK.Word, "IF NOT EXISTS"));
                return r;
            }
            return t;
        }

        static List<Tok> CreateTable(List<Tok> t)
        {
            int lp = t.FindIndex(x => x.K == TK.LP); if (lp < 0) return t;
            int close = Match(t, lp);
            var elems = SplitArgs(t, lp + 1, close);
            string identityCol = null;
            var defs = new List<List<Tok>>();
            foreach (var e in elems)
            {
                if (e.Count == 0) continue;
                int p = 0; string cname = null;
                if (e[0].Is("CONSTRAINT")) { cname = e[1].T; p = 2; }
                if (e[p].IsAny("PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"))
                {
                    // FOREIGN KEY, CHECK and inline INDEX table elements are skipped, so
                    // referential and check rules that SQL Server enforces are not enforced here.
                    if (!e[p].IsAny("PRIMARY", "UNIQUE")) continue;
                    int clp = e.FindIndex(p, x => x.K == TK.LP); if (clp < 0) continue;
                    int cc = Match(e, clp);
                    var cols = SplitArgs(e, clp + 1, cc).Select(a => a.Where(x => !x.IsAny("ASC", "DESC")).ToList()).ToList();
                    var d = new List<Tok>();
                    d.AddRange(e[p].Is("PRIMARY") ? Tokenize("PRIMARY KEY (") : Tokenize("UNIQUE ("));
                    for (int i = 0; i < cols.Count; i++) { if (i > 0) d.Add(new Tok(TK.Comma, ",", false)); d.AddRange(cols[i]); }
                    d.Add(new Tok(TK.RP, ")", false));
                    defs.Add(d); continue;
                }
                // column definition
                var col = new List<Tok> { new Tok(TK.QIdent, e[0].T) };
                int q = 1;
                if (q < e.Count && e[q].Is("AS")) { col.AddRange(e.GetRange(q, e.Count - q)); defs.Add(col); continue; } // computed column
                string typeName = q < e.Count ? e[q].T : "";
                var typeToks = new List<Tok>();
                if (q < e.Count && e[q].IsName) { typeToks.Add(new Tok(TK.Word, e[q].T)); q++; }
                if (q < e.Count && e[q].K == TK.LP)
                {
                    int tc = Match(e, q);
                    typeToks.Add(new Tok(TK.LP, "(", false));
                    for (int i = q + 1; i < tc; i++) typeToks.Add(e[i].Is("max") ? new Tok(TK.Num, "-1", false) : new Tok(e[i].K, e[i].T, false));
                    typeToks.Add(new Tok(TK.RP, ")", false));
                    q = tc + 1;
                }
                bool identity = false, pk = false; var rest = new List<Tok>();
                while (q < e.Count)
                {
                    var x = e[q];
                    // The IDENTITY seed and increment are ignored; numbering starts as SQLite's
                    // AUTOINCREMENT does. The column always becomes the INTEGER primary key, even
                    // where SQL Server would keep it an ordinary non-key identity column.
                    if (x.Is("IDENTITY")) { identity = true; q++; if (q < e.Count && e[q].K == TK.LP) q = Match(e, q) + 1; continue; }
                    if (x.Is("PRIMARY")) { pk = true; q += 2; while (q < e.Count && e[q].IsAny("CLUSTERED", "NONCLUSTERED", "ASC", "DESC")) q++; continue; }
                    if (x.IsAny("ROWGUIDCOL", "SPARSE", "CLUSTERED", "NONCLUSTERED", "FILESTREAM")) { q++; continue; }
                    // A column's declared collation is skipped; text columns get COLLATE NOCASE
                    // below instead.
                    if (x.Is("COLLATE")) { q += 2; continue; }
                    // A named column constraint loses its name. Its body (DEFAULT, CHECK and so
                    // on) is still handled on the next pass.
                    if (x.Is("CONSTRAINT")) { q += 2; continue; }
                    // Column-level CHECK constraints are dropped and never enforced, unlike in SQL
                    // Server.
                    if (x.Is("CHECK")) { q++; if (q < e.Count && e[q].K == TK.LP) q = Match(e, q) + 1; continue; }
                    if (x.Is("DEFAULT"))
                    {
                        q++; var dv = new List<Tok>();
                        if (q < e.Count && e[q].K == TK.LP) { int dc = Match(e, q); dv.AddRange(e.GetRange(q, dc - q + 1)); q = dc + 1; }
                        else { if (q < e.Count && e[q].K == TK.Op && e[q].T == "-") { dv.Add(e[q]); q++; } if (q < e.Count) { dv.Add(e[q]); q++; } }
                        rest.Add(new Tok(TK.Word, "DEFAULT"));
                        bool simple = dv.Count == 1 || (dv.Count == 2 && dv[0].T == "-");
                        if (!simple) rest.Add(new Tok(TK.LP, "("));
                        rest.AddRange(dv);
                        if (!simple) rest.Add(new Tok(TK.RP, ")"));
                        continue;
                    }
                    rest.Add(x); q++;
                }
                if (identity)
                {
                    identityCol = e[0].T;
                    col.AddRange(Tokenize("INTEGER PRIMARY KEY AUTOINCREMENT"));
                    // NULL and NOT are stripped from an identity column's remaining options. Any
                    // constraint words left after them, such as a DEFAULT, are kept.
                    col.AddRange(rest.Where(x => !x.IsAny("NULL", "NOT")));
                }
                else
                {
                    col.AddRange(typeToks);
                    // Every character-type column, including uniqueidentifier and xml, gets
                    // SQLite's NOCASE collation whatever the SQL Server collation would be. NOCASE
                    // folds only ASCII letters, so non-ASCII text compares case-sensitively here.
                    if (TextTypes.Contains(typeName)) col.AddRange(Tokenize("COLLATE NOCASE"));
                    if (pk) col.AddRange(Tokenize("PRIMARY KEY"));
                    col.AddRange(rest);
                }
                defs.Add(col);
            }
            // drop a table-level primary key that only repeats the identity column
            if (identityCol != null)
                defs.RemoveAll(d => d.Count == 5 && d[0].Is("PRIMARY") && string.Equals(d[3].T, identityCol, StringComparison.OrdinalIgnoreCase));
            var o = t.GetRange(0, lp + 1);
            for (int i = 0; i < defs.Count; i++) { if (i > 0) o.Add(new Tok(TK.Comma, ",", false)); o.AddRange(defs[i]); }
            o.Add(new Tok(TK.RP, ")"));
            return o;
        }
    }
}
