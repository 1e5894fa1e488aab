/*
 * Defines one aggregated value of a calculation algorithm: a formula over a fact table, kept as a
 * CalcAggregate row, with a lazily loaded list of per-column measure settings. The owning
 * Algorithm comes in as the initialization context and supplies the model, the AlgorithmId value
 * and the parent list. UpdateMeasures matches the measure list to the measure columns of the
 * chosen fact table. BulidQuery then builds a SELECT from the formula, the measures and the
 * filter, unless a ready Query is stored. Entity must be set before UpdateMeasures, and before
 * BulidQuery when Query is empty, because both dereference it.
 */
using System;
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class Aggregate: MetaItem
    {
        /// <summary>
        /// Created on the first read of Measures and then reused, so the list is built and loaded
        /// at most once per object.
        /// </summary>
        private AggregateMeasureCollection _measures;

        #region <<< Constructor >>>
        public Aggregate(Algorithm algorithm): base(algorithm) { }
        /// <summary>
        /// The id and row overloads pass null as the second base argument. The row overload takes
        /// its field values from an existing CalcAggregate row, which is how
        /// AggregateCollection.CreateItem builds loaded items.
        /// </summary>
        public Aggregate(Algorithm algorithm, Guid id): base(algorithm, null, id) { }
        public Aggregate(Algorithm algorithm, DataRow row): base(algorithm, null, row) { }
        #endregion

        #region <<< Properties >>>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Algorithm Algorithm { get; private set; }

        /// <summary>
        /// The model is not stored here but reached through the owning algorithm, so Model works
        /// only once Algorithm has been set in InitializeFields.
        /// </summary>
        public override Model Model { get { return Algorithm.Model; } }
        #endregion

        #region <<< Updates >>>
        /// <summary>
        /// Two passes over the measures: first drop those whose column is no longer in the fact
        /// table, then add one for each measure column that has none yet.
        /// </summary>
        public void UpdateMeasures()
        {
            int i = 0;
            // The index only advances when the current measure's column still exists. After
            // MarkDeleted the same index is checked again, so the loop moves on only once the item
            // at i has changed.
            while (i < Measures.Count)
            {
                if (Entity.Columns.Contains(Measures[i].Column))
                {
                    i++;
                    continue;
                }
                Measures[i].MarkDeleted();
            }

            // New measures are created with the default binding style All, set in
            // AggregateMeasure.InitializeFields. Existing ones are found by column id through
            // AggregateMeasureCollection.Contains, which compares FieldId.
            foreach (Model.Column column in Entity.Columns)
            {
                if (column.Kind == FieldKind.Measure && !Measures.Contains(column.Id))
                {
                    AggregateMeasure measure = new AggregateMeasure(this);
                    measure.Column = column;
                    Measures.Add(measure);
                }
            }
        }
        #endregion

        /// <summary>
        /// Gives the base class the owning algorithm's Aggregates list as the list this item
        /// belongs to.
        /// </summary>
        protected override IDbObjectCollection GetParentList()
        {
            return Algorithm.Aggregates;
        }

        protected override void InitializeFields(object context)
        {
            // The context is the owning algorithm. It is assigned first because the defaults below
            // read Algorithm.Id, and Model depends on it.
            Algorithm = (Algorithm) context;

            base.InitializeFields(context);

            // Registers the CalcAggregate columns that go beyond the base item fields. Query and
            // ResultFilter are left unset, so BulidQuery generates SQL until a Query is entered.
            Values.Add("AlgorithmId", SqlDbType.UniqueIdentifier, false);
            Values.Add("EntityId", SqlDbType.UniqueIdentifier, false);
            Values.Add("Formula", SqlDbType.NVarChar, false);
            Values.Add("Query", SqlDbType.NVarChar, false);
            Values.Add("NullAction", SqlDbType.Int, false);
            Values.Add("NullValue", SqlDbType.NVarChar, false);
            Values.Add("ResultFilter", SqlDbType.NVarChar, false);

            // New aggregates default to summing NumValue, skipping missing data, with "0" as the
            // fallback value.
            this["AlgorithmId"] = Algorithm.Id;
            this["Formula"] = "SUM(NumValue)";
            this["NullAction"] = (int)AggregateNullAction.Skip;
            this["NullValue"] = "0";
        }

        protected override string IdFieldName
        {
            get { return "AggregateId"; }
        }

        protected override string TableName
        {
            get { return "CalcAggregate"; }
        }

        [DisplayName("Измерения"), Description("Параметры измерений"), OwnedItems]
        public AggregateMeasureCollection Measures
        {
            get
            {
                if (_measures == null)
                {
                    _measures = new AggregateMeasureCollection(this);
                    OwnedItems.Add(_measures);
                    // A new aggregate has no stored measure rows, so loading from the database is
                    // skipped and the list starts empty.
                    if (!IsNew)
                    {
                        _measures.Refresh(Session);
                    }
                }
                return _measures;
            }
        }

        [DisplayName("Таблица фактов"), Description("Таблица фактов по которой производится агрегирование")]
        public Model.Entity Entity
        {
            get
            {
                object id = this["EntityId"];
                // An unset or DBNull EntityId yields null instead of a lookup in Model.Entities.
                if (id == null || id is DBNull) return null;
                return Model.Entities.Items[(Guid) id];
            }
            set
            {
                // Null clears the link by storing DBNull, which the getters turn back into null.
                if (value == null)
                {
                    this["EntityId"] = DBNull.Value;
                    return;
                }
                this["EntityId"] = value.Id;
            }
        }

        [DisplayName("ИД таблицы фактов"), Description("")]
        public object EntityId
        {
            get
            {
                object id = this["EntityId"];
                if (id == null || id is DBNull) return null;
                return (Guid) id;
            }
            set
            {
                if (value == null)
                {
                    this["EntityId"] = DBNull.Value;
                    return;
                }
                // The value is stored as given, but the getter unboxes it with a Guid cast, so
                // only a Guid (or null) reads back without an exception.
                this["EntityId"] = value;
            }
        }

        [DisplayName("Формула"), Description("Формула расчета значения")]
        public string Formula
        {
            get { return DbUtility.DbToString(this["Formula"]); }
            set { this["Formula"] = value; }
        }


        [DisplayName("Запрос"), Description("Запрос возвращающий значение показателя")]
        public string Query
        {
            get { return DbUtility.DbToString(this["Query"]); }
            set { this["Query"] = value; }
        }

        [DisplayName("Действие если нет данных"), Description("")]
        public AggregateNullAction NullAction
        {
            // Stored as an int and read back by unboxing into the enum, so the field must hold an
            // int; InitializeFields sets Skip by default.
            get { return (AggregateNullAction) this["NullAction"]; }
            set { this["NullAction"] = (int) value; }
        }

        [DisplayName("Значение если нет данных"), Description("")]
        public string NullValue
        {
            get { return DbUtility.DbToString(this["NullValue"]); }
            set { this["NullValue"] = value; }
        }

        [DisplayName("Фильтр"), Description(
            "В расчете будут учитываться только те записи, для которых выполняется условие")]
        public string ResultFilter
        {
            get { return DbUtility.DbToString(this["ResultFilter"]); }
            set { this["ResultFilter"] = value; }
        }

        /// <summary>
        /// Example: Formula "SUM(NumValue)", Name "Total", one Region measure bound with All,
        /// topAlias "t", no filter gives "SELECT (SUM(NumValue)) As [Total] FROM &lt;entity
        /// table&gt; WHERE [IsActual] = 1 AND [Region] = [t].[Region]".
        /// </summary>
        public string BulidQuery(string topAlias)
        {
            // A non-empty Query takes precedence over every generated part: formula, measures and
            // filter are ignored.
            if (String.IsNullOrEmpty(Query))
            {
                string result = "SELECT (" + Formula + ") As [" + Name + "]";

                // Only actual rows are counted, and every further condition is joined to this one
                // with AND.
                string where = "[IsActual] = 1";
                foreach (AggregateMeasure measure in Measures)
                {
                    // Any binding style other than Ignore or All compares the column with the
                    // measure's own Formula text, inserted into the SQL as it is.
                    if (measure.BindingStyle != MeasureBindingStyle.Ignore &&
                        measure.BindingStyle != MeasureBindingStyle.All)
                    {
                        where += " AND [" + measure.Column.Name + "] = " + measure.Formula;
                        continue;
                    } 
                    
                    // All ties the column to the same-named column of the outer query row given by
                    // topAlias. Ignore adds no condition at all.
                    if (measure.BindingStyle == MeasureBindingStyle.All)
                    {
                        where += " AND [" + measure.Column.Name + "] = [" + topAlias + "].[" + measure.Column.Name + "]";
                    }
                }

                // The filter is wrapped in parentheses so that an OR inside it cannot break out of
                // the AND chain.
                if (!String.IsNullOrEmpty(ResultFilter))
                {
                    where += " AND (" + ResultFilter + ")";
                }

                return result + " FROM " + Entity.EntityQualifiedTableName + " WHERE " + where;
            }
            // The stored query is returned unchanged, and topAlias is not used in this case.
            return Query;
        }
    }
}
