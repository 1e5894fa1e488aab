/*
 * Reverse-engineers an entity's database table into its model columns, compares the two, and
 * produces SQL text that creates, alters, reads and deletes from that table. Changes and
 * GetColumnSyncList read live column metadata through the Session. Changes yields Change records
 * that UpdateTable applies. GetColumnSyncList yields ColumnSync entries that Sync applies in
 * either direction. Reverse fills columns through ReverseColumn, which in turn calls
 * ReverseKnownColumn. The query builders walk the Base chain and join each entity to its ancestor
 * on their EntityIdFieldName columns. All of these share the entity's Columns, EntityIdFieldName,
 * EntityDisplayFieldName and Base.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TelnoTia.Db.Meta.Synchronization;
using TelnoTia.Db.Utility;

namespace TelnoTia.Db.Meta
{
	public partial class Model : MarshalByRefObject
	{
		/// <summary>
		/// Represents a single row in [metaEntity] table, that corresponds to a table in the database.
		/// </summary>
		public partial class Entity : MetaItem, IType
		{
			#region Functions

			#region Changes

			/// <summary>
			/// Built fresh on every read from live metadata. When the table is absent under its
			/// current name and no rename is pending, the result is a single entity-level Add.
			/// Otherwise a table Rename comes first, followed by column Add and Rename entries and
			/// then Delete entries for deleted columns still present in the database.
			/// </summary>
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[System.ComponentModel.Browsable(false)]
			public List<Change> Changes
			{
				get
				{
					List<Change> result = new List<Change>();
					if (!TableExists && !IsTableRenamed)
					{
						result.Add(new Change { Type = ChangeType.Add, Entity = this });
					}
					else
					{
						string currentEntityTableName = EntityTableName;
						if (IsTableRenamed)
						{
							result.Add(new Change { Type = ChangeType.Rename, Entity = this, OldName = OldTableName, NewName = this.EntityTableName });
							// Until the rename is applied the database still knows the table by
							// its old name, so the columns must be read from there.
							currentEntityTableName = OldTableName;
						}
						ColumnInfoCollection dbColumns = Session.GetColumnsInfo(currentEntityTableName);
						foreach (Column item in Columns)
							if (item.IsRenamed)
							{
								// A renamed column whose new name already exists in the database
								// produces no change. One whose old and new names are both missing
								// is treated as a plain Add.
								if (dbColumns.Contains(item.OldName) && !dbColumns.Contains(item.Name))
									result.Add(new Change { Type = ChangeType.Rename, Column = item, OldName = item.OldName, NewName = item.Name });
								else if (!dbColumns.Contains(item.OldName) && !dbColumns.Contains(item.Name))
									result.Add(new Change { Type = ChangeType.Add, Column = item });
							}
							else if (!dbColumns.Contains(item.Name))
								result.Add(new Change { Type = ChangeType.Add, Column = item });
						// Only Column entries among DeletedItems count, and a Delete is emitted
						// only while the column still exists, so reading Changes again after
						// applying it gives no repeat.
						foreach (DbObject item in DeletedItems)
							if (item is Column)
							{
								Column deletedColumn = (Column)item;
								if (dbColumns.Contains(deletedColumn.Name))
									result.Add(new Change { Type = ChangeType.Delete, Column = deletedColumn });
							}
					}
					return result;
				}
			}

			/// <summary>
			/// Applies the changes strictly in list order through this entity's Session. Within a
			/// list produced by Changes, a table rename therefore runs before any column change.
			/// </summary>
			public void UpdateTable(List<Change> changes)
			{
				foreach (Change change in changes)
					change.Apply(Session);
			}
			#endregion Changes

			#region TableExists

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[System.ComponentModel.Browsable(false)]
			public bool TableExists
			{
				get
				{
					// Looks the table up by owner and the current EntityTableName, not by
					// OldTableName.
					return DbUtility.TableExists(Session, EntityOwner, EntityTableName);
				}
			}

			#endregion TableExists

			#region IsTableRenamed

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[System.ComponentModel.Browsable(false)]
			public bool IsTableRenamed
			{
				get
				{
					// Comparison ignores case, so an OldTableName of "orders" against an
					// EntityTableName of "Orders" counts as no rename. A null or empty
					// OldTableName also means no rename.
					return !string.IsNullOrEmpty(OldTableName) && !string.Equals(OldTableName, EntityTableName, StringComparison.OrdinalIgnoreCase);
				}
			}

			#endregion IsTableRenamed

			#region OldTableName

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[System.ComponentModel.Browsable(false)]
			public string OldTableName
			{
				get { return _oldTableName; }
			}
			#endregion OldTableName

			#region GetDefaultTitle

			/// <summary>
			/// Case-insensitive match of a fixed set of names to Russian display titles. Any other
			/// name, including null, is returned unchanged.
			/// </summary>
			public static string GetDefaultTitle(string name)
			{
				if (string.Equals(name, "Time", StringComparison.OrdinalIgnoreCase))
					return "Календарь";
				if (string.Equals(name, "Addition", StringComparison.OrdinalIgnoreCase))
					return "Тип итога";
				if (string.Equals(name, "Region", StringComparison.OrdinalIgnoreCase))
					return "Регион";
				if (string.Equals(name, "Scenario", StringComparison.OrdinalIgnoreCase))
					return "Сценарий";
				if (string.Equals(name, "PeriodType", StringComparison.OrdinalIgnoreCase))
					return "Тип периода";
				if (string.Equals(name, "Load", StringComparison.OrdinalIgnoreCase))
					return "Загрузка";
				if (string.Equals(name, "SourceFormat", StringComparison.OrdinalIgnoreCase))
					return "Формат источника";
				if (string.Equals(name, "Measure", StringComparison.OrdinalIgnoreCase))
					return "Единица измерения";
				if (string.Equals(name, "MeasureClass", StringComparison.OrdinalIgnoreCase))
					return "Класс единицы измерения";
				if (string.Equals(name, "MeasureFormat", StringComparison.OrdinalIgnoreCase))
					return "Формат единицы измерения";
				if (string.Equals(name, "Indicator", StringComparison.OrdinalIgnoreCase))
					return "Показатель";
				return name;
			}
			#endregion GetDefaultTitle

			#region ReverseKnownColumn

			/// <summary>
			/// Reverses the known column.
			/// </summary>
			public bool ReverseKnownColumn(Column column)
			{
				// Overwrites both Title and Kind whenever the name matches, ignoring case, and
				// returns false only when nothing matched, leaving the column untouched. Because
				// ReverseColumn calls this last, a known name such as LoadId ends up as Attribute
				// even if it carried a foreign key. The EntityDisplayFieldName test comes before
				// the literal "Name" test, so the configured display field is matched first. A
				// null or empty display field name matches no real column.
				if (string.Equals(column.Name, "NumValue", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Значение";
					column.Kind = FieldKind.Value;
				}
				else if (string.Equals(column.Name, "TextValue", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Текст";
					column.Kind = FieldKind.Value;
				}
				else if (string.Equals(column.Name, "DateValue", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Дата";
					column.Kind = FieldKind.Value;
				}
				else if (string.Equals(column.Name, "BoolValue", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Флаг";
					column.Kind = FieldKind.Value;
				}
				else if (string.Equals(column.Name, "StrValue", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Строка";
					column.Kind = FieldKind.Value;
				}
				else if (string.Equals(column.Name, EntityDisplayFieldName, StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Название";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "Name", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Название";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "Description", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Описание";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "Title", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Заголовок";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "IsActual", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Актуальное";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "IsDeleted", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Удалено";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "LoadId", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Загрузка";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "NextLoadId", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Отмена";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "LoadKey", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Ключ загрузки";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "CreateDateTime", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Дата создания";
					column.Kind = FieldKind.Attribute;
				}
                else if (string.Equals(column.Name, "ChangeDateTime", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Дата изменения";
					column.Kind = FieldKind.Attribute;
				}
                else if (string.Equals(column.Name, "CreationDate", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Дата создания";
					column.Kind = FieldKind.Attribute;
				}
                else if (string.Equals(column.Name, "ChangeDate", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Дата изменения";
					column.Kind = FieldKind.Attribute;
				}                
				else if (string.Equals(column.Name, "CreationAuthorId", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Автор";
					column.Kind = FieldKind.Attribute;
				}
				else if (string.Equals(column.Name, "ChangeAuthorId", StringComparison.OrdinalIgnoreCase))
				{
					column.Title = "Автор изменения";
					column.Kind = FieldKind.Attribute;
				}
				else
					return false;
				return true;
			}
			#endregion ReverseKnownColumn

			#region ReverseColumn

			public void ReverseColumn(Column column, ColumnInfo info)
			{
				ReverseColumn(Model, column, info);
			}
			/// <summary>
			/// Reverses the column.
			/// </summary>
			public void ReverseColumn(Model model, Column column, ColumnInfo info)
			{
				// Copies the database metadata onto the model column. Kind is then picked in this
				// order: foreign key, then identity column, then plain attribute. Finally the
				// known-name table may override Title and Kind.
				column.IsPrimaryKey = info.IsPrimaryKey;
				column.Name = info.Name;
				column.DataTypeName = info.DataTypeName;
				column.Length = info.Length;
				column.Precision = info.Precision;
				column.Scale = info.Scale;
				column.Default = info.Default;
                column.IsNullable = info.IsNullable;
				// Keeps a position that was already assigned, so re-reversing an existing column
				// does not reorder the model.
				if (column.Position == 0)
				{
					column.Position = info.Position;
				}
				if (!string.IsNullOrEmpty(info.ReferenceTableName))
				{
					// If the referenced table is not in the model, DataRef and Title stay as they
					// were, but Kind still becomes Measure.
					Entity entity = model.Entities.FindTable(info.ReferenceTableName);
					if (entity != null)
					{
						column.DataRef = entity;
						column.Title = entity.Name;
					}
					column.Kind = FieldKind.Measure;
				}
				else if (
					string.IsNullOrEmpty(EntityIdFieldName) && string.Equals(column.Name, EntityTableName + "Id", StringComparison.OrdinalIgnoreCase)
					||
					string.Equals(column.Name, EntityIdFieldName, StringComparison.OrdinalIgnoreCase) == true
					)
				{
					// With no EntityIdFieldName set, the naming convention applies: in table
					// Region, a column RegionId becomes the EntityId.
					column.Kind = FieldKind.EntityId;
				}
				else
				{
					column.Kind = FieldKind.Attribute;
				}
				if (!ReverseKnownColumn(column))
				{
					// An existing custom title is preserved; only a blank title falls back to the
					// column name.
					if (string.IsNullOrEmpty(column.Title))
						column.Title = column.Name;
				}
			}
			#endregion ReverseColumn

			#region Reverse

			public void Reverse(bool reverseOnlyColumns, bool onlyNew)
			{
				Reverse(Model, reverseOnlyColumns, onlyNew);
			}
			/// <summary>
			/// Reverses the structure of the table in database and stores it in the model.
			/// If reverseOnlyColumns is true, no changes are applied to Id and DisplayName.
			/// </summary>
			public void Reverse(Model model, bool reverseOnlyColumns, bool onlyNew)
			{
				// New columns are numbered from one past the highest model position below 1000,
				// whatever order Columns holds them in. For example, positions 1, 2, 5 and 1000
				// give pos 6, so the next new column gets 6 and the one after gets 7.
				int pos = 1;
				foreach (Column item in Columns)
				{
					if (item.Position >= pos && item.Position < 1000)
						pos = item.Position + 1;
				}
				ColumnInfoCollection columns = model.Session.GetColumnsInfo(EntityOwner, EntityTableName);
				int pkCount = 0;
				int entityIdCount = 0;
				Column lastPk = null;
				foreach (ColumnInfo ci in columns)
				{
					bool created = false;
					Column col = FindField(ci.Name, false);
					if (col == null)
					{
						col = Columns.AddNew();
						col.Position = pos;
						pos++;
						created = true;
					}
					// With onlyNew set, columns already in the model are neither refreshed nor
					// counted toward the primary-key and EntityId tallies below.
					if (created || !onlyNew)
					{
						ReverseColumn(model, col, ci);
						if (col.IsPrimaryKey)
						{
							pkCount++;
							lastPk = col;
						}
						if (col.Kind == FieldKind.EntityId)
							entityIdCount++;
					}
				}
				// Promotes the key to EntityId only when exactly one reversed column is a primary
				// key and none was classified as EntityId. A two-column key, or a table with no
				// key, is left alone.
				if (entityIdCount == 0 && pkCount == 1)
					lastPk.Kind = FieldKind.EntityId;
				// Rebuilt after all additions and before the FindField and Columns.Find lookups
				// that follow.
				Columns.RefreshDictionaries();

				if (!reverseOnlyColumns)
				{
					// A display field that no longer exists in the database is cleared. A cleared
					// or empty one is then guessed from Name, Title and DisplayName, in that
					// order.
					if (!string.IsNullOrEmpty(EntityDisplayFieldName))
					{
						if (!columns.Contains(EntityDisplayFieldName))
							EntityDisplayFieldName = string.Empty;
					}
					if (string.IsNullOrEmpty(EntityDisplayFieldName))
					{
						if (FindField("Name", false) != null)
							EntityDisplayFieldName = "Name";
						else if (FindField("Title", false) != null)
							EntityDisplayFieldName = "Title";
						else if (FindField("DisplayName", false) != null)
							EntityDisplayFieldName = "DisplayName";
					}

					// Same revalidation for the id field. The fallbacks are the single primary-key
					// column first, then a column named after the table plus "Id".
					if (!string.IsNullOrEmpty(EntityIdFieldName))
					{
						if (!columns.Contains(EntityIdFieldName))
							EntityIdFieldName = string.Empty;
					}
					if (string.IsNullOrEmpty(EntityIdFieldName))
					{
						// Yields a column only when exactly one database column is a primary key;
						// zero or several keys give null.
						ColumnInfo pkci = columns.Count(i => i.IsPrimaryKey) == 1 ? columns.Single(i => i.IsPrimaryKey) : null;
						if (pkci != null)
							EntityIdFieldName = pkci.Name;
					}
					if (string.IsNullOrEmpty(EntityIdFieldName) && FindField(EntityTableName + "Id", false) != null)
						EntityIdFieldName = EntityTableName + "Id";

					// An entity with a resolvable id column is demoted from MeasureGroup to
					// Measure. One without an id column but with a NumValue column becomes
					// MeasureGroup.
					if (!string.IsNullOrEmpty(EntityIdFieldName) && FindField(EntityIdFieldName, false) != null)
					{
						if (Kind == EntityKind.MeasureGroup)
							Kind = EntityKind.Measure;
					}
					else if (Kind != EntityKind.MeasureGroup && FindField("NumValue", false) != null)
						Kind = EntityKind.MeasureGroup;

					if (!string.IsNullOrEmpty(EntityIdFieldName))
					{
						// When the id column is itself a foreign key, the referenced entity
						// becomes Base. The query builders below then join to it as an ancestor.
						Column idCol = Columns.Find(EntityIdFieldName);
						if (idCol != null)
						{
							if (idCol.DataRef != null)
								Base = idCol.DataRef;
						}
					}
				}
			}
			#endregion Reverse

			#region GetColumnSyncList

			public ColumnSyncList GetColumnSyncList()
			{
				return GetColumnSyncList(this.Model);
			}
			/// <summary>
			/// Compares the structure of entity table in the database with the fields in the model.
			/// </summary>
			/// <returns>Returns a list of columns which differ.</returns>
			public ColumnSyncList GetColumnSyncList(Model model)
			{
				// Every database column yields an entry, paired with its model column when one is
				// found by name. Model columns missing from the database are added afterwards as
				// model-only entries.
				ColumnSyncList result = new ColumnSyncList();
				ColumnInfoCollection dbColumns = model.Session.GetColumnsInfo(EntityOwner, EntityTableName);
				foreach (ColumnInfo info in dbColumns)
				{
					Column field = this.FindField(info.Name, false);
					if (field == null)
						result.Add(new ColumnSync(info));
					else
						result.Add(new ColumnSync(field, info));
				}
				foreach (Column item in Columns)
					if (!dbColumns.Contains(item.Name))
						result.Add(new ColumnSync(item));
				return result;
			}
			#endregion GetColumnSyncList

			#region Sync

			/// <summary>
			/// Produces one column definition. For example, a non-nullable int EntityId column
			/// named Id on an entity without a Base gives "[Id] int IDENTITY(1, 1) NOT NULL".
			/// IDENTITY is skipped when there is a Base, because the key then references the
			/// ancestor's key (see CreateTableScript). Default is inserted as raw SQL text inside
			/// DEFAULT (...).
			/// </summary>
			private string CreateColumnScript(Column column)
			{
				string stmt = "[" + column.Name + "] " + column.SqlTypeName;
				if (column.Kind == FieldKind.EntityId && Base == null)
					stmt += " IDENTITY(1, 1)";
				if (!column.IsNullable)
					stmt += " NOT NULL";
				if (!string.IsNullOrEmpty(column.Default))
					stmt += " DEFAULT (" + column.Default + ")";
				if (column.DataRef != null)
					stmt += " REFERENCES " + column.DataRef.EntityQualifiedTableName;
				return stmt;
			}

			public void CreateTable()
			{
				CreateTable(Session);
			}
			public void CreateTable(DbSession session)
			{
				string stmt = CreateTableScript();
				session.ExecuteNonQuery(stmt);
			}

			public string CreateTableScript()
			{
				// Each column definition is followed by ", ", so the last comma lands before the
				// CONSTRAINT clause. The primary key lists every IsPrimaryKey column in Columns
				// order. For a table Region with one key column Id, the text ends "CONSTRAINT
				// [PK_Region] PRIMARY KEY NONCLUSTERED ([Id]));".
				string stmt = "CREATE TABLE " + EntityQualifiedTableName + " (";
				string pk = "";
				foreach (Column column in Columns)
				{
					stmt += CreateColumnScript(column);
					if (column.IsPrimaryKey)
					{
						if (!string.IsNullOrEmpty(pk))
							pk += ", ";
						pk += "[" + column.Name + "]";
					}
					stmt += ", ";
				}
				stmt += "CONSTRAINT [PK_" + EntityTableName + "] PRIMARY KEY NONCLUSTERED (" + pk + ")";
				stmt += ");";
				// With a Base, a second statement follows on a new line. It adds a foreign key
				// named FK_<TABLE>_ANCESTOR, with the table name upper-cased, from this table's
				// key columns to the Base's key columns, paired by position.
				if (Base != null)
				{
					string baseIncs = "";
					foreach (Column column in Base.Columns)
						if (column.IsPrimaryKey)
						{
							if (!string.IsNullOrEmpty(baseIncs))
								baseIncs += ", ";
							baseIncs += "[" + column.Name + "]";
						}
					stmt += Environment.NewLine;
					stmt += "ALTER TABLE " + EntityQualifiedTableName + " ADD CONSTRAINT [FK_" + EntityTableName.ToUpper() + "_ANCESTOR]" +
						" FOREIGN KEY(" + pk + ")" +
						" REFERENCES " + Base.EntityQualifiedTableName + " (" + baseIncs + ");";
				}
				return stmt;
			}

			/// <summary>
			/// Database-direction items without DbInfo are gathered into a single ALTER TABLE ...
			/// ADD, which runs through Session only after the loop, so every model-direction update
			/// has already happened by then. Database-direction items that do have DbInfo are not
			/// acted on here. Model-direction items reverse the database column into the existing
			/// model column or into a newly added one.
			/// </summary>
			public void Sync(IEnumerable<ColumnSync> items)
			{
				string createTableStmt = "";
				foreach (ColumnSync item in items)
				{
					if (item.Direction == SyncDirection.Database)
					{
						if (item.DbInfo == null)
						{
							if (!string.IsNullOrEmpty(createTableStmt))
								createTableStmt += ", ";
							createTableStmt += CreateColumnScript(item.ModelInfo);
						}
					}
					else if (item.Direction == SyncDirection.Model)
					{
						Column column;
						if (item.ModelInfo == null)
							column = Columns.AddNew();
						else
							column = item.ModelInfo;
						ReverseColumn(column, item.DbInfo);
					}
				}
				if (!string.IsNullOrEmpty(createTableStmt))
				{
					createTableStmt = "ALTER TABLE " + EntityQualifiedTableName + " ADD " + createTableStmt;
					Session.ExecuteNonQuery(createTableStmt);
				}
			}
			#endregion Sync

			#region GetDisplayValue

			public object GetDisplayValue(DbSession session, object id)
			{
				// Runs the key/name query with @Key bound to id and returns the second column of
				// the first row, which is the display value, or null when no row comes back.
				using (System.Data.DataTable table = session.ExecuteDataTable(BuildKeyNameQuery(id), new SqlParam("Key", id)))
					return table.Rows.Count > 0 ? table.Rows[0][1] : null;
			}
			#endregion GetDisplayValue

			#region BuildKeyNameQuery

			public string BuildKeyNameQuery()
			{
				return BuildKeyNameQuery(null);
			}
			/// <summary>
			/// Возвращает SELECT (столбцы ключа + отображаемое поле)
			/// </summary>
			public string BuildKeyNameQuery(object id)
			{
				// Works in two passes over the Base chain. The first takes the nearest non-empty
				// EntityIdFieldName and EntityDisplayFieldName. The second finds the nearest
				// entity whose Columns actually hold each of them, adding an INNER JOIN per step
				// climbed. It stops once both are located, so no more ancestors are joined than
				// needed.
				string result = "";

				Column idColumn = null;
				string idIncs = "";
				string objIncs = "";
				string entIdCol = "";
				string entDispCol = "";

				// find {EntityIdFieldName} and {EntityDisplayFieldName} from ancestors
				Entity entity = this;
				Entity joinToEntity = null;
				while (entity != null && (string.IsNullOrEmpty(entIdCol) || string.IsNullOrEmpty(entDispCol)))
				{
					if (string.IsNullOrEmpty(entIdCol))
					{
						if (!string.IsNullOrEmpty(entity.EntityIdFieldName))
							entIdCol = entity.EntityIdFieldName;
					}
					if (string.IsNullOrEmpty(entDispCol))
					{
						if (!string.IsNullOrEmpty(entity.EntityDisplayFieldName))
							entDispCol = entity.EntityDisplayFieldName;
					}
					entity = entity.Base;
				}
				entity = this;
				joinToEntity = null;
				while (entity != null && (string.IsNullOrEmpty(idIncs) || string.IsNullOrEmpty(objIncs)))
				{
					if (string.IsNullOrEmpty(idIncs))
					{
						if (entity.Columns.Contains(entIdCol))
						{
							idIncs = entity.EntityQualifiedTableName + "." + entIdCol;
							idColumn = entity.Columns.Find(entIdCol);
						}
					}
					if (string.IsNullOrEmpty(objIncs))
					{
						if (entity.Columns.Contains(entDispCol))
						{
							Column objColumn = entity.Columns.Find(entDispCol);
							objIncs = entity.EntityQualifiedTableName + "." + entDispCol;
							// MLString display columns are resolved for the current language and
							// aliased back to the plain column name, which lets the ORDER BY below
							// refer to them.
							if (objColumn.DataTypeName == "MLString")
								objIncs += ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "') as [" + entDispCol + "]";
						}
					}
					// The first table becomes the FROM source. Each ancestor is joined on its own
					// EntityIdFieldName equal to its child's EntityIdFieldName.
					if (joinToEntity == null)
						result = entity.EntityQualifiedTableName + " (nolock)";
					else
						result += " INNER JOIN " + entity.EntityQualifiedTableName + " (nolock) ON " +
							entity.EntityQualifiedTableName + "." + entity.EntityIdFieldName + " = " + joinToEntity.EntityQualifiedTableName + "." + joinToEntity.EntityIdFieldName;
					joinToEntity = entity;
					entity = entity.Base;
				}

				bool whereAdded = false;
				// Numeric id columns exclude the -1 row; the @Key filter is then appended with AND
				// rather than WHERE.
				if (idColumn != null && DbUtility.IsNumeric(idColumn.SqlDataType))
				{
					result = "SELECT " + idIncs + ", " + objIncs + " FROM " + result +
						" WHERE " + idIncs + " != -1";
					whereAdded = true;
				}
				else
					result = "SELECT " + idIncs + ", " + objIncs + " FROM " + result;
				if (idColumn != null && id != null)
				{
					if (whereAdded)
						result += " AND";
					else
						result += " WHERE";
					result += idIncs + " = @Key";
				}
				// Ordering uses the bare bracketed display field name rather than a
				// table-qualified one.
				result += " ORDER BY [" + entDispCol + "]";
				return result;
			}
			#endregion BuildKeyNameQuery

			#region BuildDisplayQuery

			/// <summary>
			/// Returns SELECT of the visible fields of the object, including Id, inherited fields and display names of references.
			/// </summary>
			public string BuildDisplayQuery()
			{
				// All four flags are true: ancestors joined, visible columns only, id kept even if
				// hidden, and references shown by their display values.
				return BuildSelectQuery(true, true, true, true);
			}

			public string StupidButifyQuery(string query)
			{
				// Plain case-sensitive substring replacements applied anywhere in the text. Every
				// comma, including one inside a function argument list, is followed by a line
				// break, and a keyword embedded in an identifier would be split too.
				Dictionary<string, string> replacements = new Dictionary<string, string>();
				replacements.Add("FROM", Environment.NewLine + "FROM");
				replacements.Add("WHERE", Environment.NewLine + "WHERE");
				replacements.Add("INNER JOIN", Environment.NewLine + "  INNER JOIN");
				replacements.Add("LEFT JOIN", Environment.NewLine + "  LEFT JOIN");
				replacements.Add(",", "," + Environment.NewLine);
				replacements.Add("ORDER BY", Environment.NewLine + "ORDER BY");
				string result = query;
				foreach (KeyValuePair<string, string> pair in replacements)
				{
					result = result.Replace(pair.Key, pair.Value);
				}
				return result;
			}
			#endregion BuildDisplayQuery

			#region BuildSelect

			/// <summary>
			/// Builds the select.
			/// </summary>
			public string BuildSelectQuery(bool selectAncestors, bool visibleOnly, bool returnIdAnyway, bool expandReferences)
			{
				// The plain SELECT * shortcut applies only when selectAncestors, visibleOnly and
				// expandReferences are all false; returnIdAnyway has no effect there. Otherwise
				// the code visits this entity and, if selectAncestors is set, each Base in turn,
				// building joins and select items as it goes.
				string result = "";
				if (!selectAncestors && !visibleOnly && !expandReferences)
					result = "SELECT * FROM " + EntityQualifiedTableName + " (nolock)";
				else
				{
					string incs = "";
					string joins = "";
					string orderBy = "";
					Entity entity = this;
					Column idField = null;
					Column objectField = null;
					Entity joinToEntity = null;
					while (entity != null)
					{
						// determine which entity and which cols to include in select 
						string myIncs = "";
						// determine which tables to join
						if (joinToEntity == null)
							joins = entity.EntityQualifiedTableName + " (nolock)";
						else
							joins += " INNER JOIN " + entity.EntityQualifiedTableName + " (nolock)" +
							" ON " + entity.EntityQualifiedTableName + ".[" + entity.EntityIdFieldName + "]" +
							" = " + joinToEntity.EntityQualifiedTableName + ".[" + joinToEntity.EntityIdFieldName + "]";

						myIncs = "";
						foreach (Column column in entity.Columns)
						{
							bool addDisplayInfoInAnyway = false;
							// Only the first id and display columns found along the chain are
							// used, starting from this entity. The display column also sets the
							// ORDER BY.
							if (idField == null)
								if (!string.IsNullOrEmpty(entity.EntityIdFieldName))
									if (string.Equals(column.Name, entity.EntityIdFieldName, StringComparison.OrdinalIgnoreCase))
									{
										idField = column;
										addDisplayInfoInAnyway = true;
									}
							if (objectField == null)
							{
								if (!string.IsNullOrEmpty(entity.EntityDisplayFieldName))
								{
									if (string.Equals(column.Name, entity.EntityDisplayFieldName, StringComparison.OrdinalIgnoreCase))
									{
										objectField = column;
										orderBy = entity.EntityQualifiedTableName + ".[" + column.Name + "]";
									}
								}
							}
							
							// A visible column named EntityId is shown as the metadata title via a
							// LEFT JOIN to [MetaEntity], aliased with the column's Title.
							if (expandReferences && column.IsVisible && string.Equals(column.Name, "EntityId", StringComparison.OrdinalIgnoreCase))
							{
								joins += " LEFT JOIN [MetaEntity] (nolock) ON [MetaEntity].[EntityId] = " + entity.EntityQualifiedTableName + ".[EntityId]";
								if (!string.IsNullOrEmpty(incs))
									incs += ", ";
								incs += "[MetaEntity].[Title] AS [" + column.Title + "]";
							}
							else if (!visibleOnly || (column.IsVisible && (!expandReferences || column.DataRef == null)) || (addDisplayInfoInAnyway && returnIdAnyway))
							{
								if (!string.IsNullOrEmpty(myIncs))
									myIncs += ", ";
								myIncs += entity.EntityQualifiedTableName + ".[" + column.Name + "]";
							}
							else if (expandReferences && column.IsVisible && column.DataRef != null)
							{
								Entity dataRef = column.DataRef;
								string refTableOwner = entity.EntityQualifiedTableName;
								Column refColumn = column;
								while (dataRef != null)
								{
									// Each reference gets its own alias, made from the referenced
									// entity's name and the column's PropertyName. For example,
									// entity Region with property Parent gives Region_Parent,
									// which keeps two references to the same table apart.
									string refTableName = dataRef.Name + "_" + column.PropertyName;
									joins += " LEFT JOIN " + dataRef.EntityQualifiedTableName + " " + refTableName + " (nolock) ON " +
										refTableName + ".[" + dataRef.EntityIdFieldName + "]" +
										" = " + refTableOwner + ".[" + refColumn.Name + "]";
									if (
										!string.IsNullOrEmpty(dataRef.EntityDisplayFieldName) &&
										dataRef.Columns.Find(dataRef.EntityDisplayFieldName) != null
										)
									{
										if (!string.IsNullOrEmpty(incs))
											incs += ", ";
										incs += refTableName + "." + dataRef.EntityDisplayFieldName + " AS [" + column.Title + "]";
										break;
									}
									// When the referenced entity lacks a display field, the join
									// climbs to its Base using that entity's id column. The loop
									// stops at the first ancestor that has one, or ends without
									// adding a select item.
									refTableOwner = refTableName;
									refColumn = dataRef.Columns.Find(dataRef.EntityIdFieldName);
									dataRef = dataRef.Base;
								}
							}
						}

						// This entity's own plain columns go in front of everything gathered so
						// far. For this entity E0 and its base E1, the result is E1's columns,
						// then E0's, then E0's expanded references, then E1's.
						if (!string.IsNullOrEmpty(incs) && !string.IsNullOrEmpty(myIncs))
							incs = ", " + incs;
						incs = myIncs + incs;

						// next entity
						if (selectAncestors)
						{
							joinToEntity = entity;
							entity = entity.Base;
						}
						else
							entity = null;
					}

					result = "SELECT " + incs +
						" FROM " + joins;
					// As in BuildKeyNameQuery, a numeric id column filters out the -1 row.
					if (idField != null && DbUtility.IsNumeric(idField.SqlDataType))
						result += " WHERE " + idField.Entity.EntityQualifiedTableName + "." + idField.Name + " != -1";
					if (!string.IsNullOrEmpty(orderBy))
						result += " ORDER BY " + orderBy;
				}
				return result;
			}

			/// <summary>
			/// Builds the delete.
			/// </summary>
			public string BuildDeleteQuery()
			{
				// Deletes a single row by the entity's id field; the caller supplies the @Id
				// parameter.
				return "DELETE FROM " + EntityQualifiedTableName + " WHERE [" + EntityIdFieldName + "] = @Id";
			}

			/// <summary>
			/// Builds the additional delete.
			/// </summary>
			public string BuildAdditionalDeleteQuery()
			{
				// Removes data tied to one record, identified by @EntityId and @DataId, from the
				// role assignment and change request tables. Review and value rows are deleted
				// before the ChangeRequest rows their subqueries select from. DataId is compared
				// as nvarchar(50) text, so any key type can be matched.
				return @"DELETE FROM RoleAssignment WHERE cast(DataId as nvarchar(50))= cast(@DataId as nvarchar(50)) AND EntityId = @EntityId
delete from ChangeRequestReview where ChangeRequestId in (select cr.ChangeRequestId from ChangeRequest cr where cr.EntityId =@EntityId and cast(cr.DataId as nvarchar(50)) = cast(@DataId as nvarchar(50)))
delete from ChangeRequestValue where ChangeRequestId in (select cr.ChangeRequestId from ChangeRequest cr where cr.EntityId =@EntityId and cast(cr.DataId as nvarchar(50)) = cast(@DataId  as nvarchar(50)))
delete from ChangeRequest where EntityId =@EntityId and cast(DataId as nvarchar(50)) = cast(@DataId as nvarchar(50))";
			}
			#endregion BuildSelect
			#endregion Functions
		}
	}
}
