/*
 * Reads, creates, saves and deletes records of metadata-described entities as string-keyed
 * dictionaries, and records every write as change entries. Reading walks the inheritance chain
 * from the entity up to its root base, builds one SELECT joining those tables on their id columns,
 * and adds role account lists, referenced records and picklist names. Saving fills defaults for
 * new records, writes each table of the chain from the root base down, replaces changed role
 * assignments, and collects ChangeInfo entries that ChangeInfoList.Save turns into change log
 * rows. Save and delete run inside the session's nested transaction, and rule processing after a
 * save is called only after the commit. The form helpers put the same calls around form elements
 * that hold many-to-many value lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static TelnoTia.Db.Meta.Model;
using System.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Data;

namespace TelnoTia.Db.Web
{
	/// <summary>
	/// Helper-класс для работы с сущностями, представленными в Dictionary
	/// </summary>
	public static class EntityHelper
	{
		#region Вспомогательные константы
		/// <summary>
		/// These type names go into ChangeInfo.ElementTypeName through the ChangeInfoList Add
		/// methods, so log rows show which kind of element changed.
		/// </summary>
		public const string FieldElementType = "Field";
		public const string RoleElementType = "Role";
		public const string FormElementElementType = "Element";
		public const string DocumentElementType = "Document";
		#endregion //Вспомогательные константы

		#region GetEntityData
		/// <summary>
		/// Получает элемент сущности в виде Dictionary
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор</param>
		/// <param name="referencesAsObjects">Добавлять ли данные ссылок как объекты</param>
		/// <returns>Dictionary с данными объекта, null если идентификатор не задан или объект не найден</returns>
		public static IDictionary<string, object> GetEntityData (DbSession session, Entity entity, object id, 
			bool referencesAsObjects)
		{
			// The short overload asks for base entity fields and roles together with the record's
			// own fields.
			return GetEntityData(session, entity, id, referencesAsObjects, true, true, true);
		}

		/// <summary>
		/// Получает элемент сущности в виде Dictionary
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор</param>
		/// <param name="referencesAsObjects">Добавлять ли данные ссылок как объекты</param>
		/// <param name="loadInherited">Загружать ли данные базовых сущностей</param>
		/// <param name="loadRoles">Загружать ли данные ролей</param>
		/// <param name="loadAssociations">Загружать ли данные ассоциаций</param>
		/// <returns>Dictionary с данными объекта</returns>
		public static IDictionary<string, object> GetEntityData(DbSession session, Entity entity, object id, 
			bool referencesAsObjects, bool loadInherited, bool loadRoles, bool loadAssociations)
		{
			// A null or DBNull id returns null before any query runs, so a reference column with
			// no value yields null rather than an exception.
			if (id == null || id is DBNull)
				return null;

			// idetification real entity in expression for list elements
			// or for object
			Column inheritanceColumn = entity.Columns.SingleOrDefault(i => i.IsInheritanceLink);

			// When the entity has an inheritance link column, its stored value names the concrete
			// entity of this record, and the method switches to that entity so the derived fields
			// are loaded too. For example, a request for a base entity whose row points to a
			// derived entity is answered with the derived entity's data. Single throws if the
			// stored id matches no entity of the model.
			if (inheritanceColumn != null)
			{
				using (DataTable realDataTable = session.DAO.GetColumnData (inheritanceColumn, id))
				{
					// No row means no record with this id, which is reported as null in the same
					// way as the not-found case further down.
					if (realDataTable.Rows.Count == 0)
						return null;
					Guid realEntityId = DbUtility.DbToGuid(realDataTable.Rows[0][inheritanceColumn.Name]);
					entity = entity.Model.Entities.Single(i => i.Id == realEntityId);
				}
			}

			Dictionary<string, object> data = new Dictionary<string, object>();

			// The class keys describe the resolved entity; the inheritance link field handled at
			// the end may overwrite them.
			data["classid"] = entity.Id;
			data["classname"] = entity.Name;
			data["classtitle"] = entity.Title;

			data["entityname"] = entity.Name;

			// ентити и куда наследует в цепочке обязательно
			List<Entity> entities = new List<Entity> ();
			// entities[0] is the entity itself and each following entry is the next base up to the
			// root. The role loop reads this list backwards and the field loop reads it forwards.
			entities.Add(entity);

			// если унаследован, нужно определить базовые поля наследников
			if (loadInherited)
			{
				Entity baseItem = entity.Base;

				while (baseItem != null)
				{
					entities.Add(baseItem);
					baseItem = baseItem.Base;
				}
			}

			//<roles>
			if (loadRoles)
			{
				// загружаем роли не только равновеликие ентити, но наследные
				// идентификация роли ИД

				Entity accountEntityForRole = null;
				// The Account entity is looked up only when references are wanted as objects. If
				// the model has no such entity, the account record lists stay empty while the id
				// lists are still filled.
				if (referencesAsObjects)
					accountEntityForRole = entity.Model.Entities.Find("Account");

				Dictionary<string, long> roleIdentifierToId = new Dictionary<string,long>();

				// Going from the root base down to the entity lets a derived role with the same
				// identifier overwrite the base role's id in the map.
				for (int entityIndex = entities.Count - 1; entityIndex >= 0; entityIndex--)
					foreach (Role role in entities[entityIndex].Roles)
						roleIdentifierToId[role.Identifier] = role.Id;

				Dictionary<string, object> rolesValuesDictionary = new Dictionary<string,object>();

				if (roleIdentifierToId.Count > 0)
				{
					// One query returns the role rows for the object. Each identifier then scans
					// the whole table for rows with its RoleId, so the work grows with the number
					// of roles times the number of rows.
					using (DataTable roleDataTable = session.DAO.GetRoleData2(entity, id))
					{
						foreach (KeyValuePair<string, long> identifier in roleIdentifierToId)
						{
							List<object> roleDataList = new List<object>();
							List<object> roleIdDataList = new List<object>();
							
							// Each role gives two keys. The identifier holds account records,
							// filled only with referencesAsObjects. The identifier plus "Id" holds
							// the raw AccountId values, which is the key the save and delete paths
							// read back.
							data[identifier.Key] = roleDataList;
							data[identifier.Key + "Id"] = roleIdDataList;

							rolesValuesDictionary[identifier.Key] = roleDataList;

							foreach (DataRow row in roleDataTable.Rows)
							{
								long roleId = DbUtility.DbToLong(row["RoleId"]);
								if (roleId == identifier.Value)
								{
									object accountId = row["AccountId"];
									roleIdDataList.Add(accountId);

									if (referencesAsObjects && accountEntityForRole != null)
										roleDataList.Add(GetEntityData(session, accountEntityForRole, accountId, false));
								}
							}
						}

						// "Roles" is set only when at least one role exists. It maps identifiers
						// to the same list objects stored under the identifier keys, not to
						// copies.
						data["Roles"] = rolesValuesDictionary;
					}
				}
			}
			//</roles>

			Dictionary<string, Column> fieldDictionary = new Dictionary<string, Column>();
			// qSourceString becomes the FROM clause that joins the chain tables, and qFieldString
			// becomes the select list.
			string qSourceString = "";
			string qFieldString = "";
			Entity previousEntity = null;

			// если unit информация entityId вообще не важна, т.к. все поля наследуют - равновелики
			foreach (Entity i in entities)
			{
				// The first entity's table opens the FROM clause, and each base table is joined to
				// the previous one on equal id columns. For example, the chain Derived, Base gives
				// Derived INNER JOIN Base ON Derived.[Id] = Base.[Id].
				if (previousEntity == null)
					qSourceString = i.EntityQualifiedTableName;
				else
					qSourceString += " INNER JOIN " + i.EntityQualifiedTableName + " ON " +
						previousEntity.EntityQualifiedTableName + ".[" + previousEntity.EntityIdFieldName + "] = " +
						i.EntityQualifiedTableName + ".[" + i.EntityIdFieldName + "]";

				foreach (Column field in i.Columns)
				{
					// A column name already taken from a more derived table is skipped, so a name
					// defined at several levels is read from the most derived table.
					if (!fieldDictionary.ContainsKey(field.Name))
					{
						if (String.IsNullOrEmpty(qFieldString))
							qFieldString = i.EntityQualifiedTableName + ".[" + field.Name + "]";
						else
							qFieldString += ", " + i.EntityQualifiedTableName + ".[" + field.Name + "]";

						// MLString columns are selected through GetLangOrDefault with the current
						// language and aliased back to the column name. This way the result column
						// keeps the plain name used as the dictionary key.
						if (field.DataTypeName == "MLString")
							qFieldString += ".GetLangOrDefault('" + MultiLanguageUtils.CurrentLanguage + "') as [" + field.Name + "]";

						fieldDictionary.Add(field.Name, field);
					}

				}
				previousEntity = i;
			}

			// fields
			string sql = "SELECT " + qFieldString + " FROM " + qSourceString + " WHERE " + entity.EntityQualifiedTableName + ".[" + entity.EntityIdFieldName + "] = @id";
			// The id is passed as the parameter @id and is filtered on the resolved entity's own
			// table.
			using (DataTable dataTable = session.ExecuteDataTable(sql, new SqlParam[] { new SqlParam("id", id) }))
			{
				if (dataTable.Rows.Count == 0)
					return null;

				foreach (KeyValuePair<string, Column> i in fieldDictionary)
				{
					// A reference column keeps the raw id under the column name and puts the
					// referenced record under the column's PropertyName. That record is loaded
					// with referencesAsObjects false, so nesting stops after one level.
					if (referencesAsObjects && i.Value.DataRef != null)
					{
						data[i.Key] = dataTable.Rows[0] [i.Key];
						object dataRefId = dataTable.Rows[0] [i.Key];
						IDictionary<string, object> value = GetEntityData (session, i.Value.DataRef, dataRefId, false);
						data[i.Value.PropertyName] = value;
					}
					else if (referencesAsObjects && entity.IsEntityElement && String.Equals(i.Value.Name, "EntityId",
						StringComparison.OrdinalIgnoreCase)) // Uri.Model.MetaAssociation.EntityId
					{
						// For entity elements, an EntityId column is read as a Guid pointing to a
						// model entity, and data["Entity"] receives its id, name and title. The
						// dictionary stays empty when the value is not a non-empty Guid or no such
						// entity is found.
						data[i.Key] = dataTable.Rows[0][i.Key];
						object dataRefId = dataTable.Rows[0][i.Key];
						Dictionary<string, object> value = new Dictionary<string, object>();

						if (dataRefId is Guid && (Guid)dataRefId != Guid.Empty)
						{
							Entity refEntity = entity.Model.Entities.Items[(Guid)dataRefId];
							if (refEntity != null)
							{
								value["EntityId"] = refEntity.Id;
								value["Name"] = refEntity.Name;
								value["Title"] = MultiLanguageUtils.TryThreadCultureString(refEntity.Title);
							}
						}

						data["Entity"] = value;
					}
					else
					{
						// For system entities, strings go through language resolution: values
						// starting with "##" use ThreadCultureString and all others use
						// TryThreadCultureString. Strings of other entities are copied as they
						// are, and non-string values are stored unchanged.
						if (dataTable.Rows[0] != null && dataTable.Rows[0][i.Key] != null &&
							dataTable.Rows[0][i.Key] is string)
						{
							if (entity.IsSystem)
							{
								string value = DbUtility.DbToString(dataTable.Rows[0][i.Key]);
								if (value.IndexOf("##") == 0) // Если значение текстовая константа со вшитыми ##
									data[i.Key] = MultiLanguageUtils.ThreadCultureString(value);
								else
									data[i.Key] = MultiLanguageUtils.TryThreadCultureString(value);// формат может содержать константы, исключения не должно быть
							}
							else
								data[i.Key] = dataTable.Rows[0][i.Key].ToString();
						}
						else
							data[i.Key] = dataTable.Rows[0][i.Key];

						// Для Picklist-ов в обязательном порядке возвращаем строковое представление значения
						if (i.Value.PicklistSource == PicklistSource.FromDatabase)
						{
							// For picklists from the database, every picklist value equal to the
							// field value sets PropertyName plus "Name". If several values match,
							// the last one wins.
							foreach (TelnoTia.Db.Meta.Model.MetaProperty.MetaPicklistValue pl in i.Value.Picklist)
							{
								if (DbUtility.DbEquals(pl.Value, data[i.Key], null))
									data[i.Value.PropertyName + "Name"] = pl.Name;
							}
						}

						// Если текущее поле является полем Inheritance - Автоматически выставляем classname
						if (i.Value.IsInheritanceLink && !DbUtility.DbIsEmpty(data[i.Key]))
						{

							// An inheritance link value that names a known entity replaces the
							// class keys set at the start, so they reflect the concrete type
							// stored in the row.
							Guid entityId = DbUtility.DbToGuid(data[i.Key]);
							if (entity.Model.Entities.ContainsKey(entityId))
							{
								Entity e = entity.Model.Entities.Items[entityId];
								data["classname"] = e.Name;
								data["classid"] = e.Id;
								data["classtitle"] = e.Title;
								
								data["entityname"] = e.Name;
							}
						}
					}
				}
			}

			return data;
		}
		#endregion //GetEntityData

		#region SaveEntityHelper
		/// <summary>
		/// Сохраняет Dictionary объекта
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор</param>
		/// <param name="data">Dictionary для сохранения</param>
		/// <param name="isNew">Создание нового объекта или обновлений существующего</param>
		/// <param name="userContext">Контекст пользователя, создавшего или обновившего объект</param>
		public static void SaveEntityData (DbSession session, Entity entity, ref object id,
			IDictionary<string, object> data, bool isNew, ITelsarioUserContext userContext, object changeRequestId,
			bool dontMakeMLChange)
		{
			// A null dictionary saves nothing, opens no transaction and leaves id unchanged.
			if (data == null)
				return;

			// Any exception inside the try block rolls back the nested transaction and is rethrown
			// to the caller.
			session.NestedBeginTransaction();
			try
			{
				ChangeInfoList changes = new ChangeInfoList();

				// Если создаем новую сущность, то необходимо задавать значения инициализацией
				if (isNew)
				{
					// For new records, the defaults from NewEntityData (role defaults, column
					// defaults, the inheritance link) fill only the keys the caller did not
					// supply. They are written into the caller's own dictionary.
					IDictionary<string, object> newEntityData = NewEntityData(session, entity, false, userContext);

					foreach (KeyValuePair<string, object> newData in newEntityData)
						if (!data.ContainsKey(newData.Key))
							data[newData.Key] = newData.Value;
				}

				// InternalSaveEntityData sets id when the insert generates it, so the change log
				// and the rules below receive the new id.
				InternalSaveEntityData(session, entity, ref id, data, isNew, userContext, changes);

				// Change log rows are written only when the entity id column has a numeric SQL
				// type. For other id types the collected changes are still passed to RuleChecker
				// but not written to the log.
				if (!string.IsNullOrEmpty(entity.EntityIdFieldName) &&
					DbUtility.IsNumeric(entity.FindField(entity.EntityIdFieldName, true).SqlDataType))
				{
					changes.Save(session, entity, id, isNew, userContext, changeRequestId, false, dontMakeMLChange);
				}

				session.NestedCommit();

				// Rules run after the commit and see the change list, the saved data and whether
				// the record was new.
				RuleChecker.ProcessChanges(session, entity, id, changes, userContext, data, isNew);
			}
			catch
			{
				session.NestedRollback();
				throw;
			}
		}

		/// <summary>
		/// Сохраняет Dictionary объекта
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор</param>
		/// <param name="data">Dictionary для сохранения</param>
		/// <param name="isNew">Создание нового объекта или обновлений существующего</param>
		/// <param name="userContext">Контекст пользователя, создавшего или обновившего объект</param>
		private static void InternalSaveEntityData(DbSession session, Entity entity, ref object id,
			IDictionary<string, object> data, bool isNew, ITelsarioUserContext userContext, ChangeInfoList changes)
		{
			// получаем текущие значения объекта для определения изменений
			IDictionary<string, object> currentData = null;
			// Current values are read before any write so they can be compared with the new ones.
			// For updates, SaveEntity looks up this dictionary by column name.
			if (!isNew)
				currentData = GetEntityData(session, entity, id, false);

			// поля ChangeDate, ChangeAuthorId, CreationDate, CreationAuthorId
			// можно просто убрать из data, т.к. они устанавливаются автоматически
			if (isNew)
			{
				// Creation fields are set only for new records and are removed from data on
				// update, so an update never sends them. Change fields are set on every save.
				// DateTime.Now is local time.
				data["CreationDate"] = DateTime.Now;
				if (userContext?.User != null)
					data["CreationAuthorId"] = userContext?.User.Id;
			}
			else
			{
				data.Remove("CreationDate");
				data.Remove("CreationAuthorId");
			}
			data["ChangeDate"] = DateTime.Now;
			if (userContext?.User != null)
				data["ChangeAuthorId"] = userContext?.User.Id;

			// ентити и куда наследует в цепочке обязательно
			List<Entity> entities = new List<Entity> ();
			entities.Add(entity);

			Entity baseItem = entity.Base;

			while (baseItem != null)
			{
				entities.Add(baseItem);
				baseItem = baseItem.Base;
			}

			List<User> doneForUsersList = new List<User>();

			// с базового спускаемся в наследника
			for (int entityIndex = entities.Count - 1; entityIndex >= 0; entityIndex--)
			{
				// Writes go from the root base down to the entity itself, so on insert the base
				// row exists before any derived row. When the id is generated, the first table's
				// insert sets id and the later tables insert with that id explicitly.
				Entity itemEntity = entities[entityIndex];

				Dictionary<Column, object> columnValues = new Dictionary<Column,object>();

				foreach (Column column in itemEntity.Columns)
				{
					// Computed columns are never written. Only columns present in data, plus the
					// entity id column, are sent.
					if (!column.IsComputed)
					{
						// для всей цепочки сушностей - ID текущий
						if (column.IsEntityId)
						{
							columnValues[column] = entity.Id;
							continue;
						}

						if (data.ContainsKey(column.Name))
							columnValues[column] = column.ConvertValue(data[column.Name]);
					}
				}

				// A table with none of its columns in data gets no statement at all.
				if (columnValues.Count > 0)
				{
					// при сохранении в БД
					// само сохранение
					SaveEntity (session, itemEntity, ref id, columnValues, isNew, changes, currentData);
				}

				// Role assignments are read from the identifier plus "Id" key, the same key
				// GetEntityData fills. A single value or a string is wrapped in a one-element
				// list; any other enumerable is used as it is.
				foreach (Role role in itemEntity.Roles)
					if (data.ContainsKey(role.Identifier + "Id"))
					{
						object idItem = data[role.Identifier + "Id"];

						IEnumerable accountsEnum = null;
						if (idItem is string == false && idItem is IEnumerable)
							accountsEnum = (IEnumerable)idItem;
						else
						{
							accountsEnum = new List<object>();
							((List<object>)accountsEnum).Add(idItem);
						}

						// Each non-empty value must parse as an int here. A non-numeric account id
						// throws, and the caller rolls back the save.
						foreach (object i in accountsEnum)
							if (i != null && !string.IsNullOrEmpty(i.ToString()))
								doneForUsersList.Add(User.Get(session, int.Parse(i.ToString())));
						
						// при сохранении в БД
						SaveRole(session, entity, id, role, accountsEnum, changes, currentData);
					}
			}

			#region выполнение обработчиков сохранения записи
			// Data handlers run only when at least one is enabled. They get the values from before
			// the save and the freshly reread values; for a new record the earlier values are
			// null.
			if (entity.DataHandlers.Any(dh => dh.IsEnabled))
			{
				IDictionary<string, object> savedData = GetEntityData(session, entity, id, false);
				DataHandlerExecutor.ExecuteHandlers(session, entity, currentData, savedData);
			}
			#endregion
		}

		/// <summary>
		/// Сохраняет объект сущности 
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор</param>
		/// <param name="values">Словарь значений, заполняется в случае добавления нового объекта (id = = null)</param>
		/// <param name="isNew">Создание нового объекта или обновлений существующего</param>
		private static void SaveEntity(DbSession session, Entity entity, ref object id,  
			Dictionary<Column, object> values, bool isNew, ChangeInfoList changes, 
			IDictionary<string, object> currentData)
		{
			// Builds one parameterized INSERT or UPDATE for a single table of the chain, using
			// column names as parameter names.
			string q = "";
			Dictionary<string, object> realParams = new Dictionary<string, object> ();

			if (isNew) // создание новой записи
			{
				q = "INSERT INTO " + entity.EntityQualifiedTableName;
				string f = ""; // fields
				string p = ""; // params

				// With a known id, the id column comes first as a parameter. Without one, the
				// database generates the id and the OUTPUT clause built below returns it.
				if (id != null)
				{
					f = "[" + entity.EntityIdFieldName + "]";
					p = "@" + entity.EntityIdFieldName;
				}

				foreach (KeyValuePair<Column, object> v in values)
				{
					// The id column in values is skipped here because it is either added
					// separately above or generated by the database.
					bool isEntityIdColumn = string.Equals(v.Key.Name, entity.EntityIdFieldName, StringComparison.OrdinalIgnoreCase);
					if (!isEntityIdColumn && v.Key.IsComputed == false) // если не вычисляемое
					{
						if (!String.IsNullOrEmpty(f))
						{
							f += ", ";
							p += ", ";
						}
						
						f += "[" + v.Key.Name + "]";

						// MLString columns are inserted through MLString::SetNewValue with a null
						// base value and the current language, so the text is stored as that
						// language's value.
						if (v.Key.DataTypeName != "MLString")
							p += "@" + v.Key.Name;
						else
							p += "MLString::SetNewValue(null,'" + MultiLanguageUtils.CurrentLanguage + "',@" + v.Key.Name + ")";

						if (id != null && isEntityIdColumn)
							realParams.Add(v.Key.Name, id);
						else
							realParams.Add(v.Key.Name, v.Value);

						// Each inserted column creates a change entry with new values only; the
						// old values stay null.
						var changeInfo = changes.AddField(v.Key);
						changeInfo.NewValue = DbUtility.DbToString(v.Value);
						changeInfo.NewDisplayValue = DbUtility.DbToString(GetDisplayValue(session, v.Key, v.Value));
					}
				}

				// The table variable type follows the id column: uniqueidentifier for Guid ids and
				// BIGINT otherwise. The OUTPUT clause puts the inserted id into the table
				// variable, and the final SELECT hands that single value to ExecuteScalar.
				if (id == null)
				{
					// определяемыем тип возвращаемого значения
					// в зависимости от типа id, если явялется GUID, то возвращаем GUID
					Column idField = entity.GetColumns(true).SingleOrDefault(i => i.Name == entity.EntityIdFieldName);
					string idFieldSqlType = "BIGINT";
					if (idField != null && idField.DataTypeKind == DataTypeKind.Guid)
						idFieldSqlType = "uniqueidentifier";

					q = "DECLARE @ResultTable TABLE (Id " + idFieldSqlType + "); " +
						q + " (" + f + ") OUTPUT inserted.[" + 
						entity.EntityIdFieldName + "] INTO @ResultTable VALUES (" + p + "); SELECT Id FROM @ResultTable";
				}
				else
					q = q + " (" + f + ") VALUES (" + p + ")";
			}
			else // update
			{
				// An update sets only the columns in values, leaving out the id column and
				// computed columns.
				q = "UPDATE " + entity.EntityQualifiedTableName + " SET ";
				int n = 0;

				foreach (KeyValuePair<Column, object> v in values)
				{
					if (String.Equals(v.Key.Name, entity.EntityIdFieldName, StringComparison.OrdinalIgnoreCase) ||
						v.Key.IsComputed)
					{
						continue;
					}

					// n counts the columns in the SET list, and a comma is placed before every one
					// after the first.
					++n;
					if (n > 1) q += ", ";
					if (v.Key.DataTypeName != "MLString")
					{
						q += "[" + v.Key.Name + "] = @" + v.Key.Name;
						realParams.Add(v.Key.Name, v.Value);
					}
					else
					{
						// For MLString, SetNewValue receives the column's current value and
						// replaces only the current language's text, so the other languages are
						// kept.
						q += "[" + v.Key.Name + "] = MLString::SetNewValue([" + v.Key.Name + "], '" +
							MultiLanguageUtils.CurrentLanguage + "', @" + v.Key.Name + ")";
						realParams.Add(v.Key.Name, v.Value);
					}

					// Every written column name must be a key in currentData. A change entry is
					// added only when the value differs under DbEquals with the column's SQL type;
					// for example, storing 5 over 5 adds nothing while still updating the column.
					object currentValue = currentData[v.Key.Name];
					if (!DbUtility.DbEquals(v.Value, currentValue, v.Key.SqlDataType))
					{
						// проверить, изменилось ли значение?
						var changeInfo = changes.AddField(v.Key);
						changeInfo.NewValue = DbUtility.DbToString(v.Value);
						changeInfo.NewDisplayValue = DbUtility.DbToString(
							GetDisplayValue(session, v.Key, v.Value));
						changeInfo.OldValue = DbUtility.DbToString(currentValue);
						changeInfo.OldDisplayValue = DbUtility.DbToString(
							GetDisplayValue(session, v.Key, currentValue));
					}
				}

				// Если не указаны редактируемы поля, то не надо делать запрос в базу
				// чтобы не пропадали модификаторы ChangeAuthor и ChangeDate
				if (n == 0)
					return;

				// The row is chosen by the id column, with id as its parameter.
				q = q + " WHERE [" + entity.EntityIdFieldName + "] = @" + entity.EntityIdFieldName;
				realParams.Add(entity.EntityIdFieldName, id);
			}

			// For inserts with a known id, the id parameter is added first, and realParams
			// supplies the rest.
			List<SqlParam> parmList = new List<SqlParam>();

			if (isNew && id != null)
				parmList.Add(new SqlParam(entity.EntityIdFieldName, id));

			foreach (KeyValuePair<string, object> param in realParams)
				parmList.Add(new SqlParam(param.Key, param.Value));

			// ExecuteScalar returns the generated id through the ref parameter, so the callers see
			// it as soon as the first table has been inserted.
			if (isNew && id == null)
				id = session.ExecuteScalar(q, parmList.ToArray());
			else
				session.ExecuteNonQuery(q, parmList.ToArray());
		}

		/// <summary>
		/// Сохраняет изменения по роли
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор объекта сущности</param>
		/// <param name="role">Роль</param>
		/// <param name="accounts">Список пользователей</param>
		private static void SaveRole(DbSession session, Entity entity, object id, Role role, IEnumerable accounts,
			ChangeInfoList changes, IDictionary<string, object> currentData)
		{
			// roleAccounts holds the requested non-empty ids, and existAccounts holds the ids
			// stored now.
			var roleAccounts = new List<long>();
			var existAccounts = new List<long>();
			
			using (DataTable dataTable = session.DAO.GetRoleData(entity.Id, id, role.Id))
			{
				foreach (DataRow row in dataTable.Rows)
				{
					// AccountId is cast directly to long, so the column must come back as a 64-bit
					// integer.
					existAccounts.Add((long)row["AccountId"]);
				}
			}

			foreach (Object i in accounts)
			{
				if (!DbUtility.DbIsEmpty(i))
				{
					roleAccounts.Add(DbUtility.DbToLong(i));
				}
			}

			// Проверяем изменения в распределении доступов
			// Если удаляется или добавляется роль - то изменения есть
			bool existsChanges = false;

			// A change is found when the counts differ, when both lists hold one account and the
			// two differ, or when the intersection is smaller than the stored list. For example,
			// stored {1,2} and requested {2,3} intersect in {2}, which has size 1, less than 2, so
			// a change is found. Intersect drops duplicates, so stored {1,1} against {1,1} also
			// counts as a change.
			if (existAccounts.Count == roleAccounts.Count)
			{
				if (existAccounts.Count == 1 && existAccounts[0] != roleAccounts[0])
				{
					existsChanges = true;
				}
				else
				{
					existsChanges = ! (existAccounts.Intersect(roleAccounts).Count() == existAccounts.Count);
				}
			}
			else
			{
				existsChanges = true;
			}

			if (existsChanges)
			{
				// On a change, all rows of this role for the object are deleted and the requested
				// accounts are inserted again. Convert.ToInt32 throws for ids outside the int
				// range.
				session.DAO.DeleteRoleData(entity.Id, id, role.Id);

				foreach (Object i in accounts)
				{
					if (!DbUtility.DbIsEmpty(i))
					{
						session.DAO.InsertRoleData(entity.Id, id, Convert.ToInt32(i), role.Id);
					}
				}
				{
					// One change entry is added per changed role, holding comma-separated ids and
					// user names before and after; for example, old "1, 2" and new "2, 3".
					var changeInfo = changes.AddRole(role);
					foreach (long item in existAccounts)
					{
						if (!String.IsNullOrEmpty(changeInfo.OldValue))
						{
							changeInfo.OldValue += ", ";
							changeInfo.OldDisplayValue += ", ";
						}
						changeInfo.OldValue += item.ToString();
						changeInfo.OldDisplayValue += User.Get(session, item).Name;
					}
					foreach (long item in roleAccounts)
					{
						if (!String.IsNullOrEmpty(changeInfo.NewValue))
						{
							changeInfo.NewValue += ", ";
							changeInfo.NewDisplayValue += ", ";
						}
						changeInfo.NewValue += item.ToString();
						changeInfo.NewDisplayValue += User.Get(session, item).Name;
					}
				}
			}
		}
		#endregion //SaveEntityHelper
		#region DeleteEntityHelper
		/// <summary>
		/// Удаляет элемент сущности
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="id">идентификатор</param>
		/// <returns>Успешно ли выполнилась операция</returns>
		public static bool DeleteEntity(DbSession session, Entity entity, object id, ITelsarioUserContext userContext)
		{
			// The record is read first because its data feeds the deletion rules, the change log
			// and the data handlers.
			IDictionary<string, object> data = GetEntityData(session, entity, id, false);

			// userContext and its User must be non-null here. The account and language values are
			// added to data so rules and queries can use them.
			WebUtils.AddAccountAndLangData(data, userContext.UserName, userContext.User.Id);

			//Проверяем, удаляется ли данная запись. Если нет, отменяем удаление
			Entity cur_entity = entity;
			// Each level's deletion rule is checked from the entity up to the root. The first
			// failing rule returns false before any transaction is opened.
			while (cur_entity != null)
			{
				Meta.Model.Rule delete_rule = cur_entity.DeletionRule;
				if (delete_rule != null)
				{
					if (delete_rule.Check(session, data) == false)
						return false;
				}

				cur_entity = cur_entity.Base;
			}

			ChangeInfoList changes = new ChangeInfoList();

			// начинаем транзакцию
			session.NestedBeginTransaction();
            try
			{
				//Заполняем данные по удалению
				Dictionary<Column, object> columnValues = new Dictionary<Column, object>();

				// Every non-computed column of the whole chain gets a deletion change entry that
				// holds only its old value and old display value.
				foreach (Column column in entity.GetColumns(true))
				{
					if (column.IsComputed == false)
					{
						// для всей цепочки сушностей - ID текущий
						if (column.IsEntityId)
							columnValues[column] = entity.Id;
						else
						{
							if (data.ContainsKey(column.Name))
								columnValues[column] = column.ConvertValue(data[column.Name]);
						}

						// Записываем удаление значения
						var changeInfo = changes.AddField(column);
						changeInfo.OldValue = DbUtility.DbToString(columnValues[column]);
						changeInfo.OldDisplayValue = DbUtility.DbToString(
							GetDisplayValue(session, column, columnValues[column]));
					}
				}

				// roles
				foreach (Role role in entity.GetRoles(true))
					if (data.ContainsKey(role.Identifier + "Id"))
					{
						object idItem = data[role.Identifier + "Id"];

						IList<object> accountsEnum = null;
						// Role ids are read as IList<object>, which matches the List<object> that
						// GetEntityData stores.
						if (!(idItem is string) && idItem is IList<object>)
							accountsEnum = (IList<object>)idItem;
						else
						{
							accountsEnum = new List<object>();
							((List<object>)accountsEnum).Add(idItem);
						}

						// запись о удалении роли
						var changeInfo = changes.AddRole(role);
						// Old values are the ids joined by ", ". Names are looked up only for long
						// values; any other value gives an empty name.
						changeInfo.OldValue = string.Join(", ", accountsEnum.Select(i => i.ToString()).ToArray());

						// получаем имена пользователей, для записи в log
						changeInfo.OldDisplayValue = string.Join(", ", accountsEnum.Select(i => i is long ? User.Get(session, (long)i).Name : string.Empty).ToArray());
					}

				// запись в лог об удалении
				changes.Save(session, entity, id, false, userContext, null, true, true);

				// удаляем привязанные сущности, если есть
				session.DAO.DeleteEntityAdditional(entity, id);

				// Deletion goes from the entity up to the root, the reverse of insert order, so
				// derived rows are removed before base rows. Each level runs its handlers with the
				// old data and no new data, then its optional DeletionQuery with data as
				// parameters, and then deletes its own row.
				Entity deletionEntity = entity;
				while (deletionEntity != null)
				{
					// выполнение обработчиков сохранения записи
					DataHandlerExecutor.ExecuteHandlers(session, deletionEntity, data, null);

					// Если входит в удаление - строковое поле непустое, DeletionQuery
					if (!String.IsNullOrEmpty(deletionEntity.DeletionQuery))
						session.ExecuteNonQuery(deletionEntity.DeletionQuery, data, false);

					session.DAO.DeleteEntityItem(deletionEntity, id);
					
					deletionEntity = deletionEntity.Base;
				}
			}
			catch
			{
				session.NestedRollback();
				throw;
			}
			// The commit follows the try block, so only exceptions thrown inside the try cause a
			// rollback.
			session.NestedCommit();

			return true;
		}
		#endregion //DeleteEntityHelper

		/// <summary>
		/// Инициализация нового объекта данными по умолчанию (в Dictionary)
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="entity">Сущность</param>
		/// <param name="referencesAsObjects">Добавлять ли данные ссылок как объекты</param>
		/// <param name="userContext">Контекст пользователя, создавшего объект</param>
		/// <returns>Dictionary с данными объекта</returns>
		public static IDictionary<string, object> NewEntityData (DbSession session, Entity entity, 
			bool referencesAsObjects, ITelsarioUserContext userContext)
		{
			// Builds a blank record with class keys, role defaults and column defaults. Storage is
			// touched only to evaluate the default expressions.
			Dictionary<string, object> data = new Dictionary<string, object>();

			data["classid"] = entity.Id;
			data["classname"] = entity.Name;
			data["classtitle"] = entity.Title;

			data["entityname"] = entity.Name;

			// ентити и куда наследует в цепочке обязательно
			List<Entity> entities = new List<Entity> ();
			entities.Add(entity);

			Entity baseItem = entity.Base;

			while (baseItem != null)
			{
				entities.Add(baseItem);
				baseItem = baseItem.Base;
			}

			Entity accountEntityForRole = null;
			if (referencesAsObjects)
				accountEntityForRole = entity.Model.Entities.Find("Account");

			// с базового спускаемся в наследника
			for (int entityIndex = entities.Count - 1; entityIndex >= 0; entityIndex--)
			{
				Entity itemEntity = entities[entityIndex];

				foreach (Role role in itemEntity.Roles)
				{
					List<object> roleDataList = new List<object>();
					List<object> roleIdDataList = new List<object>();
					
					// A role default is an SQL expression run as "SELECT " plus the default, with
					// the current data and the account and language values as parameters. Each
					// returned row adds one account id.
					if (!string.IsNullOrEmpty(role.Default))
					{
						// Working on a copy keeps the account and language values out of the
						// returned dictionary.
						Dictionary<string, object> defData = data.ToDictionary(a => a.Key, a => a.Value);
						WebUtils.AddAccountAndLangData(defData, userContext.UserName, userContext.User.Id);

						using (DataTable dataTable = session.ExecuteDataTable("SELECT " + role.Default, defData, false))
						{
							foreach (DataRow row in dataTable.Rows)
							{
								long value = DbUtility.DbToLong(row[0]);

								if (!DbUtility.DbIsEmpty(value))
								{
									roleIdDataList.Add(value);

									if (referencesAsObjects && accountEntityForRole != null)
										roleDataList.Add(GetEntityData(session, accountEntityForRole, value, false));
								}
							}
						}
					}

					// A role without a default still gets empty lists under both keys.
					data[role.Identifier] = roleDataList;
					data[role.Identifier + "Id"] = roleIdDataList;
				}
			}

			// с базового спускаемся в наследника
			foreach (Entity itemEntity in entities)
				foreach (Column column in itemEntity.Columns)
				{
					// Columns are visited from the entity toward its root. Each default is run as
					// a SELECT with the data built so far as parameters, and a base column with
					// the same name overwrites the value set by a derived one. Columns without a
					// default get entity.Id if they are the inheritance link and null otherwise.
					if (!string.IsNullOrEmpty(column.Default))
					{
						object res = session.ExecuteScalar("SELECT " + column.Default, data, false);

						data[column.Name] = res;

						// Если значение по умолчанию - не NULL и указана ссылка - добавляем объект
						if (res != null && res is DBNull == false && referencesAsObjects && column.DataRef != null)
						{
							IDictionary<string, object> value = GetEntityData(session, column.DataRef, res, false);
							data[column.PropertyName] = value;
						}
					}
					else
					{
						// для всей цепочки сушностей - ID текущий
						if (column.IsInheritanceLink)
							data[column.Name] = entity.Id;
						else
							data[column.Name] = null;
					}
				}

			return data;
		}

		#region Работа с формами
		/// <summary>
		/// Loads the form's entity record with references as objects and then adds data for every
		/// element in the form tree. Unlike GetEntityData, a missing record throws here.
		/// </summary>
		public static IDictionary<string, object> GetFormData(DbSession session, Form form, object id)
		{
			IDictionary<string, object> data = GetEntityData(session, form.Entity, id, true);

			if (data == null)
				throw new ArgumentOutOfRangeException("id: " + (id == null ? "null" : id.ToString()));

			GetElementsData(session, form.Elements, data);

			return data;
		}

		private static void GetElementsData(DbSession session, FormElementCollection elements, 
			IDictionary<string, object> data)
		{
			// The tree is walked depth-first: each element, then its children.
			foreach (FormElement element in elements)
			{
				GetElementData(session, element, data);
				GetElementsData(session, element.Elements, data);
			}
		}

		private static void GetElementData(DbSession session, FormElement element, IDictionary<string, object> data)
		{
			// если элемент - множественный список и связан с данными об м-м).

			if (element.Type == FormElementType.Editor && element.IsMultiple && 
				element.InputType != InputType.Combo && element.MultiEntity != null)
			{
				// A multiple-choice element must name both a key field and a value field, or a
				// DbException is thrown.
				if (element.MultiEntityKey == null)
					throw new DbException(session,
						"Не указано ключевое поле для множественного выбора ('" + element + "')");

				if (element.MultiEntityValue == null)
					throw new DbException(session,
						"Не указано поле значений для множественного выбора ('" + element + "')");

				Dictionary<object, object> valuesDictionary = new Dictionary<object, object>();

				// Rows are matched on the record id, read from data under the form entity's id
				// field name.
				using (DataTable dataTable = session.DAO.GetMultiEntityData(element, data[element.Form.Entity.EntityIdFieldName]))
				{
					foreach (DataRow row in dataTable.Rows)
					{
						object value = row[element.MultiEntityValue.Name];
						// Dictionary.Add throws if the same value appears twice in the rows.
						valuesDictionary.Add(value, null);

						if (element.MultiEntityValue.DataRef != null)
						{
							IDictionary<string, object> row_data = GetEntityData(session, 
								element.MultiEntityValue.DataRef, value, false);
							valuesDictionary[value] = row_data;
						}
					}
				}

				// The sort key is the element's FieldName, taking the second dot-separated part
				// when there is one ("Owner.Title" gives "Title"). If FieldName is empty, the
				// referenced entity's display field is used, or "Name" when that is empty too.
				if (element.MultiEntityValue.DataRef != null)
				{
					// Может понадобиться дополнительные проверки
					var sortField = String.IsNullOrEmpty(element.FieldName)
						? (String.IsNullOrEmpty(element.MultiEntityValue.DataRef.EntityDisplayFieldName)
							? "Name"
							: element.MultiEntityValue.DataRef.EntityDisplayFieldName)
						: element.FieldName.Split('.').Count() > 1 
							? element.FieldName.Split('.')[1]
							: element.FieldName;

					// Values are sorted by the string form of that key in each referenced record.
					// A referenced record that is null, or a key that is missing, throws here.
					var sortedValues = valuesDictionary
						.OrderBy(i => ((IDictionary<string, object>) i.Value)[sortField].ToString());
					
					// The element name receives the sorted ids, and the name plus "Items" receives
					// the matching records in the same order.
					data[element.Name] = sortedValues.Select(i => i.Key).ToList();
					data[element.Name + "Items"] = sortedValues.Select(i => i.Value).ToList();
				}
				else
				{
					// Without a reference, ids keep the order in which the database returned them.
					data[element.Name] = valuesDictionary.Select(i => i.Key).ToList();
				}
			}
		}

		/// <summary>
		/// Сохраняет Dictionary объекта
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="form">Форма</param>
		/// <param name="id">идентификатор</param>
		/// <param name="data">Dictionary для сохранения</param>
		/// <param name="isNew">Создание нового объекта или обновлений существующего</param>
		/// <param name="userContext">Контекст пользователя, создавшего или обновившего объект</param>
		public static void SaveFormData(DbSession session, Form form, ref object id, IDictionary<string, object> data,
			bool isNew, ITelsarioUserContext userContext, object changeRequestId, bool dontMakeMLChange)
		{
			// Follows the same transaction pattern as SaveEntityData, but defaults are not filled
			// for new records and the change log is written whatever the id type. Element changes
			// join the same change list.
			session.NestedBeginTransaction();
			try
			{
				ChangeInfoList changes = new ChangeInfoList();

				// id may be set here by an insert before the elements are saved, so the element
				// rows use the new id.
				InternalSaveEntityData(session, form.Entity, ref id, data, isNew, userContext, changes);

				// значения элементов формы
				SaveElementsData(session, form.Elements, form.Entity, id, data, userContext, changes);

				changes.Save(session, form.Entity, id, isNew, userContext, changeRequestId, false, dontMakeMLChange);

				session.NestedCommit();

				RuleChecker.ProcessChanges(session, form.Entity, id, changes, userContext, data, isNew);
			}
			catch
			{
				session.NestedRollback();
				throw;
			}
		}

		private static void SaveElementsData(DbSession session, FormElementCollection elements, Entity entity,
			object id, IDictionary<string, object> data, ITelsarioUserContext userContext, ChangeInfoList changes)
		{
			foreach (FormElement element in elements)
			{
				SaveElementData(session, element, entity, id, data, userContext, changes);
				SaveElementsData(session, element.Elements, entity, id, data, userContext, changes);
			}
		}

		private static void SaveElementData(DbSession session, FormElement element, Entity entity, 
			object id, IDictionary<string, object> data, ITelsarioUserContext userContext, ChangeInfoList changes)
		{
			// если элемент - множественный список и связан с данными об м-например).

			if (element.Type == FormElementType.Editor && element.IsMultiple 
				&& element.InputType != InputType.Combo 
				&& data.ContainsKey(element.Name)
				&& element.MultiEntity != null)
			{
				if (element.MultiEntityKey == null)
					throw new DbException(session, "Не указано ключевое поле для множественного выбора ('" + element + "')");

				if (element.MultiEntityValue == null)
					throw new DbException(session, "Не указано поле значений для множественного выбора ('" + element + "')");

				// The element value must be an enumerable or null; any other value throws
				// InvalidCastException.
				IEnumerable dataEnum = (IEnumerable)data[element.Name];

				List<object> newDataList = new List<object>();

				// определяем существующие
				List<object> existsDataList = new List<object>();
				using (DataTable dataTable = session.DAO.GetMultiEntityData(element, id))
				{
					foreach (DataRow row in dataTable.Rows)
						existsDataList.Add(row[element.MultiEntityValue.Name]);
				}

				if (dataEnum != null)
				{
					foreach (object i in dataEnum)
					{
						if (!DbUtility.DbIsEmpty(i))
						{
							// Values are converted by the value column's type name: Guid for names
							// containing "Guid", long for names containing "Int". Values of other
							// types are left out of newDataList.
							if (element.MultiEntityValue.DataType.Name.Contains("Guid"))
								newDataList.Add(DbUtility.DbToGuid(i));
							else if (element.MultiEntityValue.DataType.Name.Contains("Int"))
								newDataList.Add(DbUtility.DbToLong(i));
								
						}
					}
				}

				// Проверяем изменения в значениях
				// Если удаляется или добавляется запись - то изменения есть
				bool existsChanges = false;

				// This uses the same change detection as SaveRole, with existing values compared
				// to the converted new values through Equals.
				if (existsDataList.Count == newDataList.Count)
				{
					if (existsDataList.Count == 1 && !existsDataList[0].Equals(newDataList[0]))
					{
							existsChanges = true;
					}
					else
					{
						existsChanges = !(existsDataList.Intersect(newDataList).Count() == existsDataList.Count);
					}
				}
				else
				{
					existsChanges = true;
				}

				// On a change, all rows are deleted and the raw non-empty values from the element
				// are inserted again.
				if (existsChanges)
				{
					// сначала все удалить
					session.DAO.DeleteMultiEntityData(element, id);

					// тогда вставка
					if (dataEnum != null)
						foreach (object i in dataEnum)
							if (!DbUtility.DbIsEmpty(i))
								session.DAO.InsertMultiEntityData(element, id, i);

					// The change entry shows each value through the referenced record's display
					// field when one is configured, and otherwise through ToString.
					var changeInfo = changes.AddFormElement(element);
					foreach (object item in existsDataList)
					{
						if (!String.IsNullOrEmpty(changeInfo.OldValue))
						{
							changeInfo.OldValue += ", ";
							changeInfo.OldDisplayValue += ", ";
						}
						changeInfo.OldValue += item.ToString();
						if (element.MultiEntityValue.DataRef != null && 
							!string.IsNullOrEmpty(element.MultiEntityValue.DataRef.EntityDisplayFieldName))
						{
							var oldItemData = GetEntityData(session, element.MultiEntityValue.DataRef, item, false);
							changeInfo.OldDisplayValue += oldItemData[element.MultiEntityValue.DataRef.EntityDisplayFieldName];
						}
						else
							changeInfo.OldDisplayValue += item.ToString();
					}
					foreach (object item in newDataList)
					{
						if (!String.IsNullOrEmpty(changeInfo.NewValue))
						{
							changeInfo.NewValue += ", ";
							changeInfo.NewDisplayValue += ", ";
						}
						changeInfo.NewValue += item.ToString();
						if (element.MultiEntityValue.DataRef != null &&
							!string.IsNullOrEmpty(element.MultiEntityValue.DataRef.EntityDisplayFieldName))
						{
							var newItemData = GetEntityData(session, element.MultiEntityValue.DataRef, item, false);
							changeInfo.NewDisplayValue += newItemData[element.MultiEntityValue.DataRef.EntityDisplayFieldName];
						}
						else
							changeInfo.NewDisplayValue += item.ToString();
					}
				}
			}
		}
		#endregion //Работа с формами

		#region Утилиты
		/// <summary>
		/// Получить значение для отображения
		/// </summary>
		/// <param name="session">Сессия с БД</param>
		/// <param name="field">Колонка</param>
		/// <param name="value">Значение</param>
		/// <returns>Значение для отображения</returns>
		public static object GetDisplayValue(DbSession session, Column field, object value)
		{
			// Empty values are returned unchanged. A reference resolves to the referenced record's
			// display field, or null if that record or field is missing. A DateTime in a Date-kind
			// column becomes a short date in the current culture. Any exception returns its
			// message as the display value.
			try
			{
				if (DbUtility.DbIsEmpty(value))
					return value;

				if (field.DataRef != null && !string.IsNullOrEmpty(field.DataRef.EntityDisplayFieldName))
				{
					var data = GetEntityData(session, field.DataRef, value, false);
					if (data == null)
						return null;

					if (data.ContainsKey(field.DataRef.EntityDisplayFieldName))
						return data[field.DataRef.EntityDisplayFieldName];
					return null;
				}

				if (value != null && value is DateTime && (field.DataTypeKind == DataTypeKind.Date))
					return ((DateTime)value).ToShortDateString();
				return value;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Role values are returned as they are.
		/// </summary>
		public static object GetDisplayValue(DbSession session, Role role, object value)
		{
			return value;
		}

		/// <summary>
		/// Holds one change log entry. Old and new values are raw strings, and the display values
		/// are readable forms of the same values.
		/// </summary>
		public class ChangeInfo
		{
			public string ElementTypeName { get; set; }
			public string ElementTypeTitle { get; set; }
			public string ElementId { get; set; }
			public string ElementIdentifier { get; set; }
			public string ElementTitle { get; set; }
			public string OldValue { get; set; }
			public string NewValue { get; set; }
			public string OldDisplayValue { get; set; }
			public string NewDisplayValue { get; set; }

			/// <summary>
			/// An empty old value counts as a change only if the new value is non-empty. For
			/// example, null and "" give false, while "a" and null give true.
			/// </summary>
			public bool IsChanged()
			{
				if (string.IsNullOrEmpty(OldValue))
					return !string.IsNullOrEmpty(NewValue);
				return !OldValue.Equals(NewValue);
			}
		}

		/// <summary>
		/// Each Add method creates an entry, appends it to the list and returns it, so the caller
		/// can fill in the old and new values afterwards.
		/// </summary>
		public class ChangeInfoList : List<ChangeInfo>
		{
			public ChangeInfo AddField(TelnoTia.Db.Meta.Model.Column field)
			{
				ChangeInfo changeInfo = new ChangeInfo();
				changeInfo.ElementTypeName = EntityHelper.FieldElementType;
				changeInfo.ElementTypeTitle = "Поле";
				changeInfo.ElementId = field.Id.ToString();
				changeInfo.ElementIdentifier = field.Name;
				changeInfo.ElementTitle = field.Title;
				Add(changeInfo);
				return changeInfo;
			}

			public ChangeInfo AddRole(Role role)
			{
				ChangeInfo changeInfo = new ChangeInfo();
				changeInfo.ElementTypeName = EntityHelper.RoleElementType;
				changeInfo.ElementTypeTitle = "Роль";
				changeInfo.ElementId = role.Id.ToString();
				changeInfo.ElementIdentifier = role.Identifier;
				changeInfo.ElementTitle = role.Name;
				Add(changeInfo);
				return changeInfo;
			}

			public ChangeInfo AddFormElement(FormElement element)
			{
				ChangeInfo changeInfo = new ChangeInfo();
				changeInfo.ElementTypeName = EntityHelper.FormElementElementType;
				changeInfo.ElementTypeTitle = "Поле формы";
				changeInfo.ElementId = element.Id.ToString();
				changeInfo.ElementIdentifier = element.Name;
				changeInfo.ElementTitle = element.Title;
				Add(changeInfo);
				return changeInfo;
			}

			public ChangeInfo AddDocument(string documentId, string documentName, string documentTitle)
			{
				ChangeInfo changeInfo = new ChangeInfo();
				changeInfo.ElementTypeName = EntityHelper.DocumentElementType;
				changeInfo.ElementTypeTitle = "Документ";
				changeInfo.ElementId = documentId;
				changeInfo.ElementIdentifier = documentName;
				changeInfo.ElementTitle = documentTitle;
				Add(changeInfo);
				return changeInfo;
			}

			public void Save(DbSession session, Entity entity, object id, bool isNew, ITelsarioUserContext userContext, 
				object changeRequestId, bool isDelete = false, bool dontMakeMLChange = false)
			{
				foreach (ChangeInfo changeInfo in this)
				{
					// One change log row is inserted per entry. A change request id equal to 0 is
					// stored as null.
					long changeLogId = session.DAO.InsertChangeLog(id, entity.Id, 
						entity.Name, entity.Title,
						isNew, changeInfo.ElementTypeName, changeInfo.ElementTypeTitle, 
						changeInfo.ElementId, changeInfo.ElementTitle, changeInfo.ElementIdentifier,
						changeInfo.OldValue, changeInfo.NewValue, 
						changeInfo.OldDisplayValue, changeInfo.NewDisplayValue, 
						userContext?.UserName, userContext?.User?.Id,
						userContext?.DeputyUserName, userContext?.DeputyUser?.Id,
						changeRequestId != null && changeRequestId.Equals(0) ? null : DbUtility.DbToLongNull(changeRequestId), isDelete);
					
					// Multi-language rows are written unless the call is a deletion or they are
					// turned off. They are skipped for new records whose display values are both
					// empty.
					if (!isDelete && !dontMakeMLChange)
					{
					// ml-logic add
						if (!isNew || !String.IsNullOrEmpty(changeInfo.OldDisplayValue) || !String.IsNullOrEmpty(changeInfo.NewDisplayValue))
						{
							// For MLString fields, one row is written per language in the
							// comma-separated system language list. The flag is 0 for the current
							// language and 1 for the others, and each row carries the new display
							// value.
							Column field = entity.FindField(changeInfo.ElementIdentifier, true);
							if (field != null && field.DataTypeName == "MLString")
								foreach (string lang in MultiLanguageUtils.SystemLanguages.Split(','))
								{
									int isDefault = lang == MultiLanguageUtils.CurrentLanguage ? 0 : 1;
									session.DAO.InsertMLChangeLog(changeLogId, 
										lang, isDefault, userContext?.UserName, changeInfo.NewDisplayValue);
								}
						}
					}
				}
			}
		}
	}
	#endregion //Утилиты
}
