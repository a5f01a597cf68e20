// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// Result sets: SQL Server column types from declared SQLite column types (or from the values), COLMETADATA and ROW tokens.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Results
    {
        static readonly Regex DateLike = new(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2}(\.\d{1,7})?)?$", RegexOptions.Compiled);

        /// <summary>Reads all rows of the current result and writes COLMETADATA + ROWs (when w != null). Returns the row count.</summary>
        public static int Emit(Engine e, SqliteDataReader rd, TdsWriter w)
        {
            int n = rd.FieldCount;
            var rows = new List<object[]>();
            var decl = new string[n];
            while (rd.Read())
            {
                var r = new object[n]; rd.GetValues(r);
                for (int i = 0; i < n; i++)
                {
                    if (r[i] is DBNull) r[i] = null;
                    if (decl[i] == null && r[i] != null) { try { decl[i] = rd.GetDataTypeName(i); } catch { decl[i] = ""; } }
                }
                rows.Add(r);
            }
            if (w == null) return rows.Count;
            var cols = new List<(string, SqlType)>(); var conv = new Func<object, object>[n];
            for (int i = 0; i < n; i++)
            {
                string d = decl[i];
                if (d == null) { try { d = rd.GetDataTypeName(i); } catch { d = ""; } }
                var (t, c) = ColumnType(d, rows, i);
                string name = rd.GetName(i);
                // SQL Server sends an empty name for an unaliased expression column. This stub
                // blanks only names that fail these checks: empty, starting with a digit, quote or
                // hyphen, or containing a parenthesis or ||. So an expression such as a+b keeps
                // the text SQLite gives it as its name.
                if (!IsPlainName(name)) name = "";
                cols.Add((name, t)); conv[i] = c;
            }
            w.ColMetadata(cols);
            foreach (var r in rows)
            {
                w.U8(0xD1);
                for (int i = 0; i < n; i++)
                {
                    object v = null;
                    if (r[i] != null) { try { v = conv[i](r[i]); } catch (Exception) { v = null; } }
                    w.Value(cols[i].Item2, v);
                }
            }
            return rows.Count;
        }

        static bool IsPlainName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (char.IsDigit(s[0]) || s[0] == '\'' || s[0] == '"' || s[0] == '-') return false;
            return s.IndexOf('(') < 0 && s.IndexOf("||", StringComparison.Ordinal) < 0;
        }

        static (SqlType, Func<object, object>) ColumnType(string decl, List<object[]> rows, int i)
        {
            string d = (decl ?? "").ToLowerInvariant().Trim();
            // The part in parentheses is dropped, so declared lengths, precision and scale never
            // reach the metadata. varchar(10) goes out as nvarchar(8000), and decimal(10,4) goes
            // out as decimal(28,s) with s taken from the values. SQL Server reports the declared
            // type, length, precision and scale.
            int p = d.IndexOf('('); if (p >= 0) d = d.Substring(0, p).Trim();
            bool declared = decl != null && decl != "INTEGER" && decl != "REAL" && decl != "TEXT" && decl != "BLOB" && decl != "";
            if (declared)
                switch (d)
                {
                    case "int": case "integer": return IntType(rows, i, 4);
                    case "bigint": return (SqlType.Int(8), ToLong);
                    case "smallint": return (SqlType.Int(2), ToLong);
                    case "tinyint": return (SqlType.Int(1), ToLong);
                    case "bit": return (SqlType.Bit, v => v is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0);
                    case "float": case "double": return (SqlType.Float(8), ToDouble);
                    case "real": return (SqlType.Float(4), ToDouble);
                    // money and smallmoney go out as decimal(28,4), not as the money types SQL
                    // Server sends.
                    case "decimal": case "numeric": case "money": case "smallmoney": return DecimalType(rows, i, d.Contains("money") ? 4 : -1);
                    case "datetime": case "smalldatetime": return (SqlType.DateTime, ToDateTime);
                    // A datetimeoffset column is sent as datetime2 without its offset, unlike SQL
                    // Server, which sends datetimeoffset.
                    case "datetime2": case "datetimeoffset": return (SqlType.DateTime2, ToDateTime);
                    case "date": return (SqlType.Date, v => ((DateTime)ToDateTime(v)).Date);
                    case "time": return (SqlType.Time, v => v is string s && TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts) ? ts : ((DateTime)ToDateTime(v)).TimeOfDay);
                    case "uniqueidentifier": return (SqlType.Guid, v => v is byte[] b && b.Length == 16 ? new Guid(b) : Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)));
                    case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname": case "xml": case "sql_variant":
                        return TextType(rows, i);
                    case "binary": case "varbinary": case "image": case "timestamp": case "rowversion": return BinaryType(rows, i);
                }
            // no usable declared type: look at the values
            bool anyLong = false, anyDouble = false, anyText = false, anyBlob = false, allDate = true;
            foreach (var r in rows)
            {
                switch (r[i])
                {
                    case null: break;
                    case long: anyLong = true; allDate = false; break;
                    case double: anyDouble = true; allDate = false; break;
                    case byte[]: anyBlob = true; allDate = false; break;
                    case string s: anyText = true; if (!DateLike.IsMatch(s)) allDate = false; break;
                }
            }
            if (anyBlob && !anyText && !anyLong && !anyDouble) return BinaryType(rows, i);
            if (anyText) return allDate && !anyLong && !anyDouble ? (SqlType.DateTime, ToDateTime) : TextType(rows, i);
            if (anyDouble) return (SqlType.Float(8), ToDouble);
            if (anyLong) return IntType(rows, i, 4);
            return (SqlType.NVarChar(8000), ToText);
        }

        static (SqlType, Func<object, object>) IntType(List<object[]> rows, int i, int min)
        {
            bool big = rows.Any(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue));
            return (SqlType.Int(big ? 8 : min), ToLong);
        }
        static (SqlType, Func<object, object>) DecimalType(List<object[]> rows, int i, int scale)
        {
            if (scale < 0)
            {
                scale = 2;
                foreach (var r in rows)
                    if (r[i] != null)
                    {
                        var dv = (decimal)ToDecimal(r[i]);
                        int sc = (decimal.GetBits(dv)[3] >> 16) & 0xFF;
                        scale = Math.Max(scale, Math.Min(sc, 10));
                    }
            }
            return (SqlType.Decimal(28, (byte)scale), ToDecimal);
        }
        static (SqlType, Func<object, object>) TextType(List<object[]> rows, int i)
        {
            bool big = rows.Any(r => r[i] is string s && s.Length > 4000 || r[i] is byte[] b && b.Length > 8000);
            return (SqlType.NVarChar(big ? 0xFFFF : 8000), ToText);
        }
        static (SqlType, Func<object, object>) BinaryType(List<object[]> rows, int i)
        {
            bool big = rows.Any(r => r[i] is byte[] b && b.Length > 8000 || r[i] is string s && s.Length > 8000);
            return (SqlType.VarBinary(big ? 0xFFFF : 8000), v => v is byte[] ? v : Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        static object ToLong(object v) => v switch
        {
            long l => l,
            double d => (long)Math.Truncate(d),
            string s => long.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var l) ? l : (object)(long)double.Parse(s, CultureInfo.InvariantCulture),
            _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
        };
        static object ToDouble(object v) => v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        static object ToDecimal(object v) => v switch
        {
            double d => (decimal)d,
            long l => (decimal)l,
            string s => decimal.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture)
        };
        static object ToText(object v) => v switch
        {
            string s => s,
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            byte[] b => Encoding.UTF8.GetString(b),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)
        };
        static object ToDateTime(object v) => Functions.ToDate(v) ?? throw new FormatException();
    }
}
