// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A column definition of CREATE TABLE / ALTER TABLE ADD, rewritten for SQLite. The declared T-SQL type is kept
    /// as SQLite's declared type (so result metadata can use it); identity columns become INTEGER PRIMARY KEY AUTOINCREMENT
    /// and their T-SQL type is kept in the table __identity.</summary>
    sealed class ColDef
    {
        public string Name, Type, Default, Ref, Computed;
        public bool NotNull, Pk, Unique, Identity, NoCase;

        public string Sql(bool forAlterAdd = false)
        {
            // Unlike SQL Server, where IDENTITY neither makes a column the primary key nor changes
            // its declared type, an identity column here becomes SQLite's INTEGER PRIMARY KEY
            // AUTOINCREMENT.
            if (Identity && !forAlterAdd) return Token.Quote(Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
            // A computed column is always virtual here and PERSISTED is dropped, whereas SQL
            // Server stores the values of a persisted computed column.
            if (Computed != null) return Token.Quote(Name) + " GENERATED ALWAYS AS (" + Computed + ") VIRTUAL";
            var sb = new StringBuilder(Token.Quote(Name)).Append(' ').Append(Token.Quote(Identity ? "INTEGER" : Type));
            if (!forAlterAdd)
            {
                if (NotNull) sb.Append(" NOT NULL");
                if (Default != null) sb.Append(" DEFAULT (").Append(Default).Append(')');
                if (Pk) sb.Append(" PRIMARY KEY");
                if (Unique) sb.Append(" UNIQUE");
            }
            if (Ref != null) sb.Append(' ').Append(Ref);
            if (NoCase) sb.Append(" COLLATE NOCASE");
            return sb.ToString();
        }
    }

    public sealed partial class Session
    {
        static readonly HashSet<string> ColOptionWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "NULL", "NOT", "IDENTITY", "CONSTRAINT", "DEFAULT", "PRIMARY", "UNIQUE", "REFERENCES", "CHECK", "COLLATE", "ROWGUIDCOL", "SPARSE", "FILESTREAM", "FOREIGN", "WITH", "INDEX", "CLUSTERED", "NONCLUSTERED", "ON", "MASKED", "ENCRYPTED" };
        const string UserTables = "name NOT LIKE 'sqlite^_%' ESCAPE '^' AND name NOT LIKE '^_^_%' ESCAPE '^'";

        static string LastName(List<Token> parts) => parts[parts.Count - 1].Text;

        /// <summary>Reads a (multi-part) object name at i and returns its last part; i moves past it.</summary>
        static string ObjectName(List<Token> t, ref int i)
        {
            string name = t[i].Text;
            while (i + 2 < t.Count && t[i + 1].IsOp(".") && (t[i + 2].IsName || t[i + 2].IsOp("."))) { i += 2; if (t[i].IsOp(".")) i++; name = t[i].Text; }
            i++;
            return name;
        }

        ColDef ParseColumn(List<Token> t, int a, int b, Translator tr)
        {
            var c = new ColDef { Name = t[a].Text };
            int k = a + 1;
            if (k < b && t[k].Is("AS")) { c.Computed = tr.Translate(t, k + 1, Translator.Find(t, k + 1, b, "PERSISTED") is int pe && pe > 0 ? pe : b); return c; }
            int ts = k;
            while (k < b && !(t[k].Kind == TK.Word && ColOptionWords.Contains(t[k].Text))) { if (t[k].IsOp("(")) k = Translator.Close(t, k); k++; }
            string typeText = Lexer.Join(t, ts, k);
            var st = SqlType.Parse(typeText);
            c.Type = st != null ? st.ToString() : (typeText.Length > 0 ? typeText.Replace("[", "").Replace("]", "") : "sql_variant");
            c.NoCase = st == null || st.IsString || st.Name == "uniqueidentifier" || st.Name == "sql_variant";
            if (st != null && st.Identity) c.Identity = true;
            while (k < b)
            {
                var x = t[k];
                if (x.Is("NOT") && k + 1 < b && t[k + 1].Is("NULL")) { c.NotNull = true; k += 2; }
                else if (x.Is("NULL") || x.Is("ROWGUIDCOL") || x.Is("SPARSE") || x.Is("FILESTREAM") || x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) k++;
                else if (x.Is("IDENTITY")) { c.Identity = true; k++; if (k < b && t[k].IsOp("(")) k = Translator.Close(t, k) + 1; }
                else if (x.Is("CONSTRAINT")) k += 2;
                else if (x.Is("PRIMARY")) { c.Pk = true; k += 2; }
                else if (x.Is("UNIQUE")) { c.Unique = true; k++; }
                else if (x.Is("COLLATE")) k += 2;
                else if (x.Is("DEFAULT"))
                {
                    int e = k + 1;
                    while (e < b && !(t[e].Kind == TK.Word && ColOptionWords.Contains(t[e].Text) && !t[e].Is("NULL"))) { if (t[e].IsOp("(")) e = Translator.Close(t, e); e++; }
                    c.Default = tr.Translate(t, k + 1, e);
                    k = e;
                }
                else if (x.Is("REFERENCES") || x.Is("FOREIGN"))
                {
                    if (x.Is("FOREIGN")) k += 2;
                    int e = k + 1;
                    string refTable = ObjectName(t, ref e);
                    string cols = "";
                    if (e < b && t[e].IsOp("(")) { int cl = Translator.Close(t, e); cols = "(" + ColumnList(t, e + 1, cl) + ")"; e = cl + 1; }
                    c.Ref = "REFERENCES " + Token.Quote(refTable) + cols + RefActions(t, ref e, b);
                    k = e;
                }
                else if (x.Is("CHECK") || x.Is("WITH") || x.Is("INDEX")) { k++; while (k < b && !t[k].IsOp("(")) k++; if (k < b) k = Translator.Close(t, k) + 1; }
                else if (x.Is("ON")) k += 2;
                else k++;
            }
            return c;
        }

        static string RefActions(List<Token> t, ref int e, int b)
        {
            var sb = new StringBuilder();
            while (e + 2 < b + 1 && e < b && t[e].Is("ON") && e + 2 < t.Count)
            {
                sb.Append(" ON ").Append(t[e + 1].Upper);
                if (t[e + 2].Is("NO")) { sb.Append(" NO ACTION"); e += 4; }
                else if (t[e + 2].Is("SET")) { sb.Append(" SET ").Append(t[e + 3].Upper); e += 4; }
                else { sb.Append(' ').Append(t[e + 2].Upper); e += 3; }
            }
            while (e < b && (t[e].Is("NOT") || t[e].Is("FOR") || t[e].Is("REPLICATION"))) e++;
            return sb.ToString();
        }

        static string ColumnList(List<Token> t, int a, int b) =>
            string.Join(", ", Translator.Split(t, a, b).Select(r => Token.Quote(t[r[0]].Text)));

        /// <summary>CREATE TABLE name (columns and constraints) [ON ...] [TEXTIMAGE_ON ...]</summary>
        void CreateTable(List<Token> t, Translator tr, string tableOverride = null)
        {
            int i = 2;
            string name = tableOverride ?? ObjectName(t, ref i);
            if (tableOverride != null) { while (i < t.Count && !t[i].IsOp("(")) i++; }
            if (i >= t.Count || !t[i].IsOp("(")) throw new TsqlException(102, "Incorrect syntax near '" + name + "'.", 15);
            int close = Translator.Close(t, i);
            var defs = new List<string>();
            var cols = new List<ColDef>();
            var tail = new List<string>();
            string declaredPk = null;
            foreach (var r in Translator.Split(t, i + 1, close))
            {
                int a = r[0];
                if (t[a].Is("CONSTRAINT")) a += 2;
                var x = t[a];
                if (x.Is("PRIMARY") || x.Is("UNIQUE"))
                {
                    int o = a; while (!t[o].IsOp("(")) o++;
                    int cl = Translator.Close(t, o);
                    var pkCols = Translator.Split(t, o + 1, cl).Select(s => t[s[0]].Text).ToList();
                    var ident = cols.FirstOrDefault(c => c.Identity);
                    if (x.Is("PRIMARY") && ident != null && pkCols.Count == 1 && pkCols[0].Equals(ident.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (x.Is("PRIMARY") && ident == null && pkCols.Count == 1) { cols.First(c => c.Name.Equals(pkCols[0], StringComparison.OrdinalIgnoreCase)).Pk = true; continue; }
                    if (x.Is("PRIMARY") && ident != null) declaredPk = string.Join(",", pkCols);
                    tail.Add((x.Is("PRIMARY") && ident == null ? "PRIMARY KEY (" : "UNIQUE (") + ColumnList(t, o + 1, cl) + ")");
                }
                else if (x.Is("FOREIGN"))
                {
                    int o = a + 2, cl = Translator.Close(t, o);
                    int e = cl + 2;
                    string refTable = ObjectName(t, ref e);
                    string refCols = "";
                    if (e < r[1] && t[e].IsOp("(")) { int c2 = Translator.Close(t, e); refCols = " (" + ColumnList(t, e + 1, c2) + ")"; e = c2 + 1; }
                    tail.Add("FOREIGN KEY (" + ColumnList(t, o + 1, cl) + ") REFERENCES " + Token.Quote(refTable) + refCols + RefActions(t, ref e, r[1]));
                }
                else if (x.Is("CHECK") || x.Is("INDEX")) continue;
                else cols.Add(ParseColumn(t, a, r[1], tr));
            }
            // When the table has an identity column, a primary key declared on another column is
            // kept only as UNIQUE, so it does not imply NOT NULL as a SQL Server primary key does.
            if (cols.Count(c => c.Identity) > 0) foreach (var c in cols) if (!c.Identity && c.Pk) { c.Pk = false; c.Unique = true; declaredPk = c.Name; }
            defs.AddRange(cols.Select(c => c.Sql()));
            defs.AddRange(tail);
            bool temp = name.StartsWith("#") || tableOverride != null;
            Exec("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Token.Quote(name) + " (" + string.Join(", ", defs) + ")");
            if (!temp)
            {
                foreach (var c in cols.Where(c => c.Identity))
                    Exec("INSERT OR REPLACE INTO __identity (tbl, col, type) VALUES (@p0, @p1, @p2)", name, c.Name, c.Type);
                if (declaredPk != null) // the identity column holds SQLite's primary key; remember the declared one for sp_pkeys
                    Exec("INSERT OR REPLACE INTO __identity (tbl, col, type) VALUES (@p0, '#pk', @p1)", name, declaredPk);
            }
        }

        void AlterTable(List<Token> t, Translator tr)
        {
            int i = 2;
            string table = ObjectName(t, ref i);
            if (i < t.Count && t[i].Is("WITH")) i += 2; // WITH CHECK | NOCHECK
            if (i >= t.Count) return;
            var op = t[i];
            if (op.Is("ADD"))
            {
                foreach (var r in Translator.Split(t, i + 1, t.Count))
                {
                    int a = r[0];
                    if (t[a].Is("CONSTRAINT")) a += 2;
                    var x = t[a];
                    if (x.Is("DEFAULT"))
                    {   // ADD CONSTRAINT DF DEFAULT (expr) FOR col
                        int f = Translator.Find(t, a, r[1], "FOR");
                        string col = t[f + 1].Text, def = tr.Translate(t, a + 1, f);
                        PatchColumn(table, col, old => { var d = old; int di = d.IndexOf(" DEFAULT ", StringComparison.Ordinal); if (di >= 0) d = d.Substring(0, di); return d + " DEFAULT (" + def + ")"; });
                        continue;
                    }
                    if (x.Is("FOREIGN") && Translator.Split(t, a + 3, Translator.Close(t, a + 2)).Count == 1)
                    {   // ADD CONSTRAINT FK FOREIGN KEY (col) REFERENCES t (c): kept on the column, named as sys.foreign_keys names it
                        int e = Translator.Close(t, a + 2) + 2;
                        string refTable = ObjectName(t, ref e);
                        string cols = e < r[1] && t[e].IsOp("(") ? "(" + ColumnList(t, e + 1, Translator.Close(t, e)) + ")" : "";
                        PatchColumn(table, t[a + 3].Text, old => old + " REFERENCES " + Token.Quote(refTable) + cols);
                        continue;
                    }
                    // Primary key, unique, check and multi-column foreign key constraints added by
                    // ALTER TABLE are ignored here, while SQL Server creates and enforces them.
                    if (x.Is("PRIMARY") || x.Is("UNIQUE") || x.Is("FOREIGN") || x.Is("CHECK")) continue; // other constraints: not kept here
                    var c = ParseColumn(t, a, r[1], tr);
                    Exec("ALTER TABLE " + Token.Quote(table) + " ADD COLUMN " + c.Sql(true));
                    // Existing rows get the default even when the new column is nullable; SQL
                    // Server fills them only for a NOT NULL column or when WITH VALUES is given.
                    if (c.Default != null) Exec("UPDATE " + Token.Quote(table) + " SET " + Token.Quote(c.Name) + " = (" + c.Default + ")");
                    if (c.Default != null || c.NotNull) { c.Identity = false; c.Pk = c.Unique = false; PatchColumn(table, c.Name, old => c.Sql()); }
                }
            }
            else if (op.Is("DROP"))
            {
                int k = i + 1;
                if (t[k].Is("CONSTRAINT"))
                {   // the default and foreign key constraints that sys.default_constraints / sys.foreign_keys name DF_table_col / FK_table_col
                    string name = t[k + 1].Text;
                    foreach (var col in TableInfo(table).Select(r => (string)r[1]).ToList())
                        foreach (var kind in new[] { "DEFAULT", "REFERENCES" })
                            if (name.Equals((kind == "DEFAULT" ? "DF_" : "FK_") + table + "_" + col, StringComparison.OrdinalIgnoreCase))
                                PatchColumn(table, col, old =>
                                {
                                    var ct = Lexer.Lex(old);
                                    int s = ct.FindIndex(x => x.Is(kind));
                                    if (s < 0) return old;
                                    int e = kind == "DEFAULT" ? Translator.Close(ct, s + 1) + 1 : ct.FindIndex(s, x => x.Is("COLLATE"));
                                    return Lexer.Join(ct, 0, s, false) + " " + Lexer.Join(ct, e < 0 ? ct.Count : e, ct.Count, false);
                                });
                    return;
                }
                // ALTER TABLE DROP followed directly by a constraint name is ignored here,
                // although in SQL Server the CONSTRAINT keyword is optional.
                if (!t[k].Is("COLUMN")) return;
                foreach (var r in Translator.Split(t, k + 1, t.Count))
                {
                    int a = r[0];
                    if (t[a].Is("IF")) a += 2;
                    // Only a foreign key on the column blocks the drop here; SQL Server also
                    // refuses while a default constraint or an index depends on the column.
                    if (Scalar("SELECT 1 FROM pragma_foreign_key_list(@p0) WHERE \"from\" = @p1 COLLATE NOCASE", table, t[a].Text) != null) // as SQL Server: its constraint goes first
                        throw new TsqlException(5074, "The object 'FK_" + table + "_" + t[a].Text + "' is dependent on column '" + t[a].Text + "'. ALTER TABLE DROP COLUMN " + t[a].Text + " failed because one or more objects access this column.");
                    Exec("ALTER TABLE " + Token.Quote(table) + " DROP COLUMN " + Token.Quote(t[a].Text));
                    Exec("DELETE FROM __identity WHERE tbl = @p0 AND col = @p1", table, t[a].Text);
                }
            }
            else if (op.Is("ALTER") && i + 1 < t.Count && t[i + 1].Is("COLUMN"))
            {
                var c = ParseColumn(t, i + 2, t.Count, tr);
                PatchColumn(table, c.Name, old =>
                {
                    int di = old.IndexOf(" DEFAULT ", StringComparison.Ordinal);
                    if (di >= 0) { var lt = Lexer.Lex(old.Substring(di + 9)); c.Default = tr.Translate(lt, 0, lt[0].IsOp("(") ? Translator.Close(lt, 0) + 1 : 1); }
                    return c.Sql();
                });
            }
            // CHECK / NOCHECK CONSTRAINT, ENABLE / DISABLE TRIGGER, SET (...): nothing to do
        }

        /// <summary>Rewrites one column's definition in the table's stored CREATE TABLE text (SQLite has no ALTER COLUMN;
        /// changing a declared type / default / NOT NULL does not touch the stored rows).</summary>
        void PatchColumn(string table, string column, Func<string, string> change)
        {
            var sql = Scalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", table) as string;
            if (sql == null) throw new TsqlException(4902, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
            var t = Lexer.Lex(sql);
            int open = 0; while (!t[open].IsOp("(")) open++;
            int close = Translator.Close(t, open);
            var parts = Translator.Split(t, open + 1, close).Select(r => Lexer.Join(t, r[0], r[1], false)).ToList();
            int idx = parts.FindIndex(p => { var lt = Lexer.Lex(p); return lt[0].IsName && lt[0].Text.Equals(column, StringComparison.OrdinalIgnoreCase); });
            if (idx < 0) throw new TsqlException(4924, "ALTER TABLE ALTER COLUMN failed because column '" + column + "' does not exist in table '" + table + "'.");
            parts[idx] = change(parts[idx]);
            string newSql = Lexer.Join(t, 0, open + 1, false) + string.Join(", ", parts) + ")";
            long version = Convert.ToInt64(Scalar("PRAGMA schema_version"));
            Exec("PRAGMA writable_schema = ON");
            try { Exec("UPDATE sqlite_master SET sql = @p0 WHERE type = 'table' AND name = @p1 COLLATE NOCASE", newSql, table); }
            finally { Exec("PRAGMA writable_schema = OFF"); }
            Exec("PRAGMA schema_version = " + (version + 1));
        }

        void CreateIndex(List<Token> t, Translator tr)
        {
            bool unique = Translator.Find(t, 0, t.Count, "UNIQUE") > 0;
            int ix = Translator.Find(t, 0, t.Count, "INDEX");
            int on = Translator.Find(t, ix, t.Count, "ON");
            string name = t[ix + 1].Text;
            int k = on + 1;
            string table = ObjectName(t, ref k);
            int close = Translator.Close(t, k);
            var cols = Translator.Split(t, k + 1, close).Select(r => Token.Quote(t[r[0]].Text) + (r[1] - r[0] > 1 && t[r[1] - 1].Is("DESC") ? " DESC" : "")).ToList();
            string where = "";
            int w = Translator.Find(t, close, t.Count, "WHERE");
            if (w > 0) { int e = w + 1; while (e < t.Count && !t[e].Is("WITH") && !t[e].Is("ON")) e++; where = " WHERE " + tr.Translate(t, w + 1, e); }
            // IF NOT EXISTS makes a second CREATE INDEX with the same name succeed silently, where
            // SQL Server fails because the index already exists.
            Exec("CREATE " + (unique ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + Token.Quote(table + "_" + name) + " ON " + Token.Quote(table) + " (" + string.Join(", ", cols) + ")" + where);
        }

        /// <summary>sys.* / INFORMATION_SCHEMA views, answered from sqlite_master. Add more views here.</summary>
        public string SystemView(string n)
        {
            string db = "'" + Database.Replace("'", "''") + "'";
            switch (n)
            {
                case "sys.tables": return "SELECT name, rowid AS object_id, 1 AS schema_id, 'U' AS type, 'USER_TABLE' AS type_desc FROM sqlite_master WHERE type = 'table' AND " + UserTables;
                case "sys.views": return "SELECT name, rowid AS object_id, 1 AS schema_id, 'V' AS type FROM sqlite_master WHERE type = 'view'";
                case "sys.procedures": return "SELECT name, 1000000 + rowid AS object_id, 1 AS schema_id, 'P' AS type FROM __proc WHERE type = 'P'";
                case "sys.objects": case "sys.all_objects": case "sysobjects":
                    return "SELECT name, rowid AS object_id, rowid AS id, 1 AS schema_id, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'K' END AS type, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'K' END AS xtype, 0 AS parent_object_id FROM sqlite_master WHERE type IN ('table','view') AND " + UserTables
                        + " UNION ALL SELECT name, 1000000 + rowid, 1000000 + rowid, 1, type, type, 0 FROM __proc";
                case "sys.columns": case "syscolumns":
                    return "SELECT p.name AS name, m.rowid AS object_id, m.rowid AS id, p.cid + 1 AS column_id, p.cid + 1 AS colid, CASE WHEN p.\"notnull\" THEN 0 ELSE 1 END AS is_nullable, CASE WHEN p.pk AND p.type = 'INTEGER' THEN 1 ELSE 0 END AS is_identity FROM sqlite_master m CROSS JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND " + UserTables.Replace("name", "m.name");
                case "sys.default_constraints":
                    return "SELECT 'DF_' || m.name || '_' || p.name AS name, m.rowid AS parent_object_id, p.cid + 1 AS parent_column_id, p.dflt_value AS definition FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE p.dflt_value IS NOT NULL AND m.type = 'table' AND " + UserTables.Replace("name", "m.name");
                case "sys.foreign_keys": case "sys.foreign_key_columns":
                    return "SELECT 'FK_' || m.name || '_' || f.\"from\" AS name, m.rowid * 1000 + f.id AS object_id, m.rowid * 1000 + f.id AS constraint_object_id, m.rowid AS parent_object_id, pc.cid + 1 AS parent_column_id, r.rowid AS referenced_object_id, rc.cid + 1 AS referenced_column_id "
                        + "FROM sqlite_master m CROSS JOIN pragma_foreign_key_list(m.name) f CROSS JOIN pragma_table_info(m.name) pc ON pc.name = f.\"from\" CROSS JOIN sqlite_master r ON r.name = f.\"table\" COLLATE NOCASE CROSS JOIN pragma_table_info(r.name) rc ON rc.name = f.\"to\" COLLATE NOCASE OR (f.\"to\" IS NULL AND rc.pk = 1) "
                        + "WHERE m.type = 'table' AND " + UserTables.Replace("name", "m.name");
                // Only dbo is listed; SQL Server also lists schemas such as sys, guest and
                // INFORMATION_SCHEMA.
                case "sys.schemas": return "SELECT 'dbo' AS name, 1 AS schema_id";
                case "sys.database_files": return "SELECT 1 AS file_id, 'ROWS' AS type_desc, " + db + " AS name, file AS physical_name FROM pragma_database_list WHERE name = 'main'";
                // Only this one option is returned, and it reads 1; SQL Server lists every option,
                // and clr enabled defaults to 0 there.
                case "sys.configurations": return "SELECT 'clr enabled' AS name, 1 AS value, 1 AS value_in_use"; // CLR type methods (MLString) run here
                case "information_schema.tables":
                    return "SELECT " + db + " AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table','view') AND " + UserTables;
                case "information_schema.columns":
                    return "SELECT " + db + " AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, CASE WHEN p.\"notnull\" OR p.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, "
                        + "lower(CASE WHEN p.type = 'INTEGER' THEN ifnull((SELECT type FROM __identity i WHERE i.tbl = m.name AND i.col = p.name), 'int') WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END) AS DATA_TYPE "
                        + "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view') AND " + UserTables.Replace("name", "m.name");
                case "information_schema.routines":
                    return "SELECT " + db + " AS ROUTINE_CATALOG, 'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, name AS SPECIFIC_NAME, CASE type WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END AS ROUTINE_TYPE FROM __proc";
                case "sys.databases": case "sysdatabases":
                    var names = server.DatabaseNames();
                    return string.Join(" UNION ALL ", names.Select((d, k) => new { d, k, info = server.DatabaseInfo(d) }).Select(x => "SELECT '" + x.d.Replace("'", "''") + "' AS name, " + (x.k + 1) + " AS database_id, "
                        + (x.k + 1) + " AS dbid, " + x.info[1] + " AS is_trustworthy_on, '" + x.info[0].Replace("'", "''") + "' AS sid, 0 AS state")); // sid: the owner's login name (suser_sname(sid) gives it back)
                default: return null;
            }
        }

        // ---- sp_columns / sp_pkeys / sp_fkeys: result sets with the columns SQL Server returns ----

        List<object[]> TableInfo(string table) => Rows("SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0)", table);

        string TsqlTypeOf(string table, string column, string declared)
        {
            if (!string.Equals(declared, "INTEGER", StringComparison.OrdinalIgnoreCase)) return declared;
            return (Scalar("SELECT type FROM __identity WHERE tbl = @p0 AND col = @p1", table, column) as string ?? "int") + " identity";
        }

        string RealTableName(string table) => Scalar("SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name = @p0 COLLATE NOCASE", table) as string;

        ResultSet SpColumns(Dictionary<string, object> a)
        {
            var rs = new ResultSet();
            foreach (var c in new[] { "TABLE_QUALIFIER:sysname", "TABLE_OWNER:sysname", "TABLE_NAME:sysname", "COLUMN_NAME:sysname", "DATA_TYPE:smallint", "TYPE_NAME:sysname", "PRECISION:int", "LENGTH:int", "SCALE:smallint", "RADIX:smallint", "NULLABLE:smallint", "REMARKS:varchar(254)", "COLUMN_DEF:nvarchar(4000)", "SQL_DATA_TYPE:smallint", "SQL_DATETIME_SUB:smallint", "CHAR_OCTET_LENGTH:int", "ORDINAL_POSITION:int", "IS_NULLABLE:varchar(254)", "SS_DATA_TYPE:tinyint" })
                rs.Add(c);
            string table = RealTableName(ArgValue(a, "@table_name", 0) as string ?? "");
            if (table == null) return rs;
            string colFilter = ArgValue(a, "@column_name", 3) as string;
            foreach (var r in TableInfo(table))
            {
                string col = (string)r[1];
                if (colFilter != null && !col.Equals(colFilter, StringComparison.OrdinalIgnoreCase)) continue;
                string typeName = TsqlTypeOf(table, col, (string)r[2]);
                var st = SqlType.Parse(typeName) ?? SqlType.NVarChar(-1);
                var o = OdbcInfo(st);
                bool nullable = Convert.ToInt64(r[3]) == 0 && !(st.Identity);
                string baseName = typeName.Contains("(") ? typeName.Substring(0, typeName.IndexOf('(')) : typeName;
                if (SqlType.Parse(typeName) != null) baseName = baseName.ToLowerInvariant(); // a CLR type (MLString) keeps its name
                rs.Rows.Add(new object[] { Database, "dbo", table, col, o[0], baseName, o[1], o[2], o[3], o[4], nullable ? 1 : 0, null,
                    r[4] == null || r[4] is DBNull ? null : "(" + r[4] + ")", o[0], null, st.IsString || st.IsBinary ? o[2] : null, Convert.ToInt32(r[0]) + 1, nullable ? "YES" : "NO", 0 });
            }
            rs.Convert();
            return rs;
        }

        /// <summary>ODBC DATA_TYPE, PRECISION, LENGTH, SCALE, RADIX as sp_columns reports them.</summary>
        static object[] OdbcInfo(SqlType t)
        {
            int n = t.Length;
            switch (t.Name)
            {
                case "int": return new object[] { 4, 10, 4, 0, 10 };
                case "bigint": return new object[] { -5, 19, 8, 0, 10 };
                case "smallint": return new object[] { 5, 5, 2, 0, 10 };
                case "tinyint": return new object[] { -6, 3, 1, 0, 10 };
                case "bit": return new object[] { -7, 1, 1, null, null };
                case "uniqueidentifier": return new object[] { -11, 36, 16, null, null };
                case "datetime": return new object[] { 11, 23, 16, 3, null };
                case "smalldatetime": return new object[] { 11, 16, 16, 0, null };
                case "datetime2": return new object[] { -9, 27, 54, 7, null };
                case "date": return new object[] { -9, 10, 20, null, null };
                case "time": return new object[] { -9, 16, 32, 7, null };
                case "decimal": case "numeric": return new object[] { t.Name == "decimal" ? 3 : 2, (int)t.Precision, t.Precision + 2, (int)t.Scale, 10 };
                case "money": return new object[] { 3, 19, 21, 4, 10 };
                case "smallmoney": return new object[] { 3, 10, 12, 4, 10 };
                case "float": return new object[] { 6, 15, 8, null, 10 };
                case "real": return new object[] { 7, 7, 4, null, 10 };
                case "nvarchar": return n < 0 ? new object[] { -9, 1073741823, 2147483646, null, null } : new object[] { -9, n, 2 * n, null, null };
                case "nchar": return new object[] { -8, n, 2 * n, null, null };
                case "varchar": return n < 0 ? new object[] { 12, 2147483647, 2147483647, null, null } : new object[] { 12, n, n, null, null };
                case "char": return new object[] { 1, n, n, null, null };
                case "ntext": return new object[] { -10, 1073741823, 2147483646, null, null };
                case "text": return new object[] { -1, 2147483647, 2147483647, null, null };
                case "xml": return new object[] { -152, 0, 0, null, null };
                case "varbinary": return n < 0 ? new object[] { -3, 2147483647, 2147483647, null, null } : new object[] { -3, n, n, null, null };
                case "binary": return new object[] { -2, n, n, null, null };
                case "image": return new object[] { -4, 2147483647, 2147483647, null, null };
                default: return new object[] { -150, 0, 8000, null, null };
            }
        }

        ResultSet SpPkeys(Dictionary<string, object> a)
        {
            var rs = new ResultSet();
            foreach (var c in new[] { "TABLE_QUALIFIER:sysname", "TABLE_OWNER:sysname", "TABLE_NAME:sysname", "COLUMN_NAME:sysname", "KEY_SEQ:smallint", "PK_NAME:sysname" }) rs.Add(c);
            string table = RealTableName(ArgValue(a, "@table_name", 0) as string ?? "");
            if (table != null)
            {
                var declared = Scalar("SELECT type FROM __identity WHERE tbl = @p0 AND col = '#pk'", table) as string;
                var pk = declared != null ? declared.Split(',').ToList() : TableInfo(table).Where(r => Convert.ToInt64(r[5]) > 0).OrderBy(r => Convert.ToInt64(r[5])).Select(r => (string)r[1]).ToList();
                // PK_NAME is always PK_ followed by the table name, rather than the name of the
                // actual constraint as in SQL Server.
                for (int k = 0; k < pk.Count; k++) rs.Rows.Add(new object[] { Database, "dbo", table, pk[k], k + 1, "PK_" + table });
            }
            rs.Convert();
            return rs;
        }

        ResultSet SpFkeys(Dictionary<string, object> a)
        {
            var rs = new ResultSet();
            foreach (var c in new[] { "PKTABLE_QUALIFIER:sysname", "PKTABLE_OWNER:sysname", "PKTABLE_NAME:sysname", "PKCOLUMN_NAME:sysname", "FKTABLE_QUALIFIER:sysname", "FKTABLE_OWNER:sysname", "FKTABLE_NAME:sysname", "FKCOLUMN_NAME:sysname", "KEY_SEQ:smallint", "UPDATE_RULE:smallint", "DELETE_RULE:smallint", "FK_NAME:sysname", "PK_NAME:sysname", "DEFERRABILITY:smallint" })
                rs.Add(c);
            string pkTable = ArgValue(a, "@pktable_name", 0) as string, fkTable = ArgValue(a, "@fktable_name", 3) as string;
            var tables = fkTable != null ? new List<string> { RealTableName(fkTable) } : Rows("SELECT name FROM sqlite_master WHERE type = 'table' AND " + UserTables).Select(r => (string)r[0]).ToList();
            foreach (var ft in tables.Where(x => x != null))
                foreach (var r in Rows("SELECT id, seq, \"table\", \"from\", \"to\", on_update, on_delete FROM pragma_foreign_key_list(@p0)", ft))
                {
                    string pt = RealTableName((string)r[2]) ?? (string)r[2];
                    if (pkTable != null && !pt.Equals(pkTable, StringComparison.OrdinalIgnoreCase)) continue;
                    string pc = r[4] as string ?? TableInfo(pt).Where(x => Convert.ToInt64(x[5]) > 0).Select(x => (string)x[1]).FirstOrDefault();
                    Func<object, int> rule = o => "CASCADE".Equals(o as string) ? 0 : "SET NULL".Equals(o as string) ? 2 : 1;
                    rs.Rows.Add(new object[] { Database, "dbo", pt, pc, Database, "dbo", ft, r[3], Convert.ToInt32(r[1]) + 1, rule(r[5]), rule(r[6]), "FK_" + ft + "_" + pt + "_" + r[0], "PK_" + pt, 7 });
                }
            rs.Convert();
            return rs;
        }

        /// <summary>sp_rename 'Table.Column', 'New', 'COLUMN' | sp_rename 'Table', 'New'</summary>
        void SpRename(Dictionary<string, object> a)
        {
            string obj = (ArgValue(a, "@objname", 0) as string ?? "").Replace("[", "").Replace("]", "");
            string newName = (ArgValue(a, "@newname", 1) as string ?? "").Replace("[", "").Replace("]", "");
            string type = (ArgValue(a, "@objtype", 2) as string ?? "").ToUpperInvariant();
            var parts = obj.Split('.').Where(s => s != "dbo").ToArray();
            if (type == "COLUMN" && parts.Length >= 2)
            {
                string table = RealTableName(parts[parts.Length - 2]) ?? throw new TsqlException(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.", 11);
                Exec("ALTER TABLE " + Token.Quote(table) + " RENAME COLUMN " + Token.Quote(parts[parts.Length - 1]) + " TO " + Token.Quote(newName));
                Exec("UPDATE __identity SET col = @p0 WHERE tbl = @p1 AND col = @p2", newName, table, parts[parts.Length - 1]);
            }
            else if (type == "" || type == "OBJECT")
            {
                string table = RealTableName(parts[parts.Length - 1]);
                if (table != null)
                {
                    Exec("ALTER TABLE " + Token.Quote(table) + " RENAME TO " + Token.Quote(newName));
                    Exec("UPDATE __identity SET tbl = @p0 WHERE tbl = @p1", newName, table);
                }
                else if (Exec("UPDATE __proc SET name = @p0 WHERE name = @p1", newName, parts[parts.Length - 1]) == 0)
                    throw new TsqlException(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (OBJECT) is wrong.", 11);
            }
            // INDEX / DATABASE renames: not kept
        }

        static object ArgValue(Dictionary<string, object> a, string name, int position)
        {
            object v;
            if (a.TryGetValue(name, out v) || a.TryGetValue("#" + position, out v)) return v is DBNull ? null : v;
            return null;
        }
    }
}
