// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    public abstract class Stmt { }
    /// <summary>A single statement (its tokens, without the trailing ';').</summary>
    public sealed class SimpleStmt : Stmt { public List<Token> T; public string Head => T[0].Kind == TK.Word ? T[0].Upper : ""; public override string ToString() => Lexer.Join(T); }
    public sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    public sealed class IfStmt : Stmt { public List<Token> Cond; public Stmt Then, Else; }
    public sealed class WhileStmt : Stmt { public List<Token> Cond; public Stmt Body; }
    public sealed class TryStmt : Stmt { public BlockStmt Try, Catch; }

    /// <summary>Splits a T-SQL batch into statements (T-SQL needs no ';' between them) and builds IF/WHILE/BEGIN..END/TRY trees.</summary>
    public sealed class Parser
    {
        readonly List<Token> t;
        int p;

        /// <summary>
        /// Statement ends come from these words plus IsBoundary's exceptions, not from a full T-SQL
        /// grammar as in SQL Server. At top level and outside CASE, one of these words starts a new
        /// statement.
        /// </summary>
        static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "SET", "DECLARE", "IF", "WHILE", "BEGIN", "EXEC", "EXECUTE", "PRINT",
            "RETURN", "USE", "CREATE", "ALTER", "DROP", "TRUNCATE", "RAISERROR", "THROW", "COMMIT", "ROLLBACK", "SAVE", "BREAK",
            "CONTINUE", "GRANT", "DENY", "REVOKE", "DBCC", "BACKUP", "RESTORE", "CHECKPOINT", "WAITFOR", "WITH", "OPEN", "CLOSE", "FETCH", "DEALLOCATE"
        };

        Parser(List<Token> tokens) { t = tokens; }

        public static List<Stmt> Parse(List<Token> tokens)
        {
            var ps = new Parser(tokens);
            var list = new List<Stmt>();
            while (true)
            {
                ps.SkipSemis();
                if (ps.p >= ps.t.Count) break;
                list.Add(ps.Statement());
            }
            return list;
        }

        Token At(int i) => i < t.Count ? t[i] : null;
        bool AtWord(int i, string w) => At(i) != null && At(i).Is(w);
        void SkipSemis() { while (p < t.Count && t[p].IsOp(";")) p++; }

        Stmt Statement()
        {
            SkipSemis();
            if (p >= t.Count) return new BlockStmt();
            var h = t[p];
            if (h.Is("IF") || h.Is("WHILE"))
            {
                p++;
                var cond = ReadCondition();
                var body = Statement();
                if (h.Is("WHILE")) return new WhileStmt { Cond = cond, Body = body };
                int save = p;
                SkipSemis();
                if (AtWord(p, "ELSE")) { p++; return new IfStmt { Cond = cond, Then = body, Else = Statement() }; }
                p = save;
                return new IfStmt { Cond = cond, Then = body };
            }
            if (h.Is("BEGIN") && !(AtWord(p + 1, "TRAN") || AtWord(p + 1, "TRANSACTION") || AtWord(p + 1, "DISTRIBUTED")))
            {
                if (AtWord(p + 1, "TRY"))
                {
                    p += 2;
                    var tryBlock = BlockUntil("TRY");
                    if (!(AtWord(p, "BEGIN") && AtWord(p + 1, "CATCH"))) throw Syntax();
                    p += 2;
                    return new TryStmt { Try = tryBlock, Catch = BlockUntil("CATCH") };
                }
                p++;
                return BlockUntil(null);
            }
            // CREATE/ALTER PROCEDURE|FUNCTION|TRIGGER|VIEW take the rest of the batch (as in SQL Server).
            if (h.Is("CREATE") || h.Is("ALTER"))
            {
                int k = p + 1;
                if (AtWord(k, "OR") && AtWord(k + 1, "ALTER")) k += 2;
                var w = At(k);
                if (w != null && (w.Is("PROC") || w.Is("PROCEDURE") || w.Is("FUNCTION") || w.Is("TRIGGER") || w.Is("VIEW")))
                {
                    var all = t.GetRange(p, t.Count - p);
                    p = t.Count;
                    return new SimpleStmt { T = all };
                }
            }
            return Simple();
        }

        Exception Syntax() => new TsqlException(102, "Incorrect syntax near '" + (At(p)?.ToString() ?? "end of batch") + "'.", 15);

        BlockStmt BlockUntil(string tryOrCatch)
        {
            var b = new BlockStmt();
            while (true)
            {
                SkipSemis();
                if (p >= t.Count) throw new TsqlException(102, "Incorrect syntax near the end of the batch: missing END.", 15);
                // A bare END closes a TRY or CATCH block in this stub, and the TRY or CATCH word
                // after it is optional. SQL Server, unlike this stub, requires END TRY and END
                // CATCH.
                if (t[p].Is("END")) { p++; if (tryOrCatch != null && AtWord(p, tryOrCatch)) p++; return b; }
                b.Body.Add(Statement());
            }
        }

        List<Token> ReadCondition()
        {
            var cond = new List<Token>();
            int depth = 0, cases = 0;
            while (p < t.Count)
            {
                var x = t[p];
                if (x.IsOp("(")) depth++;
                else if (x.IsOp(")")) depth--;
                else if (depth == 0 && x.Kind == TK.Word)
                {
                    if (x.Is("CASE")) cases++;
                    else if (x.Is("END") && cases > 0) cases--;
                    else if (cases == 0 && StatementWords.Contains(x.Text) && !(cond.Count > 0 && cond[cond.Count - 1].IsOp("."))) break;
                }
                cond.Add(x); p++;
            }
            if (cond.Count == 0) throw Syntax();
            return cond;
        }

        SimpleStmt Simple()
        {
            var list = new List<Token> { t[p] };
            string head = t[p].Kind == TK.Word ? t[p].Upper : "";
            p++;
            int depth = 0, cases = 0;
            bool sawValues = false, sawDml = false, sawSelect = head == "SELECT";
            while (p < t.Count)
            {
                var x = t[p];
                if (depth == 0 && x.IsOp(";")) { p++; break; }
                if (x.IsOp("(")) depth++;
                else if (x.IsOp(")")) depth--;
                else if (depth == 0 && x.Kind == TK.Word && !list[list.Count - 1].IsOp("."))
                {
                    string w = x.Upper, prev = list[list.Count - 1].Kind == TK.Word ? list[list.Count - 1].Upper : "";
                    if (w == "CASE") cases++;
                    else if (w == "END") { if (cases > 0) cases--; else break; }
                    else if (w == "ELSE") { if (cases == 0) break; }
                    else if (w == "VALUES") sawValues = true;
                    else if (cases == 0 && StatementWords.Contains(w) && IsBoundary(w, ref head, prev, ref sawValues, ref sawDml, ref sawSelect)) break;
                }
                list.Add(x); p++;
            }
            return new SimpleStmt { T = list };
        }

        bool IsBoundary(string w, ref string head, string prev, ref bool sawValues, ref bool sawDml, ref bool sawSelect)
        {
            if (head == "GRANT" || head == "DENY" || head == "REVOKE")
                return !(w == "SELECT" || w == "INSERT" || w == "UPDATE" || w == "DELETE" || w == "EXEC" || w == "EXECUTE" || w == "CREATE" || w == "ALTER" || w == "DROP" || w == "WITH");
            switch (w)
            {
                case "SELECT":
                    if (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "FOR" || prev == "AS") return false;
                    if (head == "INSERT" && !sawValues && !sawSelect) { sawSelect = true; return false; }
                    if (head == "WITH" && !sawDml) { sawDml = true; head = "SELECT"; return false; }
                    return true;
                case "INSERT": case "UPDATE": case "DELETE":
                    if (head == "MERGE" || prev == "ON" || prev == "FOR" || prev == "OF" || prev == "AFTER") return false;
                    if (head == "WITH" && !sawDml) { sawDml = true; head = w; return false; }
                    return true;
                case "SET":
                    return !(head == "UPDATE" || head == "MERGE" || head == "ALTER" || prev == "DELETE" || prev == "UPDATE");
                case "EXEC": case "EXECUTE":
                    return head != "INSERT";
                case "DROP": case "ROLLBACK": case "ALTER": case "CREATE": case "WITH":
                    if (head == "ALTER" && (w == "DROP" || w == "ROLLBACK" || w == "WITH")) return false;
                    if ((head == "BACKUP" || head == "RESTORE" || head == "DBCC") && w == "WITH") return false;
                    if (w == "WITH") return At(p + 1) != null && At(p + 1).IsName && AtWord(p + 2, "AS") && At(p + 3) != null && At(p + 3).IsOp("(");
                    return true;
                case "OPEN": case "CLOSE": case "FETCH": case "DEALLOCATE":
                    return At(p + 1) != null && At(p + 1).IsName && head != "ALTER";
                default:
                    return true;
            }
        }
    }
}
