/*
 * Runs a text search across every searchable, non-abstract entity of a model and merges the hits
 * into one ranked list. The public Search reads entity ids from MetaEntity by descending
 * SearchWeight. For each entity, the private Search builds one SQL query over the entity's table,
 * its base tables and the tables its reference columns point to. It matches the text with LIKE in
 * every column whose SearchWeight is above zero. Each returned row becomes an Entry appended to
 * the shared Result list, which is then sorted by Rank and cut to TotalMaxCount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Data
{
    public class GlobalSearch
    {
        /// <summary>
        /// Cleared at the start of each public Search call, so entries from an earlier search do
        /// not survive the next one.
        /// </summary>
        public List<Entry> Result { get; private set; }

        /// <summary>
        /// Cap on the merged list; zero or a negative value turns trimming off, because Search
        /// trims only when this is above zero.
        /// </summary>
        public int TotalMaxCount { get; set; }

        /// <summary>
        /// Cap per entity, written into each query as TOP; unlike TotalMaxCount, zero is not
        /// treated as unlimited, since TOP 0 returns no rows.
        /// </summary>
        public int EntityMaxCount { get; set; }

        public GlobalSearch()
        {
            Result = new List<Entry>();
            TotalMaxCount = 100;
            EntityMaxCount = 100;
        }

        public void Search(Model model, DbSession session, string text)
        {
            Result.Clear();
            // Only entities with a positive SearchWeight and IsAbstract = 0 are searched, heaviest
            // first; each returned id must exist in model.Entities.Items for the lookup below.
            using (DataTable table = session.ExecuteDataTable("SELECT EntityId FROM MetaEntity WHERE SearchWeight > 0 AND IsAbstract = 0 ORDER BY SearchWeight DESC"))
            {
                foreach (DataRow row in table.Rows)
                {
                    Model.Entity entity = model.Entities.Items[DbUtility.ToGuid(row, "EntityId")];
                    Search(entity, session, text);
                }
            }
            // Sorts by Rank descending by subtracting item1 from item2; List.Sort is not stable,
            // so entries with equal Rank may change their relative order.
            Result.Sort((item1, item2) => { return item2.Rank - item1.Rank; });
            // Example: with TotalMaxCount 100 and 250 collected entries, RemoveRange(100, 150)
            // keeps the 100 highest ranked.
            if (TotalMaxCount > 0 && Result.Count > TotalMaxCount)
            {
                Result.RemoveRange(TotalMaxCount, Result.Count - TotalMaxCount);
            }

        }

        /// <summary>
        /// Builds and runs one query for a single entity and appends its rows to Result; it returns
        /// without querying when no column of the entity or of its bases is searchable.
        /// </summary>
        private void Search(Model.Entity entity, DbSession session, string text)
        {
            // Maps each search name (a column name, or a reference column's Title) to its column,
            // so the SearchNames string returned by SQL can be turned back into titles for
            // Entry.Matches.
            Dictionary<string, Model.Column> columns = new Dictionary<string, Model.Column>();
            // Single quotes are doubled because the text is placed inside SQL string literals; for
            // example O'Neil becomes O''Neil.
            string searchText = text.Replace("'", "''");
            // These fragments grow over the loops: searchRank sums CASE weights, searchColumns
            // concatenates matched names, selectColumns, selectTables and selectWhere form the
            // SELECT, FROM and WHERE parts, and selectDate holds the first ChangeDate column
            // found.
            string searchRank = "";
            string searchColumns = "";
            string selectColumns = "";
            string selectTables = "";
            string selectWhere = "";
            string selectDate = "";

            // baseEntity walks from the entity up its Base chain; prevEntity is the table joined
            // just before, to which the next base table is joined by id.
            Model.Entity baseEntity = entity;
            Model.Entity prevEntity = null;
            // The id, display and code columns are taken from the first entity in the chain that
            // has them; the null checks keep later bases from replacing them.
            Model.Column idColumn = null;
            Model.Column displayColumn = null;
            Model.Column codeColumn = null;

            while (baseEntity != null)
            {
                string tableColumns = "";
                if (prevEntity == null)
                {
                    // The entity's own table starts the FROM clause; each base table is inner
                    // joined with its id field equal to the previous table's id field, so a row
                    // must exist at every level of the chain.
                    selectTables = baseEntity.EntityQualifiedTableName + " (nolock)";
                }
                else
                {
                    selectTables += " INNER JOIN " + baseEntity.EntityQualifiedTableName + " (nolock) ON " +
                        baseEntity.EntityQualifiedTableName + ".[" + baseEntity.EntityIdFieldName + "] = " +
                        prevEntity.EntityQualifiedTableName + ".[" + prevEntity.EntityIdFieldName + "]"; 
                }
                tableColumns = "";
                foreach (Model.Column column in baseEntity.Columns)
                {
                    bool addIdColumn = false;
                    bool addDisplayColumn = false;
                    bool addCodeColumn = false;
                    string searchColumn = "";
                    string searchName = "";

                    // Only the first ChangeDate column in the chain is kept; it orders rows that
                    // have equal rank.
                    if (String.IsNullOrEmpty(selectDate) && String.Equals(column.Name, "ChangeDate", StringComparison.OrdinalIgnoreCase))
                    {
                        selectDate = baseEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                    }

                    if (idColumn == null && !String.IsNullOrEmpty(baseEntity.EntityIdFieldName) && String.Equals(column.Name, baseEntity.EntityIdFieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        idColumn = column;
                        addIdColumn = true;
                    }

                    if (displayColumn == null && !String.IsNullOrEmpty(baseEntity.EntityDisplayFieldName) && String.Equals(column.Name, baseEntity.EntityDisplayFieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        displayColumn = column;
                        addDisplayColumn = true;
                    }

                    if (codeColumn == null && String.Equals(column.Name, "code", StringComparison.OrdinalIgnoreCase))
                    {
                        codeColumn = column;
                        addCodeColumn = true;
                    }

                    // Id, display and code columns are always selected; when such a column is also
                    // searchable it is searched directly, without following any DataRef.
                    if (addIdColumn || addDisplayColumn || addCodeColumn)
                    {
                        if (!String.IsNullOrEmpty(tableColumns)) tableColumns += ", ";
                        tableColumns += baseEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                        // MLString columns are read through GetLangOrDefault with the current
                        // language and aliased back to the plain column name, so the row can later
                        // be read by column.Name.
                        tableColumns += column.DataTypeName == "MLString" ? ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "') as [" + column.Name + "]" : String.Empty;
                        if (column.SearchWeight > 0)
                        {
                            searchColumn = baseEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                            searchColumn += column.DataTypeName == "MLString" ? ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "')" : String.Empty;
                            searchName = column.Name;
                        }
                    }
                    else if (column.SearchWeight > 0)
                    {
                        // A searchable plain column is both selected and searched in its own
                        // table.
                        if (column.DataRef == null)
                        {
                            if (!String.IsNullOrEmpty(tableColumns)) tableColumns += ", ";
                            tableColumns += baseEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                            searchColumn = baseEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                            tableColumns += column.DataTypeName == "MLString" ? ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "') as [" + column.Name + "]" : String.Empty;
                            searchColumn += column.DataTypeName == "MLString" ? ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "')" : String.Empty;
                            searchName = column.Name;
                        }
                        else if (column.DataRef != null)
                        {
                            // A reference column's target table is left joined under the alias
                            // Name_PropertyName, so rows without a reference can still match on
                            // other columns. If that entity has no display column, the loop climbs
                            // its Base chain, joining each base on its id, until a display column
                            // is found.
                            Model.Entity linkedEntity = column.DataRef;
                            string linkedBaseName = baseEntity.EntityQualifiedTableName;
                            Model.Column linkedBaseColumn = column;
                            while (linkedEntity != null)
                            {
                                string linkedName = linkedEntity.Name + "_" + column.PropertyName;
                                selectTables += " LEFT JOIN " + linkedEntity.EntityQualifiedTableName + " " + linkedName + " (nolock) ON " + 
                                    linkedName + ".[" + linkedEntity.EntityIdFieldName + "] = " + 
                                    linkedBaseName + ".[" + linkedBaseColumn.Name + "]";
                                if (!String.IsNullOrEmpty(linkedEntity.EntityDisplayFieldName))
                                {
                                    Model.Column linkedColumn = linkedEntity.Columns.Find(linkedEntity.EntityDisplayFieldName);
                                    if (linkedColumn != null)
                                    {
                                        if (!String.IsNullOrEmpty(selectColumns)) selectColumns += ", ";
                                        // The linked display value is selected under the reference
                                        // column's Title, which is also its search name, so
                                        // SearchNames and the row's column names agree.
                                        selectColumns += linkedName + "." + linkedEntity.EntityDisplayFieldName;
                                        searchColumn = linkedName + "." + linkedEntity.EntityDisplayFieldName;
                                        selectColumns += linkedColumn.DataTypeName == "MLString" ? ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "')" : String.Empty;
                                        searchColumn += linkedColumn.DataTypeName == "MLString" ? ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "')" : String.Empty;
                                        selectColumns += " AS [" + column.Title + "]";
                                        searchName = column.Title;
                                        // Stops at the first level that has a display column; only
                                        // that value is searched for this reference.
                                        break;
                                    }
                                }
                                linkedBaseName = linkedName;
                                linkedBaseColumn = linkedEntity.Columns.Find(linkedEntity.EntityIdFieldName);
                                linkedEntity = linkedEntity.Base;        
                            }
                        }
                    }

                    // Each search column adds three parallel terms: an OR clause to WHERE, a CASE
                    // adding the column's weight to SearchRank, and a CASE appending its name and
                    // a semicolon to SearchNames.
                    if (!String.IsNullOrEmpty(searchColumn))
                    {
                        if (!String.IsNullOrEmpty(selectWhere)) selectWhere += " OR ";
                        selectWhere += "(" + searchColumn + " LIKE '%" + searchText + "%')";
                        if (!String.IsNullOrEmpty(searchRank)) searchRank += " + ";
                        // Example: with columns Name (weight 3) and Note (weight 2), a row
                        // matching both gets SearchRank 5 and SearchNames "Name;Note;".
                        searchRank += "CASE WHEN " + searchColumn + " LIKE '%" + searchText + "%' THEN " + column.SearchWeight + " ELSE 0 END";
                        if (!String.IsNullOrEmpty(searchColumns)) searchColumns += " + ";
                        searchColumns += "CASE WHEN " + searchColumn + " LIKE '%" + searchText + "%' THEN '" + searchName + ";' ELSE '' END";
                        // When two columns share a search name, the later one overwrites the
                        // earlier here and supplies the title for Matches.
                        columns[searchName] = column;
                    }
                }

                // Each table's own columns are placed before the linked columns gathered so far,
                // with a comma only when both parts are non-empty.
                if (!String.IsNullOrEmpty(selectColumns) && !String.IsNullOrEmpty(tableColumns)) selectColumns = ", " + selectColumns;
                selectColumns = tableColumns + selectColumns;

                prevEntity = baseEntity;
                baseEntity = baseEntity.Base;
            }

            // SearchDate is always selected so the outer ORDER BY can name it; NULL is used when
            // the chain has no ChangeDate column.
            if (!String.IsNullOrEmpty(selectDate))
            {
                selectColumns += ", " + selectDate + " AS SearchDate"; 
            }
            else
            {
                selectColumns += ", NULL AS SearchDate";
            }

            // An empty WHERE means no searchable column, so nothing is queried for this entity.
            if (String.IsNullOrEmpty(selectWhere))
            {
                return;
            }

            // The inner SELECT is wrapped in a derived table r so the outer TOP and ORDER BY can
            // use the SearchRank and SearchDate aliases.
            string sql = "SELECT TOP " + EntityMaxCount + " * FROM (";
            sql += "SELECT " + selectColumns + ", " + searchRank + " AS SearchRank, " + searchColumns + " AS SearchNames";
            sql += " FROM " + selectTables;
            sql += " WHERE " + selectWhere;
            sql += ") r";
            sql += " ORDER BY SearchRank DESC, SearchDate DESC";

            using (DataTable table = session.ExecuteDataTable(sql))
            {
                foreach (DataRow row in table.Rows)
                {
                    Entry entry = new Entry();
                    entry.EntityId = entity.Id;
                    entry.EntityName = entity.Name;
                    entry.EntityTitle = entity.Title;
                    if (displayColumn != null)
                    {
                        entry.Name = DbUtility.ToString(row, displayColumn.Name);
                    }
                    if (codeColumn != null)
                    {
                        entry.Code = DbUtility.ToString(row, codeColumn.Name);
                    }
                    if (idColumn != null)
                    {
                        entry.Id = row[idColumn.Name];
                    }
                    // Entity weight times ten plus the row's SearchRank; for entity weight 5 and
                    // SearchRank 5 the Rank is 55, so entity weight usually outweighs column
                    // weights.
                    entry.Rank = entity.SearchWeight * 10 + DbUtility.ToInt(row, "SearchRank");
                    // SearchNames is split on semicolons, dropping the empty piece after the
                    // trailing one. Each name gives the title key through columns, and the matched
                    // value is read from the row by that name.
                    string[] names = DbUtility.ToString(row, "SearchNames").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string name in names)
                    {
                        entry.Matches[columns[name].Title] = DbUtility.ToString(row, name);
                    }
                    Result.Add(entry);
                }
            }
        }

        /// <summary>
        /// One search hit: the entity it came from, the row id, display name, code, combined rank
        /// and matched values.
        /// </summary>
        public class Entry
        {
            public Guid EntityId { get; internal set; }

            public string EntityName { get; internal set; }

            public string EntityTitle { get; internal set; }

            public object Id { get; internal set; }

            public string Name { get; internal set; }

            public string Code { get; internal set; }

            public int Rank { get; internal set; }

            /// <summary>
            /// Maps a column title to the text found in that column of the matching row.
            /// </summary>
            public Dictionary<string, string> Matches = new Dictionary<string, string>();
        }
    }
}
