// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// One client connection: PRELOGIN, LOGIN7, SQLBatch, RPC, TransactionManager and attention messages.
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    sealed class Session
    {
        readonly TdsServer server;
        readonly NetworkStream stream;
        Engine engine;
        int packetSize = 4096;

        readonly Socket socket;
        public Session(TdsServer server, TcpClient c) { this.server = server; stream = c.GetStream(); socket = c.Client; }

        /// <summary>While a request runs, an attention packet waiting on the socket interrupts SQLite.</summary>
        void WatchAttention(object _)
        {
            try
            {
                if (socket.Available < 8) return;
                var b = new byte[1];
                if (socket.Receive(b, 0, 1, SocketFlags.Peek) == 1 && b[0] == TdsPackets.Attention) SQLitePCL.raw.sqlite3_interrupt(engine.Conn.Handle);
            }
            catch (Exception) { }
        }

        void Send(TdsWriter w) => TdsPackets.WriteMessage(stream, TdsPackets.Reply, w.ToArray(), packetSize);

        public void Run()
        {
            try
            {
                while (true)
                {
                    var m = TdsPackets.ReadMessage(stream);
                    if (m == null) return;
                    switch (m.Type)
                    {
                        case TdsPackets.PreLogin: PreLogin(); break;
                        case TdsPackets.Login7: if (!Login(m.Data)) return; break;
                        case TdsPackets.Attention:
                            { var w = new TdsWriter(); w.Done(0xFD, TdsWriter.DoneAttn, 0, 0); Send(w); break; }
                        case TdsPackets.SqlBatch: case TdsPackets.Rpc: case TdsPackets.TransMgr:
                            Request(m); break;
                        default:
                            { var w = new TdsWriter(); w.Message(true, 50000, 16, $"TDS message type {m.Type} is not supported by the SQL Server stand-in"); w.Done(0xFD, TdsWriter.DoneError, 0, 0); Send(w); break; }
                    }
                }
            }
            finally { engine?.Dispose(); }
        }

        void PreLogin()
        {
            // VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS
            var opts = new (byte token, byte[] data)[]
            {
                (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }),
            };
            var w = new TdsWriter();
            int off = opts.Length * 5 + 1;
            foreach (var (token, data) in opts)
            {
                w.U8(token); w.U8(off >> 8); w.U8(off & 0xFF); w.U8(data.Length >> 8); w.U8(data.Length & 0xFF);
                off += data.Length;
            }
            w.U8(0xFF);
            foreach (var (_, data) in opts) w.Bytes(data);
            Send(w);
        }

        bool Login(byte[] d)
        {
            var r = new TdsReader(d);
            r.Pos = 8; int requested = r.I32();
            string Field(int at) { r.Pos = at; int off = r.U16(), len = r.U16(); r.Pos = off; return r.Unicode(len); }
            // Only the requested packet size and the database are read from LOGIN7, and the user
            // name and password are never checked. SQL Server fails a login with wrong credentials
            // with error 18456.
            string db = Field(68);
            // An empty database name falls back to the first known database or to master, where
            // SQL Server uses the login's default database.
            if (string.IsNullOrEmpty(db)) db = server.DbNames.FirstOrDefault() ?? "master";
            var w = new TdsWriter();
            if (!server.IsKnownDb(db))
            {
                w.Message(true, 4060, 11, $"Cannot open database \"{db}\" requested by the login. The login failed.");
                w.Message(true, 18456, 14, "Login failed for user.");
                w.Done(0xFD, TdsWriter.DoneError, 0, 0);
                Send(w); return false;
            }
            try { engine = new Engine(server, db); }
            catch (Exception e)
            {
                w.Message(true, 4060, 11, $"Cannot open database \"{db}\" requested by the login. {e.Message}");
                w.Done(0xFD, TdsWriter.DoneError, 0, 0); Send(w); return false;
            }
            if (requested >= 512 && requested <= 32767) packetSize = requested; else if (requested > 32767) packetSize = 32767;
            w.EnvChange(1, engine.Db, "master");
            w.Message(false, 5701, 0, $"Changed database context to '{engine.Db}'.");
            w.EnvChangeBytes(7, TdsValues.Collation, null);
            w.EnvChange(2, "us_english", "");
            w.Message(false, 5703, 0, "Changed language setting to us_english.");
            w.LoginAck();
            w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            w.Done(0xFD, 0, 0, 0);
            Send(w);
            return true;
        }

        void Request(TdsMessage m)
        {
            var w = new TdsWriter();
            if (engine == null) { w.Message(true, 18456, 14, "Login required before requests."); w.Done(0xFD, TdsWriter.DoneError, 0, 0); Send(w); return; }
            engine.W = w;
            if (m.ResetConnection) engine.Reset();
            var r = new TdsReader(m.Data);
            r.SkipAllHeaders();
            bool rpc = m.Type == TdsPackets.Rpc;
            using var watch = new Timer(WatchAttention, null, 250, 250);
            try
            {
                if (m.Type == TdsPackets.SqlBatch)
                {
                    string sql = Encoding.Unicode.GetString(m.Data, r.Pos, m.Data.Length - r.Pos);
                    engine.ExecBatch(sql, null, false);
                    FinishBatch(w);
                }
                else if (rpc) Rpc(r, w);
                else TransMgr(r, w);
            }
            catch (Exception e)
            {
                // Exceptions other than SqlError go out as error 50000 with the .NET type name in
                // the text (left out for SQLite errors). SQL Server would send its native error
                // numbers instead.
                var err = e as SqlError ?? new SqlError(50000, (e is Microsoft.Data.Sqlite.SqliteException ? "" : e.GetType().Name + ": ") + e.Message);
                w.Message(true, err.Number, err.Class, err.Message);
                w.Done(rpc ? (byte)0xFE : (byte)0xFD, TdsWriter.DoneError | (engine.TranCount > 0 ? TdsWriter.DoneInXact : 0), 0, 0);
            }
            Send(w);
        }

        static void FinishBatch(TdsWriter w)
        {
            // SQL Server ends a batch with a DONE without the MORE bit; add one (no count)
            w.Done(0xFD, 0, 0, 0);
        }

        void TransMgr(TdsReader r, TdsWriter w)
        {
            int type = r.U16();
            switch (type)
            {
                case 5: engine.BeginTran(); break;                      // TM_BEGIN_XACT
                case 7: case 8:                                         // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                    {
                        if (!r.Eof) r.BVarChar();
                        int flags = r.Eof ? 0 : r.U8();
                        if (type == 7) engine.CommitTran(); else if (engine.TranCount > 0) engine.RollbackTran();
                        if ((flags & 1) != 0) engine.BeginTran();
                        break;
                    }
                // TM_SAVE_XACT does nothing, so no savepoint is created, unlike SQL Server.
                case 9: break;                                          // TM_SAVE_XACT
                default: throw new SqlError(50000, $"Transaction manager request {type} is not supported by the SQL Server stand-in");
            }
            w.Done(0xFD, 0, 0, 0);
        }

        void Rpc(TdsReader r, TdsWriter w)
        {
            while (!r.Eof)
            {
                int nameLen = r.U16();
                string proc = nameLen == 0xFFFF ? ProcName(r.U16()) : r.Unicode(nameLen);
                r.U16(); // option flags
                var prms = new List<RpcParam>();
                while (!r.Eof)
                {
                    byte next = r.U8(); r.Pos--;
                    if (next == 0xFF || next == 0x80 || next == 0xFE) { r.Pos++; break; }
                    var p = new RpcParam { Name = r.BVarChar() };
                    p.Output = (r.U8() & 1) != 0;
                    p.Type = TdsValues.ReadTypeInfo(r);
                    p.Value = TdsValues.ReadValue(r, p.Type);
                    prms.Add(p);
                }
                RunRpc(proc, prms, w);
            }
        }

        /// <summary>
        /// sp_prepare, sp_execute, sp_prepexec and sp_unprepare get no special handling in RunRpc.
        /// They go to RunProcedure and fail with error 2812 unless a procedure of that name is
        /// stored, whereas SQL Server implements them.
        /// </summary>
        static string ProcName(int id) => id switch { 10 => "sp_executesql", 11 => "sp_prepare", 12 => "sp_execute", 13 => "sp_prepexec", 15 => "sp_unprepare", _ => "proc#" + id };

        void RunRpc(string proc, List<RpcParam> prms, TdsWriter w)
        {
            string name = proc.Split('.').Last().Trim('[', ']');
            if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                if (prms.Count == 0) throw new SqlError(50000, "sp_executesql without a statement");
                string sql = Convert.ToString(prms[0].Value);
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var byName = new List<RpcParam>();
                // parameters are matched by name; unnamed ones follow the order of the definition string
                var defNames = prms.Count > 1 ? ParamDefNames(Convert.ToString(prms[1].Value)) : new List<string>();
                for (int i = 2; i < prms.Count; i++)
                {
                    var p = prms[i];
                    if (string.IsNullOrEmpty(p.Name) && i - 2 < defNames.Count) p.Name = defNames[i - 2];
                    values[p.Name] = p.Value;
                }
                var ctx = engine.ExecBatch(sql, values, true);
                for (int i = 2; i < prms.Count; i++)
                    if (prms[i].Output) w.ReturnValue(i, prms[i].Name, OutType(prms[i].Type), FromSqlite(prms[i].Type, ctx.Vars.GetValueOrDefault(prms[i].Name)));
                w.Done(0xFE, 0, 0xE0, 0);
                return;
            }
            var args = prms.Select(p => (string.IsNullOrEmpty(p.Name) ? null : p.Name, p.Value)).ToList();
            var (status, pctx) = engine.RunProcedure(name, args, true);
            w.ReturnStatus(status);
            for (int i = 0; i < prms.Count; i++)
                if (prms[i].Output)
                {
                    object v = prms[i].Name != null && pctx.Vars.TryGetValue(prms[i].Name, out var x) ? x : null;
                    w.ReturnValue(i, prms[i].Name, OutType(prms[i].Type), FromSqlite(prms[i].Type, v));
                }
            w.Done(0xFE, 0, 0xE0, 0);
        }

        static List<string> ParamDefNames(string defs) =>
            Translator.Tokenize(defs ?? "").Where(t => t.K == TK.Var).Select(t => t.T).ToList();

        /// <summary>Nullable TDS type used to send an output parameter back.</summary>
        static SqlType OutType(SqlType t) => t.Tds switch
        {
            0x30 => SqlType.Int(1), 0x34 => SqlType.Int(2), 0x38 => SqlType.Int(4), 0x7F => SqlType.Int(8), 0x26 => SqlType.Int(t.Len),
            0x32 or 0x68 => SqlType.Bit, 0x3B or 0x3E or 0x6D => SqlType.Float(t.Len == 4 ? 4 : 8),
            0x6A or 0x6C or 0x37 or 0x3F => SqlType.Decimal(t.Prec == 0 ? (byte)18 : t.Prec, t.Scale),
            0x3C or 0x7A or 0x6E => SqlType.Decimal(19, 4),
            0x3D or 0x3A or 0x6F => SqlType.DateTime, 0x28 => SqlType.Date, 0x29 => SqlType.Time, 0x2A or 0x2B => SqlType.DateTime2,
            0x24 => SqlType.Guid, 0xA5 or 0xAD or 0x22 => SqlType.VarBinary(t.Len == 0xFFFF ? 0xFFFF : 8000),
            0xA7 or 0xAF or 0x23 => new SqlType { Tds = 0xA7, Len = t.Len == 0xFFFF ? 0xFFFF : 8000, Name = "varchar" },
            _ => SqlType.NVarChar(t.Len == 0xFFFF ? 0xFFFF : 8000),
        };

        static object FromSqlite(SqlType t, object v)
        {
            if (v == null || v is DBNull) return null;
            var o = OutType(t);
            switch (o.Tds)
            {
                case 0x26: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case 0x68: return Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;
                case 0x6D: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case 0x6A: return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case 0x6F: case 0x28: case 0x2A: return Functions.ToDate(v).Value;
                case 0x29: return Functions.ToDate(v).Value.TimeOfDay;
                case 0x24: return Guid.Parse(Convert.ToString(v));
                case 0xA5: return v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
