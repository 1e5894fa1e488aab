// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads TDS request payloads (LOGIN7, batches, RPC parameters with their TYPE_INFO).</summary>
    sealed class TdsReader
    {
        readonly byte[] b;
        public int Pos;
        public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
        public bool More => Pos < b.Length;
        public byte Byte() => b[Pos++];
        public ushort UShort() { var v = BitConverter.ToUInt16(b, Pos); Pos += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(b, Pos); Pos += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, Pos, r, 0, n); Pos += n; return r; }
        public string Chars(int n) { var s = Encoding.Unicode.GetString(b, Pos, n * 2); Pos += n * 2; return s; }
        public string BVarChar() => Chars(Byte());
        public string UsVarChar() => Chars(UShort());
        public void SkipAllHeaders() { int total = BitConverter.ToInt32(b, Pos); Pos += total; }

        byte[] Plp()
        {
            ulong total = (ulong)Long();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true) { int n = Int(); if (n == 0) break; ms.Write(b, Pos, n); Pos += n; }
            return ms.ToArray();
        }

        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        /// <summary>Reads TYPE_INFO and the value of an RPC parameter. Returns the CLR value (or DBNull) and its T-SQL type.</summary>
        public object TypedValue(out SqlType type)
        {
            byte tds = Byte();
            int len;
            switch (tds)
            {
                case 0x1F: type = new SqlType("sql_variant"); return DBNull.Value;
                case 0x30: type = SqlType.TinyInt; return Fixed(tds, 1);
                case 0x32: type = new SqlType("bit"); return Fixed(tds, 1);
                case 0x34: type = SqlType.SmallInt; return Fixed(tds, 2);
                case 0x38: type = SqlType.Int; return Fixed(tds, 4);
                case 0x7F: type = SqlType.BigInt; return Fixed(tds, 8);
                case 0x3A: type = new SqlType("smalldatetime"); return Fixed(tds, 4);
                case 0x3B: type = new SqlType("real"); return Fixed(tds, 4);
                case 0x3C: type = new SqlType("money"); return Fixed(tds, 8);
                case 0x3D: type = new SqlType("datetime"); return Fixed(tds, 8);
                case 0x3E: type = SqlType.Float; return Fixed(tds, 8);
                case 0x7A: type = new SqlType("smallmoney"); return Fixed(tds, 4);
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        int max = Byte();
                        type = tds == 0x26 ? (max == 1 ? SqlType.TinyInt : max == 2 ? SqlType.SmallInt : max == 4 ? SqlType.Int : SqlType.BigInt)
                             : tds == 0x68 ? new SqlType("bit") : tds == 0x6D ? (max == 4 ? new SqlType("real") : SqlType.Float)
                             : tds == 0x6E ? new SqlType(max == 4 ? "smallmoney" : "money") : tds == 0x6F ? new SqlType(max == 4 ? "smalldatetime" : "datetime")
                             : new SqlType("uniqueidentifier");
                        len = Byte();
                        if (len == 0) return DBNull.Value;
                        byte ft = tds == 0x26 ? (len == 1 ? (byte)0x30 : len == 2 ? (byte)0x34 : len == 4 ? (byte)0x38 : (byte)0x7F)
                                : tds == 0x68 ? (byte)0x32 : tds == 0x6D ? (len == 4 ? (byte)0x3B : (byte)0x3E)
                                : tds == 0x6E ? (len == 4 ? (byte)0x7A : (byte)0x3C) : tds == 0x6F ? (len == 4 ? (byte)0x3A : (byte)0x3D) : (byte)0x24;
                        return Fixed(ft, len);
                    }
                case 0x6A: case 0x6C:
                    {
                        Byte(); byte prec = Byte(), scale = Byte();
                        type = new SqlType("decimal", 0, prec, scale);
                        len = Byte();
                        return len == 0 ? (object)DBNull.Value : Decimal(len, scale);
                    }
                case 0x28: type = new SqlType("date"); len = Byte(); return len == 0 ? (object)DBNull.Value : DateN();
                case 0x29: case 0x2A: case 0x2B:
                    {
                        byte scale = Byte();
                        type = new SqlType(tds == 0x29 ? "time" : "datetime2", 0, 0, scale);
                        len = Byte();
                        if (len == 0) return DBNull.Value;
                        var time = Time(scale);
                        if (tds == 0x29) return time;
                        var d = DateN() + time;
                        // The offset is added to the UTC time and the result is returned as a
                        // datetime2, so the offset itself is lost. SQL Server keeps a
                        // datetimeoffset parameter together with its offset.
                        if (tds == 0x2B) { short off = (short)UShort(); d = d.AddMinutes(off); }
                        return d;
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = UShort();
                        bool unicode = tds == 0xE7 || tds == 0xEF, binary = tds == 0xA5 || tds == 0xAD;
                        if (!binary) Bytes(5); // collation
                        type = binary ? new SqlType("varbinary", max == 0xFFFF ? -1 : max) : new SqlType(unicode ? "nvarchar" : "varchar", max == 0xFFFF ? -1 : unicode ? max / 2 : max);
                        byte[] data;
                        if (max == 0xFFFF) data = Plp();
                        else { len = UShort(); data = len == 0xFFFF ? null : Bytes(len); }
                        if (data == null) return DBNull.Value;
                        // Non-Unicode text is always decoded as Windows-1252, ignoring the
                        // collation bytes skipped above. SQL Server uses the code page of the
                        // collation that was sent.
                        return binary ? (object)data : unicode ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
                    }
                case 0x23: case 0x63: case 0x22:
                    {
                        Int();
                        if (tds != 0x22) Bytes(5);
                        type = new SqlType(tds == 0x23 ? "text" : tds == 0x63 ? "ntext" : "image");
                        len = Int();
                        if (len == -1) return DBNull.Value;
                        var data = Bytes(len);
                        return tds == 0x22 ? (object)data : tds == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
                    }
                case 0xF1:
                    {
                        // The schema-collection names of typed XML are read and discarded, so the
                        // value is not checked against a schema as SQL Server does.
                        if (Byte() == 1) { BVarChar(); BVarChar(); UsVarChar(); }
                        type = new SqlType("xml");
                        var data = Plp();
                        if (data == null) return DBNull.Value;
                        var s = Encoding.Unicode.GetString(data);
                        return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
                    }
                case 0x62:
                    {
                        Int();
                        type = new SqlType("sql_variant");
                        len = Int();
                        if (len == 0) return DBNull.Value;
                        int end = Pos + len;
                        byte bt = Byte(), props = Byte();
                        var pb = Bytes(props);
                        int dlen = end - Pos;
                        object v;
                        switch (bt)
                        {
                            case 0xE7: case 0xEF: v = Encoding.Unicode.GetString(Bytes(dlen)); break;
                            case 0xA7: case 0xAF: v = Encoding.GetEncoding(1252).GetString(Bytes(dlen)); break;
                            case 0xA5: case 0xAD: v = Bytes(dlen); break;
                            case 0x6A: case 0x6C: v = Decimal(dlen, pb[1]); break;
                            case 0x28: v = DateN(); break;
                            case 0x2A: { var tm = Time(pb[0]); v = DateN() + tm; break; }
                            default: v = Fixed(bt, dlen); break;
                        }
                        Pos = end;
                        return v;
                    }
                default:
                    throw new TsqlException(8016, "The SQL Server stand-in cannot read a parameter of TDS type 0x" + tds.ToString("X2") + ".");
            }
        }

        object Fixed(byte t, int len)
        {
            switch (t)
            {
                case 0x30: return Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (short)UShort();
                case 0x38: return Int();
                case 0x7F: return Long();
                case 0x3B: { var f = BitConverter.ToSingle(b, Pos); Pos += 4; return f; }
                case 0x3E: { var d = BitConverter.ToDouble(b, Pos); Pos += 8; return d; }
                case 0x3C: { long hi = Int(); long lo = UInt(); return ((hi << 32) | lo) / 10000m; }
                case 0x7A: return Int() / 10000m;
                case 0x3D: { int days = Int(); uint ticks = UInt(); return Base1900.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0)); }
                case 0x3A: { int days = UShort(), mins = UShort(); return Base1900.AddDays(days).AddMinutes(mins); }
                case 0x24: return new Guid(Bytes(16));
                default: throw new TsqlException(8016, "The SQL Server stand-in cannot read a value of TDS type 0x" + t.ToString("X2") + ".");
            }
        }

        DateTime DateN() { int days = b[Pos] | b[Pos + 1] << 8 | b[Pos + 2] << 16; Pos += 3; return DateTime.MinValue.AddDays(days); }

        TimeSpan Time(int scale)
        {
            int n = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
            long v = 0;
            for (int i = 0; i < n; i++) v |= (long)b[Pos + i] << (8 * i);
            Pos += n;
            for (int i = scale; i < 7; i++) v *= 10;
            return new TimeSpan(v);
        }

        decimal Decimal(int len, byte scale)
        {
            byte sign = Byte();
            var mag = Bytes(len - 1).Concat(new byte[] { 0 }).ToArray();
            var bi = new BigInteger(mag);
            decimal d = (decimal)bi / (decimal)BigInteger.Pow(10, scale);
            return sign == 1 ? d : -d;
        }
    }

    /// <summary>Builds TDS response tokens (LOGINACK, ENVCHANGE, COLMETADATA, ROW, DONE, ERROR, RETURNSTATUS, RETURNVALUE).</summary>
    sealed class TdsWriter
    {
        public readonly MemoryStream Ms = new MemoryStream();
        readonly BinaryWriter w;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        public TdsWriter() { w = new BinaryWriter(Ms, Encoding.Unicode); }
        public void Byte(int v) => w.Write((byte)v);
        public void UShort(int v) => w.Write((ushort)v);
        public void Int(int v) => w.Write(v);
        public void Long(long v) => w.Write(v);
        public void Bytes(byte[] v) => w.Write(v);
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>A token with a 2-byte length prefix.</summary>
        public void Token(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            Byte(token); UShort((int)inner.Ms.Length); Bytes(inner.Ms.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue) => Token(0xE3, x => { x.Byte(type); x.BVarChar(newValue); x.BVarChar(oldValue); });
        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, x => { x.Byte(type); x.Byte(newValue.Length); x.Bytes(newValue); x.Byte(oldValue.Length); x.Bytes(oldValue); });

        public void Done(byte token, int status, int curCmd, long count) { Byte(token); UShort(status); UShort(curCmd); Long(count); }

        public void Message(bool error, int number, string msg, int cls, int state, string proc, int line) => Token(error ? (byte)0xAA : (byte)0xAB, x =>
        {
            // The server name is always localhost here, where SQL Server sends its own instance
            // name.
            x.Int(number); x.Byte(state); x.Byte(cls); x.UsVarChar(msg.Length > 4000 ? msg.Substring(0, 4000) : msg); x.BVarChar("localhost"); x.BVarChar(proc ?? ""); x.Int(line);
        });

        public void ColMetadata(ResultSet rs)
        {
            Byte(0x81); UShort(rs.Names.Count);
            for (int i = 0; i < rs.Names.Count; i++)
            {
                // Every column is flagged nullable with updatability unknown, whatever its
                // declaration. SQL Server reports each column's real nullability.
                Int(0); UShort(0x0001 | 0x0008);
                TypeInfo(rs.Types[i]);
                BVarChar(rs.Names[i].Length > 128 ? rs.Names[i].Substring(0, 128) : rs.Names[i]);
            }
        }

        public void Row(ResultSet rs, object[] row)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++) Value(rs.Types[i], row[i]);
        }

        static bool Plp(SqlType t) => t.IsMax || t.Name == "ntext" || t.Name == "text" || t.Name == "xml" || t.Name == "image" || (t.IsString && t.Length > 4000) || (t.IsBinary && t.Length > 8000);

        public void TypeInfo(SqlType t)
        {
            switch (t.Name)
            {
                case "int": Byte(0x26); Byte(4); break;
                case "bigint": Byte(0x26); Byte(8); break;
                case "smallint": Byte(0x26); Byte(2); break;
                case "tinyint": Byte(0x26); Byte(1); break;
                case "bit": Byte(0x68); Byte(1); break;
                case "uniqueidentifier": Byte(0x24); Byte(16); break;
                // smalldatetime is sent as an 8-byte datetime, so clients see datetime. SQL Server
                // sends smalldatetime as a 4-byte value.
                case "datetime": case "smalldatetime": Byte(0x6F); Byte(8); break;
                case "date": Byte(0x28); break;
                case "datetime2": Byte(0x2A); Byte(t.Scale); break;
                case "time": Byte(0x29); Byte(t.Scale); break;
                // The 17-byte maximum is declared whatever the precision. SQL Server sizes decimal
                // values by precision, using 5, 9, 13 or 17 bytes.
                case "decimal": case "numeric": Byte(t.Name == "decimal" ? 0x6A : 0x6C); Byte(17); Byte(t.Precision); Byte(t.Scale); break;
                // smallmoney is likewise sent as 8-byte money, where SQL Server sends it as a
                // 4-byte value.
                case "money": case "smallmoney": Byte(0x6E); Byte(8); break;
                case "float": Byte(0x6D); Byte(8); break;
                case "real": Byte(0x6D); Byte(4); break;
                case "sql_variant": Byte(0x62); Int(8009); break;
                // Every binary type goes out as varbinary and every other type reaching here as
                // nvarchar with the fixed collation, with text, ntext, xml and image sent as max
                // types. SQL Server sends varchar, char, binary and those legacy types with their
                // own type codes and the column's collation.
                default:
                    if (t.IsBinary) { Byte(0xA5); UShort(Plp(t) ? 0xFFFF : Math.Max(1, t.Length)); }
                    else { Byte(0xE7); UShort(Plp(t) ? 0xFFFF : Math.Max(1, t.Length) * 2); Bytes(Collation); }
                    break;
            }
        }

        public void Value(SqlType t, object v)
        {
            bool nul = v == null || v is DBNull;
            switch (t.Name)
            {
                case "int": case "bigint": case "smallint": case "tinyint":
                    if (nul) { Byte(0); break; }
                    long l = Convert.ToInt64(v);
                    if (t.Name == "int") { Byte(4); Int((int)l); } else if (t.Name == "bigint") { Byte(8); Long(l); } else if (t.Name == "smallint") { Byte(2); UShort((short)l); } else { Byte(1); Byte((byte)l); }
                    break;
                case "bit": if (nul) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(v) ? 1 : 0); } break;
                case "uniqueidentifier": if (nul) Byte(0); else { Byte(16); Bytes(((Guid)v).ToByteArray()); } break;
                case "datetime": case "smalldatetime":
                    if (nul) { Byte(0); break; }
                    Byte(8); DateTime8((DateTime)v);
                    break;
                case "date": if (nul) Byte(0); else { Byte(3); Date3((DateTime)v); } break;
                case "datetime2":
                    if (nul) { Byte(0); break; }
                    Byte(3 + TimeLen(t.Scale)); Time(((DateTime)v).TimeOfDay, t.Scale); Date3((DateTime)v);
                    break;
                case "time": if (nul) Byte(0); else { Byte(TimeLen(t.Scale)); Time((TimeSpan)v, t.Scale); } break;
                case "decimal": case "numeric":
                    if (nul) { Byte(0); break; }
                    Byte(17); DecimalBytes((decimal)v, t.Scale);
                    break;
                case "money": case "smallmoney":
                    if (nul) { Byte(0); break; }
                    long m = (long)Math.Round((decimal)v * 10000m);
                    Byte(8); Int((int)(m >> 32)); Int((int)(m & 0xFFFFFFFF));
                    break;
                case "float": if (nul) Byte(0); else { Byte(8); w.Write(Convert.ToDouble(v)); } break;
                case "real": if (nul) Byte(0); else { Byte(4); w.Write(Convert.ToSingle(v)); } break;
                case "sql_variant": Variant(nul ? null : v); break;
                default:
                    byte[] data = nul ? null : t.IsBinary ? (byte[])v : Encoding.Unicode.GetBytes((string)v);
                    if (Plp(t))
                    {
                        if (data == null) { Long(-1); break; }
                        Long(data.Length);
                        if (data.Length > 0) { Int(data.Length); Bytes(data); }
                        Int(0);
                    }
                    else if (data == null) UShort(0xFFFF);
                    else { UShort(data.Length); Bytes(data); }
                    break;
            }
        }

        void DateTime8(DateTime d)
        {
            int days = (d.Date - Base1900).Days;
            long ticks = (long)Math.Round(d.TimeOfDay.Ticks / 10000.0 * 0.3);
            if (ticks >= 25920000) { days++; ticks = 0; }
            Int(days); Int((int)ticks);
        }

        void Date3(DateTime d) { int days = (d.Date - DateTime.MinValue).Days; Byte(days & 0xFF); Byte((days >> 8) & 0xFF); Byte((days >> 16) & 0xFF); }
        static int TimeLen(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
        void Time(TimeSpan t, int scale)
        {
            long v = t.Ticks;
            for (int i = scale; i < 7; i++) v /= 10;
            for (int i = 0; i < TimeLen(scale); i++) Byte((int)((v >> (8 * i)) & 0xFF));
        }

        void DecimalBytes(decimal d, int scale)
        {
            Byte(d >= 0 ? 1 : 0);
            var bi = BigInteger.Parse(Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, scale)).ToString("0", CultureInfo.InvariantCulture));
            var mag = bi.ToByteArray();
            var buf = new byte[16];
            Buffer.BlockCopy(mag, 0, buf, 0, Math.Min(16, mag.Length));
            Bytes(buf);
        }

        void Variant(object v)
        {
            if (v == null) { Int(0); return; }
            var d = new TdsWriter();
            byte type; byte[] props = new byte[0];
            switch (v)
            {
                case int i: type = 0x38; d.Int(i); break;
                case long l: type = 0x7F; d.Long(l); break;
                case short s: type = 0x34; d.UShort(s); break;
                case byte b: type = 0x30; d.Byte(b); break;
                case bool b: type = 0x32; d.Byte(b ? 1 : 0); break;
                case double f: type = 0x3E; d.w.Write(f); break;
                case float f: type = 0x3B; d.w.Write(f); break;
                case Guid g: type = 0x24; d.Bytes(g.ToByteArray()); break;
                // A DateTime always becomes a datetime base type, rounded to 1/300 second by
                // DateTime8, even where SQL Server would keep datetime2 precision.
                case DateTime dt: type = 0x3D; d.DateTime8(dt); break;
                // Decimals are sent as numeric(38,4), so digits past the fourth decimal place are
                // rounded off. SQL Server keeps the variant's own precision and scale.
                case decimal m: type = 0x6C; props = new byte[] { 38, 4 }; d.DecimalBytes(m, 4); break;
                case byte[] bytes: type = 0xA5; props = new byte[] { 0x40, 0x1F }; d.Bytes(bytes); break;
                // Any other value, a TimeSpan for example, is sent as its text with nvarchar as
                // the base type, where SQL Server would keep the value's own base type.
                default: type = 0xE7; props = Collation.Concat(new byte[] { 0x40, 0x1F }).ToArray(); d.Bytes(Encoding.Unicode.GetBytes(SqlType.ToText(v))); break;
            }
            var data = d.Ms.ToArray();
            Int(2 + props.Length + data.Length); Byte(type); Byte(props.Length); Bytes(props); Bytes(data);
        }
    }
}
