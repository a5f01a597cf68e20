// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// T-SQL built-in functions registered on each SQLite connection, and the catalog views (sysobjects, sys.objects, ...).
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Functions
    {
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        static readonly string[] Formats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
            "yyyyMMdd", "yyyyMMdd HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "M/d/yyyy", "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss",
        };

        public static DateTime? ToDate(object v)
        {
            switch (v)
            {
                case null: case DBNull: return null;
                case DateTime d: return d;
                case long l: return Base1900.AddDays(l);
                case double x: return Base1900.AddDays(x);
                case string s:
                    s = s.Trim();
                    if (DateTime.TryParseExact(s, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var r))
                        return s.Length <= 16 && s.Contains(':') && !s.Contains('-') && !s.Contains('/') ? Base1900.Add(r.TimeOfDay) : r;
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out r)) return r;
                    if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out r)) return r;
                    throw new SqlError(241, $"Conversion failed when converting date and/or time from character string '{s}'.");
            }
            throw new SqlError(241, "Conversion failed when converting to datetime.");
        }

        static object N(object v) => v is DBNull ? null : v;
        static object Out(object v) => v ?? DBNull.Value;

        static string Part(object p)
        {
            var s = Convert.ToString(N(p), CultureInfo.InvariantCulture)?.Trim('"', '\'', '[', ']').ToLowerInvariant();
            return s switch
            {
                "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month",
                "dy" or "y" or "dayofyear" => "dayofyear", "dd" or "d" or "day" => "day", "wk" or "ww" or "week" => "week",
                "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute",
                "ss" or "s" or "second" => "second", "ms" or "millisecond" => "millisecond",
                _ => throw new SqlError(155, $"'{s}' is not a recognized datepart option.")
            };
        }

        public static DateTime DateAdd(string part, long n, DateTime d) => part switch
        {
            "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n),
            "day" or "dayofyear" or "weekday" => d.AddDays(n), "week" => d.AddDays(7 * n), "hour" => d.AddHours(n),
            "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n), _ => d
        };

        static long DateDiff(string part, DateTime a, DateTime b) => part switch
        {
            "year" => b.Year - a.Year,
            "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
            "month" => (b.Year - a.Year) * 12 + b.Month - a.Month,
            "day" or "dayofyear" or "weekday" => (long)(b.Date - a.Date).TotalDays,
            "week" => (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7),
            "hour" => (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours,
            "minute" => (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes,
            "second" => (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds,
            _ => (long)(b - a).TotalMilliseconds
        };
        static DateTime Trunc(DateTime d, long unit) => new DateTime(d.Ticks / unit * unit);

        /// <summary>
        /// Weekday and week numbering here always treat Sunday as the first day, unlike SQL Server,
        /// where both follow the SET DATEFIRST setting.
        /// </summary>
        static long DatePart(string part, DateTime d) => part switch
        {
            "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
            "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
            "weekday" => (int)d.DayOfWeek + 1, "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, _ => d.Millisecond
        };

        /// <summary>CAST / CONVERT: x to a T-SQL type, giving the value SQLite should hold.</summary>
        static object Cast(object v, string type, object style)
        {
            v = N(v); if (v == null) return null;
            string t = type.ToLowerInvariant(); int p = t.IndexOf('('); string len = p >= 0 ? t.Substring(p + 1).TrimEnd(')') : null;
            if (p >= 0) t = t.Substring(0, p); t = t.Trim();
            switch (t)
            {
                // A cast to time gives text with a 1900-01-01 date and milliseconds in this stub,
                // unlike SQL Server, whose time type holds no date part.
                case "time":
                    { var d = ToDate(v).Value; return "1900-01-01 " + d.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture); }
                case "date": return Translator.DateText(ToDate(v).Value.Date);
                case "datetime": case "datetime2": case "smalldatetime": case "datetimeoffset": return Translator.DateText(ToDate(v).Value);
                case "varchar": case "nvarchar": case "char": case "nchar": case "text": case "ntext": case "sysname":
                    {
                        string s = v switch { double dd => dd.ToString(CultureInfo.InvariantCulture), byte[] b => Encoding.UTF8.GetString(b), _ => Convert.ToString(v, CultureInfo.InvariantCulture) };
                        if (style != null && s.Length >= 10 && char.IsDigit(s[0]) && s[4] == '-')
                        {
                            var d = ToDate(s).Value; int st = Convert.ToInt32(N(style));
                            s = st switch
                            {
                                101 => d.ToString("MM/dd/yyyy"), 103 => d.ToString("dd/MM/yyyy"), 111 => d.ToString("yyyy/MM/dd"), 112 => d.ToString("yyyyMMdd"),
                                108 => d.ToString("HH:mm:ss"), 120 => d.ToString("yyyy-MM-dd HH:mm:ss"), 121 => d.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                23 => d.ToString("yyyy-MM-dd"), 126 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff"), _ => s
                            };
                        }
                        if (len != null && int.TryParse(len, out var n) && n > 0 && s.Length > n) s = s.Substring(0, n);
                        // Without a declared length, only types not starting with n are cut to 30
                        // characters here, unlike SQL Server, where CAST and CONVERT to nvarchar
                        // or nchar also default to 30.
                        if (len == null && !t.StartsWith("n") && s.Length > 30) s = s.Substring(0, 30);
                        return s;
                    }
            }
            return Engine.ConvertTo(t, v);
        }

        public static void Register(Engine e)
        {
            var c = e.Conn;
            c.CreateFunction("LEN", (object s) => N(s) == null ? null : (object)(long)Convert.ToString(s, CultureInfo.InvariantCulture).TrimEnd(' ').Length);
            // DATALENGTH in this stub counts two bytes for every character of any string and gives
            // the length of the text form of numbers, unlike SQL Server, which counts one byte per
            // character for varchar and gives the storage size for numbers (4 for an int).
            c.CreateFunction("DATALENGTH", (object s) => N(s) switch { null => null, byte[] b => (object)(long)b.Length, string str => (long)str.Length * 2, var o => (long)Convert.ToString(o, CultureInfo.InvariantCulture).Length });
            c.CreateFunction("CHARINDEX", (Func<object[], object>)(a =>
            {
                if (N(a[0]) == null || N(a[1]) == null) return DBNull.Value;
                string find = Convert.ToString(a[0], CultureInfo.InvariantCulture), s = Convert.ToString(a[1], CultureInfo.InvariantCulture);
                int start = a.Length > 2 && N(a[2]) != null ? Math.Max(1, Convert.ToInt32(a[2])) : 1;
                if (start > s.Length) return 0L;
                return (long)(s.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }));
            c.CreateFunction("__left", (object s, object n) => N(s) == null || N(n) == null ? DBNull.Value : (object)new string(Convert.ToString(s, CultureInfo.InvariantCulture).Take((int)Convert.ToInt64(n)).ToArray()));
            c.CreateFunction("__right", (object s, object n) =>
            {
                if (N(s) == null || N(n) == null) return DBNull.Value;
                var str = Convert.ToString(s, CultureInfo.InvariantCulture); int k = (int)Math.Min(str.Length, Convert.ToInt64(n));
                return (object)str.Substring(str.Length - k);
            });
            c.CreateFunction("DATEADD", (object p, object n, object d) =>
                N(n) == null || N(d) == null ? DBNull.Value : (object)Translator.DateText(DateAdd(Part(p), Convert.ToInt64(n), ToDate(d).Value)));
            c.CreateFunction("DATEDIFF", (object p, object a, object b) =>
                N(a) == null || N(b) == null ? DBNull.Value : (object)DateDiff(Part(p), ToDate(a).Value, ToDate(b).Value));
            c.CreateFunction("DATEPART", (object p, object d) => N(d) == null ? DBNull.Value : (object)DatePart(Part(p), ToDate(d).Value));
            c.CreateFunction("YEAR", (object d) => N(d) == null ? DBNull.Value : (object)(long)ToDate(d).Value.Year);
            c.CreateFunction("MONTH", (object d) => N(d) == null ? DBNull.Value : (object)(long)ToDate(d).Value.Month);
            c.CreateFunction("DAY", (object d) => N(d) == null ? DBNull.Value : (object)(long)ToDate(d).Value.Day);
            c.CreateFunction("EOMONTH", (object d) => { if (N(d) == null) return DBNull.Value; var x = ToDate(d).Value; return (object)Translator.DateText(new DateTime(x.Year, x.Month, DateTime.DaysInMonth(x.Year, x.Month))); });
            c.CreateFunction("NEWID", () => Guid.NewGuid().ToString("D").ToUpperInvariant());
            c.CreateFunction("__cast", (object v, object t) => Out(Cast(v, Convert.ToString(t), null)));
            c.CreateFunction("__cast", (object v, object t, object s) => Out(Cast(v, Convert.ToString(t), s)));
            c.CreateFunction("ISNUMERIC", (object v) => N(v) is long || N(v) is double || (N(v) is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _)) ? 1L : 0L);
            c.CreateFunction("ISDATE", (object v) => { try { return N(v) is string && ToDate(v) != null ? 1L : 0L; } catch (SqlError) { return 0L; } });
            c.CreateFunction("SPACE", (object n) => N(n) == null ? DBNull.Value : (object)new string(' ', (int)Convert.ToInt64(n)));
            c.CreateFunction("REPLICATE", (object s, object n) => N(s) == null || N(n) == null ? DBNull.Value : (object)string.Concat(Enumerable.Repeat(Convert.ToString(s, CultureInfo.InvariantCulture), (int)Convert.ToInt64(n))));
            c.CreateFunction("SQUARE", (object x) => N(x) == null ? DBNull.Value : (object)Math.Pow(Convert.ToDouble(x), 2));
            c.CreateFunction("ATN2", (object y, object x) => N(x) == null || N(y) == null ? DBNull.Value : (object)Math.Atan2(Convert.ToDouble(y), Convert.ToDouble(x)));
            c.CreateFunction("CEILING", (object x) => N(x) switch { null => DBNull.Value, long l => (object)l, var v => Math.Ceiling(Convert.ToDouble(v)) });
            c.CreateFunction("STR", (object x) => N(x) == null ? DBNull.Value : (object)Math.Round(Convert.ToDouble(x)).ToString(CultureInfo.InvariantCulture).PadLeft(10));
            c.CreateFunction("__objname", (object n) =>
            {
                if (N(n) == null) return DBNull.Value;
                var parts = Translator.Tokenize(Convert.ToString(n)).Where(t => t.IsName).ToList();
                return parts.Count == 0 ? DBNull.Value : (object)parts[^1].T;
            });
            c.CreateFunction("__objid", (object n) => N(n) == null ? DBNull.Value : (object)ObjId(Convert.ToString(n)));
            c.CreateFunction("__typelen", (object d) => (long)TypeInfo(Convert.ToString(N(d)) ?? "").len);
            c.CreateFunction("__typeid", (object d) => (long)TypeInfo(Convert.ToString(N(d)) ?? "").id);
            c.CreateFunction("__typename", (object d) => TypeInfo(Convert.ToString(N(d)) ?? "").name);
        }

        /// <summary>
        /// Object ids here come from a hash of the lowercased name, so one name always gives the
        /// same id, unlike SQL Server, which assigns ids when it creates objects.
        /// </summary>
        public static long ObjId(string name)
        {
            uint h = 2166136261;
            foreach (var ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
            return (long)(h & 0x3FFFFFFF) + 1000;
        }

        static readonly (string name, int id, int len)[] Types =
        {
            ("image",34,16),("text",35,16),("uniqueidentifier",36,16),("date",40,3),("time",41,5),("datetime2",42,8),("datetimeoffset",43,10),
            ("tinyint",48,1),("smallint",52,2),("int",56,4),("smalldatetime",58,4),("real",59,4),("money",60,8),("datetime",61,8),("float",62,8),
            ("ntext",99,16),("bit",104,1),("decimal",106,17),("numeric",108,17),("smallmoney",122,4),("bigint",127,8),("varbinary",165,8000),
            ("varchar",167,8000),("binary",173,8000),("char",175,8000),("nvarchar",231,8000),("nchar",239,8000),("sysname",231,256),("xml",241,-1),
        };

        /// <summary>SQL Server type name, type id and byte length of a declared column type like nvarchar(50).</summary>
        public static (string name, int id, int len) TypeInfo(string decl)
        {
            string d = decl.ToLowerInvariant().Trim(); string arg = null;
            int p = d.IndexOf('('); if (p >= 0) { arg = d.Substring(p + 1).TrimEnd(')').Split(',')[0].Trim(); d = d.Substring(0, p).Trim(); }
            if (d == "integer") d = "int";
            var t = Types.FirstOrDefault(x => x.name == d);
            if (t.name == null) t = ("nvarchar", 231, 8000);
            if (arg != null && int.TryParse(arg, out var n) && (d.Contains("char") || d.Contains("binary")))
                t.len = n < 0 ? -1 : d.StartsWith("n") ? n * 2 : n;
            return t;
        }

        public static void CreateTypeTable(Engine e)
        {
            var sb = new StringBuilder("CREATE TEMP VIEW IF NOT EXISTS systypes AS SELECT column1 AS name, column2 AS xtype, column2 AS xusertype, column3 AS length, column2 AS system_type_id, column2 AS user_type_id FROM (VALUES ");
            sb.Append(string.Join(",", Types.Where(t => t.name != "sysname").Select(t => $"('{t.name}',{t.id},{t.len})"))); sb.Append(")");
            e.Exec(sb.ToString());
        }
    }

    static class Catalog
    {
        public static void CreateViews(Engine e)
        {
            const string Tables = "(SELECT name, type FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__standin_%')";
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS sys_objects AS
                SELECT __objid(name) AS object_id, name COLLATE NOCASE AS name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type,
                       CASE type WHEN 'table' THEN 'USER_TABLE' ELSE 'VIEW' END AS type_desc, 1 AS schema_id, 0 AS parent_object_id, 0 AS is_ms_shipped FROM {Tables}
                UNION ALL SELECT __objid(name), name, kind, CASE kind WHEN 'P' THEN 'SQL_STORED_PROCEDURE' WHEN 'FN' THEN 'SQL_SCALAR_FUNCTION' ELSE 'SQL_INLINE_TABLE_VALUED_FUNCTION' END, 1, 0, 0
                FROM main.__standin_routines__");
            e.Exec("CREATE TEMP VIEW IF NOT EXISTS sys_tables AS SELECT * FROM sys_objects WHERE type = 'U'");
            e.Exec("CREATE TEMP VIEW IF NOT EXISTS sys_procedures AS SELECT * FROM sys_objects WHERE type = 'P'");
            // crdate is one fixed date for every object in this stub, unlike SQL Server, which
            // records each object's creation time.
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS sysobjects AS
                SELECT object_id AS id, name, type AS xtype, type, 1 AS uid, 0 AS parent_obj, '2020-01-01' AS crdate FROM sys_objects");
            // prec and scale are always 0 here, unlike SQL Server, which fills them for numeric
            // and decimal types.
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS syscolumns AS
                SELECT __objid(m.name) AS id, p.name COLLATE NOCASE AS name, p.cid + 1 AS colid, p.cid + 1 AS colorder, __typeid(p.type) AS xtype, __typeid(p.type) AS xusertype,
                       __typelen(p.type) AS length, 0 AS prec, 0 AS scale, CASE p.""notnull"" WHEN 1 THEN 0 ELSE 1 END AS isnullable
                FROM {Tables} m JOIN pragma_table_info(m.name) p");
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS sys_columns AS
                SELECT __objid(m.name) AS object_id, p.name COLLATE NOCASE AS name, p.cid + 1 AS column_id, __typeid(p.type) AS system_type_id, __typeid(p.type) AS user_type_id,
                       __typelen(p.type) AS max_length, CASE p.""notnull"" WHEN 1 THEN 0 ELSE 1 END AS is_nullable, CASE WHEN p.pk = 1 AND lower(p.type) = 'integer' THEN 1 ELSE 0 END AS is_identity
                FROM {Tables} m JOIN pragma_table_info(m.name) p");
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS information_schema_tables AS
                SELECT '{e.Db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME, CASE type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM {Tables}");
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS information_schema_columns AS
                SELECT '{e.Db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION,
                       p.dflt_value AS COLUMN_DEFAULT, CASE p.""notnull"" WHEN 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, __typename(p.type) AS DATA_TYPE,
                       CASE WHEN __typelen(p.type) < 0 THEN -1 WHEN lower(p.type) LIKE 'n%char%' THEN __typelen(p.type) / 2 WHEN lower(p.type) LIKE '%char%' THEN __typelen(p.type) END AS CHARACTER_MAXIMUM_LENGTH
                FROM {Tables} m JOIN pragma_table_info(m.name) p");
            e.Exec($@"CREATE TEMP VIEW IF NOT EXISTS information_schema_routines AS
                SELECT '{e.Db}' AS ROUTINE_CATALOG, 'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, CASE kind WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END AS ROUTINE_TYPE, definition AS ROUTINE_DEFINITION FROM main.__standin_routines__");
            Functions.CreateTypeTable(e);
        }
    }
}
