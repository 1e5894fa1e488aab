/*
 * Maps one measure column of an entity to a binding style and turns it into the SQL fragment that
 * Calculation.BuildQuery places in its filters. The column id, binding id, fixed item id and
 * formula are stored as row values. Derived types supply the Model and Entity used to resolve the
 * column and the session. Formula derives the fragment from the binding style; BindingDisplay and
 * ItemText build display text, and ItemText caches a looked-up name until the column or item id
 * changes.
 */
namespace TelnoTia.Db.Processing {
    using System;
    using System.Data;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    /// <summary>
    /// Базовый класс для сопоставления измерений колонкам таблиц
    /// </summary>
    public abstract class MeasureMapBase : DbObject {
        /// <summary>
        /// Cached display name of ItemId, cleared when Column or ItemId is set; null means it has
        /// to be looked up again.
        /// </summary>
        private string _itemText;

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="context">Элемент, который будет владельцем измерения</param>
        protected MeasureMapBase(object context) : base(context) {
            DoInitialize();
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="context">Элемент, который будет владельцем измерения</param>
        /// <param name="row">Строка данных</param>
        protected MeasureMapBase(object context, DataRow row) : base(context) {
            DoInitialize(row);
        }

        /// <summary>
        /// Возвращает сессию доступа к базе данных
        /// </summary>
        public override DbSession Session {
            // Prefers the model's session and falls back to the base one only when no model is
            // known.
            get { 
                if (this.Model != null) {
                    return this.Model.Session;
                }
                else {
                    return base.Session;
                }
            }
        }

        /// <summary>
        /// Возвращает ссылку на модель
        /// </summary>
        public abstract Model Model { get; }

        /// <summary>
        /// Возвращает ссылку на таблицу
        /// </summary>
        public abstract Model.Entity Entity { get; }

        /// <summary>
        /// Выполняет необходимые действия при инициализации новой сущности
        /// </summary>
        protected override void InitializeFields(object context) {
            base.InitializeFields(context);
            this.Values.Add("FieldId", SqlDbType.UniqueIdentifier);
            this.Values.Add("MeasureBindingId", SqlDbType.Int);
            this.Values.Add("ItemId", SqlDbType.BigInt);
            this.Values.Add("Formula", SqlDbType.NVarChar);
        }

        /// <summary>
        /// Возвращает или задает измерение
        /// </summary>
        [DisplayName("Измерение")]
        [Description("Измерение")]
        public Model.Column Column {
            // Returns null when FieldId is unset or names a column the entity no longer has, so a
            // mapping left over from an older column set reads as having no column. Entity has to
            // be non-null once a FieldId is stored.
            get { 
                object val = this["FieldId"];
                if ((val == null) || (val is DBNull)) {
                    return null;
                }
                if (this.Entity.Columns.ContainsKey((Guid)val) == false) {
                    return null;
                }
                return this.Entity.Columns.Items[(Guid)val]; 
            }
            set { 
                if (value == null) {
                    this["FieldId"] = DBNull.Value;
                }
                else {
                    this["FieldId"] = value.Id; 
                }
                // Any column change clears the cached item text, even when the id is the same.
                _itemText = null;
            }
        }

        /// <summary>
        /// Возвращает способ привязки значения
        /// </summary>
        [DisplayName("Привязка значения")]
        [Description("Способ получения значения измерения")]
        public MeasureBindingStyle BindingStyle { 
            // The stored int is cast directly to the enum; an id outside it gives an unnamed
            // value, which Formula and BindingDisplay turn into an empty string.
            get { return (MeasureBindingStyle)this["MeasureBindingId"]; }
            set { this["MeasureBindingId"] = (int)value; }
        }

        /// <summary>
        /// Возвращает идентификатор привязки значения
        /// </summary>
        [DisplayName("Идентификатор привязки значения")]
        [Description("")]
        public int MeasureBindingId { 
            get { return (int)this["MeasureBindingId"]; }
            set { this["MeasureBindingId"] = value; }
        }

        /// <summary>
        /// Возвращает или задает значение
        /// </summary>
        [DisplayName("Значение")]
        [Description("фиксированное значение измерения")]
        public long ItemId { 
            get { return this["ItemId"].DbToLong(); }
            set { 
                // Writes the value and clears the cache only on a real change, so setting the same
                // id keeps the cached text.
                if (this.ItemId != value) {
                    this["ItemId"] = value; 
                    _itemText = null;
                }
            }
        }

        /// <summary>
        /// Возвращает формулу
        /// </summary>
        [DisplayName("Формула")]
        [Description("Формула расчета значения измерения")]
        public string Formula {
            get {
                // Examples for a column named Region: Expression returns the stored text as is;
                // Empty returns -1; Parameter with no stored text returns @Region, and with text
                // returns that text; Value with ItemId 42 returns 42; All, Ignore and unknown
                // styles return an empty string.
                switch (this.BindingStyle) {
                    case MeasureBindingStyle.Expression: return DbUtility.DbToString(this["Formula"]);
                    case MeasureBindingStyle.Empty: return "-1";
                    case MeasureBindingStyle.Parameter: {
                        if (String.IsNullOrEmpty(DbUtility.DbToString(this["Formula"])) && (this.Column != null)) {
                            return "@" + this.Column.Name;
                        } else {
                            return DbUtility.DbToString(this["Formula"]);
                        }
                    }
                    case MeasureBindingStyle.Value: return this.ItemId.ToString();
                    default: return "";
                }
            }
            set {
                // In Value style the text is parsed into ItemId: an empty string gives 0, and
                // non-numeric text throws from Convert.ToInt64. Every other style stores the text
                // in Formula as given.
                MeasureBindingStyle bindingStyle = this.BindingStyle;
                if (bindingStyle == MeasureBindingStyle.Value) {
                    if (String.IsNullOrEmpty(value)) {
                        this.ItemId = 0;
                    }
                    else {
                        this.ItemId = Convert.ToInt64(value);
                    }
                }
                else {
                    this["Formula"] = value;
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string BindingDisplay {
            get {
                // Display labels: Expression shows the formula, Parameter prefixes it, and Value
                // shows the looked-up item name.
                switch (BindingStyle) {
                    case MeasureBindingStyle.Expression: return Formula;
                    case MeasureBindingStyle.Parameter: return "Параметр: " + Formula;
                    case MeasureBindingStyle.Value: return ItemText;
                    case MeasureBindingStyle.All: return "Все";
                    case MeasureBindingStyle.Empty: return "Только пустые";
                    case MeasureBindingStyle.Ignore: return "Игнорировать";
                    default: return "";
                }
            }
        }

        public string ItemText {
            get {
                // Looked up only when a session exists, ItemId is positive and the column
                // references an entity. The display field of the row with that id is read and
                // cached; on an error, the error's message is cached instead. When the conditions
                // fail, the cache stays null and the check repeats on the next read.
                if ((_itemText == null) && (Session != null)) {
                    if ((ItemId > 0) && (Column != null) && (Column.DataRef != null)) {
                        try {
                            Model.Entity entity = Column.DataRef;
                            string query = "SELECT " + "[" + entity.EntityDisplayFieldName + "] FROM " + entity.EntityQualifiedTableName + " WHERE [" + entity.EntityIdFieldName + "] = " + ItemId;
                            object val = Session.ExecuteScalar(query);
                            _itemText = DbUtility.DbToString(val);
                        }
                        catch (Exception exc) {
                            _itemText = exc.Message;
                        }
                    }
                    else {
                        _itemText = null;
                    }
                }
                return _itemText;
            }
        }
    }
}
