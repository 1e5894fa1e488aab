namespace TelnoTia.Db.Meta
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using TelnoTia.Db.Utility;

    using TelnoTia.Db.Scripting;
    using System.ComponentModel;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Базовый класс для создания объектов, именованных и с описанием
    /// </summary>
    public abstract class MetaItem : MetaObject
    {
        /// <summary>
        /// Создает новый объект, базовый класс для метаинформации модели
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        protected MetaItem(object context)
            : base(context)
        {
        }
        /// <summary>
        /// Создает новый объект, базовый класс для метаинформации модели
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        /// <param name="session">Экземпляр DbSession</param>
        protected MetaItem(object context, DbSession session)
            : base(context, session)
        {
        }
        /// <summary>
        /// Создает ссылку на объект, базовый класс для метаинформации модели
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        /// <param name="session">Экземпляр DbSession</param>
        /// <param name="id">Уникальный идентификатор объекта</param>
        protected MetaItem(object context, DbSession session, Guid id)
            : base(context, session, id)
        {
        }
        /// <summary>
        /// Создает ссылку на объект, базовый класс для метаинформации модели
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        /// <param name="session">Экземпляр DbSession</param>
        /// <param name="row">Строка таблицы, соответствующая полям таблицы для загрузки с сервера</param>
        protected MetaItem(object context, DbSession session, DataRow row)
            : base(context, session, row)
        {
        }

        /// <summary>
        /// Convenience overload that passes a null session.
        /// </summary>
        protected MetaItem(object context, Guid id)
            : this(context, null, id)
        {
        }

        /// <summary>
        /// Convenience overload that passes a null session.
        /// </summary>
        protected MetaItem(object context, DataRow row)
            : this(context, null, row)
        {
        }
        /// <summary>
        /// Возвращает заголовок объекта или его название в 
        /// случае отсутствия заголовка.
        /// </summary>
        /// <returns>Заголовок или название</returns>
        public override string ToString()
        {
            // Falls back to Name when Title is null or empty.
            return string.IsNullOrEmpty(Title) ? Name : Title;
        }
        /// <summary>
        /// Выполняет инициализацию, описаие и задание начальных значений для полей объекта.
        /// </summary>
        /// <param name="context">Аргумент, бывший в конструкторе</param>
        protected override void InitializeFields(object context)
        {
            base.InitializeFields(context);

            // These keys must match the indexer keys used by the Name, Title and Description
            // properties.
            Values.Add("Name", SqlDbType.NVarChar);
            Values.Add("Title", SqlDbType.NVarChar);
            Values.Add("Description", SqlDbType.NVarChar);
        }
        /// <summary>
        /// Отменяет установленную последний раз информацию об имени объекта
        /// </summary>
        protected override void DoAfterLoad()
        {
            base.DoAfterLoad();
            // Clearing after load makes IsRenamed false until Name is assigned again.
            _oldName = null;
        }
        private string _oldName;
        /// <summary>
        /// Новый класс для создания дополниетльных свойств
        /// </summary>
        public class CustomProperty
        {
            /// <summary>
            /// Имя свойства
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Тип свойства
            /// </summary>
            public Type Type { get; set; }
            private object _value;
            /// <summary>
            /// Значение свойства
            /// </summary>
            public object Value { 
                get {
                    return _value;
                }
                set {
                    // Clearing also resets Type, so the next non-null value takes its own runtime
                    // type.
                    if (value == null || value is DBNull)
                    {
                        Type = null;
                        _value = null;
                        return;
                    }
                    if (Type != null)
                    {
                        try
                        {
                            // With Type set, the value is converted, e.g. Type Int32 and "42"
                            // gives 42. If conversion fails, e.g. "abc", the raw value is kept and
                            // Type becomes String.
                            _value = Convert.ChangeType(value, Type);
                        }
                        catch
                        {
                            _value = value;
                            Type = value.GetType();
                        }
                    }
                    else
                    {
                        _value = value;
                        Type = value.GetType();
                    }
                }
            }
        }
        /// <summary>
        /// Коллекция дополниетльных свойств
        /// </summary>
        public class CustomPropertyCollection : KeyedCollection<string, CustomProperty>
        {
            private MetaItem _owner;
            /// <summary>
            /// Создает коллекцию дополниетльных свойств
            /// </summary>
            /// <param name="owner">Владелец свойств</param>
            public CustomPropertyCollection(MetaItem owner)
                : base(StringComparer.OrdinalIgnoreCase)
            {
                _owner = owner;
            }
            /// <summary>
            /// Добавляет свойство в коллекцию
            /// </summary>
            /// <param name="name">Имя свойства</param>
            /// <param name="value">Значение свойства</param>
            /// <returns>Созданное свойство</returns>
            public CustomProperty Add(string name, object value)
            {
                var item = new CustomProperty();
                item.Name = name;
                item.Value = value;
                base.Add(item);
                return item;
            }
            /// <summary>
            /// Добавляет свойство в коллекцию
            /// </summary>
            /// <param name="name">Имя свойства</param>
            /// <param name="value">Значение свойства</param>
            /// <param name="typeName">Тип свойства</param>
            /// <returns>Созданное свойство</returns>
            public CustomProperty Add(string name, object value, string typeName)
            {
                var item = new CustomProperty();
                // Unknown type names give null without throwing, and case is ignored. Type is set
                // before Value so the setter can convert to it.
                item.Type = Type.GetType(typeName, false, true);
                item.Name = name;
                item.Value = value;
                base.Add(item);
                return item;
            }
            /// <summary>
            /// Расчет ключа
            /// </summary>
            /// <param name="item">Объект</param>
            /// <returns>Ключ объкта</returns>
            protected override string GetKeyForItem(CustomProperty item)
            {
                return item.Name;
            }
            /// <summary>
            /// Владелец свойств
            /// </summary>
            public MetaItem Owner { get { return _owner; } }
            /// <summary>
            /// Загружает дополниетльные свойства из базы данных
            /// </summary>
            public void Load()
            {
                // Without a session, nothing is loaded and the collection stays as it is.
                if (Owner.Session != null)
                    Load(Owner.Session);
            }
            /// <summary>
            /// Загружает дополниетльные свойства из базы данных
            /// </summary>
            /// <param name="session">DbSession</param>
            protected internal void Load(DbSession session)
            {
                // New, deleted or uninitialized owners skip the query, and the current contents
                // are kept.
                if (Owner.IsInitialized && !Owner.IsNew && !Owner.IsDeleted)
                {
                    using (DataTable dataTable = session.ExecuteDataTable(@"SELECT Name, Value, TypeName FROM MetaCustomProperty WHERE ItemId = @Id",
                                new SqlParam("Id", Owner.Id)))
                    {
                        // Cleared only after the query has returned, so a failed query leaves the
                        // old contents.
                        this.Clear();
                        foreach (DataRow row in dataTable.Rows)
                        {
                            string name = DbUtility.DbToString(row[0]);
                            string value = DbUtility.DbToString(row[1]);
                            // Names are stored as FullName without the assembly. Type.GetType
                            // resolves these only from the calling assembly and the core library;
                            // otherwise it gives null and the raw value is kept.
                            Type type = Type.GetType(DbUtility.DbToString(row[2]));
                            CustomProperty item = new CustomProperty();
                            item.Name = name;
                            item.Type = type;
                            // Unlike the Value setter, a failing conversion here throws out of
                            // Load.
                            item.Value = type == null ? row[1] : Convert.ChangeType(value, type);
                            Add(item);
                        }
                    }
                }
            }
            /// <summary>
            /// Сохраняет дополниетльные свойства в базе данных
            /// </summary>
            public void Save()
            {
                Save(Owner.Session);
            }
            /// <summary>
            /// With no session, the command has no connection and serves only to render script
            /// text.
            /// </summary>
            private SqlCommand SessionNullCreateCommand(DbSession session, string commandText)
            {
                if (session == null)
                    return new SqlCommand(commandText, null, null);
                else
                    return session.CreateCommand(commandText);
            }
            /// <summary>
            /// Replaces all rows for the owner: one delete, then one insert per item. Statements
            /// run only on an active session, but the script text is always built. New owners are
            /// saved too, unlike in Load. Uninitialized or deleted owners give an empty string.
            /// </summary>
            private string SaveInner(DbSession session)
            {
                var resultScript = String.Empty;
                if (Owner.IsInitialized && !Owner.IsDeleted)
                {
                    using (SqlCommand cmd = SessionNullCreateCommand(session, @"DELETE FROM MetaCustomProperty WHERE ItemId = @Id "))
                    {
                        cmd.Parameters.AddWithValue("Id", Owner.Id);
                        if (session != null && session.Active)
                            cmd.ExecuteNonQuery();
                        resultScript = DbUtility.ConvertCommandToText(cmd);
                    }

                    using (SqlCommand cmd = SessionNullCreateCommand(session, @"INSERT INTO MetaCustomProperty (ItemId, Name, Value, TypeName) VALUES (@Id, @Name, @Value, @TypeName)"))
                    {
                        cmd.Parameters.AddWithValue("Id", Owner.Id);
                        // Parameters are created once and their values are reset for each item.
                        cmd.Parameters.Add("Name", SqlDbType.NVarChar);
                        cmd.Parameters.Add("Value", SqlDbType.NVarChar);
                        cmd.Parameters.Add("TypeName", SqlDbType.NVarChar);

                        foreach (CustomProperty item in this)
                        {
                            cmd.Parameters["Name"].Value = item.Name;
                            cmd.Parameters["TypeName"].Value = item.Type == null ? (object)DBNull.Value : item.Type.FullName;
                            // Values are stored as text alongside the type's FullName. For
                            // example, 42 is stored as "42" with "System.Int32", and Load converts
                            // it back.
                            cmd.Parameters["Value"].Value = item.Value ?? DBNull.Value;
                            if (session != null && session.Active)
                                cmd.ExecuteNonQuery();
                            // Rendered inside the loop, so each statement carries that item's
                            // values.
                            resultScript += Environment.NewLine + DbUtility.ConvertCommandToText(cmd);
                        }
                    }
                }
                return resultScript;
            }
            /// <summary>
            /// Сохраняет дополниетльные свойства в базе данных
            /// </summary>
            /// <param name="session">DbSession</param>
            public void Save(DbSession session)
            {
                // The script text is discarded here.
                SaveInner(session);
            }
            /// <summary>
            /// Формирует скрипт сохранения дополниетльных свойств
            /// </summary>
            /// <returns>Скрипт обновления объекта</returns>
            public string SaveToScript()
            {
                // A null session means nothing is executed; only the script is returned.
                return SaveInner(null);
            }
        }
        /// <summary>
        /// Проверка изменилось ли имя в объекте отличающеся от имени в базе данных
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsRenamed
        {
            // An empty OldName, or a change in case only, does not count as a rename.
            get { return (!string.IsNullOrEmpty(OldName) && !string.Equals(OldName, Name, StringComparison.OrdinalIgnoreCase)); }
        }
        /// <summary>
        /// Значение имени из базы данных
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string OldName { get { return _oldName; } }
        /// <summary>
        /// Название
        /// </summary>
        [DisplayName("Название"), Description("Название для использования в программном коде"), Category("Определение")]
        public string Name { 
            get { return (string)this["Name"]; }
            set { 
                // Only the first assignment after load captures the old name. Loaded "A", then set
                // to "B", then "C", leaves OldName "A". If the loaded name was empty, the next
                // assignment captures again.
                if (string.IsNullOrEmpty(_oldName))
                    _oldName = Name;
                this["Name"] = value;
            }
        }

        private MetaItem.CustomPropertyCollection _customProperties;
        /// <summary>
        /// Дополнительные свойства
        /// </summary>
        [DisplayName("Дополнительные свойства")]
        public CustomPropertyCollection CustomProperties
        {
            get
            {
                // Loaded lazily on first access. A collection never accessed is not saved by
                // DoUpdate, so its stored rows stay as they are.
                if (_customProperties == null)
                {
                    _customProperties = new CustomPropertyCollection(this);
                    _customProperties.Load();
                }
                return _customProperties;
            }
        }
        /// <summary>
        /// Перегружает данным из базы данных
        /// </summary>
        /// <param name="session">DbSession</param>
        protected override void DoReload(DbSession session)
        {
            base.DoReload(session);
            // Reloaded only if already materialized; otherwise the next access loads it.
            if (_customProperties != null)
                _customProperties.Load(session);
        }
        /// <summary>
        /// Заголовок
        /// </summary>
        [DisplayName("Заголовок"), Description("Название используемое в интерфейсе пользователя"), Category("Отображение")]
        public string Title { 
            get { return (string)this["Title"]; }
            set { this["Title"] = value; }
        }
        /// <summary>
        /// Заголовок в текущей культуре
        /// </summary>
        [Browsable(false)]
        public string CultureTitle { get { return MultiLanguageUtils.ThreadCultureString(Title); } }
        /// <summary>
        /// Описание
        /// </summary>
        [DisplayName("Описание"), Description("Описание элемента модели")]
        public string Description {
            get { return (string)this["Description"]; }
            set { this["Description"] = value; }
        }
        /// <summary>
        /// Удаляет объект и его дополниетльные свойства из базы данных
        /// </summary>
        /// <param name="session">DbSession</param>
        protected override void DoDelete(DbSession session)
        {
            // Custom properties are removed before the base delete runs.
            using (SqlCommand cmd = session.CreateCommand(@"DELETE FROM MetaCustomProperty WHERE ItemId = @Id"))
            {
                cmd.Parameters.AddWithValue("Id", this.Id);
                cmd.ExecuteNonQuery();
            }
            base.DoDelete(session);
        }
        /// <summary>
        /// Сохраняет объект и его дополниетльные свойства в базе данных
        /// </summary>
        /// <param name="session">DbSession</param>
        protected override void DoUpdate(DbSession session)
        {
            base.DoUpdate(session);
            // Saved after the base update, and only if the collection has been materialized.
            if (_customProperties != null)
                _customProperties.Save(session);
        }
    }
    /// <summary>
    /// Представляет собой коллекцию именованных объектов
    /// </summary>
    /// <typeparam name="TItem">Тип объекта</typeparam>
    public abstract class MetaItemCollection<TItem> : MetaObjectCollection<TItem>
        where TItem : MetaItem
    {
        /// <summary>
        /// Создает коллекцию указанного типа.
        /// </summary>
        /// <param name="parent">Владелец коллекции</param>
        /// <param name="ownItems">Определяет возможность добавления объекта только в одну коллекцию - признак объекта</param>
        protected MetaItemCollection(DbObject parent, bool ownItems)
            : base(parent, ownItems)
        {
        }
        /// <summary>
        /// Определяет, есть ли объект с указанным именем в коллекции
        /// </summary>
        /// <param name="name">Искомое имя</param>
        /// <returns>true - есть, false - нет</returns>
        public bool Contains(string name)
        {
            // Deleted items are skipped here but not in Find, so Find can return an item marked
            // deleted.
            foreach (TItem item in this)
            {
                if (!item.IsDeleted && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Определяет наличие по наименованию и возвращает объект из коллекции, если находит
        /// </summary>
        /// <param name="name">Искомое наименование</param>
        /// <returns>Объект или null</returns>
        public TItem Find(string name)
        {
            foreach (TItem item in this)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return default(TItem);
        }
    }
}
