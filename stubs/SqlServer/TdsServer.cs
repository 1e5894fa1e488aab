// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
    public sealed class NewIdFunction : SqliteFunction
    {
        /// <summary>
        /// Returns the GUID as upper-case text, not as a uniqueidentifier value as SQL Server's
        /// NEWID does.
        /// </summary>
        public override object Invoke(object[] args) => Guid.NewGuid().ToString("D").ToUpperInvariant();
    }

    /// <summary>MLString (a CLR type on SQL Server) kept as its stored XML form &lt;MLString&gt;&lt;v l="ru"&gt;text&lt;/v&gt;...&lt;/MLString&gt;:
    /// mls_get(value, lang, defaultLang) = the language's text, else the default language's, else the first.</summary>
    [SqliteFunction(Name = "mls_get", Arguments = 3, FuncType = FunctionType.Scalar)]
    public sealed class MLStringGet : SqliteFunction
    {
        internal static XElement Parse(object v)
        {
            if (v == null || v is DBNull) return new XElement("MLString");
            try { return XElement.Parse(SqlType.ToText(v)); } catch (System.Xml.XmlException) { return new XElement("MLString", new XElement("v", new XAttribute("l", ""), SqlType.ToText(v))); }
        }

        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull) return DBNull.Value;
            var vs = Parse(args[0]).Elements("v").ToList();
            Func<object, XElement> lang = l => vs.FirstOrDefault(v => string.Equals((string)v.Attribute("l"), l as string, StringComparison.OrdinalIgnoreCase));
            var e = lang(args[1]) ?? lang(args[2]) ?? vs.FirstOrDefault();
            return e == null ? (object)DBNull.Value : e.Value;
        }
    }

    /// <summary>mls_set(value, lang, text) = MLString::SetNewValue: the stored form with that language's text set (null value: a new one).</summary>
    [SqliteFunction(Name = "mls_set", Arguments = 3, FuncType = FunctionType.Scalar)]
    public sealed class MLStringSet : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            var x = MLStringGet.Parse(args[0]);
            string lang = SqlType.ToText(args[1]);
            var e = x.Elements("v").FirstOrDefault(v => string.Equals((string)v.Attribute("l"), lang, StringComparison.OrdinalIgnoreCase));
            if (args[2] == null || args[2] is DBNull) e?.Remove();
            else if (e == null) x.Add(new XElement("v", new XAttribute("l", lang), SqlType.ToText(args[2])));
            else e.Value = SqlType.ToText(args[2]);
            return x.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>Case-insensitive comparison of any letters, as SQL Server's CI collations do (SQLite's own NOCASE and LIKE
    /// fold ASCII only): replaces the NOCASE collation (ASCII order kept) and like(pattern, text[, escape]) (% and _).</summary>
    [SqliteFunction(Name = "NOCASE", FuncType = FunctionType.Collation)]
    public sealed class NoCaseCollation : SqliteFunction
    {
        /// <summary>
        /// Orders by the lower-cased UTF-16 code units one by one, while SQL Server's CI collations
        /// sort linguistically, so ORDER BY and range comparisons on accented or mixed text can
        /// give another order.
        /// </summary>
        public override int Compare(string a, string b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                int d = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[i]));
                if (d != 0) return d;
            }
            return a.Length.CompareTo(b.Length);
        }
    }

    [SqliteFunction(Name = "like", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class LikeFunction : SqliteFunction
    {
        /// <summary>
        /// Only % and _ are wildcards here. '[' is matched literally, unlike SQL Server LIKE, where
        /// [a-z] and [^...] match character sets.
        /// </summary>
        public override object Invoke(object[] args)
        {
            if (args.Any(a => a == null || a is DBNull)) return DBNull.Value;
            string p = SqlType.ToText(args[0]), esc = args.Length > 2 ? SqlType.ToText(args[2]) : "";
            var rx = new StringBuilder("^");
            for (int i = 0; i < p.Length; i++)
            {
                if (esc.Length == 1 && p[i] == esc[0] && i + 1 < p.Length) rx.Append(Regex.Escape(p[++i].ToString()));
                else rx.Append(p[i] == '%' ? ".*" : p[i] == '_' ? "." : Regex.Escape(p[i].ToString()));
            }
            return Regex.IsMatch(SqlType.ToText(args[1]), rx.Append('$').ToString(),
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant) ? 1L : 0L;
        }
    }

    /// <summary>reverse(s): T-SQL REVERSE.</summary>
    [SqliteFunction(Name = "reverse", Arguments = 1, FuncType = FunctionType.Scalar)]
    public sealed class ReverseFunction : SqliteFunction
    {
        public override object Invoke(object[] args) => args[0] is string s ? new string(s.Reverse().ToArray()) : args[0];
    }

    /// <summary>Listens on 127.0.0.1 and serves TDS 7.4 (as Mono's System.Data.SqlClient speaks it); one thread per
    /// connection; each database is the SQLite file &lt;dataFolder&gt;/&lt;name&gt;.sqlite.</summary>
    public class TdsServer : IDisposable
    {
        readonly int requestedPort;
        readonly string dataFolder;
        TcpListener listener;
        Thread acceptThread;
        volatile bool stopping;
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly object dbLock = new object();

        /// <summary>Where to write a line per failing statement (null: silent).</summary>
        public TextWriter Log { get; set; }
        public int Port { get; private set; }
        /// <summary>Trace every request (also set by the environment variable SQLSTANDIN_TRACE=1).</summary>
        public bool Verbose { get; set; } = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";
        public string DataFolder => dataFolder;

        static TdsServer() { foreach (var f in new[] { typeof(NewIdFunction), typeof(MLStringGet), typeof(MLStringSet), typeof(NoCaseCollation), typeof(LikeFunction), typeof(ReverseFunction) }) SqliteFunction.RegisterFunction(f); }

        public TdsServer(int port, string dataFolder)
        {
            requestedPort = port;
            this.dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.dataFolder);
            if (DatabasePath("master") == null) CreateDatabase("master", "sa");
        }

        public void Start()
        {
            // Binds to the loopback address only, unlike SQL Server, which listens on its
            // configured addresses.
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TDS accept" };
            acceptThread.Start();
        }

        void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { if (stopping) return; continue; }
                lock (clients) clients.Add(c);
                new Thread(() =>
                {
                    try { new TdsConnection(this, c).Run(); }
                    finally { lock (clients) clients.Remove(c); }
                }) { IsBackground = true, Name = "TDS connection" }.Start();
            }
        }

        public void Dispose()
        {
            stopping = true;
            try { listener?.Stop(); } catch (Exception) { }
            lock (clients) { foreach (var c in clients) try { c.Close(); } catch (Exception) { } clients.Clear(); }
        }

        internal void Trace(string line) { var l = Log; if (l != null) lock (l) l.WriteLine(line); }

        // ---- databases as files ----

        internal string DatabasePath(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            return Directory.GetFiles(dataFolder, "*.sqlite").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        internal List<string> DatabaseNames() =>
            Directory.GetFiles(dataFolder, "*.sqlite").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n == "master" ? "" : n).ToList();

        internal void CreateDatabase(string name, string owner)
        {
            lock (dbLock)
            {
                if (DatabasePath(name) != null) throw new TsqlException(1801, "Database '" + name + "' already exists. Choose a different database name.");
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new TsqlException(102, "Incorrect syntax near '" + name + "'.", 15);
                using (OpenSqlite(Path.Combine(dataFolder, name + ".sqlite"))) { }
                DatabaseInfo(name, owner, "0");
            }
        }

        /// <summary>A database's owner login and TRUSTWORTHY flag ("0"/"1"), kept in the file &lt;name&gt;.sqlite-info beside it
        /// (sa and 0 when there is none); the values given are stored first.</summary>
        internal string[] DatabaseInfo(string name, string owner = null, string trustworthy = null)
        {
            lock (dbLock)
            {
                var path = DatabasePath(name);
                var info = path != null && File.Exists(path + "-info") ? File.ReadAllLines(path + "-info") : new[] { "sa", "0" };
                if (owner == null && trustworthy == null) return info;
                if (path == null) throw new TsqlException(5011, "User does not have permission to alter database '" + name + "', the database does not exist, or the database is not in a state that allows access checks.", 14);
                File.WriteAllLines(path + "-info", info = new[] { owner ?? info[0], trustworthy ?? info[1] });
                return info;
            }
        }

        internal bool DropDatabase(string name)
        {
            lock (dbLock)
            {
                var path = DatabasePath(name);
                if (path == null) return false;
                foreach (var f in new[] { path, path + "-wal", path + "-shm", path + "-journal", path + "-info" }) if (File.Exists(f)) File.Delete(f);
                return true;
            }
        }

        internal void CopyDatabase(string name, string file, bool backup)
        {
            lock (dbLock)
            {
                var path = DatabasePath(name);
                if (backup)
                {
                    if (path == null) throw new TsqlException(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                    using (var c = OpenSqlite(path)) using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA wal_checkpoint(FULL)"; cmd.ExecuteNonQuery(); }
                    // BACKUP here writes a plain copy of the SQLite file, not a SQL Server backup
                    // set. RESTORE accepts only such a copy.
                    File.Copy(path, file, true);
                }
                else
                {
                    if (!File.Exists(file)) throw new TsqlException(3201, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
                    path = path ?? Path.Combine(dataFolder, name + ".sqlite");
                    foreach (var f in new[] { path + "-wal", path + "-shm" }) if (File.Exists(f)) File.Delete(f);
                    File.Copy(file, path, true);
                }
            }
        }

        /// <summary>Opens a database file with the settings every connection uses (WAL, busy timeout, no FK enforcement)
        /// and the tables that hold procedures and identity column types.</summary>
        internal static SqliteConnection OpenSqlite(string path)
        {
            var c = new SqliteConnection("Data Source=" + path + ";Version=3;Pooling=False;Default Timeout=30;Journal Mode=WAL;Synchronous=Normal");
            c.Open();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout = 30000; PRAGMA foreign_keys = OFF; "
                    + "CREATE TABLE IF NOT EXISTS __proc (name TEXT PRIMARY KEY COLLATE NOCASE, type TEXT, text TEXT); "
                    + "CREATE TABLE IF NOT EXISTS __identity (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT, PRIMARY KEY (tbl, col));";
                cmd.ExecuteNonQuery();
            }
            return c;
        }
    }

    /// <summary>One client connection: TDS packets in and out, and the dispatch of requests to a Session.</summary>
    sealed class TdsConnection : ISink
    {
        readonly TdsServer server;
        readonly TcpClient client;
        readonly NetworkStream stream;
        Session session;
        TdsWriter w;
        bool rpc;
        int packetSize = 4096;
        static int spidSeq = 50;
        readonly int spid = Interlocked.Increment(ref spidSeq);

        public TdsConnection(TdsServer server, TcpClient client)
        {
            this.server = server; this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int status;
                    var type = ReadMessage(out status, out var payload);
                    if (type < 0) break;
                    if (server.Verbose) server.Trace("spid " + spid + " <- type 0x" + type.ToString("X2") + " status " + status + " " + payload.Length + " bytes");
                    w = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: if (!Login(payload)) { Send(); return; } break;
                        case 0x01: case 0x03: case 0x0E:
                            if ((status & 0x18) != 0 && session != null) { try { session.Reset(); } catch (TsqlException e) { Error(e); } }
                            if (type == 0x01) Batch(payload); else if (type == 0x03) Rpc(payload); else TransactionManager(payload);
                            break;
                        // Answers an attention with DONE_ATTN without cancelling anything, since
                        // each request has already run to completion before its reply is sent.
                        case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                        default: Error(new TsqlException(50000, "Unsupported TDS packet type " + type + ".")); w.Done(0xFD, 0x02, 0, 0); break;
                    }
                    Send();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            catch (Exception e) { server.Trace("connection failed: " + e); }
            finally
            {
                try { session?.Dispose(); } catch (Exception) { }
                try { client.Close(); } catch (Exception) { }
            }
        }

        int ReadMessage(out int firstStatus, out byte[] payload)
        {
            var ms = new MemoryStream();
            var header = new byte[8];
            int type = -1;
            firstStatus = 0;
            payload = null;
            bool first = true;
            while (true)
            {
                if (!ReadFully(header, 8)) return -1;
                int len = header[2] << 8 | header[3];
                var body = new byte[len - 8];
                if (!ReadFully(body, body.Length)) return -1;
                ms.Write(body, 0, body.Length);
                if (first) { type = header[0]; firstStatus = header[1]; first = false; }
                if ((header[1] & 0x01) != 0) break;
            }
            payload = ms.ToArray();
            return type;
        }

        bool ReadFully(byte[] buf, int n)
        {
            int off = 0;
            while (off < n) { int r = stream.Read(buf, off, n - off); if (r <= 0) return false; off += r; }
            return true;
        }

        void Send()
        {
            var data = w.Ms.ToArray();
            int max = packetSize - 8, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                var pkt = new byte[n + 8];
                pkt[0] = 0x04; pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid; pkt[6] = id++;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                stream.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
        }

        void Prelogin()
        {
            // VERSION 13.0.4001, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS off
            var opts = new List<Tuple<byte, byte[]>>
            {
                Tuple.Create((byte)0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                Tuple.Create((byte)1, new byte[] { 2 }),
                Tuple.Create((byte)2, new byte[] { 0 }),
                Tuple.Create((byte)3, new byte[0]),
                Tuple.Create((byte)4, new byte[] { 0 }),
            };
            int offset = opts.Count * 5 + 1;
            foreach (var o in opts) { w.Byte(o.Item1); w.Byte(offset >> 8); w.Byte(offset); w.Byte(o.Item2.Length >> 8); w.Byte(o.Item2.Length); offset += o.Item2.Length; }
            w.Byte(0xFF);
            foreach (var o in opts) w.Bytes(o.Item2);
        }

        bool Login(byte[] p)
        {
            var r = new TdsReader(p);
            int requested = BitConverter.ToInt32(p, 8);
            if (requested >= 512 && requested <= 32767) packetSize = requested;
            byte flags3 = p[27];
            Func<int, string> field = at => { int ib = BitConverter.ToUInt16(p, at), cch = BitConverter.ToUInt16(p, at + 2); return cch == 0 ? "" : Encoding.Unicode.GetString(p, ib, cch * 2); };
            string database = field(68);
            if (string.IsNullOrEmpty(database)) database = "master";
            // Accepts any login name without checking a password or permissions, unlike SQL
            // Server, which rejects bad credentials with error 18456.
            try { session = new Session(server, database) { Sink = this, Login = field(40) }; }
            catch (TsqlException)
            {
                w.Message(true, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11, 1, "", 1);
                w.Message(true, 18456, "Login failed for user '" + field(40) + "'.", 14, 1, "", 1);
                w.Done(0xFD, 0x02, 0, 0);
                return false;
            }
            w.EnvChange(1, session.Database, "master");
            w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.Token(0xAD, x =>
            {
                x.Byte(1); x.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                x.BVarChar("Microsoft SQL Server"); x.Bytes(new byte[] { 13, 0, 0x0F, 0xA1 });
            });
            w.EnvChange(4, packetSize.ToString(), "4096");
            if ((flags3 & 0x10) != 0) { w.Byte(0xAE); w.Byte(0xFF); } // FEATUREEXTACK: no features acknowledged
            w.Done(0xFD, 0, 0, 0);
            return true;
        }

        void Batch(byte[] p)
        {
            rpc = false;
            var r = new TdsReader(p);
            r.SkipAllHeaders();
            string sql = Encoding.Unicode.GetString(p, r.Pos, p.Length - r.Pos);
            int status = 0;
            try { session.ExecuteBatch(sql); }
            catch (TsqlException e) { Error(e); status = 0x02; }
            catch (Exception e) { server.Trace("internal error: " + e); Error(new TsqlException(50000, "SQL Server stand-in internal error: " + e.Message)); status = 0x02; }
            w.Done(0xFD, status, 0, 0);
        }

        void Rpc(byte[] p)
        {
            rpc = true;
            var r = new TdsReader(p);
            r.SkipAllHeaders();
            while (r.More)
            {
                int nameLen = r.UShort();
                string name = nameLen == 0xFFFF ? ProcName(r.UShort()) : r.Chars(nameLen);
                // The RPC option flags are read and ignored, unlike SQL Server, which applies
                // them.
                r.UShort(); // option flags
                var ps = new List<RpcParam>();
                int status = 0;
                try
                {
                    while (r.More && p[r.Pos] != 0xFF && p[r.Pos] != 0xFE && p[r.Pos] != 0x80)
                    {
                        string pname = r.BVarChar();
                        byte pstatus = r.Byte();
                        SqlType type;
                        object v = r.TypedValue(out type);
                        ps.Add(new RpcParam { Name = pname, Type = type, Value = SqlType.ToStorage(v), Output = (pstatus & 1) != 0 });
                    }
                    int ret = session.ExecuteRpc(name, ps);
                    w.Byte(0x79); w.Int(ret);
                    for (int i = 0; i < ps.Count; i++)
                        if (ps[i].Output)
                        {
                            w.Byte(0xAC); w.UShort(i); w.BVarChar(ps[i].Name ?? ""); w.Byte(1); w.Int(0); w.UShort(0x0001);
                            var t = ps[i].Type ?? SqlType.NVarChar(-1);
                            w.TypeInfo(t); w.Value(t, t.FromStorage(ps[i].Value));
                        }
                }
                catch (TsqlException e) { Error(e); status = 0x02; }
                catch (Exception e) { server.Trace("internal error: " + e); Error(new TsqlException(50000, "SQL Server stand-in internal error: " + e.Message)); status = 0x02; }
                bool more = r.More;
                if (more) r.Byte(); // batch separator
                w.Done(0xFE, status | (more && r.More ? 0x01 : 0), 0xE0, 0);
                if (status != 0) break;
            }
        }

        static string ProcName(int id)
        {
            switch (id)
            {
                case 10: return "sp_executesql";
                case 1: return "sp_cursor";
                case 11: return "sp_prepare";
                case 12: return "sp_execute";
                case 13: return "sp_prepexec";
                case 15: return "sp_unprepare";
                // Procedure ids other than these become a placeholder name rather than the
                // procedure SQL Server maps them to.
                default: return "sp_#" + id;
            }
        }

        void TransactionManager(byte[] p)
        {
            var r = new TdsReader(p);
            r.SkipAllHeaders();
            int request = r.UShort();
            int status = 0;
            try
            {
                switch (request)
                {
                    case 5: session.BeginTran(); break;                     // TM_BEGIN_XACT
                    case 7: session.CommitTran(); break;                    // TM_COMMIT_XACT
                    case 8: session.RollbackTran(); break;                  // TM_ROLLBACK_XACT
                    // TM_SAVE_XACT is accepted but sets no savepoint, unlike SQL Server.
                    case 9: break;                                          // TM_SAVE_XACT
                    default: throw new TsqlException(50000, "Distributed transactions are not supported by the SQL Server stand-in.");
                }
            }
            catch (TsqlException e) { Error(e); status = 0x02; }
            w.Done(0xFD, status, 0, 0);
        }

        void Error(TsqlException e) => w.Message(true, e.Number, e.Message, e.Class, e.State, "", 1);

        // ---- ISink ----

        public void Result(ResultSet rs)
        {
            for (int i = 0; i < rs.Names.Count; i++) if (NoName(rs.Names[i]) && !(rs.Aliased != null && i < rs.Aliased.Count && rs.Aliased[i])) rs.Names[i] = "";
            w.ColMetadata(rs);
            foreach (var row in rs.Rows) w.Row(rs, row);
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, 0x01 | 0x10, 0xC1, rs.Rows.Count);
        }

        /// <summary>SQLite names an unaliased expression by its text; SQL Server leaves it unnamed.</summary>
        static bool NoName(string n) => n.Length == 0 || n.IndexOfAny(new[] { '(', ')', ' ', '+', '-', '*', '/', '\'', '|', ',', '@' }) >= 0 || char.IsDigit(n[0]);

        public void Count(long n) => w.Done(rpc ? (byte)0xFF : (byte)0xFD, 0x01 | 0x10, 0xC3, n);
        public void EnvDatabase(string oldDb, string newDb) => w.EnvChange(1, newDb, oldDb ?? "");
        public void EnvTran(byte type, long newId, long oldId) =>
            w.EnvChangeBytes(type, type == 8 ? BitConverter.GetBytes(newId) : new byte[0], type == 8 ? new byte[0] : BitConverter.GetBytes(oldId));
        public void Info(string msg) => w.Message(false, 0, msg, 0, 1, "", 1);
    }
}
