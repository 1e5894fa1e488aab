/*
 * Describes one calculation over a fact table and turns it into T-SQL. The entity, algorithm,
 * enable flag and the Pre, Post and Recalc scripts live in the Calc row, while measure mappings
 * and parameter values are child collections, created on demand once an algorithm is set.
 * UpdateMeasures and UpdateParameters keep those children in step with the entity's columns and
 * the algorithm's parameters, and changing AlgorithmId after initialisation triggers
 * UpdateParameters. BuildQuery assembles either a DELETE-then-INSERT batch or a preview SELECT
 * from measures, aggregates and parameters. Process runs the batch inside a transaction, Preview
 * returns its rows, and saving an update stores the generated text in RecalcSQL.
 */
namespace TelnoTia.Db.Processing {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    /// <summary>
    /// Реализует элемент формула для расчета данных
    /// </summary>
    public class Calculation : MetaItem {
        /// <summary>
        /// Created lazily by Measures, and only while an algorithm is set; the Algorithm setter
        /// drops it when the algorithm is cleared.
        /// </summary>
        private CalculationMeasureCollection _measures;
        /// <summary>
        /// Same lifecycle as _measures, created by ParameterValues; OnFieldChanged refreshes
        /// parameters only once this exists.
        /// </summary>
        private CalculationParameterValueCollection _parameterValues;

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="model">Модель</param>
        public Calculation(Model model) : base(model) {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="id">Id-шник</param>
        public Calculation(Model model, Guid id) : base(model, id) {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="row">Строка данных</param>
        public Calculation(Model model, DataRow row) : base(model, row) {
        }

        /// <summary>
        /// Обновляет список измерений в соответствии с выбранной таблицей/алгоритмом
        /// </summary>
        public void UpdateMeasures() {
            // Если не задана таблица - удаляем все добавленные измерения
            if (this.Entity == null) {
                // With no entity every existing mapping is marked deleted. The loop keeps taking
                // slot 0 and counts on MarkDeleted to take each item out of the list, so that
                // Count falls to zero.
                if (_measures != null) {
                    while (_measures.Count > 0) {
                        _measures[0].MarkDeleted();
                    }
                }
                return;
            }
            
            // Иначе, если коллекция измерений доступна
            if (this.Measures != null) {
                // Сначала удаляем то, что больше не нужно
                for (int i = 0; i < _measures.Count; ) {
                    // i advances only when the mapping is kept; after MarkDeleted the next item
                    // moves into slot i.
                    if (this.Entity.Columns.Contains(_measures[i].Column)) {
                        i++;
                    }
                    else {
                        _measures[i].MarkDeleted();
                    }
                }
                // Затем добавляем новые измерения
                foreach (Model.Column column in this.Entity.Columns) {
                    // Only columns of kind Measure get a mapping; other columns are skipped.
                    if (column.Kind != FieldKind.Measure) {
                        continue;
                    }
                    // Matches on the stored FieldId, so a column that already has a mapping,
                    // including one loaded from the database, does not get a second one.
                    if (_measures.Contains(column.Id) == false) {
                        // New mappings start with the defaults set by CalculationMeasure: binding
                        // All and Value 0.
                        CalculationMeasure measure = new CalculationMeasure(this);
                        measure.Column = column;
                        _measures.Add(measure);
                    }
                }
            }
        }

        /// <summary>
        /// Обновляет список параметров в соответствии с выбранным алгоритмом
        /// </summary>
        public void UpdateParameters() {
            // Если не алгоритм задан - удаляем все добавленные параметры
            if (this.Algorithm == null) {
                // Mirrors the measure case: with no algorithm every parameter value is marked
                // deleted, and the loop relies on MarkDeleted shrinking the list.
                if (_parameterValues != null) {
                    while (_parameterValues.Count > 0) {
                        _parameterValues[0].MarkDeleted();
                    }
                }
                return;
            }

            // В противном случае, если коллекция параметров доступна
            if (this.ParameterValues != null) {
                // Сначала удаляем то, что больше не нужно
                for (int i = 0; i < _parameterValues.Count; ) {
                    // A value with no parameter id is dropped at once, before the Guid cast below
                    // is reached.
                    if (_parameterValues[i].ParameterId == null) {
                        _parameterValues[i].MarkDeleted();
                    }
                    else {
                        // A value is kept only if the algorithm still declares its parameter id.
                        if (this.Algorithm.Parameters.ContainsKey((Guid)_parameterValues[i].ParameterId)) {
                            i++;
                        }
                        else {
                            _parameterValues[i].MarkDeleted();
                        }
                    }
                }
                // Затем добавляем новые параметры
                foreach (AlgorithmParameter parameter in this.Algorithm.Parameters) {
                    // ParameterId is a boxed Guid or null, so Guid.Equals(object) matches only a
                    // stored id equal to this parameter's. A null id never matches, and in that
                    // case a new value is added.
                    if (_parameterValues.Any(v => parameter.Id.Equals(v.ParameterId)) == false) {
                        CalculationParameterValue parameterValue = new CalculationParameterValue(this);
                        // Setting Parameter stores its id in AlgorithmParameterId; Value stays
                        // empty until it is edited.
                        parameterValue.Parameter = parameter;
                        _parameterValues.Add(parameterValue);
                    }
                }
            }
        }

        /// <summary>
        /// Возвращает ссылку на коллекцию "родительский" объектов
        /// </summary>
        protected override IDbObjectCollection GetParentList() {
            // Saved calculations belong to the model's Calculations list.
            return this.Model.Calculations;
        }

        /// <summary>
        /// Выполняет необходимые действия при инициализации новой сущности
        /// </summary>
        protected override void InitializeFields(object context) {
            // Adds the Calc-specific columns after the base ones; these names are the keys used by
            // the indexers in the properties below.
            base.InitializeFields(context);
            this.Values.Add("EntityId", SqlDbType.UniqueIdentifier);
            this.Values.Add("AlgorithmId", SqlDbType.UniqueIdentifier);
            this.Values.Add("IsEnabled", SqlDbType.Bit);
            this.Values.Add("RecalcSQL", SqlDbType.NVarChar);
            this.Values.Add("PreSQL", SqlDbType.NVarChar);
            this.Values.Add("PostSQL", SqlDbType.NVarChar);
        }

        /// <summary>
        /// Выполняет действия перед сохранением
        /// </summary>
        protected override void DoUpdate(DbSession session) {
            try {
                // Refreshes the stored script from the current definition before the row is
                // written. With no algorithm, BuildQuery returns RecalcSql itself, so a
                // hand-written script is kept unchanged.
                this["RecalcSQL"] = BuildQuery(false);    
            }
            catch {
                // If building fails, for example when an algorithm is set but no entity is, an
                // empty script is stored and the save still goes ahead.
                this["RecalcSQL"] = "";
            }
            base.DoUpdate(session);
        }

        ///<summary>
        /// Вызывается, когда значение соответствующего поля объекта было изменено
        ///</summary>
        ///<param name="name">Имя поля, значение которого было изменено</param>
        ///<param name="oldValue">Старое значение</param>
        ///<param name="newValue">Новое значение</param>
        internal override void OnFieldChanged(string name, object oldValue, object newValue) {
            base.OnFieldChanged(name, oldValue, newValue);
            // Reacts only to AlgorithmId, and only after the parameter collection has been created
            // and IsInitialized is true.
            if ((_parameterValues != null) && this.IsInitialized && name.Equals("AlgorithmId", StringComparison.OrdinalIgnoreCase)) {
                UpdateParameters();
            }
        }


        /// <summary>
        /// Возвращает или задает имя ключевого поля
        /// </summary>
        protected override string IdFieldName { get { return "CalcId"; } }

        /// <summary>
        /// Возвращает или задает имя таблицы
        /// </summary>
        protected override string TableName { get { return "Calc"; } }

        /// <summary>
        /// Возвращает или задает признак того, что формула включена
        /// </summary>
        [DisplayName("Включен")]
        [Description("Указывает включать в автоматический пересчет или нет")]
        public bool IsEnabled {
            get { return this["IsEnabled"].DbToBoolean(); }
            set { this["IsEnabled"] = value; }
        }

        /// <summary>
        /// Возвращает или задает предварительный RECALC-скрипт
        /// </summary>
        [DisplayName("Предварительный скрипт")]
        [Description("Код T-SQL выполняемый до расчета")]
        public string PreSql {
            get { return DbUtility.DbToString(this["PreSQL"]); }
            set { this["PreSQL"] = value; }
        }

        /// <summary>
        /// Возвращает или задает завершающий RECALC-скрипт
        /// </summary>
        [DisplayName("Завершающий скрипт")]
        [Description("Код T-SQL выполняемый после выполнения расчета")]
        public string PostSql {
            get { return DbUtility.DbToString(this["PostSQL"]); }
            set { this["PostSQL"] = value; }
        }

        /// <summary>
        /// Возвращает или задает RECALC-скрипт
        /// </summary>
        [DisplayName("Скрипт расчета")]
        [Description("T-SQL код выполнения расчета")]
        public string RecalcSql {
            get { return this["RecalcSQL"].DbToString(); }
            set { this["RecalcSQL"] = value; }
        }

        /// <summary>
        /// Возвращает коллекцию измерений
        /// </summary>
        [DisplayName("Измерения")]
        [Description("Параметры измерений")]
        [OwnedItems]
        public CalculationMeasureCollection Measures {
            get {
                // Created on first read, and only when an algorithm is set; with no algorithm this
                // returns null. The collection is registered in OwnedItems and loaded from
                // CalcMeasure only for a calculation that is not new, so a new calculation starts
                // with an empty list.
                if ((this.Algorithm != null) && (_measures == null)) {
                    _measures = new CalculationMeasureCollection(this);
                    this.OwnedItems.Add(_measures);
                    if (this.IsNew == false) {
                        _measures.Refresh(this.Session);
                    }
                }
                return _measures;
            }
        }

        /// <summary>
        /// Возвращает коллекцию значений параметров алгоритма
        /// </summary>
        [DisplayName("Значения параметров")]
        [Description("Значения параметров алгоритма")]
        [OwnedItems]
        public CalculationParameterValueCollection ParameterValues {
            get {
                // Same lazy pattern as Measures, loading from CalcParameterValue.
                if ((this.Algorithm != null) && (_parameterValues == null)) {
                    _parameterValues = new CalculationParameterValueCollection(this);
                    this.OwnedItems.Add(_parameterValues);
                    if (this.IsNew == false) {
                        _parameterValues.Refresh(this.Session);
                    }
                }
                return _parameterValues;
            }
        }

        /// <summary>
        /// Возвращает или задает таблицу фактов, в которой производится вычисление
        /// </summary>
        [DisplayName("Таблица фактов")]
        [Description("Таблица фактов в которой производится вычисление")]
        public Model.Entity Entity {
            get {
                object val = this["EntityId"];
                if ((val == null) || (val is DBNull)) {
                    return null;
                }
                return this.Model.Entities.Items[(Guid)val];
            }
            set {
                if (value == null) {
                    this["EntityId"] = DBNull.Value;
                }
                else {
                    this["EntityId"] = value.Id;
                }
            }
        }

        /// <summary>
        /// Возвращает алгоритм, описывающий вычисления спецификаторов
        /// </summary>
        [DisplayName("Алгоритм")]
        [Description("Алгоритм вычисления")]
        public Algorithm Algorithm {
            get {
                object val = this["AlgorithmId"];
                if ((val == null) || (val is DBNull)) {
                    return null;
                }
                return this.Model.Algorithms.Items[(Guid)val];
            }
            set {
                // Clearing the algorithm also detaches and drops both child collections, so a
                // later algorithm gets freshly created and reloaded ones. Switching to another
                // non-null algorithm keeps them and leaves the parameter refresh to
                // OnFieldChanged.
                if (value == null) {
                    this["AlgorithmId"] = DBNull.Value;
                    if (_measures != null) {
                        this.OwnedItems.Remove(_measures);
                    }
                    if (_parameterValues != null) {
                        this.OwnedItems.Remove(_parameterValues);
                    }
                    _measures = null;
                    _parameterValues = null;
                }
                else {
                    this["AlgorithmId"] = value.Id;
                }
            }
        }

        /// <summary>
        /// Выполняет расчет
        /// </summary>
        public void Process() {
            // The query is built before any transaction is opened, so an error while building
            // leaves the session untouched.
            string query = BuildQuery(false);
            // Запрос необходимо выполнить в транзакции
            if (this.Session.IsInTransaction) {
                // Транзакция уже есть - просто выполняем запрос в ней
                this.Session.ExecuteNonQuery(query);
            }
            else {
                // Иначе открываем собственную транзакцию
                this.Session.BeginTransaction();
                // In its own transaction the batch is committed on success, or rolled back and
                // rethrown on any failure, so the DELETE and the INSERTs take effect together or
                // not at all.
                try {
                    this.Session.ExecuteNonQuery(query);
                    this.Session.Commit();
                }
                catch {
                    this.Session.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Выполняет расчет и возвращает результат
        /// </summary>
        public DataTable Preview() {
            // The preview form fills @Table and selects from it; it has no DELETE and no INSERT
            // into the entity table.
            return this.Session.ExecuteDataTable(BuildQuery(true));
        }

        /// <summary>
        /// Создает запрос расчета или предварительного просмотра формулы
        /// </summary>
        /// <returns>Запрос</returns>
        public string BuildQuery(bool forView) {
            // Если алгоритм не задан - возвращаем RECALC-скрипт
            if (this.Algorithm == null) {
                // Without an algorithm the stored script is returned as written.
                return this.RecalcSql;
            }
            // Field lists grow as comma-separated strings. Both WHERE clauses start with
            // [IsActual] = 1, so only current rows are read or removed.
            string parameters = "";
            string recordsetFields = "";
            string recordsetWhere = "[IsActual] = 1";
            string tableFields = "";
            string viewFields = "";
            string viewFrom = "";
            string deleteWhere = "[IsActual] = 1";

            // Формируем список полей для подготовки записей, выражения их вычисления
            // и выражения для условия выбора
            foreach (CalculationMeasure measure in this.Measures) {
                string fieldExpr;
                // Value 0 copies the source column; any other value writes that constant into
                // every result row. Example: measures A (Value 0, binding All) and B (Value 5,
                // binding Expression, formula x) give recordset fields [A], (5) AS [B], table
                // fields [A] bigint, [B] bigint, read filter [IsActual] = 1 AND [B] = x and delete
                // filter [IsActual] = 1 AND [B] = 5.
                if (measure.Value == 0) {
                    fieldExpr = "[" + measure.Column.Name + "]";
                }
                else {
                    fieldExpr = "(" + measure.Value + ") AS [" + measure.Column.Name + "]";
                }
                if (String.IsNullOrEmpty(recordsetFields)) {
                    recordsetFields = fieldExpr;
                }
                else {
                    recordsetFields += ", " + fieldExpr;
                }
                // Every measure column is held as bigint in @Table.
                fieldExpr = "[" + measure.Column.Name + "] bigint";
                if (String.IsNullOrEmpty(tableFields)) {
                    tableFields = fieldExpr;
                }
                else {
                    tableFields += ", " + fieldExpr;
                }
                // For preview, each measure is shown as the display field of the entity it
                // references, under that entity's title, through a LEFT OUTER JOIN on its id. For
                // the update, the raw column is listed. Each entry ends in a comma and space so
                // NumValue can follow directly.
                if (forView) {
                    Model.Entity entity = measure.Column.DataRef;
                    viewFields += entity.EntityQualifiedTableName + ".[" + entity.EntityDisplayFieldName + "] AS [" + entity.Title + "], ";
                    viewFrom += " LEFT OUTER JOIN " + entity.EntityQualifiedTableName + " ON [RESULT].[" + measure.Column.Name + "] = " + entity.EntityQualifiedTableName + ".[" + entity.EntityIdFieldName + "]";
                }
                else {
                    viewFields += "[" + measure.Column.Name + "], ";
                }
                // Формируем условия для обеспечения уникальности записей в результате
                if ((measure.BindingStyle != MeasureBindingStyle.Ignore) && (measure.BindingStyle != MeasureBindingStyle.All)) {
                    // All and Ignore put no condition on the source rows; every other style
                    // requires the column to equal the style's Formula: an expression, a
                    // parameter, -1 for Empty, or a fixed id.
                    recordsetWhere += " AND [" + measure.Column.Name + "] = " + measure.Formula;
                }
                // The delete filter targets the rows this calculation writes. A constant Value
                // identifies them directly; otherwise the same binding condition used for reading
                // is applied.
                if (measure.Value != 0) {
                    deleteWhere += " AND [" + measure.Column.Name + "] = " + measure.Value;
                }
                else if ((measure.BindingStyle != MeasureBindingStyle.Ignore) && (measure.BindingStyle != MeasureBindingStyle.All)) {
                    deleteWhere += " AND [" + measure.Column.Name + "] = " + measure.Formula;
                }
            }
            // TABLOCK takes a table lock, and NOWAIT makes the statement fail at once instead of
            // waiting when that lock cannot be had.
            deleteWhere = "DELETE FROM " + this.Entity.EntityQualifiedTableName + " WITH (TABLOCK, NOWAIT) WHERE " + deleteWhere;

            // Формируем список полей подготовки записей
            // и вычисляемых полей на основе агрегатов
            foreach (Aggregate aggregate in this.Algorithm.Aggregates) {
                // Each aggregate becomes a subquery built against the alias root, which is the
                // outer row of the recordset query. With Substitute, a NULL result is replaced by
                // NullValue through COALESCE; otherwise NULL passes through.
                if (aggregate.NullAction == AggregateNullAction.Substitute) {
                    recordsetFields += ", COALESCE((" + aggregate.BulidQuery("root") + "), " + aggregate.NullValue + ") AS [" + aggregate.Name + "]";
                }
                else {
                    recordsetFields += ", (" + aggregate.BulidQuery("root") + ") AS [" + aggregate.Name + "]";
                }
                // Aggregate results are held as decimal(38, 8).
                tableFields += ", [" + aggregate.Name + "] decimal(38, 8)";
            }
            string recordsetQuery = "SELECT " + recordsetFields + Environment.NewLine + " FROM " + this.Entity.EntityQualifiedTableName + " AS [root] WHERE " + recordsetWhere;

            // Формируем DECLARE секцию описания параметров
            foreach (AlgorithmParameter parameter in this.Algorithm.Parameters) {
                // Builds one name-and-type declaration per algorithm parameter, one per line.
                if (String.IsNullOrEmpty(parameters)) {
                    parameters = "@" + parameter.Name + " " + parameter.DataType.SqlTypeName;
                }
                else {
                    parameters += ", " + Environment.NewLine + "@" + parameter.Name + " " + parameter.DataType.SqlTypeName;
                }
            }
            // Установка значений параметров
            if (String.IsNullOrEmpty(parameters) == false) {
                // Values are assigned only when the algorithm declares parameters. Each stored
                // value is placed after the equals sign as written, so it may be a literal or an
                // expression.
                parameters = "DECLARE " + Environment.NewLine + parameters + ";" + Environment.NewLine;
                foreach (CalculationParameterValue parameterValue in this.ParameterValues) {
                    parameters += "SELECT @" + parameterValue.Parameter.Name + "=" + parameterValue.Value + ";" + Environment.NewLine;
                }
            }
            // Объявляем табличную переменную с записями поставки
            parameters += "DECLARE " + Environment.NewLine + "@Table TABLE (" + tableFields + ");" + Environment.NewLine;

            // Формируем код заполнения табличной переменной
            string tableQuery = parameters + Environment.NewLine + "INSERT INTO @Table " + recordsetQuery + ";" + Environment.NewLine;

            // Формируем условия фильтрации результата
            string resultWhere = "";
            foreach (Aggregate aggregate in this.Algorithm.Aggregates) {
                // Revoke aggregates remove result rows in which that aggregate is NULL.
                if (aggregate.NullAction == AggregateNullAction.Revoke) {
                    if (String.IsNullOrEmpty(resultWhere)) {
                        resultWhere = "([" + aggregate.Name + "] IS NOT NULL)";
                    }
                    else {
                        resultWhere += " AND ([" + aggregate.Name + "] IS NOT NULL)";
                    }
                }
            }
            // The algorithm's own ResultFilter is ANDed in, wrapped in parentheses.
            if (String.IsNullOrEmpty(this.Algorithm.ResultFilter) == false) {
                if(resultWhere == "") {
                    resultWhere = "(" + this.Algorithm.ResultFilter + ")";
                } else {
                    resultWhere += " AND (" + this.Algorithm.ResultFilter + ")";
                }
            }

            if (forView) {
                // The preview ends with a SELECT of the measure columns plus the algorithm
                // expression as NumValue, from @Table joined to the referenced entities.
                string query = tableQuery + "SELECT " + viewFields + "(" + this.Algorithm.Expression + ") AS NumValue FROM @Table [RESULT]" + viewFrom;
                if (String.IsNullOrEmpty(resultWhere) == false) {
                    query += " WHERE " + resultWhere;
                }
                return query;
            }
            else {
                // Формируем SQL-запрос
                string query = deleteWhere + ";" + Environment.NewLine + tableQuery + "INSERT INTO " + this.Entity.EntityQualifiedTableName + " WITH (TABLOCK, NOWAIT) ([IsActual], " + viewFields + "NumValue) "
                             + "SELECT 1 AS IsActual, " + viewFields + "(" + this.Algorithm.Expression + ") AS NumValue FROM @Table [RESULT]";
                // The update batch runs the DELETE first, then the declarations, the @Table fill,
                // and the INSERT of IsActual = 1 rows with measures and NumValue. Because the
                // DELETE comes first, the recordset SELECT reads the entity table after the old
                // results are gone. The result filter applies to this final INSERT.
                if (String.IsNullOrEmpty(resultWhere) == false) {
                    query += " WHERE " + resultWhere;
                }
                // PreSql runs before the DELETE and PostSql after the INSERT, each joined with a
                // newline.
                if (String.IsNullOrEmpty(this.PreSql) == false) {
                    query = this.PreSql + "\n" + query;
                }
                if (String.IsNullOrEmpty(this.PostSql) == false) {
                    query += "\n" + this.PostSql;
                }
                return query;
            }
        }
    }
}
