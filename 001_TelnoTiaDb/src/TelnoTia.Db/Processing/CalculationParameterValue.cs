namespace TelnoTia.Db.Processing {
    using System;
    using System.Data;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    /// <summary>
    /// Реализует значения параметров алгоритма
    /// </summary>
    public class CalculationParameterValue : MetaObject {
        /// <summary>
        /// Cached display text for Value. OnFieldChanged clears it when Value or
        /// AlgorithmParameterId changes.
        /// </summary>
        private string _valueDisplay;

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="calculation">Формула</param>
        public CalculationParameterValue(Calculation calculation) : base(calculation) {}

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="calculation">Формула</param>
        /// <param name="id">Идентификатор</param>
        public CalculationParameterValue(Calculation calculation, Guid id) : base(calculation, id) {} 

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="calculation">Формула</param>
        /// <param name="row">Строка данных</param>
        public CalculationParameterValue(Calculation calculation, DataRow row) : base(calculation, row) {}  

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
        /// Возвращает ссылку на коллекцию "родительский" объектов
        /// </summary>
        protected override IDbObjectCollection GetParentList() {
            return this.Calculation.ParameterValues;
        }

        /// <summary>
        /// Вызывается, когда значение соответствующего поля объекта было изменено
        /// </summary>
        /// <param name="name">Имя поля, значение которого было изменено</param>
        /// <param name="oldValue">Старое значение</param>
        /// <param name="newValue">Новое значение</param>
        internal override void OnFieldChanged(string name, object oldValue, object newValue) {
            base.OnFieldChanged(name, oldValue, newValue);
            if ((name == "Value") || (name == "AlgorithmParameterId")) {
                _valueDisplay = null;
            }
        }
        
        /// <summary>
        /// Выполняет необходимые действия при инициализации новой сущности
        /// </summary>
        protected override void InitializeFields(object context) {
            // Calculation is assigned only here. It is set before the base call so that Model and
            // GetParentList can use it during base initialization.
            this.Calculation = (Calculation)context;
            base.InitializeFields(context);

            this.Values.Add("CalcId", SqlDbType.UniqueIdentifier);
            this.Values.Add("AlgorithmParameterId", SqlDbType.UniqueIdentifier);
            this.Values.Add("Value", SqlDbType.NVarChar);

            // CalcId comes from the owning calculation. The parameter and Value have no defaults.
            this["CalcId"] = this.Calculation.Id;
        }

        /// <summary>
        /// Возвращает имя ключевого поля
        /// </summary>
        protected override string IdFieldName { get { return "ParameterValueId"; } }

        /// <summary>
        /// Возвращает имя таблицы
        /// </summary>
        protected override string TableName { get { return "CalcParameterValue"; } }

        /// <summary>
        /// Возвращает или задает параметр алгоритма
        /// </summary>
        [DisplayName("Параметр")]
        [Description("Параметр алгоритма, которому назначается значение")]
        public AlgorithmParameter Parameter {
            get {
                // Returns null when no id is stored, and also when the id is not among
                // Calculation.Algorithm.Parameters, instead of throwing. This needs
                // Calculation.Algorithm to be set.
                object val = this["AlgorithmParameterId"];
                if ((val == null) || (val is DBNull)) {
                    return null;
                }
                if (this.Calculation.Algorithm.Parameters.ContainsKey((Guid)val)) {
                    return this.Calculation.Algorithm.Parameters.Items[(Guid)val];
                }
                return null;
            }
            set {
                // A null parameter is stored as DBNull, so the getter reads it back as null.
                if (value == null) {
                    this["AlgorithmParameterId"] = DBNull.Value;
                }
                else {
                    this["AlgorithmParameterId"] = value.Id;
                }
            }
        }

        /// <summary>
        /// Возвращает или задает идентификатор параметра алгоритма
        /// </summary>
        [DisplayName("ИД параметра")]
        [Description("")]
        public object ParameterId {
            get {
                // The getter casts the stored value to Guid. The setter stores any non-null object
                // as it is, so it must be given a Guid.
                object val = this["AlgorithmParameterId"];
                if ((val == null) || (val is DBNull)) {
                    return null;
                }
                return (Guid)val;
            }
            set {
                if (value == null) {
                    this["AlgorithmParameterId"] = DBNull.Value;
                }
                else {
                    this["AlgorithmParameterId"] = value;
                }
            }
        }

        /// <summary>
        /// Возвращает или задает значение
        /// </summary>
        [DisplayName("Значение")]
        [Description("Значение параметра или формула его расчета")]
        public string Value {
            // Holds either a literal value or a formula as text.
            get { return DbUtility.DbToString(this["Value"]); }
            set { this["Value"] = value; }
        }

        /// <summary>
        /// Возвращает или задает идентификатор
        /// </summary>
        [DisplayName("")]
        [Description("")]
        public long ItemId {
            get {
                // Reads Value as a number. Empty or null text gives 0, and text that is not a
                // number makes Convert.ToInt64 throw. For example, a Value of "42" gives 42, and
                // setting 42 stores "42".
                if (String.IsNullOrEmpty(DbUtility.DbToString(this["Value"])) == false) {
                    return Convert.ToInt64(this["Value"]);
                }
                else {
                    return 0;
                }
            }
            set { this["Value"] = value.ToString(); }
        }

        /// <summary>
        /// Возвращает текстовое представление значения
        /// </summary>
        public string ValueDisplay {
            get {
                // A parameter with no entity shows its raw Value, and this is not cached.
                if ((Parameter != null) && (Parameter.Entity == null)) {
                    return this.Value;
                }
                // With an entity and a non-zero ItemId, the display field of the row with that id
                // is read and cached. A failure caches the exception message. Otherwise, whatever
                // is already cached is returned, which may be null.
                if ((_valueDisplay == null) && (Session != null) && (Parameter != null) && (Parameter.Entity != null) && (ItemId != 0)) {
                    try {
                        Model.Entity entity = Parameter.Entity;
                        string query = "SELECT " + "[" + entity.EntityDisplayFieldName + "] FROM " + entity.EntityQualifiedTableName + " WHERE [" + entity.EntityIdFieldName + "] = " + ItemId;
                        object val = Session.ExecuteScalar(query);
                        _valueDisplay = DbUtility.DbToString(val);
                    }
                    catch (Exception exc) {
                        _valueDisplay = exc.Message;
                    }
                }
                return _valueDisplay;
            }
        }
    }
}
