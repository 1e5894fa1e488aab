/*
 * Represents a calculation algorithm stored in CalcAlgorithm, with an expression, a result filter
 * and two owned child lists: parameters and aggregated values. Each child list is created and
 * loaded from the database on first access and registered in OwnedItems. The children reach the
 * model, session and id through this object.
 */
using System;
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class Algorithm: MetaItem
    {
        private AlgorithmParameterCollection _parameters;
        private AggregateCollection _aggregates;
        #region <<< Constructor >>>
        public Algorithm(Model model): base(model) { }
        public Algorithm(Model model, Guid id): base(model, null, id) { }
        public Algorithm(Model model, DataRow row): base(model, null, row) { }
        #endregion

        protected override IDbObjectCollection GetParentList()
        {
            return Model.Algorithms;
        }

        /// <summary>
        /// Adds Expression and ResultFilter to the base item fields; neither gets a default value.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            base.InitializeFields(context);
            Values.Add("Expression", SqlDbType.NVarChar, false);
            Values.Add("ResultFilter", SqlDbType.NVarChar, false);
        }

        protected override string IdFieldName
        {
            get { return "AlgorithmId"; }
        }

        protected override string TableName
        {
            get { return "CalcAlgorithm"; }
        }

        [DisplayName("Параметры"), Description("Список параметров"), OwnedItems]
        public AlgorithmParameterCollection Parameters
        {
            get
            {
                // Unlike Aggregate.Measures, the list is loaded even for a new algorithm, which
                // costs one query against its id.
                if (_parameters == null)
                {
                    _parameters = new AlgorithmParameterCollection(this);
                    OwnedItems.Add(_parameters);
                    _parameters.Refresh(Session);
                }
                return _parameters;
            }
        }

        [DisplayName("Значения"), Description("Список агрегированых значений"), OwnedItems]
        public AggregateCollection Aggregates
        {
            get
            {
                // Created once, registered as owned, then filled from CalcAggregate for this
                // algorithm.
                if (_aggregates == null)
                {
                    _aggregates = new AggregateCollection(this);
                    OwnedItems.Add(_aggregates);
                    _aggregates.Refresh(Session);
                }
                return _aggregates;
            }
        }

        [DisplayName("Выражение"), Description("Выражение вычисляющее значение")]
        public string Expression
        {
            // Expression is read with a plain string cast, unlike ResultFilter, which goes through
            // DbUtility.DbToString.
            get { return (string)this["Expression"]; }
            set { this["Expression"] = value; }
        }

        [DisplayName("Фильтр"), Description("В результат будут добавлены тольке те строки, для которых выполняется условие")]
        public string ResultFilter
        {
            get { return DbUtility.DbToString(this["ResultFilter"]); }
            set { this["ResultFilter"] = value; }
        }
    }
}
