// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>Where the executor sends what the client sees (the TDS layer implements it).</summary>
    public interface ISink
    {
        void Result(ResultSet rs);
        void Count(long n);                                 // a DML statement finished with n rows
        void EnvDatabase(string oldDb, string newDb);
        void EnvTran(byte type, long newId, long oldId);    // 8 begin, 9 commit, 10 rollback
        void Info(string msg);
    }

    public sealed class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<SqlType> Types = new List<SqlType>();
        public List<object[]> Rows = new List<object[]>();   // CLR values (or DBNull)
        public List<bool> Aliased;                           // select items named by AS (their names are kept as they are)
        public void Add(string spec) { int k = spec.IndexOf(':'); Names.Add(spec.Substring(0, k)); Types.Add(SqlType.Parse(spec.Substring(k + 1))); }
        public void Convert() { foreach (var r in Rows) for (int i = 0; i < r.Length; i++) r[i] = Types[i].FromStorage(SqlType.ToStorage(r[i])); }
    }

    public sealed class Variable { public SqlType Type; public object Value = DBNull.Value; }
    public sealed class RpcParam { public string Name; public SqlType Type; public object Value; public bool Output; }

    sealed class Scope
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> TableVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    sealed class ReturnSignal : Exception { public int Status; public ReturnSignal(int s) { Status = s; } }
    sealed class LoopSignal : Exception { public bool Break; public LoopSignal(bool b) { Break = b; } }

    /// <summary>One client connection's state (database, transaction, variables) and the T-SQL executor over SQLite.</summary>
    public sealed partial class Session : ITranslateContext, IDisposable
    {
        readonly TdsServer server;
        SqliteConnection db;
        Scope scope = new Scope();
        long rowCount;
        int tvCounter, procDepth;
        static long tranSeq;
        readonly Dictionary<string, Dictionary<string, SqlType>> typeCache = new Dictionary<string, Dictionary<string, SqlType>>(StringComparer.OrdinalIgnoreCase);

        public string Database { get; private set; }
        public string LoginDatabase, Login = "sa";
        public ISink Sink;
        public int TranCount;
        public long TranId;
        public byte[] ContextInfo;

        public Session(TdsServer server, string database)
        {
            this.server = server;
            LoginDatabase = database;
            Use(database, false);
        }

        public void Dispose() { db?.Dispose(); db = null; }

        // ---------------- entry points used by the TDS layer ----------------

        public void ExecuteBatch(string sql)
        {
            var saved = scope;
            scope = new Scope();
            try { RunAll(Parser.Parse(Lexer.Lex(sql))); }
            catch (ReturnSignal) { }
            finally { DropScope(scope); scope = saved; }
        }

        /// <summary>RPC: sp_executesql or a procedure by name. Returns the return status; output values are written back into ps.</summary>
        public int ExecuteRpc(string name, List<RpcParam> ps)
        {
            string n = name.Replace("[", "").Replace("]", "");
            if (n.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
            if (n.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in ps.Skip(2)) vars[p.Name] = new Variable { Type = p.Type, Value = p.Value ?? DBNull.Value };
                RunText(SqlType.ToText(ps[0].Value), vars);
                foreach (var p in ps.Skip(2).Where(p => p.Output)) p.Value = vars[p.Name].Value;
                return 0;
            }
            var args = ps.Select((p, i) => new Arg { Name = string.IsNullOrEmpty(p.Name) ? null : p.Name, Value = p.Value, Type = p.Type, Output = p.Output }).ToList();
            int status = Call(n, args);
            for (int i = 0; i < ps.Count; i++) if (ps[i].Output) ps[i].Value = args[i].Value;
            return status;
        }

        public void BeginTran()
        {
            // The first BEGIN TRAN runs SQLite's BEGIN IMMEDIATE, which takes the write lock for
            // the whole database file at once. Another connection cannot start a write until
            // COMMIT or ROLLBACK; MapError turns "database is locked" into 1222. SQL Server,
            // unlike this stub, locks rows and pages as they are touched.
            if (TranCount == 0) { Exec("BEGIN IMMEDIATE"); TranId = Interlocked.Increment(ref tranSeq); Sink?.EnvTran(8, TranId, 0); }
            TranCount++;
        }

        public void CommitTran()
        {
            if (TranCount == 0) throw new TsqlException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--TranCount == 0) { Exec("COMMIT"); Sink?.EnvTran(9, 0, TranId); }
        }

        public void RollbackTran()
        {
            if (TranCount == 0) throw new TsqlException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            try { Exec("ROLLBACK"); } catch (TsqlException) { }
            Sink?.EnvTran(10, 0, TranId);
        }

        /// <summary>sp_reset_connection: back to the login database, no transaction, no temp tables, no context info.</summary>
        public void Reset()
        {
            if (TranCount > 0) { TranCount = 0; try { Exec("ROLLBACK"); } catch (TsqlException) { } }
            ContextInfo = null;
            scope = new Scope();
            db?.Dispose(); db = null;
            string old = Database;
            Use(LoginDatabase, false);
            if (!string.Equals(old, Database, StringComparison.OrdinalIgnoreCase)) Sink?.EnvDatabase(old, Database);
        }

        // ---------------- statements ----------------

        void RunText(string sql, Dictionary<string, Variable> vars)
        {
            var saved = scope;
            scope = new Scope();
            foreach (var kv in vars) scope.Vars[kv.Key] = kv.Value;
            procDepth++;
            try { RunAll(Parser.Parse(Lexer.Lex(sql))); }
            catch (ReturnSignal) { }
            finally { procDepth--; DropScope(scope); scope = saved; }
        }

        void RunAll(List<Stmt> list) { foreach (var s in list) Run(s); }

        void Run(Stmt s)
        {
            if (s is BlockStmt b) RunAll(b.Body);
            else if (s is IfStmt i) { if (Cond(i.Cond)) Run(i.Then); else if (i.Else != null) Run(i.Else); }
            else if (s is WhileStmt w)
            {
                for (int guard = 0; Cond(w.Cond); guard++)
                {
                    // In this stub a WHILE loop stops with error 50000 once it has run more than a
                    // million times. SQL Server sets no limit on iterations.
                    if (guard > 1000000) throw new TsqlException(50000, "WHILE loop runs away.");
                    try { Run(w.Body); } catch (LoopSignal l) { if (l.Break) break; }
                }
            }
            else if (s is TryStmt tr)
            {
                try { Run(tr.Try); }
                catch (TsqlException e)
                {
                    scope.Vars["@__error_message"] = new Variable { Type = SqlType.NVarChar(-1), Value = e.Message };
                    scope.Vars["@__error_number"] = new Variable { Type = SqlType.Int, Value = (long)e.Number };
                    Run(tr.Catch);
                }
            }
            else
            {
                var st = (SimpleStmt)s;
                try { Simple(st); }
                catch (SqliteException e) { throw MapError(e, st); }
                catch (TsqlException e) { server.Trace("error " + e.Number + ": " + e.Message + "\n  in: " + st); throw; }
            }
        }

        TsqlException MapError(SqliteException e, SimpleStmt st)
        {
            string m = e.Message.Split('\n').Last().Trim();
            server.Trace("sqlite: " + m + "\n  in: " + st);
            Func<string, string> after = p => m.Substring(m.IndexOf(p, StringComparison.Ordinal) + p.Length).Trim();
            if (m.Contains("no such table:")) return new TsqlException(208, "Invalid object name '" + after("no such table:").Replace("main.", "") + "'.");
            if (m.Contains("no such column:")) return new TsqlException(207, "Invalid column name '" + after("no such column:").Split('.').Last() + "'.");
            if (m.Contains("already exists")) return new TsqlException(2714, "There is already an object named '" + m.Replace("table ", "").Replace("index ", "").Replace(" already exists", "").Trim('"') + "' in the database.");
            if (m.Contains("UNIQUE constraint failed")) return new TsqlException(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key (" + after("failed:") + ").", 14);
            if (m.Contains("NOT NULL constraint failed"))
            {
                var tc = after("failed:").Split('.');
                return new TsqlException(515, "Cannot insert the value NULL into column '" + tc.Last() + "', table '" + Database + ".dbo." + tc.First() + "'; column does not allow nulls. INSERT fails.");
            }
            if (m.Contains("no such function:")) return new TsqlException(195, "'" + after("no such function:") + "' is not a recognized built-in function name.", 15);
            if (m.Contains("syntax error") || m.Contains("incomplete input")) return new TsqlException(102, "Incorrect syntax near '" + (m.Contains("\"") ? m.Split('"')[1] : "") + "'. (" + m + ")", 15);
            if (m.Contains("database is locked")) return new TsqlException(1222, "Lock request time out period exceeded.");
            return new TsqlException(50000, m);
        }

        void Simple(SimpleStmt s)
        {
            var t = s.Head == "CREATE" || s.Head == "DROP" ? s.T : Synonyms(s.T);
            var tr = new Translator(this);
            switch (s.Head)
            {
                case "SELECT": Select(t, tr); return;
                case "INSERT": case "UPDATE": case "DELETE": Dml(t, tr); return;
                case "WITH":
                    int k = 1; while (k < t.Count && !(t[k].Is("SELECT") || t[k].Is("INSERT") || t[k].Is("UPDATE") || t[k].Is("DELETE"))) k = t[k].IsOp("(") ? Translator.Close(t, k) + 1 : k + 1;
                    if (k < t.Count && t[k].Is("SELECT")) Send(Query(tr.Translate(t), tr, null)); else { long n = ExecVars(tr.Translate(t), tr); rowCount = n; Sink?.Count(n); }
                    return;
                case "MERGE": Merge(t, tr); return;
                case "DECLARE": Declare(t, tr); return;
                case "SET": Set(t, tr); return;
                case "EXEC": case "EXECUTE": ExecStatement(t, tr); return;
                case "CREATE": Create(t, tr); return;
                case "ALTER": Alter(t, tr); return;
                case "DROP": Drop(t); return;
                case "TRUNCATE": { int i = 2; string tbl = ObjectName(t, ref i); Exec("DELETE FROM " + Token.Quote(tbl)); Exec("DELETE FROM sqlite_sequence WHERE name = @p0", tbl); return; }
                case "USE": Use(t[1].Text, true); return;
                case "BEGIN": BeginTran(); return;
                case "COMMIT": CommitTran(); return;
                case "ROLLBACK": RollbackTran(); return;
                case "PRINT": Sink?.Info(SqlType.ToText(Eval(t, 1, t.Count, tr))); return;
                case "RAISERROR":
                    {
                        int c = Translator.Close(t, 1);
                        var a = Translator.Split(t, 2, c);
                        string msg = SqlType.ToText(Eval(t, a[0][0], a[0][1], tr));
                        var args = a.Skip(3).Select(r => Eval(t, r[0], r[1], new Translator(this))).ToArray();
                        int ai = 0;
                        // Each %s, %d, %i, %u, %x or %X placeholder, with any flags and width,
                        // takes just the text of the next argument. Width, sign and hex formatting
                        // are therefore dropped, unlike SQL Server's RAISERROR, which applies
                        // them.
                        msg = System.Text.RegularExpressions.Regex.Replace(msg, "%[-+ 0#]*[0-9]*[sdiuxX]", m => ai < args.Length ? SqlType.ToText(args[ai++]) : m.Value);
                        int sev = a.Count > 1 ? (int)SqlType.ToLong(Eval(t, a[1][0], a[1][1], tr)) : 16;
                        if (sev > 10) throw new TsqlException(50000, msg, sev);
                        Sink?.Info(msg);
                        return;
                    }
                case "THROW":
                    {
                        var a = Translator.Split(t, 1, t.Count);
                        // THROW with no arguments raises a new error 50000 that carries only the
                        // message saved by CATCH. SQL Server, unlike this stub, rethrows the
                        // caught error with its own number, severity and state.
                        if (a.Count < 3) throw new TsqlException(50000, (string)scope.Vars.Where(v => v.Key == "@__error_message").Select(v => v.Value.Value).FirstOrDefault() ?? "THROW");
                        throw new TsqlException((int)SqlType.ToLong(Eval(t, a[0][0], a[0][1], tr)), SqlType.ToText(Eval(t, a[1][0], a[1][1], tr)));
                    }
                case "RETURN": throw new ReturnSignal(t.Count > 1 ? (int)SqlType.ToLong(Eval(t, 1, t.Count, tr)) : 0);
                case "BREAK": throw new LoopSignal(true);
                case "CONTINUE": throw new LoopSignal(false);
                case "BACKUP": case "RESTORE": BackupRestore(t, tr); return;
                // In this stub SAVE TRAN sets no savepoint, GRANT/DENY/REVOKE change no
                // permission, DBCC and CHECKPOINT do nothing, and WAITFOR returns at once. In SQL
                // Server each of these has its effect.
                case "SAVE": case "GRANT": case "DENY": case "REVOKE": case "DBCC": case "CHECKPOINT": case "WAITFOR": return; // nothing to do here
                default: throw new TsqlException(102, "Incorrect syntax near '" + t[0] + "'.", 15);
            }
        }

        void Send(ResultSet rs) { rowCount = rs.Rows.Count; Sink?.Result(rs); }

        /// <summary>CREATE SYNONYM s FOR [db.][dbo.]t is kept in __proc (type SN, text t); a statement's names s become t.</summary>
        Dictionary<string, string> synonyms;
        List<Token> Synonyms(List<Token> t)
        {
            if (synonyms == null) synonyms = Rows("SELECT name, text FROM __proc WHERE type = 'SN'").ToDictionary(r => (string)r[0], r => (string)r[1], StringComparer.OrdinalIgnoreCase);
            string target;
            return synonyms.Count == 0 ? t : t.Select(x => x.IsName && synonyms.TryGetValue(x.Text, out target) ? new Token(TK.Quoted, target, x.Space) : x).ToList();
        }

        /// <summary>... CROSS APPLY (SELECT expr AS c, ... FROM ...) alias, where the subquery gives one row (an aggregate, as the
        /// project's queries have it): each c named in the outer query becomes a scalar subquery.</summary>
        static List<Token> CrossApply(List<Token> t)
        {
            int k = Translator.Find(t, 0, t.Count, "CROSS");
            if (k < 0 || !t[k + 1].Is("APPLY") || !t[k + 2].IsOp("(")) return t;
            int c = Translator.Close(t, k + 2), from = Math.Min(SelectListEnd(t, k + 4), c), next = c + (t[c + 1].Is("AS") ? 3 : 2);
            var subs = new Dictionary<string, List<Token>>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in Translator.Split(t, k + 4, from))
            {
                var sub = new List<Token> { new Token(TK.Op, "("), t[k + 3] };
                sub.AddRange(t.GetRange(it[0], it[1] - it[0] - (t[it[1] - 2].Is("AS") ? 2 : 1)));
                sub.AddRange(t.GetRange(from, c - from + 1));
                subs[t[it[1] - 1].Text] = sub;
            }
            var nt = new List<Token>();
            for (int i = 0; i < t.Count; i = i == k ? next : i + 1)
            {
                if (i == k) continue;
                List<Token> sub;
                if (!(t[i].IsName && subs.TryGetValue(t[i].Text, out sub))) { nt.Add(t[i]); continue; }
                if (nt.Count > 1 && nt[nt.Count - 1].IsOp(".")) nt.RemoveRange(nt.Count - 2, 2);
                nt.AddRange(sub);
                if (i + 1 < t.Count && (t[i + 1].IsOp(",") || t[i + 1].Is("FROM"))) { nt.Add(new Token(TK.Word, "AS")); nt.Add(new Token(TK.Quoted, t[i].Text)); }
            }
            return nt;
        }

        bool Cond(List<Token> cond)
        {
            var tr = new Translator(this);
            return SqlType.ToLong(ScalarVars("SELECT CASE WHEN " + tr.Translate(cond) + " THEN 1 ELSE 0 END", tr)) == 1;
        }

        object Eval(List<Token> t, int a, int b, Translator tr) => ScalarVars("SELECT " + tr.Translate(t, a, b), tr);

        /// <summary>End of the select list: first top-level FROM/WHERE/GROUP/ORDER/HAVING/UNION/INTO/OPTION.</summary>
        static int SelectListEnd(List<Token> t, int a)
        {
            int depth = 0;
            for (int i = a; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")")) depth--;
                else if (depth == 0 && (t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("GROUP") || t[i].Is("ORDER") || t[i].Is("HAVING") || t[i].Is("UNION") || t[i].Is("INTO") || t[i].Is("OPTION") || t[i].Is("EXCEPT") || t[i].Is("INTERSECT"))) return i;
            }
            return t.Count;
        }

        void Select(List<Token> t, Translator tr)
        {
            t = CrossApply(t);
            int a = 1;
            if (t[a].Is("DISTINCT") || t[a].Is("ALL")) a++;
            if (t[a].Is("TOP")) { a++; a = t[a].IsOp("(") ? Translator.Close(t, a) + 1 : a + 1; if (t[a].Is("PERCENT")) a++; }
            int end = SelectListEnd(t, a);
            var items = Translator.Split(t, a, end);
            if (Translator.Find(t, end, t.Count, "ORDER") > 0 && items.Any(it => it[1] - it[0] == 3 && t[it[0] + 1].IsOp(".")))
            {   // ORDER BY a name that a t.col item gives (SQLite looks at AS names only): name those items
                t = new List<Token>(t);
                foreach (var it in items.Where(it => it[1] - it[0] == 3 && t[it[0] + 1].IsOp(".") && t[it[0] + 2].IsName).Reverse())
                    t.InsertRange(it[1], new[] { new Token(TK.Word, "AS"), new Token(TK.Quoted, t[it[0] + 2].Text) });
                end = SelectListEnd(t, a);
                items = Translator.Split(t, a, end);
            }
            if (items.Count > 0 && t[items[0][0]].Kind == TK.Var && items[0][1] - items[0][0] > 1 && (t[items[0][0] + 1].IsOp("=") || t[items[0][0] + 1].Text.EndsWith("=")))
            {   // SELECT @a = expr, @b = expr [FROM ...]: assign from the last row
                var nt = t.Take(a).ToList();
                var targets = new List<string>();
                foreach (var it in items)
                {
                    if (nt.Count > a) nt.Add(new Token(TK.Op, ","));
                    targets.Add(t[it[0]].Text);
                    int from = nt.Count;
                    nt.AddRange(t.Skip(it[0] + 2).Take(it[1] - it[0] - 2));
                    if (nt.Count > from) nt[from].Space = true; // SELECT @a=1.5: the value followed '=' with no space
                }
                nt.AddRange(t.Skip(end));
                var rows = RawRows(tr.Translate(nt), tr);
                if (rows.Count > 0)
                    for (int i = 0; i < targets.Count; i++) Assign(targets[i], rows[rows.Count - 1][i]);
                rowCount = rows.Count;
                return;
            }
            if (end < t.Count && t[end].Is("INTO"))
            {   // SELECT ... INTO #t FROM ...
                int k = end + 1;
                string target = ObjectName(t, ref k);
                var nt = t.Take(end).Concat(t.Skip(k)).ToList();
                long n = ExecVars("CREATE " + (target.StartsWith("#") ? "TEMP " : "") + "TABLE " + Token.Quote(target) + " AS " + tr.Translate(nt), tr);
                rowCount = Convert.ToInt64(Scalar("SELECT count(*) FROM " + Token.Quote(target)));
                Sink?.Count(rowCount);
                return;
            }
            var hints = items.Select(it => Hint(t, it[0], it[1])).ToList();
            if (items.Any(it => t.Skip(it[0]).Take(it[1] - it[0]).Any(x => x.IsOp("*")) && it[1] - it[0] <= 3)) hints = null;
            var rs = Query(tr.Translate(t), tr, hints);
            if (hints != null) rs.Aliased = items.Select(it => it[1] - it[0] >= 3 && t[it[1] - 2].Is("AS") && t[it[1] - 1].IsName).ToList();
            else if (items.Count == 1) rs.Aliased = rs.Names.Select(n => true).ToList(); // SELECT * / t.*: the source's column names, as they are
            Send(rs);
        }

        /// <summary>Type of a select item that SQLite cannot tell: a variable, CAST/CONVERT, a few functions.</summary>
        SqlType Hint(List<Token> t, int a, int b)
        {
            if (b - a >= 3 && t[b - 2].Is("AS")) b -= 2;
            else if (b - a >= 2 && t[b - 1].IsName && !t[b - 2].IsOp(".") && !t[b - 2].Is("AS") && t[b - 2].Kind != TK.Word) b -= 1;
            if (b - a == 1 && t[a].Kind == TK.Var) return VarType(t[a].Text);
            if (b - a >= 3 && t[a + 1].IsOp("(") && Translator.Close(t, a + 1) == b - 1)
            {
                string f = t[a].Text.ToLowerInvariant();
                if (f == "cast") { int k = Translator.Find(t, a + 2, b - 1, "AS"); if (k > 0) return SqlType.Parse(Lexer.Join(t, k + 1, b - 1)); }
                if (f == "convert") return SqlType.Parse(Lexer.Join(t, a + 2, Translator.Split(t, a + 2, b - 1)[0][1]));
                if (f == "count") return SqlType.Int;
                if (f == "count_big") return SqlType.BigInt;
                if (f == "newid") return new SqlType("uniqueidentifier");
                if (f == "getdate" || f == "getutcdate") return new SqlType("datetime");
                if (f == "isnull" || f == "coalesce") return Hint(t, a + 2, Translator.Split(t, a + 2, b - 1)[0][1]);
            }
            return null;
        }

        void Assign(string name, object raw)
        {
            Variable v;
            if (!scope.Vars.TryGetValue(name, out v)) throw new TsqlException(137, "Must declare the scalar variable \"" + name + "\".", 15);
            v.Value = v.Type != null ? v.Type.Coerce(raw) : SqlType.ToStorage(raw);
        }

        void Dml(List<Token> t, Translator tr)
        {
            var nt = new List<Token>(t);
            string head = t[0].Upper;
            if (head == "INSERT" && !nt[1].Is("INTO")) nt.Insert(1, new Token(TK.Word, "INTO"));
            if (head == "DELETE" && !nt[1].Is("FROM") && !nt[1].Is("TOP")) nt.Insert(1, new Token(TK.Word, "FROM"));
            int ti = 2;
            string table = ObjectName(nt, ref ti);
            if (head == "UPDATE") StripSetQualifiers(nt);
            // OUTPUT inserted.x, ... [INTO @t [(cols)]] -> RETURNING x, ...
            int o = Translator.Find(nt, 0, nt.Count, "OUTPUT");
            List<Token> returning = null;
            string into = null; List<string> intoCols = null;
            if (o > 0)
            {
                int e = o + 1, depth = 0;
                for (; e < nt.Count; e++)
                {
                    if (nt[e].IsOp("(")) depth++; else if (nt[e].IsOp(")")) depth--;
                    else if (depth == 0 && (nt[e].Is("INTO") || nt[e].Is("VALUES") || nt[e].Is("SELECT") || nt[e].Is("FROM") || nt[e].Is("WHERE") || nt[e].Is("DEFAULT"))) break;
                }
                returning = new List<Token>();
                for (int i = o + 1; i < e; i++)
                {
                    if ((nt[i].Is("inserted") || nt[i].Is("deleted")) && i + 1 < e && nt[i + 1].IsOp(".")) { i++; nt[i + 1].Space = true; continue; }
                    returning.Add(nt[i]);
                }
                int end = e;
                if (e < nt.Count && nt[e].Is("INTO"))
                {
                    int k = e + 1;
                    into = nt[k].Kind == TK.Var ? TableVarName(nt[k].Text) ?? throw new TsqlException(1087, "Must declare the table variable \"" + nt[k].Text + "\".", 15) : ObjectName(nt, ref k);
                    if (nt[e + 1].Kind == TK.Var) k = e + 2;
                    if (k < nt.Count && nt[k].IsOp("(") && !(k + 1 < nt.Count && nt[k + 1].Is("SELECT")))
                    { int c = Translator.Close(nt, k); intoCols = Translator.Split(nt, k + 1, c).Select(r => nt[r[0]].Text).ToList(); k = c + 1; }
                    end = k;
                }
                nt.RemoveRange(o, end - o);
                nt.Add(new Token(TK.Word, "RETURNING"));
                nt.AddRange(returning);
            }
            if (head == "INSERT" && Translator.Find(nt, 0, nt.Count, "EXEC") > 0 || Translator.Find(nt, 0, nt.Count, "EXECUTE") > 0)
            { InsertExec(nt, tr); return; }
            string sql = tr.Translate(nt);
            if (returning == null) { long n = ExecVars(sql, tr); rowCount = n; Sink?.Count(n); return; }
            var hintTypes = ColumnTypes(table);
            var rs = Query(sql, tr, null, hintTypes);
            rowCount = rs.Rows.Count;
            if (into != null)
            {
                string cols = intoCols == null ? "" : "(" + string.Join(", ", intoCols.Select(Token.Quote)) + ")";
                foreach (var r in rs.Rows)
                    Exec("INSERT INTO " + Token.Quote(into) + cols + " VALUES (" + string.Join(", ", r.Select((v, i) => "@p" + i)) + ")", r.Select(SqlType.ToStorage).ToArray());
                Sink?.Count(rowCount);
            }
            else Send(rs);
        }

        /// <summary>UPDATE t SET t.a = 1 -> SET a = 1 (SQLite takes no qualifier on assignment targets).</summary>
        static void StripSetQualifiers(List<Token> t)
        {
            int s = Translator.Find(t, 0, t.Count, "SET");
            if (s < 0) return;
            int depth = 0;
            for (int i = s + 1; i + 2 < t.Count; i++)
            {
                if (t[i].IsOp("(")) depth++; else if (t[i].IsOp(")")) depth--;
                else if (depth == 0 && (t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("OUTPUT"))) break;
                bool start = i == s + 1 || (depth == 0 && t[i - 1].IsOp(","));
                if (start && t[i].IsName && t[i + 1].IsOp(".") && t[i + 2].IsName) { t.RemoveRange(i, 2); t[i].Space = true; }
            }
        }

        /// <summary>Hook: INSERT INTO t EXEC proc ... (later work).</summary>
        void InsertExec(List<Token> t, Translator tr) => throw new TsqlException(50000, "INSERT ... EXEC is not supported by the SQL Server stand-in yet.");

        /// <summary>MERGE [INTO] target [AS] t USING (query) | table [AS] s [(cols)] ON cond
        /// WHEN MATCHED [AND c] THEN UPDATE SET ... / WHEN NOT MATCHED [BY TARGET] [AND c] THEN INSERT (cols) VALUES (...):
        /// the source rows go to a temp table once (with a flag for the rows that match), then UPDATE ... FROM and INSERT ... SELECT.</summary>
        void Merge(List<Token> t, Translator tr)
        {
            int k = t[1].Is("INTO") ? 2 : 1;
            string table = ObjectName(t, ref k);
            if (t[k].Is("AS")) k++;
            string alias = t[k].Is("USING") ? table : t[k++].Text;
            int src = ++k;
            if (t[k].IsOp("(")) k = Translator.Close(t, k) + 1; else ObjectName(t, ref k);
            int srcEnd = k;
            if (t[k].Is("AS")) k++;
            string srcAlias = t[k++].Text, cols = "";
            if (t[k].IsOp("(")) { int c = Translator.Close(t, k); cols = "(" + ColumnList(t, k + 1, c) + ")"; k = c + 1; }
            var whens = Enumerable.Range(k, t.Count - k).Where(i => t[i].Is("WHEN") && (t[i + 1].Is("MATCHED") || t[i + 1].Is("NOT"))).ToList();
            var ct = new Translator(this);
            string on = ct.Translate(t, k + 1, whens[0]);
            string tmp = "temp." + Token.Quote("__merge" + (++tvCounter)), tgt = Token.Quote(table) + " AS " + Token.Quote(alias), s = tmp + " AS " + Token.Quote(srcAlias);
            ExecVars("CREATE TEMP TABLE " + tmp.Substring(5) + " AS WITH __s" + cols + " AS (SELECT * FROM " + ct.Translate(t, src, srcEnd) + ") SELECT *, 0 AS __m FROM __s", ct);
            try
            {
                ExecVars("UPDATE " + s + " SET __m = 1 WHERE EXISTS (SELECT 1 FROM " + tgt + " WHERE " + on + ")", ct);
                long n = 0;
                for (int w = 0; w < whens.Count; w++)
                {
                    int a = whens[w], e = w + 1 < whens.Count ? whens[w + 1] : t.Count, then = Translator.Find(t, a, e, "THEN");
                    bool matched = t[a + 1].Is("MATCHED");
                    int and = Translator.Find(t, a, then, "AND");
                    string cond = and > 0 ? " AND (" + ct.Translate(t, and + 1, then) + ")" : "";
                    if (matched && t[then + 1].Is("UPDATE"))
                    {
                        var set = t.GetRange(then + 2, e - then - 2);
                        StripSetQualifiers(set);
                        n += ExecVars("UPDATE " + tgt + " " + ct.Translate(set) + " FROM " + s + " WHERE " + on + cond, ct);
                    }
                    else if (!matched && t[then + 1].Is("INSERT"))
                    {
                        int v = Translator.Find(t, then, e, "VALUES"), vc = Translator.Close(t, v + 1);
                        n += ExecVars("INSERT INTO " + Token.Quote(table) + " " + ct.Translate(t, then + 2, v) + " SELECT " + ct.Translate(t, v + 2, vc) + " FROM " + s + " WHERE __m = 0" + cond, ct);
                    }
                    else throw new TsqlException(50000, "This MERGE clause is not supported by the SQL Server stand-in: " + Lexer.Join(t, a, e));
                }
                rowCount = n;
                Sink?.Count(n);
            }
            finally { Exec("DROP TABLE IF EXISTS " + tmp); }
        }

        void Declare(List<Token> t, Translator tr)
        {
            if (t.Count > 2 && t[1].Kind == TK.Var && (t[2].Is("TABLE") || (t[2].Is("AS") && t[3].Is("TABLE"))))
            {
                string name = "__tv" + (++tvCounter) + "_" + t[1].Text.Substring(1);
                CreateTable(t, tr, name);
                scope.TableVars[t[1].Text] = name;
                return;
            }
            foreach (var r in Translator.Split(t, 1, t.Count))
            {
                var v = t[r[0]];
                if (v.Kind != TK.Var) throw new TsqlException(50000, "DECLARE " + v + " (cursors) is not supported by the SQL Server stand-in.");
                int k = r[0] + 1;
                if (t[k].Is("AS")) k++;
                int eq = k; while (eq < r[1] && !t[eq].IsOp("=")) eq++;
                var type = SqlType.Parse(Lexer.Join(t, k, eq));
                var variable = new Variable { Type = type };
                scope.Vars[v.Text] = variable;
                if (eq < r[1]) variable.Value = type != null ? type.Coerce(Eval(t, eq + 1, r[1], tr)) : Eval(t, eq + 1, r[1], tr);
            }
        }

        void Set(List<Token> t, Translator tr)
        {
            if (t[1].Kind == TK.Var)
            {
                string op = t[2].Text;
                if (op == "=") { Assign(t[1].Text, Eval(t, 3, t.Count, tr)); return; }
                if (op.Length == 2 && op[1] == '=')
                {   // SET @x += expr
                    var nt = new List<Token> { t[1], new Token(TK.Op, op.Substring(0, 1)), new Token(TK.Op, "(") };
                    nt.AddRange(t.Skip(3)); nt.Add(new Token(TK.Op, ")"));
                    Assign(t[1].Text, Eval(nt, 0, nt.Count, tr));
                    return;
                }
                throw new TsqlException(102, "Incorrect syntax near '" + op + "'.", 15);
            }
            if (t[1].Is("CONTEXT_INFO")) { var v = Eval(t, 2, t.Count, tr); ContextInfo = v as byte[] ?? (v is DBNull ? null : System.Text.Encoding.ASCII.GetBytes(SqlType.ToText(v))); return; }
            // SET NOCOUNT / ANSI_NULLS / QUOTED_IDENTIFIER / TRANSACTION ISOLATION LEVEL / IDENTITY_INSERT / XACT_ABORT ...: no effect here
        }

        // ---------------- EXEC and procedures ----------------

        sealed class Arg { public string Name; public object Value; public SqlType Type; public bool Output; public string OutVar; }

        void ExecStatement(List<Token> t, Translator tr)
        {
            if (t.Count > 1 && t[1].IsOp("("))
            {   // EXEC ('dynamic sql')
                int c = Translator.Close(t, 1);
                RunText(SqlType.ToText(Eval(t, 2, c, tr)), new Dictionary<string, Variable>());
                return;
            }
            int k = 1;
            string retVar = null;
            if (t[k].Kind == TK.Var && k + 1 < t.Count && t[k + 1].IsOp("=")) { retVar = t[k].Text; k += 2; }
            string name = t[k].Kind == TK.Var ? SqlType.ToText(Lookup(t[k].Sql)) : ObjectName(t, ref k);
            var args = new List<Arg>();
            foreach (var r in Translator.Split(t, k, t.Count))
            {
                var a = new Arg();
                int s = r[0], e = r[1];
                if (t[s].Kind == TK.Var && s + 1 < e && t[s + 1].IsOp("=")) { a.Name = t[s].Text; s += 2; }
                if (t[e - 1].Is("OUTPUT") || t[e - 1].Is("OUT")) { a.Output = true; e--; }
                if (e - s == 1 && t[s].Is("DEFAULT")) continue;
                if (e - s == 1 && t[s].Kind == TK.Var && !t[s].Text.StartsWith("@@")) { a.OutVar = t[s].Text; a.Type = VarType(t[s].Text); }
                a.Value = Eval(t, s, e, tr);
                args.Add(a);
            }
            int status = Call(name, args);
            foreach (var a in args.Where(x => x.Output && x.OutVar != null)) Assign(a.OutVar, a.Value);
            if (retVar != null) Assign(retVar, (long)status);
        }

        /// <summary>Calls a system procedure (sp_*) or a stored procedure created with CREATE PROCEDURE.</summary>
        int Call(string name, List<Arg> args)
        {
            var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Count; i++) named[args[i].Name ?? "#" + i] = args[i].Value is DBNull ? null : args[i].Value;
            switch (name.ToLowerInvariant())
            {
                case "sp_columns": Send(SpColumns(named)); return 0;
                case "sp_pkeys": Send(SpPkeys(named)); return 0;
                case "sp_fkeys": Send(SpFkeys(named)); return 0;
                case "sp_rename": SpRename(named); typeCache.Clear(); return 0;
                case "sp_executesql":
                    {
                        var vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                        var decl = args.Count > 1 ? Lexer.Lex(SqlType.ToText(args[1].Value)) : new List<Token>();
                        foreach (var r in Translator.Split(decl, 0, decl.Count))
                        {
                            int e = r[1]; if (decl[e - 1].Is("OUTPUT") || decl[e - 1].Is("OUT")) e--;
                            vars[decl[r[0]].Text] = new Variable { Type = SqlType.Parse(Lexer.Join(decl, r[0] + 1, e)) };
                        }
                        foreach (var a in args.Skip(2).Where(a => a.Name != null))
                        { Variable v; if (!vars.TryGetValue(a.Name, out v)) vars[a.Name] = v = new Variable { Type = a.Type }; v.Value = v.Type != null ? v.Type.Coerce(a.Value) : a.Value; }
                        RunText(SqlType.ToText(args[0].Value), vars);
                        foreach (var a in args.Skip(2).Where(a => a.Output && a.Name != null)) a.Value = vars[a.Name].Value;
                        return 0;
                    }
                case "sp_reset_connection": Reset(); return 0;
                // In this stub these system procedures return 0 and change nothing: no extended
                // property, configuration, role, owner, login or user is touched. In SQL Server
                // each does its work.
                case "sp_addextendedproperty": case "sp_dropextendedproperty": case "sp_updateextendedproperty": case "sp_configure":
                case "sp_addrolemember": case "sp_droprolemember": case "sp_changedbowner": case "sp_set_session_context": case "sp_grantdbaccess":
                case "sp_addlogin": case "sp_adduser": case "sp_defaultdb": case "sp_dboption": case "sp_refreshview":
                    return 0;
            }
            var text = Scalar("SELECT text FROM __proc WHERE name = @p0 AND type = 'P'", name) as string;
            if (text == null) throw new TsqlException(2812, "Could not find stored procedure '" + name + "'.");
            return RunProcedure(name, text, args);
        }

        /// <summary>Runs CREATE PROCEDURE text: parameters become variables (defaults honoured), RETURN gives the status.</summary>
        int RunProcedure(string name, string text, List<Arg> args)
        {
            var t = Lexer.Lex(text);
            int k = 0;
            while (!(t[k].Is("PROC") || t[k].Is("PROCEDURE"))) k++;
            k++;
            ObjectName(t, ref k);
            int asAt = Translator.Find(t, k, t.Count, "AS");
            int ps = k, pe = asAt;
            int withAt = Translator.Find(t, k, asAt, "WITH");
            if (withAt > 0) pe = withAt;
            if (ps < pe && t[ps].IsOp("(") && Translator.Close(t, ps) == pe - 1) { ps++; pe--; }
            var newScope = new Scope();
            var outputs = new List<KeyValuePair<int, string>>();
            var decls = ps < pe ? Translator.Split(t, ps, pe) : new List<int[]>();
            for (int i = 0; i < decls.Count; i++)
            {
                int s = decls[i][0], e = decls[i][1];
                string pname = t[s].Text;
                bool output = false;
                while (e > s + 1 && (t[e - 1].Is("OUTPUT") || t[e - 1].Is("OUT") || t[e - 1].Is("READONLY"))) { output |= !t[e - 1].Is("READONLY"); e--; }
                int eq = s + 1; while (eq < e && !t[eq].IsOp("=")) eq++;
                var type = SqlType.Parse(Lexer.Join(t, t[s + 1].Is("AS") ? s + 2 : s + 1, eq));
                var v = new Variable { Type = type };
                int ai = args.FindIndex(a => a.Name != null && a.Name.Equals(pname, StringComparison.OrdinalIgnoreCase));
                if (ai < 0 && i < args.Count && args[i].Name == null) ai = i;
                if (ai >= 0) { v.Value = type != null ? type.Coerce(args[ai].Value) : SqlType.ToStorage(args[ai].Value); if (output) outputs.Add(new KeyValuePair<int, string>(ai, pname)); }
                else if (eq < e) v.Value = type != null ? type.Coerce(Eval(t, eq + 1, e, new Translator(this))) : Eval(t, eq + 1, e, new Translator(this));
                else throw new TsqlException(201, "Procedure or function '" + name + "' expects parameter '" + pname + "', which was not supplied.");
                newScope.Vars[pname] = v;
            }
            var body = Parser.Parse(t.GetRange(asAt + 1, t.Count - asAt - 1));
            var saved = scope;
            scope = newScope;
            procDepth++;
            int status = 0;
            try { RunAll(body); }
            catch (ReturnSignal r) { status = r.Status; }
            finally { procDepth--; DropScope(newScope); scope = saved; }
            foreach (var o in outputs) args[o.Key].Value = newScope.Vars[o.Value].Value;
            return status;
        }

        // ---------------- DDL ----------------

        void Create(List<Token> t, Translator tr)
        {
            typeCache.Clear();
            int k = 1;
            bool orAlter = t[k].Is("OR") && t[k + 1].Is("ALTER");
            if (orAlter) k += 2;
            while (t[k].Is("UNIQUE") || t[k].Is("CLUSTERED") || t[k].Is("NONCLUSTERED")) k++;
            string what = t[k].Upper;
            switch (what)
            {
                case "TABLE": CreateTable(t, tr); return;
                case "INDEX": CreateIndex(t, tr); return;
                case "DATABASE": server.CreateDatabase(t[k + 1].Text, Login); return;
                case "SYNONYM":
                    {
                        int i = k + 1; string name = ObjectName(t, ref i);
                        i++; Exec("INSERT OR REPLACE INTO __proc (name, type, text) VALUES (@p0, 'SN', @p1)", name, ObjectName(t, ref i));
                        synonyms = null;
                        return;
                    }
                case "PROC": case "PROCEDURE": case "FUNCTION": case "TRIGGER": StoreRoutine(t, k, orAlter ? null : (bool?)false); return;
                case "VIEW":
                    {
                        int i = k + 1; string name = ObjectName(t, ref i);
                        int asAt = Translator.Find(t, i, t.Count, "AS");
                        if (orAlter) Exec("DROP VIEW IF EXISTS " + Token.Quote(name));
                        Exec("CREATE VIEW " + Token.Quote(name) + " AS " + tr.Translate(t, asAt + 1, t.Count));
                        return;
                    }
                default: return; // USER, LOGIN, ROLE, SCHEMA, SYNONYM, TYPE, STATISTICS ...: not kept
            }
        }

        void Alter(List<Token> t, Translator tr)
        {
            typeCache.Clear();
            switch (t[1].Upper)
            {
                case "TABLE": AlterTable(t, tr); return;
                case "PROC": case "PROCEDURE": case "FUNCTION": case "TRIGGER": StoreRoutine(t, 1, true); return;
                case "VIEW":
                    {
                        int i = 2; string name = ObjectName(t, ref i);
                        Exec("DROP VIEW IF EXISTS " + Token.Quote(name));
                        Exec("CREATE VIEW " + Token.Quote(name) + " AS " + tr.Translate(t, Translator.Find(t, i, t.Count, "AS") + 1, t.Count));
                        return;
                    }
                case "DATABASE": if (t.Count > 5 && t[3].Is("SET") && t[4].Is("TRUSTWORTHY")) server.DatabaseInfo(t[2].Text, null, t[5].Is("ON") ? "1" : "0"); return;
                case "AUTHORIZATION": if (t.Count > 7 && t[3].Is("DATABASE")) server.DatabaseInfo(t[5].Text, t[7].Text); return; // ON DATABASE::name TO login
                default: return; // other DATABASE settings, AUTHORIZATION, ROLE, LOGIN, USER ...: nothing to do
            }
        }

        /// <summary>Stores CREATE PROCEDURE / FUNCTION / TRIGGER text in __proc (type P, FN, TR). exists: false = must be new, true = must exist, null = either.</summary>
        void StoreRoutine(List<Token> t, int k, bool? exists)
        {
            string type = t[k].Is("FUNCTION") ? "FN" : t[k].Is("TRIGGER") ? "TR" : "P";
            int i = k + 1;
            string name = ObjectName(t, ref i);
            string text = (type == "P" ? "CREATE PROCEDURE " : "CREATE " + t[k].Upper + " ") + Lexer.Join(t, k + 1, t.Count);
            bool has = Scalar("SELECT 1 FROM __proc WHERE name = @p0", name) != null;
            if (exists == false && has) throw new TsqlException(2714, "There is already an object named '" + name + "' in the database.");
            if (exists == true && !has) throw new TsqlException(208, "Invalid object name '" + name + "'.");
            Exec("INSERT OR REPLACE INTO __proc (name, type, text) VALUES (@p0, @p1, @p2)", name, type, text);
        }

        void Drop(List<Token> t)
        {
            typeCache.Clear();
            string what = t[1].Upper;
            int k = 2;
            bool ifExists = t.Count > 3 && t[2].Is("IF") && t[3].Is("EXISTS");
            if (ifExists) k = 4;
            var names = new List<string>();
            while (k < t.Count)
            {
                string n = ObjectName(t, ref k);
                if (what == "INDEX" && k < t.Count && t[k].Is("ON")) { k++; n = ObjectName(t, ref k) + "_" + n; }
                names.Add(n);
                if (k < t.Count && t[k].IsOp(",")) k++; else break;
            }
            foreach (var n in names)
                switch (what)
                {
                    case "TABLE":
                        // In this stub a missing #temp table is dropped with IF EXISTS and raises
                        // no error. SQL Server, unlike this stub, raises 3701 for it as for any
                        // missing table. DROP INDEX below likewise ignores a missing index.
                        if (RealTableName(n) == null && !n.StartsWith("#"))
                        { if (ifExists) continue; throw new TsqlException(3701, "Cannot drop the table '" + n + "', because it does not exist or you do not have permission."); }
                        Exec("DROP TABLE " + (n.StartsWith("#") ? "IF EXISTS " : "") + Token.Quote(n));
                        Exec("DELETE FROM __identity WHERE tbl = @p0", n);
                        break;
                    case "VIEW": Exec("DROP VIEW " + (ifExists ? "IF EXISTS " : "") + Token.Quote(n)); break;
                    case "INDEX": Exec("DROP INDEX IF EXISTS " + Token.Quote(n.Contains(".") ? n.Replace('.', '_') : n)); break;
                    case "PROC": case "PROCEDURE": case "FUNCTION": case "TRIGGER":
                        if (Exec("DELETE FROM __proc WHERE name = @p0", n) == 0 && !ifExists)
                            throw new TsqlException(3701, "Cannot drop the " + what.ToLowerInvariant() + " '" + n + "', because it does not exist or you do not have permission.", 11);
                        break;
                    case "DATABASE":
                        if (string.Equals(n, Database, StringComparison.OrdinalIgnoreCase)) throw new TsqlException(3702, "Cannot drop database \"" + n + "\" because it is currently in use.");
                        if (!server.DropDatabase(n) && !ifExists) throw new TsqlException(3701, "Cannot drop the database '" + n + "', because it does not exist or you do not have permission.", 11);
                        break;
                    case "SYNONYM": Exec("DELETE FROM __proc WHERE name = @p0 AND type = 'SN'", n); synonyms = null; break;
                    default: break; // USER, LOGIN, TYPE ...: not kept
                }
        }

        /// <summary>BACKUP DATABASE x TO DISK = 'file' / RESTORE DATABASE x FROM DISK = 'file': file copies.</summary>
        void BackupRestore(List<Token> t, Translator tr)
        {
            if (!t[1].Is("DATABASE")) return;
            int k = 2;
            string name = ObjectName(t, ref k);
            int disk = Translator.Find(t, k, t.Count, "DISK");
            if (disk < 0) return;
            string file = SqlType.ToText(Eval(t, disk + 2, disk + 3, tr)).Replace('\\', Path.DirectorySeparatorChar); // Windows paths of the code
            if (t[0].Is("BACKUP")) { Exec("PRAGMA wal_checkpoint(FULL)"); server.CopyDatabase(name, file, true); }
            else { server.CopyDatabase(name, file, false); server.DatabaseInfo(name, Login, "0"); } // owned by who restores it, not trustworthy
        }

        // ---------------- database / SQLite plumbing ----------------

        void Use(string name, bool notify)
        {
            string path = server.DatabasePath(name);
            if (path == null) throw new TsqlException(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            // USE inside an open transaction rolls it back and sets the count to zero, because the
            // SQLite connection is replaced. SQL Server, unlike this stub, keeps the transaction
            // open across USE.
            if (TranCount > 0) { try { Exec("ROLLBACK"); } catch (TsqlException) { } TranCount = 0; }
            db?.Dispose();
            db = TdsServer.OpenSqlite(path);
            string old = Database;
            Database = Path.GetFileNameWithoutExtension(path);
            typeCache.Clear();
            synonyms = null;
            if (notify) Sink?.EnvDatabase(old, Database);
        }

        void DropScope(Scope s)
        {
            foreach (var tv in s.TableVars.Values) { try { Exec("DROP TABLE IF EXISTS temp." + Token.Quote(tv)); } catch (TsqlException) { } }
        }

        SqliteCommand Command(string sql, object[] args, Translator tr)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            if (args != null) for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, SqlType.ToStorage(args[i])));
            if (tr != null) foreach (var v in tr.Vars) cmd.Parameters.Add(new SqliteParameter(v, Lookup(v)));
            return cmd;
        }

        object Lookup(string name)
        {
            Variable v;
            if (scope.Vars.TryGetValue(name, out v)) return v.Value ?? DBNull.Value;
            if (name.StartsWith("@__error")) return DBNull.Value;
            throw new TsqlException(137, "Must declare the scalar variable \"" + name + "\".", 15);
        }

        int Exec(string sql, params object[] args) { using (var c = Command(sql, args, null)) return Wrap(() => c.ExecuteNonQuery()); }
        long ExecVars(string sql, Translator tr) { using (var c = Command(sql, null, tr)) return c.ExecuteNonQuery(); }
        object Scalar(string sql, params object[] args) { var r = RawRows(sql, null, args); return r.Count > 0 && !(r[0][0] is DBNull) ? r[0][0] : null; }
        object ScalarVars(string sql, Translator tr) { var r = RawRows(sql, tr); return r.Count > 0 ? r[0][0] : DBNull.Value; }

        T Wrap<T>(Func<T> f) { try { return f(); } catch (SqliteException e) { throw MapError(e, new SimpleStmt { T = new List<Token> { new Token(TK.Word, "internal") } }); } }

        List<object[]> Rows(string sql, params object[] args) => RawRows(sql, null, args);

        List<object[]> RawRows(string sql, Translator tr, params object[] args)
        {
            using (var cmd = Command(sql, args, tr))
            using (var r = cmd.ExecuteReader())
            {
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = Raw(r, i);
                    rows.Add(row);
                }
                return rows;
            }
        }

        /// <summary>Runs a query and types its columns: declared T-SQL type of the source column, else the hint
        /// (variable / CAST), else inferred from the values.</summary>
        ResultSet Query(string sql, Translator tr, List<SqlType> hints, Dictionary<string, SqlType> byName = null)
        {
            using (var cmd = Command(sql, null, tr))
            using (var r = cmd.ExecuteReader())
            {
                int n = r.FieldCount;
                var rs = new ResultSet();
                var types = new SqlType[n];
                for (int i = 0; i < n; i++)
                {
                    rs.Names.Add(r.GetName(i));
                    SqlType h = hints != null && i < hints.Count ? hints[i] : null;
                    if (h == null && byName != null) byName.TryGetValue(r.GetName(i), out h);
                    types[i] = h ?? SourceType(r, i);
                }
                var raws = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++) row[i] = Raw(r, i);
                    raws.Add(row);
                }
                for (int i = 0; i < n; i++)
                {
                    var t = types[i];
                    if (t == null)
                    {
                        var first = raws.Select(x => x[i]).FirstOrDefault(v => !(v is DBNull));
                        bool fits = raws.All(x => !(x[i] is long) || ((long)x[i] >= int.MinValue && (long)x[i] <= int.MaxValue));
                        t = first == null ? SqlType.NVarChar(-1) : SqlType.Infer(first, fits);
                        if (t.Name == "nvarchar" && raws.All(x => !(x[i] is string) || ((string)x[i]).Length <= 4000)) t = SqlType.NVarChar(4000);
                    }
                    else if ((t.IsString || t.IsBinary) && t.Length > 0)
                    {   // SQLite does not enforce lengths: widen rather than send more than declared
                        if (raws.Count > 0 && raws.Max(x => x[i] is string ? ((string)x[i]).Length : x[i] is byte[] ? ((byte[])x[i]).Length : 0) > t.Length)
                            t = new SqlType(t.Name, -1);
                    }
                    types[i] = t;
                }
                rs.Types.AddRange(types);
                foreach (var raw in raws)
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++) row[i] = types[i].FromStorage(raw[i]);
                    rs.Rows.Add(row);
                }
                return rs;
            }
        }

        // Mono.Data.Sqlite does not expose a column's storage class or source table publicly; its internal API does.
        static readonly FieldInfo StmtField = typeof(SqliteDataReader).GetField("_activeStatement", BindingFlags.NonPublic | BindingFlags.Instance);
        static FieldInfo sqlField;
        static MethodInfo affinityM, tableM, originM;

        static object Internal(SqliteDataReader r, int i, ref MethodInfo m, string name)
        {
            try
            {
                var stmt = StmtField?.GetValue(r);
                if (stmt == null) return null;
                if (sqlField == null) sqlField = stmt.GetType().GetField("_sql", BindingFlags.NonPublic | BindingFlags.Instance);
                var sql = sqlField.GetValue(stmt);
                if (m == null) m = sql.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                return m?.Invoke(sql, new[] { stmt, (object)i });
            }
            catch (Exception) { return null; }
        }

        static object Raw(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            var aff = Internal(r, i, ref affinityM, "ColumnAffinity");
            switch (aff == null ? 0 : Convert.ToInt32(aff))
            {
                case 1: return r.GetInt64(i);
                case 2: return r.GetDouble(i);
                case 3: return r.GetString(i);
                case 4: { long len = r.GetBytes(i, 0, null, 0, 0); var b = new byte[len]; r.GetBytes(i, 0, b, 0, (int)len); return b; }
                case 5: return DBNull.Value;
                default: return SqlType.ToStorage(r.GetValue(i));
            }
        }

        SqlType SourceType(SqliteDataReader r, int i)
        {
            var table = Internal(r, i, ref tableM, "ColumnTableName") as string;
            var col = Internal(r, i, ref originM, "ColumnOriginalName") as string;
            if (!string.IsNullOrEmpty(table) && !string.IsNullOrEmpty(col))
            {
                SqlType t;
                if (ColumnTypes(table).TryGetValue(col, out t)) return t;
            }
            string decl = r.GetDataTypeName(i);
            if (string.Equals(decl, "INTEGER", StringComparison.OrdinalIgnoreCase)) return SqlType.BigInt;
            return SqlType.Parse(decl);
        }

        /// <summary>Declared T-SQL types of a table's columns (cached until DDL runs).</summary>
        Dictionary<string, SqlType> ColumnTypes(string table)
        {
            Dictionary<string, SqlType> map;
            if (typeCache.TryGetValue(table, out map)) return map;
            map = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Rows("SELECT name, type FROM pragma_table_info(@p0)", table))
            {
                string name = (string)row[0];
                var t = SqlType.Parse(TsqlTypeOf(table, name, row[1] as string ?? ""));
                if (t != null) map[name] = t;
            }
            typeCache[table] = map;
            return map;
        }

        // ---------------- ITranslateContext ----------------

        public string TableVarName(string var) { string n; return scope.TableVars.TryGetValue(var, out n) ? n : null; }
        public SqlType VarType(string var) { Variable v; return scope.Vars.TryGetValue(var, out v) ? v.Type : null; }
        public bool DatabaseExists(string name) => server.DatabasePath(name) != null;

        public string Special(string name)
        {
            switch (name)
            {
                // @@ROWCOUNT keeps the count from the last statement that set rowCount: a result,
                // DML, MERGE, SELECT INTO or variable assignment. In this stub PRINT, USE, SET
                // options and BEGIN or COMMIT TRANSACTION leave it as it was. In SQL Server those
                // statements reset it to 0.
                case "ROWCOUNT": return rowCount.ToString();
                // @@IDENTITY reads SQLite's last_insert_rowid(), the rowid of the connection's
                // last insert into any rowid table, whether or not that table has an identity
                // column. In SQL Server only inserts into tables with an identity column change
                // it.
                case "IDENTITY": return "last_insert_rowid()";
                case "TRANCOUNT": return TranCount.ToString();
                // @@ERROR is always 0 in this stub. SQL Server gives the error number of the last
                // statement.
                case "ERROR": return "0";
                // @@SPID is 51 for every session in this stub. SQL Server gives each session its
                // own id.
                case "SPID": return "51";
                case "VERSION": return "'Microsoft SQL Server 2016 (stand-in over SQLite)'";
                case "SERVERNAME": case "SERVICENAME": return "'localhost'";
                // @@FETCH_STATUS is always -1 in this stub, since Declare rejects cursors. In SQL
                // Server it reports the outcome of the last FETCH.
                case "FETCH_STATUS": return "-1";
                case "LANGID": return "0";
                case "LANGUAGE": return "'us_english'";
                case "NESTLEVEL": return procDepth.ToString();
                default: return "NULL";
            }
        }

        /// <summary>User-defined functions (dbo.F(...)) are inlined: a scalar function's RETURN (expr) becomes
        /// (SELECT expr FROM (SELECT args AS p0, ...) __fN), the parameters read as __fN.p0 ... (so that an argument
        /// naming an outer column is not taken for a column of the body's tables); an inline table-valued function's
        /// RETURN query becomes a subquery with the parameters replaced by the (parenthesised) arguments. Null: no such function.</summary>
        public string UserFunction(string name, List<string> args)
        {
            var text = Scalar("SELECT text FROM __proc WHERE name = @p0 AND type = 'FN'", name) as string;
            if (text == null) return null;
            var t = Lexer.Lex(text);
            int k = 0;
            while (!t[k].Is("FUNCTION")) k++;
            k++;
            ObjectName(t, ref k);
            int rs = Translator.Find(t, k, t.Count, "RETURNS");
            var ps = t[k].IsOp("(") ? Translator.Split(t, k + 1, Translator.Close(t, k)) : new List<int[]>();
            bool table = t[rs + 1].Is("TABLE");
            string f = "__f" + (++tvCounter);
            var tr = new Translator(this) { Subst = new Dictionary<string, string>() };
            var vals = ps.Select((p, i) => i < args.Count && !args[i].Equals("DEFAULT", StringComparison.OrdinalIgnoreCase) ? args[i] : "NULL").ToList();
            for (int i = 0; i < ps.Count; i++) tr.Subst[t[ps[i][0]].Sql] = table ? vals[i] : f + ".p" + i;
            // Only the text from the first RETURN to the end, or to the closing END, becomes the
            // inlined expression. Any DECLARE, SET or other statement before it in a function body
            // is never run. SQL Server, unlike this stub, executes the whole body.
            int ret = rs + 1; while (!t[ret].Is("RETURN")) ret++;
            int end = t[t.Count - 1].Is("END") && Translator.Find(t, rs, ret, "BEGIN") > 0 ? t.Count - 1 : t.Count;
            string body = tr.Translate(t, ret + 1, end);
            return table || ps.Count == 0 ? "(" + body + ")" : "(SELECT " + body + " FROM (SELECT " + string.Join(", ", vals.Select((v, i) => v + " AS p" + i)) + ") " + f + ")";
        }

        /// <summary>Methods of the CLR type MLString: x.GetLangOrDefault('xx'), MLString::SetNewValue(x, 'xx', text)
        /// (SQLite functions mls_get / mls_set over the stored XML form). Null: unknown method.</summary>
        public string MethodCall(string target, string method, List<string> args)
        {
            if (method.Equals("GetLangOrDefault", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
                return "mls_get(" + target + ", " + args[0] + ", " + (RealTableName("MetaModel") != null ? "(SELECT Value FROM MetaModel WHERE Name = 'DefaultLanguage')" : "NULL") + ")";
            if (target.Equals("MLString::", StringComparison.OrdinalIgnoreCase) && method.Equals("SetNewValue", StringComparison.OrdinalIgnoreCase) && args.Count == 3)
                return "mls_set(" + string.Join(", ", args) + ")";
            if (method.Equals("PathName", StringComparison.OrdinalIgnoreCase) && args.Count == 0) // FILESTREAM BLOBs live in the database file here
                return "(CASE WHEN " + target + " IS NULL THEN NULL ELSE (SELECT file FROM pragma_database_list WHERE name = 'main') END)";
            return null;
        }
    }
}
