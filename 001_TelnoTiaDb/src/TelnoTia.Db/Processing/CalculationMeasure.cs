namespace TelnoTia.Db.Processing {
    using System;
    using System.Data;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    /// <summary>
    /// Реализует сопоставление измерений формулы с полями таблиц
    /// </summary>
    public class CalculationMeasure : MeasureMapBase {
        /// <summary>
        /// Cached display text for Value. OnFieldChanged clears it when Value or FieldId changes,
        /// so the next read of ValueDisplay runs the lookup again.
        /// </summary>
        private string _valueDisplay;

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="calculation">Формула</param>
        public CalculationMeasure(Calculation calculation) : base(calculation) {}

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="calculation">Формула</param>
        /// <param name="row">Строка данных</param>
        public CalculationMeasure(Calculation calculation, DataRow row) : base(calculation, row) {}

        /// <summary>
        /// Возвращает формулу
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Calculation Calculation { get; private set; }

        /// <summary>
        /// Возвращает ссылку на модель
        /// </summary>
        public override Model Model {
            get { return this.Calculation.Model; }
        }

        /// <summary>
        /// Возвращает ссылку на таблицу
        /// </summary>
        public override Model.Entity Entity {
            get { return this.Calculation.Entity; }
        }

        /// <summary>
        /// Возвращает ссылку на коллекцию "родительский" объектов
        /// </summary>
        protected override IDbObjectCollection GetParentList() {
            return this.Calculation.Measures;
        }

        /// <summary>
        /// Вызывается, когда значение соответствующего поля объекта было изменено
        /// </summary>
        /// <param name="name">Имя поля, значение которого было изменено</param>
        /// <param name="oldValue">Старое значение</param>
        /// <param name="newValue">Новое значение</param>
        internal override void OnFieldChanged(string name, object oldValue, object newValue) {
            // The base handler runs first, and then the cache is dropped. Only the two fields that
            // feed ValueDisplay clear it.
            base.OnFieldChanged(name, oldValue, newValue);
            if ((name == "Value") || (name == "FieldId")) {
                _valueDisplay = null;
            }
        }


        /// <summary>
        /// Выполняет необходимые действия при инициализации новой сущности
        /// </summary>
        protected override void InitializeFields(object context) {
            // Calculation is assigned only here, because the constructors just hand the context to
            // the base. It is set before the base call so that Model, Entity and Session, which
            // all read through Calculation, can be used during base initialization.
            this.Calculation = (Calculation)context;
            base.InitializeFields(context);

            // These two columns add to the FieldId, MeasureBindingId, ItemId and Formula columns
            // from MeasureMapBase. Together they match the CalcMeasure columns used by DoInsert
            // and DoUpdate.
            this.Values.Add("CalcId", SqlDbType.UniqueIdentifier);
            this.Values.Add("Value", SqlDbType.BigInt);

            this["CalcId"] = this.Calculation.Id;
            // Заполняем значениями по умолчанию
            this["MeasureBindingId"] = MeasureBindingStyle.All;
            this["Value"] = 0;
        }

        /// <summary>
        /// Возвращает или задает значение
        /// </summary>
        [DisplayName("Значение")]
        [Description("Значение для записи в таблицу фактов")]
        public long Value {
            get { return this["Value"].DbToLong(); }
            set { this["Value"] = value; }
        }

        /// <summary>
        /// Возвращает текстовое представление значения
        /// </summary>
        public string ValueDisplay {
            get {
                // The lookup runs only when there is a session and the cache is empty. A zero
                // Value, no Column, or a Column without DataRef sets the cache to null. Otherwise
                // the display field of the referenced row whose id equals Value is read. If the
                // query fails, its message is cached as the text, and it is kept until Value or
                // FieldId changes.
                if ((_valueDisplay == null) && Session != null)
                    if ((Value != 0) && (Column != null) && (Column.DataRef != null)) {
                        try {
                            Model.Entity entity = Column.DataRef;
                            string query = "SELECT " + "[" + entity.EntityDisplayFieldName + "] FROM " + entity.EntityQualifiedTableName + " WHERE [" + entity.EntityIdFieldName + "] = " + Value;
                            object val = Session.ExecuteScalar(query);
                            _valueDisplay = DbUtility.DbToString(val);
                        }
                        catch (Exception exc) {
                            _valueDisplay = exc.Message;
                        }
                    }
                    else {
                        _valueDisplay = null;
                    }
                return _valueDisplay;
            }
        }

        /// <summary>
        /// Выполняет извлечение данных для текущего объекта из соответствующего источника данных
        /// </summary>
        protected override DataTable DoSelect(DbSession session) {
            // CalcMeasure rows are keyed by the pair CalcId and FieldId, with no separate id.
            // Select, update and delete all use the current FieldId, and UPDATE does not include
            // it in its SET list.
            return session.ExecuteDataTable("SELECT * FROM CalcMeasure WHERE "
                + "CalcId = @CalcId AND FieldId = @FieldId", new SqlParam("CalcId", this["CalcId"]), new SqlParam("FieldId", this["FieldId"]));
        }

        /// <summary>
        /// Выполняет добавление текущего объекта в соответствующий источник данных
        /// </summary>
        protected override void DoInsert(DbSession session) {
            // ItemId, Formula and Value go through ToDb(). The key columns and MeasureBindingId
            // are passed as they are.
            session.ExecuteNonQuery("INSERT INTO CalcMeasure (CalcId, FieldId, MeasureBindingId, ItemId, Formula, Value) VALUES "
                + "(@CalcId, @FieldId, @MeasureBindingId, @ItemId, @Formula, @Value)", new SqlParam("CalcId", this["CalcId"]), 
                new SqlParam("FieldId", this["FieldId"]), new SqlParam("MeasureBindingId", this["MeasureBindingId"]), 
                new SqlParam("ItemId", this["ItemId"].ToDb()), new SqlParam("Formula", this["Formula"].ToDb()), 
                new SqlParam("Value", this["Value"].ToDb()));
        }

        /// <summary>
        /// Выполняет обновление текущего объекта в соответствующем источнике данных
        /// </summary>
        protected override void DoUpdate(DbSession session) {
            session.ExecuteNonQuery("UPDATE CalcMeasure SET MeasureBindingId = @MeasureBindingId,"
                + " ItemId = @ItemId, Formula = @Formula, Value = @Value WHERE "
                + "CalcId = @CalcId AND FieldId = @FieldId",
                 new SqlParam("CalcId", this["CalcId"]), 
                new SqlParam("FieldId", this["FieldId"]), new SqlParam("MeasureBindingId", this["MeasureBindingId"]), 
                new SqlParam("ItemId", this["ItemId"].ToDb()), new SqlParam("Formula", this["Formula"].ToDb()), 
                new SqlParam("Value", this["Value"].ToDb()));
        }

        /// <summary>
        /// Выполняет удаление текущего объекта из соответствующего источника данных
        /// </summary>
        protected override void DoDelete(DbSession session) {
            session.ExecuteNonQuery("DELETE FROM CalcMeasure WHERE "
                + "CalcId = @CalcId AND FieldId = @FieldId", new SqlParam("CalcId", this["CalcId"]), new SqlParam("FieldId", this["FieldId"]));
        }
    }
}
