// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A T-SQL data type as declared (name, length, precision, scale) and the conversions between
    /// SQLite storage values (long, double, string, byte[], DBNull) and the CLR values SqlClient expects.</summary>
    public sealed class SqlType
    {
        public string Name;      // canonical lower-case base name: int, nvarchar, decimal, ...
        public int Length;       // chars (char types) or bytes (binary types); -1 = max
        public byte Precision, Scale;
        public bool Identity;

        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public SqlType(string name, int length = 0, byte precision = 0, byte scale = 0)
        { Name = name; Length = length; Precision = precision; Scale = scale; }

        public static SqlType Int => new SqlType("int");
        public static SqlType BigInt => new SqlType("bigint");
        public static SqlType SmallInt => new SqlType("smallint");
        public static SqlType TinyInt => new SqlType("tinyint");
        public static SqlType Float => new SqlType("float");
        public static SqlType NVarChar(int n) => new SqlType("nvarchar", n);
        public static SqlType VarBinary(int n) => new SqlType("varbinary", n);

        public bool IsMax => Length < 0;
        public bool IsString => Name == "nvarchar" || Name == "varchar" || Name == "nchar" || Name == "char" || Name == "ntext" || Name == "text" || Name == "xml";
        public bool IsBinary => Name == "varbinary" || Name == "binary" || Name == "image";

        /// <summary>Parses a declared type such as "nvarchar(255)", "[decimal](18, 2)", "varbinary(max)", "bigint identity".
        /// Returns null for names that are not T-SQL types (the caller then infers the type from the values).</summary>
        public static SqlType Parse(string decl)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            string s = decl.Replace("[", "").Replace("]", "").Replace("\"", "").Trim().ToLowerInvariant();
            bool identity = false;
            if (s.EndsWith(" identity")) { identity = true; s = s.Substring(0, s.Length - 9).Trim(); }
            string args = null;
            int p = s.IndexOf('(');
            if (p >= 0) { int q = s.IndexOf(')', p); args = s.Substring(p + 1, (q < 0 ? s.Length : q) - p - 1); s = s.Substring(0, p).Trim(); }
            var parts = args == null ? new string[0] : args.Split(',');
            int a0 = -2, a1 = 0;
            if (parts.Length > 0) a0 = parts[0].Trim() == "max" ? -1 : ParseInt(parts[0], -2);
            if (parts.Length > 1) a1 = ParseInt(parts[1], 0);
            SqlType t;
            switch (s)
            {
                case "int": case "integer": t = new SqlType("int"); break;
                case "bigint": case "smallint": case "tinyint": case "bit": case "uniqueidentifier": case "datetime": case "smalldatetime":
                case "date": case "float": case "real": case "money": case "smallmoney": case "ntext": case "text": case "image":
                case "xml": case "sql_variant":
                    t = new SqlType(s); break;
                case "double precision": t = new SqlType("float"); break;
                // datetimeoffset becomes datetime2 here, so the offset is not kept. SQL Server's
                // datetimeoffset stores the offset with the value.
                case "datetime2": case "time": case "datetimeoffset": t = new SqlType(s == "datetimeoffset" ? "datetime2" : s, 0, 0, (byte)(a0 >= 0 ? a0 : 7)); break;
                case "decimal": case "numeric": case "dec":
                    t = new SqlType(s == "numeric" ? "numeric" : "decimal", 0, (byte)(a0 > 0 ? a0 : 18), (byte)a1); break;
                case "nvarchar": case "varchar": case "nchar": case "char": case "varbinary": case "binary":
                case "national char varying": case "char varying": case "character varying": case "character":
                    string n = s.StartsWith("national") ? "nvarchar" : s.StartsWith("char") ? (s == "character" ? "char" : "varchar") : s;
                    t = new SqlType(n, a0 == -2 ? 1 : a0); break;
                case "sysname": t = new SqlType("nvarchar", 128); break;
                // rowversion and timestamp become an ordinary varbinary(8) column here. In SQL
                // Server they are binary(8) values that the server itself sets on every insert and
                // update.
                case "timestamp": case "rowversion": t = new SqlType("varbinary", 8); break;
                // An unknown type name yields null here. SQL Server rejects a declaration whose
                // data type it cannot find.
                default: return null;
            }
            t.Identity = identity;
            return t;
        }

        static int ParseInt(string s, int dflt) { int v; return int.TryParse(s.Trim(), out v) ? v : dflt; }

        public override string ToString()
        {
            switch (Name)
            {
                case "nvarchar": case "varchar": case "nchar": case "char": case "varbinary": case "binary":
                    return Name + "(" + (IsMax ? "max" : Length.ToString(Inv)) + ")";
                case "decimal": case "numeric": return Name + "(" + Precision + "," + Scale + ")";
                case "datetime2": case "time": return Name + "(" + Scale + ")";
                default: return Name;
            }
        }

        /// <summary>CLR value of a raw SQLite value for this declared type.</summary>
        public object FromStorage(object raw)
        {
            if (raw == null || raw is DBNull) return DBNull.Value;
            try
            {
                switch (Name)
                {
                    case "int": return checked((int)ToLong(raw));
                    case "bigint": return ToLong(raw);
                    case "smallint": return checked((short)ToLong(raw));
                    case "tinyint": return checked((byte)ToLong(raw));
                    case "bit": return ToBool(raw);
                    case "uniqueidentifier":
                        if (raw is byte[] && ((byte[])raw).Length == 16) return new Guid((byte[])raw);
                        if (raw is Guid) return raw;
                        return Guid.Parse(Convert.ToString(raw, Inv).Trim());
                    case "datetime": case "smalldatetime": case "datetime2": case "date": return ToDate(raw);
                    case "time": return raw is TimeSpan ? raw : TimeSpan.Parse(Convert.ToString(raw, Inv), Inv);
                    case "decimal": case "numeric": case "money": case "smallmoney":
                        decimal d = ToDecimal(raw);
                        return Name == "decimal" || Name == "numeric" ? Math.Round(d, Scale, MidpointRounding.AwayFromZero) : Math.Round(d, 4);
                    case "float": return raw is string ? double.Parse((string)raw, Inv) : Convert.ToDouble(raw, Inv);
                    case "real": return raw is string ? float.Parse((string)raw, Inv) : Convert.ToSingle(raw, Inv);
                    case "varbinary": case "binary": case "image":
                        return raw is byte[] ? raw : raw is string ? Encoding.UTF8.GetBytes((string)raw) : raw is Guid ? ((Guid)raw).ToByteArray() : BitConverter.GetBytes(Convert.ToInt64(raw));
                    case "sql_variant":
                        if (raw is long && (long)raw >= int.MinValue && (long)raw <= int.MaxValue) return (int)(long)raw;
                        return raw;
                    default: return ToText(raw);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                // Overflow is also reported as error 245 here. SQL Server reports an out-of-range
                // numeric conversion as arithmetic overflow error 8115.
                throw new TsqlException(245, "Conversion failed when converting the value '" + ToText(raw) + "' to data type " + Name + ".");
            }
        }

        /// <summary>SQLite storage value of a CLR value (what gets bound or stored).</summary>
        public static object ToStorage(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is Guid) return ((Guid)v).ToString("D").ToUpperInvariant();
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat, Inv);
            // The offset is dropped and only the clock time is stored, unlike SQL Server's
            // datetimeoffset, which keeps both.
            if (v is DateTimeOffset) return ((DateTimeOffset)v).DateTime.ToString(DateFormat, Inv);
            if (v is TimeSpan) return ((TimeSpan)v).ToString("c", Inv);
            if (v is decimal) return (double)(decimal)v;
            if (v is double || v is float) return Convert.ToDouble(v, Inv);
            if (v is string || v is byte[]) return v;
            if (v is char[]) return new string((char[])v);
            if (v is ulong) return unchecked((long)(ulong)v);
            if (v is IConvertible) return Convert.ToInt64(v, Inv);
            return v.ToString();
        }

        /// <summary>Converts a storage value to this type and back (used when assigning to typed variables).</summary>
        public object Coerce(object raw) => ToStorage(FromStorage(raw));

        /// <summary>Type of a storage value, for computed columns that have no declared type.</summary>
        public static SqlType Infer(object raw, bool allIntsFit)
        {
            if (raw is long) return allIntsFit ? Int : BigInt;
            if (raw is double) return Float;
            if (raw is byte[]) return VarBinary(-1);
            return NVarChar(-1);
        }

        public static long ToLong(object raw)
        {
            if (raw is long) return (long)raw;
            if (raw is double) return (long)(double)raw;
            if (raw is bool) return (bool)raw ? 1 : 0;
            if (raw is string) { var s = ((string)raw).Trim(); long l; if (long.TryParse(s, NumberStyles.Integer, Inv, out l)) return l; return (long)decimal.Parse(s, NumberStyles.Float, Inv); }
            return Convert.ToInt64(raw, Inv);
        }

        static bool ToBool(object raw)
        {
            if (raw is string)
            {
                var s = ((string)raw).Trim();
                if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            }
            return ToLong(raw) != 0;
        }

        static decimal ToDecimal(object raw)
        {
            if (raw is string) return decimal.Parse(((string)raw).Trim(), NumberStyles.Float, Inv);
            if (raw is double) return Convert.ToDecimal((double)raw);
            return Convert.ToDecimal(raw, Inv);
        }

        static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss" };

        public static DateTime ToDate(object raw)
        {
            if (raw is DateTime) return (DateTime)raw;
            if (raw is double || raw is long) return DateTime.FromOADate(Convert.ToDouble(raw) - 2); // days since 1900-01-01, as in T-SQL
            var s = Convert.ToString(raw, Inv).Trim();
            DateTime d;
            if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.None, out d)) return d;
            return DateTime.Parse(s, Inv);
        }

        public static string ToText(object raw)
        {
            if (raw is string) return (string)raw;
            if (raw is double) return ((double)raw).ToString("R", Inv);
            if (raw is byte[]) return Encoding.UTF8.GetString((byte[])raw);
            if (raw is DateTime) return ((DateTime)raw).ToString(DateFormat, Inv);
            return Convert.ToString(raw, Inv);
        }
    }

    /// <summary>An error reported to the client as a TDS ERROR token (SqlException on the client).</summary>
    public class TsqlException : Exception
    {
        public int Number, Class, State;
        public TsqlException(int number, string message, int cls = 16, int state = 1) : base(message) { Number = number; Class = cls; State = state; }
    }
}
