// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// TDS 7.4 wire format: packet framing, a reader for client messages and a writer for server tokens (per [MS-TDS]).
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A complete client message (all packets up to EOM joined).</summary>
    sealed class TdsMessage
    {
        public byte Type;
        public byte Status;
        public byte[] Data;
        /// <summary>
        /// Both reset bits count as a reset, so RESETCONNECTIONSKIPTRAN (0x10) is not told apart
        /// from RESETCONNECTION (0x08). In TDS, RESETCONNECTIONSKIPTRAN keeps the open transaction.
        /// </summary>
        public bool ResetConnection => (Status & 0x18) != 0;
    }

    static class TdsPackets
    {
        public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransMgr = 14, Login7 = 16, PreLogin = 18;

        static void ReadExact(Stream s, byte[] buf, int off, int n)
        {
            while (n > 0)
            {
                int r = s.Read(buf, off, n);
                if (r <= 0) throw new EndOfStreamException();
                off += r; n -= r;
            }
        }

        /// <summary>Reads packets until end-of-message; returns null on a closed connection.</summary>
        public static TdsMessage ReadMessage(Stream s)
        {
            var hdr = new byte[8];
            var body = new MemoryStream();
            var msg = new TdsMessage();
            bool first = true;
            try
            {
                while (true)
                {
                    ReadExact(s, hdr, 0, 8);
                    int len = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2));
                    var chunk = new byte[len - 8];
                    ReadExact(s, chunk, 0, chunk.Length);
                    if (first) { msg.Type = hdr[0]; msg.Status = hdr[1]; first = false; }
                    body.Write(chunk, 0, chunk.Length);
                    if ((hdr[1] & 0x01) != 0) break;
                }
            }
            catch (Exception) { return null; }
            msg.Data = body.ToArray();
            return msg;
        }

        public static void WriteMessage(Stream s, byte type, byte[] data, int packetSize)
        {
            int max = Math.Max(512, packetSize) - 8;
            int off = 0; byte id = 1;
            var pkt = new byte[max + 8];
            do
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                pkt[0] = type; pkt[1] = (byte)(last ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2), (ushort)(n + 8));
                // The SPID bytes are always zero, where SQL Server puts the session's process id.
                pkt[4] = 0; pkt[5] = 0; pkt[6] = id++; pkt[7] = 0;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                s.Write(pkt, 0, n + 8);
                off += n;
            } while (off < data.Length);
            s.Flush();
        }
    }

    /// <summary>Little-endian reader over a client message body.</summary>
    sealed class TdsReader
    {
        readonly byte[] b; public int Pos;
        public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
        public bool Eof => Pos >= b.Length;
        public byte U8() => b[Pos++];
        public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
        public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
        public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
        public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
        public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = b.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
        public string Unicode(int chars) { var s = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() => Unicode(U8());
        public string UsVarChar() => Unicode(U16());
        public void SkipAllHeaders()
        {
            if (b.Length - Pos < 4) return;
            int total = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos));
            if (total >= 4 && total <= b.Length - Pos) Pos += total;
        }
    }

    /// <summary>SQL Server type of a column or parameter, as sent in TYPE_INFO.</summary>
    sealed class SqlType
    {
        public byte Tds;        // TDS type byte
        public int Len;         // length byte/ushort from TYPE_INFO (0xFFFF = max)
        public byte Prec, Scale;
        public string Name;     // T-SQL type name (for DECLARE / messages)
        public bool IsPlp => Len == 0xFFFF && (Tds == 0xE7 || Tds == 0xA7 || Tds == 0xA5 || Tds == 0xEF || Tds == 0xAF || Tds == 0xAD);

        public static SqlType Int(int len) => new SqlType { Tds = 0x26, Len = len, Name = len == 1 ? "tinyint" : len == 2 ? "smallint" : len == 4 ? "int" : "bigint" };
        public static readonly SqlType Bit = new SqlType { Tds = 0x68, Len = 1, Name = "bit" };
        public static SqlType Float(int len) => new SqlType { Tds = 0x6D, Len = len, Name = len == 4 ? "real" : "float" };
        public static SqlType Decimal(byte p, byte s) => new SqlType { Tds = 0x6A, Len = 17, Prec = p, Scale = s, Name = "decimal" };
        public static readonly SqlType DateTime = new SqlType { Tds = 0x6F, Len = 8, Name = "datetime" };
        public static readonly SqlType Date = new SqlType { Tds = 0x28, Name = "date" };
        public static readonly SqlType Time = new SqlType { Tds = 0x29, Scale = 7, Name = "time" };
        public static readonly SqlType DateTime2 = new SqlType { Tds = 0x2A, Scale = 7, Name = "datetime2" };
        public static readonly SqlType Guid = new SqlType { Tds = 0x24, Len = 16, Name = "uniqueidentifier" };
        public static SqlType NVarChar(int len) => new SqlType { Tds = 0xE7, Len = len, Name = "nvarchar" };
        public static SqlType VarBinary(int len) => new SqlType { Tds = 0xA5, Len = len, Name = "varbinary" };
    }

    static class TdsValues
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x00 }; // Latin1_General_CI_AS, LCID 0x0409, code page 1252
        public static Encoding Ansi;
        static readonly System.DateTime Base1900 = new System.DateTime(1900, 1, 1);

        /// <summary>Reads TYPE_INFO (parameters and column metadata share the layout).</summary>
        public static SqlType ReadTypeInfo(TdsReader r)
        {
            var t = new SqlType { Tds = r.U8() };
            switch (t.Tds)
            {
                case 0x30: t.Len = 1; t.Name = "tinyint"; break;
                case 0x32: t.Len = 1; t.Name = "bit"; break;
                case 0x34: t.Len = 2; t.Name = "smallint"; break;
                case 0x38: t.Len = 4; t.Name = "int"; break;
                case 0x7F: t.Len = 8; t.Name = "bigint"; break;
                case 0x3B: t.Len = 4; t.Name = "real"; break;
                case 0x3E: t.Len = 8; t.Name = "float"; break;
                case 0x3D: t.Len = 8; t.Name = "datetime"; break;
                case 0x3A: t.Len = 4; t.Name = "smalldatetime"; break;
                case 0x3C: t.Len = 8; t.Name = "money"; break;
                case 0x7A: t.Len = 4; t.Name = "smallmoney"; break;
                case 0x1F: t.Len = 0; t.Name = "null"; break;
                case 0x26: t.Len = r.U8(); t.Name = SqlType.Int(t.Len).Name; break;
                case 0x68: t.Len = r.U8(); t.Name = "bit"; break;
                case 0x6D: t.Len = r.U8(); t.Name = t.Len == 4 ? "real" : "float"; break;
                case 0x6E: t.Len = r.U8(); t.Name = "money"; break;
                case 0x6F: t.Len = r.U8(); t.Name = "datetime"; break;
                case 0x24: t.Len = r.U8(); t.Name = "uniqueidentifier"; break;
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                    t.Len = r.U8(); t.Prec = r.U8(); t.Scale = r.U8(); t.Name = "decimal"; break;
                case 0x28: t.Name = "date"; break;
                case 0x29: t.Scale = r.U8(); t.Name = "time"; break;
                case 0x2A: t.Scale = r.U8(); t.Name = "datetime2"; break;
                case 0x2B: t.Scale = r.U8(); t.Name = "datetimeoffset"; break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    t.Len = r.U16(); r.Bytes(5);
                    t.Name = t.Tds == 0xE7 ? "nvarchar" : t.Tds == 0xEF ? "nchar" : t.Tds == 0xA7 ? "varchar" : "char"; break;
                case 0xA5: case 0xAD: t.Len = r.U16(); t.Name = t.Tds == 0xA5 ? "varbinary" : "binary"; break;
                case 0x23: case 0x63: // text, ntext
                    t.Len = r.I32(); r.Bytes(5); t.Name = t.Tds == 0x23 ? "text" : "ntext"; break;
                case 0x22: t.Len = r.I32(); t.Name = "image"; break;
                // Parameter types not listed, such as sql_variant (0x62), xml (0xF1) or
                // table-valued (0xF3), end the request with this error, where SQL Server accepts
                // them.
                default: throw new NotSupportedException($"TDS parameter type 0x{t.Tds:X2} is not supported by the stand-in");
            }
            return t;
        }

        /// <summary>Reads one value for the given TYPE_INFO; returns a CLR value (long, double, decimal, string, byte[], DateTime, TimeSpan, Guid, bool) or null.</summary>
        public static object ReadValue(TdsReader r, SqlType t)
        {
            switch (t.Tds)
            {
                case 0x1F: return null;
                case 0x30: return (long)r.U8();
                case 0x32: return r.U8() != 0;
                case 0x34: return (long)(short)r.U16();
                case 0x38: return (long)r.I32();
                case 0x7F: return r.I64();
                case 0x3B: return (double)BitConverter.Int32BitsToSingle(r.I32());
                case 0x3E: return BitConverter.Int64BitsToDouble(r.I64());
                case 0x3D: return ReadDateTime8(r);
                case 0x3A: { int days = r.U16(); int mins = r.U16(); return Base1900.AddDays(days).AddMinutes(mins); }
                case 0x3C: return ReadMoney(r, 8);
                case 0x7A: return (decimal)r.I32() / 10000m;
            }
            if (t.IsPlp) return ReadPlp(r, t);
            switch (t.Tds)
            {
                case 0x23: case 0x63: case 0x22:
                    {
                        int tp = r.U8(); if (tp == 0) return null;
                        r.Bytes(tp); r.Bytes(8); int n = r.I32();
                        var bytes = r.Bytes(n);
                        return t.Tds == 0x22 ? bytes : t.Tds == 0x63 ? Encoding.Unicode.GetString(bytes) : Ansi.GetString(bytes);
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int n = r.U16(); if (n == 0xFFFF) return null;
                        var bytes = r.Bytes(n);
                        return DecodeVar(t, bytes);
                    }
            }
            int len = r.U8();
            if (len == 0) return null;
            switch (t.Tds)
            {
                case 0x26: return len == 1 ? (long)r.U8() : len == 2 ? (long)(short)r.U16() : len == 4 ? (long)r.I32() : r.I64();
                case 0x68: return r.U8() != 0;
                case 0x6D: return len == 4 ? (double)BitConverter.Int32BitsToSingle(r.I32()) : BitConverter.Int64BitsToDouble(r.I64());
                case 0x6E: return len == 4 ? (decimal)r.I32() / 10000m : ReadMoney(r, 8);
                case 0x6F: if (len == 4) { int d = r.U16(); int m = r.U16(); return Base1900.AddDays(d).AddMinutes(m); } return ReadDateTime8(r);
                case 0x24: return new Guid(r.Bytes(16));
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                    {
                        bool pos = r.U8() == 1;
                        var mag = r.Bytes(len - 1);
                        var bi = new System.Numerics.BigInteger(mag, isUnsigned: true, isBigEndian: false);
                        decimal v = (decimal)bi / (decimal)System.Numerics.BigInteger.Pow(10, t.Scale);
                        return pos ? v : -v;
                    }
                case 0x28: return ReadDate(r);
                case 0x29: return ReadTime(r, len, t.Scale);
                case 0x2A: { var tm = ReadTime(r, len - 3, t.Scale); return ReadDate(r).Add(tm); }
                // The trailing offset of a datetimeoffset is read and dropped, so the value comes
                // back as the UTC date and time with no offset.
                case 0x2B: { var tm = ReadTime(r, len - 5, t.Scale); var d = ReadDate(r).Add(tm); r.U16(); return d; }
            }
            throw new NotSupportedException("type " + t.Tds);
        }

        static object DecodeVar(SqlType t, byte[] bytes)
        {
            if (t.Tds == 0xE7 || t.Tds == 0xEF) return Encoding.Unicode.GetString(bytes);
            if (t.Tds == 0xA7 || t.Tds == 0xAF) return Ansi.GetString(bytes);
            return bytes;
        }

        static object ReadPlp(TdsReader r, SqlType t)
        {
            ulong total = r.U64();
            if (total == 0xFFFFFFFFFFFFFFFF) return null;
            var ms = new MemoryStream();
            while (true) { int n = r.I32(); if (n == 0) break; ms.Write(r.Bytes(n)); }
            return DecodeVar(t, ms.ToArray());
        }

        static decimal ReadMoney(TdsReader r, int n)
        {
            long hi = r.I32(); uint lo = r.U32();
            return ((hi << 32) | lo) / 10000m;
        }
        static System.DateTime ReadDateTime8(TdsReader r)
        {
            int days = r.I32(); uint ticks = r.U32();
            return Base1900.AddDays(days).AddTicks((long)Math.Round(ticks * 10000000.0 / 300.0));
        }
        static System.DateTime ReadDate(TdsReader r)
        {
            int d = r.U8() | (r.U8() << 8) | (r.U8() << 16);
            return System.DateTime.MinValue.AddDays(d);
        }
        static TimeSpan ReadTime(TdsReader r, int len, int scale)
        {
            long v = 0;
            for (int i = 0; i < len; i++) v |= (long)r.U8() << (8 * i);
            for (int i = scale; i < 7; i++) v *= 10;
            return new TimeSpan(v);
        }
    }

    /// <summary>Builds a server response (token stream) in memory.</summary>
    sealed class TdsWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        public byte[] ToArray() => ms.ToArray();
        public long Length => ms.Length;
        public void U8(int v) => ms.WriteByte((byte)v);
        public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); ms.Write(s); }
        public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); ms.Write(s); }
        public void U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); ms.Write(s); }
        public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); ms.Write(s); }
        public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
        public void BVarChar(string s) { s ??= ""; U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        // ---- tokens ----
        public void EnvChange(byte type, string newV, string oldV)
        {
            var nb = Encoding.Unicode.GetBytes(newV ?? ""); var ob = Encoding.Unicode.GetBytes(oldV ?? "");
            U8(0xE3); U16(3 + nb.Length + ob.Length); U8(type);
            U8((newV ?? "").Length); Bytes(nb); U8((oldV ?? "").Length); Bytes(ob);
        }
        public void EnvChangeBytes(byte type, byte[] newV, byte[] oldV)
        {
            newV ??= Array.Empty<byte>(); oldV ??= Array.Empty<byte>();
            U8(0xE3); U16(3 + newV.Length + oldV.Length); U8(type);
            U8(newV.Length); Bytes(newV); U8(oldV.Length); Bytes(oldV);
        }
        public void LoginAck()
        {
            string prog = "Microsoft SQL Server";
            U8(0xAD); U16(1 + 4 + 1 + prog.Length * 2 + 4);
            U8(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(prog); Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        }
        public void Message(bool error, int number, byte cls, string text, int line = 1)
        {
            text ??= ""; if (text.Length > 4000) text = text.Substring(0, 4000);
            string server = "STANDIN";
            U8(error ? 0xAA : 0xAB);
            U16(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            I32(number); U8(1); U8(cls); UsVarChar(text); BVarChar(server); BVarChar(""); I32(line);
        }
        public const int DoneMore = 0x1, DoneError = 0x2, DoneInXact = 0x4, DoneCount = 0x10, DoneAttn = 0x20, DoneSrvError = 0x100;
        public const int CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
        public void Done(byte token, int status, int curCmd, long count)
        {
            U8(token); U16(status); U16(curCmd); I64(count);
        }
        public void ReturnStatus(int v) { U8(0x79); I32(v); }

        // ---- metadata and values ----
        public void TypeInfo(SqlType t)
        {
            U8(t.Tds);
            switch (t.Tds)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: U8(t.Len); break;
                case 0x6A: case 0x6C: U8(17); U8(t.Prec); U8(t.Scale); break;
                case 0x28: break;
                case 0x29: case 0x2A: U8(t.Scale); break;
                case 0xE7: case 0xA7: U16(t.Len); Bytes(TdsValues.Collation); break;
                case 0xA5: U16(t.Len); break;
                default: throw new NotSupportedException("out type " + t.Tds);
            }
        }
        public void ColMetadata(IList<(string name, SqlType type)> cols)
        {
            U8(0x81); U16(cols.Count);
            // Every column is flagged nullable, with updatability unknown and user type 0. SQL
            // Server clears the nullable flag for NOT NULL columns.
            foreach (var c in cols) { U32(0); U16(0x0001 | 0x0008); TypeInfo(c.type); BVarChar(c.name); }
        }

        static readonly System.DateTime Base1900 = new System.DateTime(1900, 1, 1);
        /// <summary>Writes a value already converted to the CLR type matching t (or null).</summary>
        public void Value(SqlType t, object v)
        {
            switch (t.Tds)
            {
                case 0x26:
                    if (v == null) { U8(0); return; }
                    U8(t.Len); long l = Convert.ToInt64(v);
                    if (t.Len == 1) U8((byte)l); else if (t.Len == 2) U16((ushort)(short)l); else if (t.Len == 4) I32((int)l); else I64(l);
                    return;
                case 0x68: if (v == null) { U8(0); return; } U8(1); U8((bool)v ? 1 : 0); return;
                case 0x6D:
                    if (v == null) { U8(0); return; }
                    if (t.Len == 4) { U8(4); I32(BitConverter.SingleToInt32Bits((float)Convert.ToDouble(v))); }
                    else { U8(8); I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); }
                    return;
                case 0x6A: case 0x6C:
                    {
                        if (v == null) { U8(0); return; }
                        decimal d = Math.Round((decimal)v, t.Scale);
                        var bi = new System.Numerics.BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, t.Scale));
                        var mag = new byte[16]; bi.TryWriteBytes(mag, out _, isUnsigned: true);
                        U8(17); U8(d < 0 ? 0 : 1); Bytes(mag); return;
                    }
                case 0x6F:
                    {
                        if (v == null) { U8(0); return; }
                        var dt = (System.DateTime)v; U8(8);
                        var days = (int)(dt.Date - Base1900).TotalDays;
                        var ticks = (uint)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10000000.0);
                        // A time that rounds up to a full day (25920000 three-hundredths of a
                        // second) is clamped to the last tick of the same day. SQL Server rounds
                        // such a value, for example 23:59:59.999, to midnight of the next day.
                        if (ticks >= 25920000) { ticks = 25919999; }
                        I32(days); U32(ticks); return;
                    }
                case 0x28:
                    {
                        if (v == null) { U8(0); return; }
                        var dt = (System.DateTime)v; U8(3); WriteDate3(dt); return;
                    }
                case 0x29:
                    {
                        if (v == null) { U8(0); return; }
                        var ts = (TimeSpan)v; U8(5); WriteTime5(ts.Ticks % TimeSpan.TicksPerDay); return;
                    }
                case 0x2A:
                    {
                        if (v == null) { U8(0); return; }
                        var dt = (System.DateTime)v; U8(8); WriteTime5(dt.TimeOfDay.Ticks); WriteDate3(dt); return;
                    }
                case 0x24: if (v == null) { U8(0); return; } U8(16); Bytes(((Guid)v).ToByteArray()); return;
                case 0xE7: case 0xA7: case 0xA5:
                    {
                        byte[] b = v == null ? null : v is byte[] bb ? bb : t.Tds == 0xA7 ? TdsValues.Ansi.GetBytes((string)v) : Encoding.Unicode.GetBytes((string)v);
                        if (t.Len == 0xFFFF)
                        {
                            if (b == null) { I64(-1); return; }
                            I64(b.Length);
                            if (b.Length > 0) { I32(b.Length); Bytes(b); }
                            I32(0); return;
                        }
                        if (b == null) { U16(0xFFFF); return; }
                        U16(b.Length); Bytes(b); return;
                    }
            }
            throw new NotSupportedException("value of type " + t.Tds);
        }
        void WriteDate3(System.DateTime dt)
        {
            int d = (int)(dt.Date - System.DateTime.MinValue).TotalDays;
            U8(d & 0xFF); U8((d >> 8) & 0xFF); U8((d >> 16) & 0xFF);
        }
        void WriteTime5(long ticks) { for (int i = 0; i < 5; i++) U8((int)((ticks >> (8 * i)) & 0xFF)); }

        public void ReturnValue(int ordinal, string name, SqlType t, object v)
        {
            U8(0xAC); U16(ordinal); BVarChar(name); U8(1); U32(0); U16(0x0001); TypeInfo(t); Value(t, v);
        }
    }
}
