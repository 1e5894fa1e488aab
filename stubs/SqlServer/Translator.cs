// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>What the translator needs to know about the executing session.</summary>
    public interface ITranslateContext
    {
        string TableVarName(string var);            // temp table behind a table variable, or null
        SqlType VarType(string var);                // declared type of a scalar variable, or null
        string Special(string atat);                // SQL for @@ROWCOUNT, @@TRANCOUNT, ...
        string SystemView(string dottedName);       // SQLite subquery for sys.tables, INFORMATION_SCHEMA.TABLES, ... or null
        string Database { get; }
        bool DatabaseExists(string name);
        string UserFunction(string name, List<string> args);            // dbo.F(...) calls; null = leave as is
        string MethodCall(string target, string method, List<string> args); // x.Method(...) calls (CLR types); null = error
    }

    /// <summary>Rewrites T-SQL expressions / DML token ranges into SQLite SQL. Token based: string literals and
    /// [names] are never touched by accident. Add new constructs in Funcs (functions) or in Unit (syntax).</summary>
    public sealed class Translator
    {
        readonly ITranslateContext ctx;
        public readonly HashSet<string> Vars = new HashSet<string>();   // variables referenced (lower case, with @)
        public Dictionary<string, string> Subst;                        // variables replaced by SQL (inlined function parameters)

        public const string NowLocal = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        public const string NowUtc = "strftime('%Y-%m-%d %H:%M:%f','now')";
        static readonly Regex GuidRx = new Regex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
        static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "NOWAIT", "READPAST", "XLOCK", "PAGLOCK", "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "NOEXPAND", "FORCESEEK", "INDEX", "SNAPSHOT" };
        static readonly HashSet<string> SepWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "AND", "OR", "NOT", "WHEN", "THEN", "ELSE", "END", "CASE", "AS", "FROM", "WHERE", "SELECT", "ON", "JOIN", "IN", "LIKE", "IS", "BETWEEN", "SET", "VALUES", "ORDER", "GROUP", "BY", "HAVING", "UNION", "ALL", "EXISTS", "INTO", "RETURNING", "DISTINCT", "LIMIT", "OFFSET", "ESCAPE" };
        static readonly HashSet<string> StringFuncs = new HashSet<string> { "upper", "lower", "ltrim", "rtrim", "substr", "replace", "trim", "printf", "char", "group_concat" };

        public Translator(ITranslateContext context) { ctx = context; }

        enum PK { Other, Str, Plus, Sep }
        sealed class Piece { public string Sql; public bool Space; public PK Kind; }

        public string Translate(List<Token> t) => Translate(t, 0, t.Count);
        public string Translate(List<Token> t, int a, int b) { bool s; return Unit(t, a, b, out s); }

        public static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")") && --depth == 0) return i;
            }
            throw new TsqlException(102, "Incorrect syntax: missing ')'.", 15);
        }

        /// <summary>Top-level comma separated ranges of [a,b).</summary>
        public static List<int[]> Split(List<Token> t, int a, int b, string sep = ",")
        {
            var res = new List<int[]>();
            int depth = 0, start = a;
            for (int i = a; i < b; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")")) depth--;
                else if (depth == 0 && (t[i].IsOp(sep) || t[i].Is(sep))) { res.Add(new[] { start, i }); start = i + 1; }
            }
            if (b > start) res.Add(new[] { start, b });
            return res;
        }

        /// <summary>Index of the first top-level word w in [a,b), or -1.</summary>
        public static int Find(List<Token> t, int a, int b, string w)
        {
            int depth = 0;
            for (int i = a; i < b; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")")) depth--;
                else if (depth == 0 && t[i].Is(w)) return i;
            }
            return -1;
        }

        /// <summary>With part = -1: the END of the CASE at i; else the next WHEN/THEN/ELSE/END of this CASE from i (or b).</summary>
        static int CaseEnd(List<Token> t, int i, int b, int part)
        {
            int depth = 0, cases = 0;
            for (int k = i; k < b; k++)
            {
                if (t[k].IsOp("(")) depth++;
                else if (t[k].IsOp(")")) depth--;
                else if (depth != 0) continue;
                else if (t[k].Is("CASE")) cases++;
                else if (t[k].Is("END") && cases > 0) { if (--cases == 0 && part < 0) return k; }
                else if (part > 0 && cases == 0 && (t[k].Is("WHEN") || t[k].Is("THEN") || t[k].Is("ELSE") || t[k].Is("END"))) return k;
            }
            if (part > 0) return b;
            throw new TsqlException(102, "Incorrect syntax near 'CASE'.", 15);
        }

        /// <summary>Multi-part name starting at i (a.b.c, a..c); returns the parts and moves i past it.</summary>
        static List<Token> NameParts(List<Token> t, ref int i, int b)
        {
            var parts = new List<Token> { t[i] };
            while (i + 1 < b && t[i + 1].IsOp("."))
            {
                if (i + 2 < b && t[i + 2].IsName) { parts.Add(t[i + 2]); i += 2; }
                else if (i + 2 < b && t[i + 2].IsOp(".") && i + 3 < b && t[i + 3].IsName) { parts.Add(new Token(TK.Word, "dbo")); parts.Add(t[i + 3]); i += 3; }
                else break;
            }
            return parts;
        }

        string Unit(List<Token> t, int a, int b, out bool stringy)
        {
            var ps = new List<Piece>();
            string limit = null, offset = null;
            Action<string, PK, bool> add = (sql, kind, space) => ps.Add(new Piece { Sql = sql, Kind = kind, Space = space });
            for (int i = a; i < b; i++)
            {
                var x = t[i];
                bool sp = x.Space && ps.Count > 0;
                if (x.IsName)
                {
                    if (x.Kind == TK.Word && (x.Is("SELECT") || x.Is("DISTINCT")) && i + 1 < b && t[i + 1].Is("TOP"))
                    {
                        add(x.Sql, PK.Sep, sp);
                        i += 2;
                        if (t[i].IsOp("(")) { int c = Close(t, i); limit = Translate(t, i + 1, c); i = c; } else limit = t[i].Sql;
                        // TOP n PERCENT keeps only the number, so it limits the result to n rows
                        // here, unlike SQL Server, which returns n percent of the rows.
                        if (i + 1 < b && t[i + 1].Is("PERCENT")) i++;
                        // WITH TIES is skipped, so rows that tie with the last one on the ORDER BY
                        // are cut off here, unlike SQL Server, which returns them too.
                        if (i + 2 < b && t[i + 1].Is("WITH") && t[i + 2].Is("TIES")) i += 2;
                        continue;
                    }
                    if (x.Is("TOP") && i > a && (t[i - 1].Is("UPDATE") || t[i - 1].Is("DELETE")))
                    { // UPDATE TOP (n) / DELETE TOP (n): not supported by SQLite's default build; dropped
                        // With the TOP clause gone, the statement changes every matching row here,
                        // unlike SQL Server, which stops after n rows.
                        i++; if (t[i].IsOp("(")) i = Close(t, i); continue;
                    }
                    if (x.Is("OFFSET") && i + 2 < b && Find(t, i, b, "ROWS") > 0)
                    {
                        int r = Find(t, i, b, "ROWS"); if (r < 0) r = Find(t, i, b, "ROW");
                        offset = Translate(t, i + 1, r); i = r;
                        if (i + 2 < b && t[i + 1].Is("FETCH"))
                        {
                            int r2 = Find(t, i + 3, b, "ROWS"); if (r2 < 0) r2 = Find(t, i + 3, b, "ROW");
                            limit = Translate(t, i + 3, r2); i = r2 + 1; // ONLY
                        }
                        continue;
                    }
                    // Table hints such as NOLOCK or UPDLOCK are dropped and change no locking
                    // here, while SQL Server applies them.
                    if (x.Is("WITH") && i + 1 < b && t[i + 1].IsOp("(") && i + 2 < b && Hints.Contains(t[i + 2].Text)) { i = Close(t, i + 1); continue; }
                    if (x.Is("CURRENT_TIMESTAMP")) { add(NowLocal, PK.Other, sp); continue; }
                    // Any collation name becomes NOCASE, so even a case-sensitive collation
                    // compares without case here, unlike SQL Server.
                    if (x.Is("COLLATE") && i + 1 < b) { add("COLLATE NOCASE", PK.Other, sp); i++; continue; }
                    if (x.Is("CASE"))
                    {   // CASE ... END is one operand, a string when one of its results is ('+' around it concatenates)
                        int e = CaseEnd(t, i, b, -1);
                        bool str = false, s0;
                        for (int k = i + 1; k < e; k = CaseEnd(t, k + 1, e, 1)) if (t[k].Is("THEN") || t[k].Is("ELSE")) { Unit(t, k + 1, CaseEnd(t, k + 1, e, 1), out s0); str |= s0; }
                        add("CASE " + Unit(t, i + 1, e, out s0) + " END", str ? PK.Str : PK.Other, sp);
                        i = e;
                        continue;
                    }
                    if (x.Is("EXCEPT") && i + 1 < b && t[i + 1].IsOp("("))
                    { int c = Close(t, i + 1); add("EXCEPT SELECT * FROM (" + Translate(t, i + 2, c) + ")", PK.Sep, sp); i = c; continue; } // SQLite takes no (query) as a compound member
                    if (x.Kind == TK.Word && SepWords.Contains(x.Text)) { add(x.Upper, PK.Sep, sp); continue; }

                    if (i + 3 < b && t[i + 1].IsOp("::") && t[i + 3].IsOp("("))
                    {   // Type::StaticMethod(...) (CLR types)
                        int c = Close(t, i + 3);
                        add(ctx.MethodCall(x.Text + "::", t[i + 2].Text, Split(t, i + 4, c).Select(r => Translate(t, r[0], r[1])).ToList()) ?? throw NoMethod(x.Text, t[i + 2].Text), PK.Other, sp);
                        i = c;
                        continue;
                    }
                    int start = i;
                    var parts = NameParts(t, ref i, b);
                    var names = parts.Select(p => p.Text.ToLowerInvariant()).ToList();
                    // drop database and schema prefixes: db.dbo.t, dbo.t, db..t
                    while (names.Count > 1 && (names[0] == "dbo" || (names.Count > 2 && names[1] == "dbo") || ctx.DatabaseExists(names[0]) && names.Count > 2))
                    { parts.RemoveAt(0); names.RemoveAt(0); }
                    string view = ctx.SystemView(string.Join(".", names));
                    if (view != null) { add("(" + view + ")", PK.Other, sp); continue; }
                    if (i + 1 < b && t[i + 1].IsOp("(") && !(i + 2 < b && t[i + 2].Kind == TK.Word && Hints.Contains(t[i + 2].Text)))
                    {
                        int c = Close(t, i + 1);
                        bool str;
                        string call = Call(t, parts, i + 2, c, out str);
                        if (call != null) { add(call, str ? PK.Str : PK.Other, sp); i = c; continue; }
                    }
                    var sb = new StringBuilder();
                    foreach (var p in parts) { if (sb.Length > 0) sb.Append('.'); sb.Append(p.Sql); }
                    add(sb.ToString(), PK.Other, sp);
                    continue;
                }
                switch (x.Kind)
                {
                    case TK.Str:
                        add(GuidRx.IsMatch(x.Text) ? "'" + x.Text.ToUpperInvariant() + "'" : x.Sql, PK.Str, sp);
                        continue;
                    case TK.Var:
                        if (x.Text.StartsWith("@@")) { add(ctx.Special(x.Text.Substring(2).ToUpperInvariant()), PK.Other, sp); continue; }
                        string tv = ctx.TableVarName(x.Sql);
                        if (tv != null) { add(Token.Quote(tv), PK.Other, sp); continue; }
                        string sub = null;
                        if (Subst != null && Subst.TryGetValue(x.Sql, out sub)) { add("(" + sub + ")", PK.Other, sp); continue; }
                        Vars.Add(x.Sql);
                        var vtype = ctx.VarType(x.Sql);
                        add(x.Sql, vtype != null && vtype.IsString ? PK.Str : PK.Other, sp);
                        continue;
                    case TK.Op:
                        if (x.Text == "(")
                        {
                            int c = Close(t, i);
                            if (c > i + 1 && Hints.Contains(t[i + 1].Text) && t[i + 1].Kind == TK.Word) { i = c; continue; } // table hint (nolock)
                            bool str;
                            string inner = Unit(t, i + 1, c, out str);
                            add("(" + inner + ")", str ? PK.Str : PK.Other, sp);
                            i = c;
                            continue;
                        }
                        if (x.Text == "+") { add("+", PK.Plus, sp); continue; }
                        if (x.Text == "." && ps.Count > 0 && i + 2 < b && t[i + 1].IsName && t[i + 2].IsOp("("))
                        {   // (expr).Method(...) (CLR types)
                            int c = Close(t, i + 2);
                            var target = ps[ps.Count - 1];
                            target.Sql = ctx.MethodCall(target.Sql, t[i + 1].Text, Split(t, i + 3, c).Select(r => Translate(t, r[0], r[1])).ToList()) ?? throw NoMethod(target.Sql, t[i + 1].Text);
                            i = c;
                            continue;
                        }
                        if (x.Text == ".") { add(".", PK.Other, false); continue; }
                        if (x.Text == "!<") { add(">=", PK.Sep, sp); continue; }
                        if (x.Text == "!>") { add("<=", PK.Sep, sp); continue; }
                        bool sep = x.Text == "," || x.Text == "=" || x.Text == "<" || x.Text == ">" || x.Text == "<=" || x.Text == ">=" || x.Text == "<>" || x.Text == "!=";
                        add(x.Text, sep ? PK.Sep : PK.Other, sp);
                        continue;
                    default:
                        add(x.Sql, PK.Other, sp);
                        continue;
                }
            }
            bool concat = ConcatPass(ps);
            var res = new StringBuilder();
            for (int k = 0; k < ps.Count; k++)
            {
                if (k > 0 && ps[k].Space && ps[k - 1].Sql != ".") res.Append(' ');
                res.Append(ps[k].Sql);
            }
            if (limit != null) res.Append(" LIMIT ").Append(limit);
            if (offset != null) res.Append(limit == null ? " LIMIT -1" : "").Append(" OFFSET ").Append(offset);
            stringy = concat || (ps.Count == 1 && ps[0].Kind == PK.Str);
            return res.ToString();
        }

        /// <summary>'+' between strings is concatenation in T-SQL: in each run of pieces between separators,
        /// if a string operand takes part, every '+' becomes '||'.</summary>
        static bool ConcatPass(List<Piece> ps)
        {
            bool any = false;
            int s = 0;
            for (int k = 0; k <= ps.Count; k++)
            {
                if (k < ps.Count && ps[k].Kind != PK.Sep) continue;
                bool plus = false, str = false;
                for (int j = s; j < k; j++) { plus |= ps[j].Kind == PK.Plus; str |= ps[j].Kind == PK.Str; }
                if (plus && str) { for (int j = s; j < k; j++) if (ps[j].Kind == PK.Plus) { ps[j].Sql = "||"; any = true; } }
                s = k + 1;
            }
            return any;
        }

        static TsqlException NoMethod(string target, string method) =>
            new TsqlException(4121, "Cannot find either column \"" + target + "\" or the user-defined function or aggregate \"" + target + "." + method + "\", or the name is ambiguous.");

        string Call(List<Token> t, List<Token> parts, int a, int b, out bool stringy)
        {
            stringy = false;
            string name = parts[parts.Count - 1].Text.ToLowerInvariant();
            var ranges = Split(t, a, b);
            if (parts.Count >= 2)
            {   // column.Method(...) (CLR types)
                string target = string.Join(".", parts.Take(parts.Count - 1).Select(p => p.Sql));
                return ctx.MethodCall(target, parts[parts.Count - 1].Text, ranges.Select(r => Translate(t, r[0], r[1])).ToList()) ?? throw NoMethod(target, parts[parts.Count - 1].Text);
            }
            if (name == "cast")
            {
                int asAt = -1, depth = 0;
                for (int i = a; i < b; i++) { if (t[i].IsOp("(")) depth++; else if (t[i].IsOp(")")) depth--; else if (depth == 0 && t[i].Is("AS")) asAt = i; }
                if (asAt < 0) throw new TsqlException(102, "Incorrect syntax near 'CAST'.", 15);
                return CastTo(Translate(t, a, asAt), SqlType.Parse(Lexer.Join(t, asAt + 1, b)), out stringy);
            }
            if (name == "convert" && ranges.Count >= 2)
                return CastTo(Translate(t, ranges[1][0], ranges[1][1]), SqlType.Parse(Lexer.Join(t, ranges[0][0], ranges[0][1])), out stringy);
            if (name == "dateadd")
                return DateAdd(t[ranges[0][0]].Text.ToLowerInvariant(), ranges.Skip(1).Select(r => Translate(t, r[0], r[1])).ToList());
            var args = new List<string>();
            var strs = new List<bool>();
            foreach (var r in ranges) { bool s; args.Add(Unit(t, r[0], r[1], out s)); strs.Add(s); }
            string A(int k) => k < args.Count ? args[k] : "NULL";
            string res = null;
            switch (name)
            {
                case "isnull": res = "ifnull(" + A(0) + ", " + A(1) + ")"; stringy = strs.Any(s => s); break;
                case "coalesce": case "nullif": case "min": case "max": res = name + "(" + string.Join(", ", args) + ")"; stringy = strs.Any(s => s); break;
                case "getdate": case "sysdatetime": case "current_timestamp": res = NowLocal; break;
                case "getutcdate": case "sysutcdatetime": res = NowUtc; break;
                case "newid": case "newsequentialid": res = "newid()"; break;
                case "len": res = "length(rtrim(" + A(0) + "))"; break;
                case "datalength": res = "length(" + A(0) + ")"; break;
                case "charindex":
                    res = args.Count > 2
                        ? "(CASE WHEN instr(substr(" + A(1) + ", " + A(2) + "), " + A(0) + ") > 0 THEN instr(substr(" + A(1) + ", " + A(2) + "), " + A(0) + ") + (" + A(2) + ") - 1 ELSE 0 END)"
                        : "instr(" + A(1) + ", " + A(0) + ")"; break;
                case "substring": res = "substr(" + string.Join(", ", args) + ")"; stringy = true; break;
                case "left": res = "substr(" + A(0) + ", 1, " + A(1) + ")"; stringy = true; break;
                case "right": res = "(CASE WHEN (" + A(1) + ") > 0 THEN substr(" + A(0) + ", -(" + A(1) + ")) ELSE '' END)"; stringy = true; break;
                case "year": res = "CAST(strftime('%Y', " + A(0) + ") AS INTEGER)"; break;
                case "month": res = "CAST(strftime('%m', " + A(0) + ") AS INTEGER)"; break;
                case "day": res = "CAST(strftime('%d', " + A(0) + ") AS INTEGER)"; break;
                case "iif": res = "(CASE WHEN " + A(0) + " THEN " + A(1) + " ELSE " + A(2) + " END)"; stringy = strs.Skip(1).Any(s => s); break;
                case "concat": res = "(" + string.Join(" || ", args.Select(s => "ifnull(" + s + ", '')")) + ")"; stringy = true; break;
                // STR gives the plain text of the number here. SQL Server instead rounds to a
                // whole number and right-aligns it in ten characters by default, so STR(123.45) is
                // '       123' there.
                case "str": res = "CAST(" + A(0) + " AS TEXT)"; stringy = true; break;
                case "count_big": res = "count(" + string.Join(", ", args) + ")"; break;
                case "concatenate": res = "group_concat(" + A(0) + ", " + (args.Count > 1 ? A(1) : "','") + ")"; stringy = true; break; // dbo.Concatenate: the CLR string aggregate
                case "ceiling": res = "(CAST(" + A(0) + " AS INTEGER) + (" + A(0) + " > CAST(" + A(0) + " AS INTEGER)))"; break;
                case "floor": res = "(CAST(" + A(0) + " AS INTEGER) - (" + A(0) + " < CAST(" + A(0) + " AS INTEGER)))"; break;
                case "scope_identity": res = "last_insert_rowid()"; break;
                case "ident_current": res = "(SELECT seq FROM sqlite_sequence WHERE name = " + A(0) + " COLLATE NOCASE)"; break;
                case "object_id":
                    string nm = "replace(replace(replace(replace(" + A(0) + ", '[dbo].', ''), 'dbo.', ''), '[', ''), ']', '')";
                    res = "(SELECT id FROM (SELECT rowid AS id FROM sqlite_master WHERE type IN ('table','view') AND name = " + nm + " COLLATE NOCASE"
                        + " UNION ALL SELECT -rowid FROM sqlite_temp_master WHERE name = replace(" + nm + ", 'tempdb..', '') COLLATE NOCASE"
                        + " UNION ALL SELECT 1000000 + rowid FROM __proc WHERE name = " + nm + " COLLATE NOCASE) LIMIT 1)"; break;
                // DB_ID() is 1 here, and a name that is not a literal gives NULL, unlike SQL
                // Server, which returns the real ID of the current or named database.
                case "db_id": res = args.Count == 0 ? "1" : "(CASE WHEN " + A(0) + " IS NULL THEN NULL ELSE NULL END)"; break;
                case "db_name": res = "'" + ctx.Database.Replace("'", "''") + "'"; stringy = true; break;
                // SCHEMA_NAME ignores its argument and is always 'dbo' here, while SQL Server
                // returns the caller's default schema or the schema with the given ID.
                case "schema_name": res = "'dbo'"; stringy = true; break;
                // Every user and login function gives 'sa' here, and SUSER_SNAME(x) hands back its
                // argument unchanged. SQL Server resolves the real login or user, and turns a SID
                // into its name.
                case "suser_sname": case "suser_name": case "user_name": case "system_user": case "current_user": res = name == "suser_sname" && args.Count > 0 ? A(0) : "'sa'"; stringy = true; break;
                // HOST_NAME and APP_NAME are fixed here, as 'localhost' and '', while SQL Server
                // reports the client's workstation and the application name given when connecting.
                case "host_name": res = "'localhost'"; stringy = true; break;
                case "app_name": res = "''"; stringy = true; break;
                case "error_message": res = "@__error_message"; Vars.Add(res); stringy = true; break;
                case "error_number": res = "@__error_number"; Vars.Add(res); break;
                // ERROR_SEVERITY, ERROR_STATE and ERROR_LINE are fixed numbers and ERROR_PROCEDURE
                // is NULL here, while SQL Server reports these values from the caught error.
                case "error_severity": res = "16"; break;
                case "error_state": res = "1"; break;
                case "error_line": res = "1"; break;
                case "error_procedure": res = "NULL"; break;
                case "database_principal_id": res = "NULL"; break; // users are not kept
                // Inside a transaction this gives 16 random bytes, not a token that SQL Server
                // would accept to open a FILESTREAM value. Outside one it gives NULL, as SQL
                // Server does.
                case "get_filestream_transaction_context": res = "(CASE WHEN " + ctx.Special("TRANCOUNT") + " > 0 THEN randomblob(16) END)"; break;
                // Here a row matches only if it contains the whole search text as space-separated
                // words, with case ignored. SQL Server's FREETEXT uses the full-text index and
                // matches each word by meaning, including inflected and thesaurus forms.
                case "freetext": res = "((' ' || lower(CAST(" + A(0) + " AS TEXT)) || ' ') LIKE ('% ' || lower(" + A(1) + ") || ' %'))"; break; // a word match
                default:
                    if (StringFuncs.Contains(name)) stringy = true;
                    if (parts.Count > 1 || !IsBuiltin(name)) res = ctx.UserFunction(name, args);
                    if (res == null) res = parts[parts.Count - 1].Sql + "(" + string.Join(", ", args) + ")";
                    break;
            }
            // DB_ID('name') can be answered now when the argument is a literal
            if (name == "db_id" && ranges.Count == 1 && ranges[0][1] - ranges[0][0] == 1 && t[ranges[0][0]].Kind == TK.Str)
                res = ctx.DatabaseExists(t[ranges[0][0]].Text) ? "1" : "NULL";
            return res;
        }

        static readonly HashSet<string> Builtins = new HashSet<string> { "count", "sum", "avg", "abs", "round", "upper", "lower", "ltrim", "rtrim", "replace", "trim", "exists", "in", "values", "char", "nchar", "sign", "power", "sqrt", "stuff", "reverse", "replicate", "space", "unicode", "ascii", "patindex", "quotename", "format", "isnumeric", "checksum", "rand", "pi", "over", "row_number", "rank", "dense_rank", "string_agg", "typeof", "strftime", "julianday", "date", "time", "datetime", "instr", "substr", "length", "ifnull", "hex", "randomblob", "printf", "group_concat", "last_insert_rowid", "changes", "total", "like", "glob", "on", "and", "or", "not", "as", "into", "key", "table", "with", "using", "from", "where", "join", "when", "then", "else", "select", "union", "all" };
        static bool IsBuiltin(string name) => Builtins.Contains(name);

        /// <summary>CAST/CONVERT to a T-SQL type, on our storage (dates as 'yyyy-MM-dd HH:mm:ss.fff' text, GUIDs as upper-case text).</summary>
        public static string CastTo(string x, SqlType type, out bool stringy)
        {
            stringy = false;
            if (type == null) return x;
            switch (type.Name)
            {
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "xml":
                    stringy = true; return "CAST(" + x + " AS TEXT)";
                case "uniqueidentifier": return "upper(" + x + ")";
                case "int": case "bigint": case "smallint": case "tinyint": return "CAST(" + x + " AS INTEGER)";
                case "bit": return "(CASE WHEN (" + x + ") IS NULL THEN NULL WHEN (" + x + ") IN ('false','False','FALSE') THEN 0 WHEN (" + x + ") IN ('true','True','TRUE') THEN 1 WHEN CAST(" + x + " AS REAL) <> 0 THEN 1 ELSE 0 END)";
                case "decimal": case "numeric": case "money": case "smallmoney":
                    // Money is cast to REAL with no rounding to four decimals, and decimal is
                    // rounded to its scale with no overflow check against its precision, unlike
                    // SQL Server.
                    return type.Name.EndsWith("money") ? "CAST(" + x + " AS REAL)" : "round(CAST(" + x + " AS REAL), " + type.Scale + ")";
                case "float": case "real": return "CAST(" + x + " AS REAL)";
                case "date": return "strftime('%Y-%m-%d 00:00:00.000', " + x + ")";
                case "datetime": case "smalldatetime": case "datetime2": return "strftime('%Y-%m-%d %H:%M:%f', " + x + ")";
                case "time": return "strftime('%H:%M:%f', " + x + ")";
                case "varbinary": case "binary": case "image": return "CAST(" + x + " AS BLOB)";
                default: return x;
            }
        }

        // DATEADD(day, n, d): the only date function the project's SQL sends
        static string DateAdd(string unit, List<string> a)
        {
            // Any DATEADD unit other than day raises error 155 here, though SQL Server accepts
            // year, month, hour, minute and others.
            if (unit != "day" && unit != "dd" && unit != "d")
                throw new TsqlException(155, "'" + unit + "' is not a recognized dateadd option.", 15);
            return "strftime('%Y-%m-%d %H:%M:%f', " + a[1] + ", (" + a[0] + ") || ' days')";
        }
    }
}
