// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    public enum TK { Word, Quoted, Str, Num, Var, Op, Blob }

    /// <summary>One T-SQL token. Quoted = [name] or "name" (Text is the bare name); Str = '..' or N'..' (Text is the value).</summary>
    public sealed class Token
    {
        public TK Kind;
        public string Text;
        public bool Space;   // whitespace or a comment before it
        public Token(TK kind, string text, bool space = true) { Kind = kind; Text = text; Space = space; }

        public bool Is(string word) => Kind == TK.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsOp(string op) => Kind == TK.Op && Text == op;
        public bool IsName => Kind == TK.Word || Kind == TK.Quoted;
        public string Upper => Text.ToUpperInvariant();

        /// <summary>The token as SQLite text.</summary>
        public string Sql
        {
            get
            {
                switch (Kind)
                {
                    case TK.Quoted: return Quote(Text);
                    case TK.Str: return "'" + Text.Replace("'", "''") + "'";
                    case TK.Blob: return "x'" + Text + "'";
                    case TK.Var: return Text.ToLowerInvariant();
                    default: return Text;
                }
            }
        }

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        public override string ToString() => Kind == TK.Quoted ? "[" + Text + "]" : Kind == TK.Str ? "'" + Text + "'" : Text;
    }

    public static class Lexer
    {
        public static List<Token> Lex(string s)
        {
            var list = new List<Token>();
            int i = 0, n = s.Length;
            bool space = true;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; space = true; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; space = true; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                        else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    } while (i < n && depth > 0);
                    space = true; continue;
                }
                int start = i;
                Token t;
                // The N'..' and '..' forms give the same Str token, so this stub keeps no
                // varchar/nvarchar difference between them. SQL Server, unlike this stub, treats
                // only the N form as Unicode.
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; t = new Token(TK.Str, ReadDelimited(s, ref i, '\'', '\'')); }
                else if (c == '\'') t = new Token(TK.Str, ReadDelimited(s, ref i, '\'', '\''));
                else if (c == '[') t = new Token(TK.Quoted, ReadDelimited(s, ref i, '[', ']'));
                else if (c == '"') t = new Token(TK.Quoted, ReadDelimited(s, ref i, '"', '"'));
                else if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    i += 2; int b = i;
                    while (i < n && Uri.IsHexDigit(s[i])) i++;
                    t = new Token(TK.Blob, s.Substring(b, i - b));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2]))))
                    { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                    t = new Token(TK.Num, s.Substring(start, i - start));
                }
                else if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
                {
                    i++;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    string w = s.Substring(start, i - start);
                    t = c == '@' ? new Token(TK.Var, w) : c == '#' ? new Token(TK.Quoted, w) : new Token(TK.Word, w);
                }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : "";
                    if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "!<" || two == "!>" || two == "||" || two == "::"
                        || two == "+=" || two == "-=" || two == "*=" || two == "/=")
                    { t = new Token(TK.Op, two); i += 2; }
                    else { t = new Token(TK.Op, c.ToString()); i++; }
                }
                t.Space = space;
                space = false;
                list.Add(t);
            }
            return list;
        }

        static string ReadDelimited(string s, ref int i, char open, char close)
        {
            var sb = new StringBuilder();
            i++; // opening delimiter
            while (i < s.Length)
            {
                if (s[i] == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                    i++;
                    return sb.ToString();
                }
                sb.Append(s[i++]);
            }
            throw new TsqlException(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
        }

        /// <summary>Joins tokens back into text (keeping the original spacing roughly).</summary>
        public static string Join(IList<Token> toks, int from = 0, int to = -1, bool tsql = true)
        {
            if (to < 0) to = toks.Count;
            var sb = new StringBuilder();
            for (int i = from; i < to; i++)
            {
                if (i > from && toks[i].Space) sb.Append(' ');
                sb.Append(tsql ? (toks[i].Kind == TK.Str ? "N'" + toks[i].Text.Replace("'", "''") + "'" : toks[i].Kind == TK.Quoted ? "[" + toks[i].Text.Replace("]", "]]") + "]" : toks[i].Kind == TK.Blob ? "0x" + toks[i].Text : toks[i].Text) : toks[i].Sql);
            }
            return sb.ToString();
        }
    }
}
