/*
 * Base class for table-backed objects identified by a key of type TKey, which turns field values
 * into SELECT, INSERT, UPDATE and DELETE statements on the table and key column a subclass names.
 * Each operation builds its command through an overridable Create*Command method, and a private
 * property adds the key parameter. The session then attaches the command, and
 * FillCommandParameters copies writable field values into it. IsDefferedSave is set from
 * NeedDeferred after each insert or update, and it chooses whether the next command covers the
 * ordinary fields or the deferred ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using TelnoTia.Db.Utility;

namespace TelnoTia.Db
{
    public abstract class DbIdentifiedObject<TKey> : DbObject, IDbIdentified
    {
        #region Object lifetime

        private TKey _id;

        internal bool _toDelete;

        protected DbIdentifiedObject(object context)
            : base(context, null)
        {
            DoInitialize();
        }

        protected DbIdentifiedObject(object context, DbSession session)
            : base(context, session)
        {
            DoInitialize();
        }

        /// <summary>
        /// Loads an existing record. Id is set first because DoSelect binds it as the key
        /// parameter, and KeyNotFoundException is thrown when the SELECT returns no row.
        /// </summary>
        protected DbIdentifiedObject(object context, DbSession session, TKey id)
            : base(context, session)
        {
            _id = id;
            IsNew = false;

            using (DataTable table = this.DoSelect(session))
            {
                if (table.Rows.Count > 0)
                    this.DoInitialize(table.Rows[0]);
                else
                    throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// The key is unboxed straight to TKey, so the column's CLR type must match TKey exactly.
        /// For example, an int column with TKey long throws InvalidCastException.
        /// </summary>
        protected DbIdentifiedObject(object context, DbSession session, DataRow row)
            : base(context, session)
        {
            _id = (TKey) row[this.IdFieldName];
            IsNew = false;

            this.DoInitialize(row);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        protected abstract string TableName
        {
            get;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        protected abstract string IdFieldName
        {
            get;
        }

        /// <summary>
        /// When true, the object supplies its own key and writes it as a column. When false, the
        /// database generates the key, and the insert reads it back through OUTPUT.
        /// </summary>
        protected bool InsertKey { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TKey Id
        {
            get { return _id; }
            internal set { _id = value; }
        }

        #endregion

        /// <summary>
        /// Two objects are equal by key only when they have exactly the same runtime type and
        /// neither is new. Otherwise the base equality decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() == this.GetType() && !IsNew && !((DbIdentifiedObject<TKey>) obj).IsNew)
            {
                if (Equals(((DbIdentifiedObject<TKey>) obj).Id, Id))
                    return true;
            }

            return base.Equals(obj);
        }

        /// <summary>
        /// The hash depends only on Id, so objects with equal keys hash alike; a null Id hashes to
        /// 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Id == null ? 0 : Id.GetHashCode();
        }

        /// <summary>
        /// Converts a field value for a parameter: a referenced identified object is stored as its
        /// key, null becomes DBNull.Value, and any other value passes through unchanged.
        /// </summary>
        public static object ToDb(object value)
        {
            if (value is IDbIdentified)
                return ((IDbIdentified) value).Id;

            return value ?? DBNull.Value;
        }

        #region Implementation

        /// <summary>
        /// Загрузить данные 
        /// </summary>
        /// <param name="row">Строка с данными</param>
        protected internal override void Load(DataRow row)
        {
            // Id is taken from the row before base.Load, and IsNew is cleared only after base.Load
            // returns.
            Id = (TKey) row[this.IdFieldName];
            base.Load(row);
            IsNew = false;
        }

        /// <summary>
        /// Прочитать запись из базы данных
        /// </summary>
        /// <param name="session">Сессия соединения с БД</param>
        /// <returns>Таблица, содержащая одну запись</returns>
        protected override DataTable DoSelect(DbSession session)
        {
            using (SqlCommand cmd = SelectCommand)
            {
                session.AssignCommand(cmd);
                cmd.Parameters[IdFieldName].Value = Id;

                return DbUtility.ExecuteDataTable(cmd);
            }
        }

        /// <summary>
        /// Записать поля объекта в БД
        /// </summary>
        /// <param name="session">Сессия соединения с БД</param>
        protected override void DoInsert(DbSession session)
        {
            using (SqlCommand cmd = InsertCommand)
            {
                // A null command means no field qualified for this pass, so nothing runs. The
                // deferred flag below is still updated.
                if (cmd != null)
                {
                    session.AssignCommand(cmd);

                    // InsertCommand has already added the key parameter here, hence extraCount 1
                    // and the Id value set afterwards. In the other branch, ExecuteScalar returns
                    // the generated key selected from @Result, which is cast to TKey.
                    if (InsertKey)
                    {
                        this.FillCommandParameters(cmd, 1);
                        cmd.Parameters[IdFieldName].Value = Id;
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        this.FillCommandParameters(cmd, 0);
                        _id = (TKey) cmd.ExecuteScalar();
                    }
                }
            }

            // After an ordinary pass this becomes true if any writable field is deferred, so the
            // next save writes those fields. After a deferred pass it returns to false.
            IsDefferedSave = NeedDeferred;
        }

        /// <summary>
        /// Обновить запись в БД
        /// </summary>
        /// <param name="session">Сессия соединения с БД</param>
        protected override void DoUpdate(DbSession session)
        {
            using (SqlCommand cmd = UpdateCommand)
            {
                if (cmd != null)
                {
                    session.AssignCommand(cmd);

                    // extraCount 1 accounts for the key parameter that UpdateCommand adds before
                    // the fields.
                    this.FillCommandParameters(cmd, 1);
                    cmd.Parameters[IdFieldName].Value = Id;

                    cmd.ExecuteNonQuery();
                }
            }

            IsDefferedSave = NeedDeferred;
        }

        /// <summary>
        /// Удалить запись из БД
        /// </summary>
        /// <param name="session">Сессия соединения с БД</param>
        protected override void DoDelete(DbSession session)
        {
            using (SqlCommand cmd = DeleteCommand)
            {
                session.AssignCommand(cmd);
                cmd.Parameters[IdFieldName].Value = Id;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Получить команду SELECT
        /// </summary>
        private SqlCommand SelectCommand
        {
            get
            {
                SqlCommand cmd = CreateSelectCommand();
                // Variant typing lets one parameter carry a key of any TKey.
                cmd.Parameters.Add(IdFieldName, SqlDbType.Variant);

                return cmd;
            }
        }

        /// <summary>
        /// Создать команду SELECT
        /// </summary>
        /// <returns>Команда</returns>
        protected virtual SqlCommand CreateSelectCommand()
        {
            return new SqlCommand("SELECT * FROM [" + TableName + "] (nolock) WHERE [" + IdFieldName + "] = @" + IdFieldName);
        }

        /// <summary>
        /// Получить команду INSERT
        /// </summary>
        private SqlCommand InsertCommand
        {
            get
            {
                SqlCommand cmd = CreateInsertCommand();

                if (InsertKey && cmd != null)
                {
                    // On insert, a Guid key gets a UniqueIdentifier parameter and every other key
                    // type gets Variant.
                    if (Id is Guid)
                        cmd.Parameters.Add(IdFieldName, SqlDbType.UniqueIdentifier);
                    else
                        cmd.Parameters.Add(IdFieldName, SqlDbType.Variant);
                }

                return cmd;
            }
        }

        /// <summary>
        /// Создать скрипт SQL для вставки объекта
        /// </summary>
        public string InsertScript
        {
            get
            {
                // The lock is a static field, shared by every instance of the same closed generic
                // type, such as all DbIdentifiedObject<int> subclasses. It serializes the
                // temporary switch of InsertKey to true, and the finally block restores the
                // previous value even when generation throws.
                lock (lockObject)
                {
                    bool lastInsertKey = InsertKey;

                    InsertKey = true;

                    try
                    {
                        using (SqlCommand cmd = InsertCommand)
                        {
                            if (cmd != null)
                            {
                                this.FillCommandParameters(cmd, 1);
                                cmd.Parameters[IdFieldName].Value = Id;
                                return DbUtility.ConvertCommandToText(cmd);
                            }
                            else
                            {
                                throw new Exception("Can't generate command");
                            }
                        }
                    }
                    finally
                    {
                        InsertKey = lastInsertKey;
                    }
                }
            }
        }

        /// <summary>
        /// Создать команду INSERT
        /// </summary>
        /// <returns>Команда</returns>
        protected virtual SqlCommand CreateInsertCommand()
        {
            // Example trace: with InsertKey false, a plain field A and a field B whose formula is
            // GETDATE(), columns becomes "[A], [B]" and values becomes "@A, GETDATE()".
            String columns = "";
            String values = "";

            if (InsertKey)
            {
                columns = IdFieldName;
                values = "@" + IdFieldName;
            }

            // A field is included only if it is writable, its deferred flag matches the current
            // pass, and CheckVersion accepts it. A field with a formula places its SQL expression
            // in VALUES instead of a parameter.
            foreach (FieldValue v in Values)
            {
                if (!v.IsReadOnly)
                {
                    if (!IsDefferedSave.Equals(v.IsDefferedValue))
                        continue;

                    if (!CheckVersion(v))
                        continue;

                    if (String.IsNullOrEmpty(columns))
                    {
                        columns = "[" + v.Name + "]";

                        if (String.IsNullOrEmpty(v.Formula))
                            values += "@" + v.Name;
                        else
                            values += v.Formula;
                    }
                    else
                    {
                        columns += ", [" + v.Name + "]";

                        if (String.IsNullOrEmpty(v.Formula))
                            values += ", @" + v.Name;
                        else
                            values += ", " + v.Formula;
                    }
                }
            }

            // When no field qualifies, the method returns null, which DoInsert and InsertScript
            // treat as having nothing to insert.
            if (String.IsNullOrEmpty(columns))
                return null;

            string sql;

            // Without InsertKey, the generated key is captured through OUTPUT into a table
            // variable and selected. The variable's column type comes from
            // CLRTypeToSql(typeof(TKey)).
            if (InsertKey)
                sql = "INSERT INTO [" + TableName + "] (" + columns + ") VALUES (" + values + ")";
            else
                sql = "DECLARE @Result TABLE (Id " + DbUtility.CLRTypeToSql(typeof(TKey)) + "); " +
                    "INSERT INTO [" + TableName + "] (" + columns + ") " +
                    "OUTPUT Inserted.[" + IdFieldName + "] into @Result VALUES (" + values + "); " +
                    "SELECT Id FROM @Result";

            return new SqlCommand(sql);
        }

        /// <summary>
        /// Получить команду UPDATE
        /// </summary>
        private SqlCommand UpdateCommand
        {
            get
            {
                SqlCommand cmd = CreateUpdateCommand();
                if (cmd != null)
                {
                    cmd.Parameters.Add(IdFieldName, SqlDbType.Variant);
                }

                return cmd;
            }
        }

        /// <summary>
        /// Создать команду UPDATE
        /// </summary>
        /// <returns>Команда</returns>
        protected virtual SqlCommand CreateUpdateCommand()
        {
            // Uses the same filters as the insert. For example, fields A and B with formula
            // GETDATE() give "UPDATE [T] SET [A] = @A, [B] = GETDATE() WHERE [Id] = @Id".
            String list = "";

            foreach (FieldValue v in Values)
            {
                if (!v.IsReadOnly)
                {
                    if (!IsDefferedSave.Equals(v.IsDefferedValue))
                        continue;

                    if (!CheckVersion(v))
                        continue;

                    String str;

                    if (String.IsNullOrEmpty(v.Formula))
                        str = "[" + v.Name + "] = @" + v.Name;
                    else
                        str = "[" + v.Name + "] = " + v.Formula;

                    if (String.IsNullOrEmpty(list))
                        list = str;
                    else
                        list = list + ", " + str;
                }
            }

            // A null command makes DoUpdate execute nothing for this pass.
            if (String.IsNullOrEmpty(list))
                return null;

            list = "UPDATE [" + TableName + "] " +
                   "SET " + list + " " +
                   "WHERE [" + IdFieldName + "] = @" + IdFieldName;

            return new SqlCommand(list);
        }

        /// <summary>
        /// Получить команду DELETE
        /// </summary>
        private SqlCommand DeleteCommand
        {
            get
            {
                SqlCommand cmd = CreateDeleteCommand();
                cmd.Parameters.Add(IdFieldName, SqlDbType.Variant);

                return cmd;
            }
        }

        /// <summary>
        /// Создать команду DELETE
        /// </summary>
        /// <returns>Команда</returns>
        protected virtual SqlCommand CreateDeleteCommand()
        {
            return new SqlCommand("DELETE FROM [" + TableName + "] WHERE [" + IdFieldName + "] = @" + IdFieldName);
        }

        /// <summary>
        /// Заполнить параметры команды данными из объекта
        /// </summary>
        /// <param name="cmd">Команда</param>
        /// <param name="extraCount">Количество зарезервированных параметров</param>
        protected virtual void FillCommandParameters(SqlCommand cmd, int extraCount)
        {
            // Parameters are created only when the command holds just the reserved ones, as it
            // does fresh from a Create*Command method. Otherwise the existing parameters are
            // looked up by field name and reassigned.
            if (cmd.Parameters.Count == extraCount)
            {
                foreach (FieldValue v in Values)
                {
                    if (!v.IsReadOnly)
                    {
                        if (String.IsNullOrEmpty(v.Formula))
                        {
                            // In a deferred pass only values that refer to identified objects are
                            // bound. In an ordinary pass every writable field without a formula is
                            // bound.
                            if (!IsDefferedSave || (v.Value is IDbIdentified))
                            {
                                // The parameter is typed from the field's DataType, and its value
                                // goes through ToDb.
                                SqlParameter prm = new SqlParameter(v.Name, v.DataType);
                                prm.Value = DbIdentifiedObject<TKey>.ToDb(v.Value);
                                cmd.Parameters.Add(prm);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (FieldValue v in Values)
                {
                    if (!v.IsReadOnly)
                    {
                        if (String.IsNullOrEmpty(v.Formula))
                        {
                            if (!IsDefferedSave || (v.Value is IDbIdentified))
                            {
                                cmd.Parameters[v.Name].Value = DbIdentifiedObject<TKey>.ToDb(v.Value);
                            }
                        }
                    }
                }
            }
        }

        private bool NeedDeferred
        {
            get
            {
                // Returns true only during an ordinary pass when some writable field is deferred;
                // during a deferred pass it is always false.
                if (!IsDefferedSave)
                {
                    foreach (FieldValue v in Values)
                    {
                        if (!v.IsReadOnly)
                        {
                            if (v.IsDefferedValue)
                                return true;
                        }
                    }
                }

                return false;
            }
        }

        #endregion

        #region IDbIdentified Members

        /// <summary>
        /// Exposes the key boxed as object; ToDb uses this to store references to other identified
        /// objects.
        /// </summary>
        System.Object IDbIdentified.Id
        {
            get { return Id; }
        }

        #endregion

        private static object lockObject = new object();
    }
}
