/*
 * Holds the parameter values of one calculation, loaded from the CalcParameterValue rows with its
 * CalcId and keyed by ParameterValueId. CreateItem builds items from rows and AddingNew supplies
 * new ones, both bound to the owning calculation.
 */
namespace TelnoTia.Db.Processing {
    using System.Data;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    /// <summary>
    /// Реализует коллекцию значений параметров алгоритма
    /// </summary>
    public class CalculationParameterValueCollection : MetaObjectCollection<CalculationParameterValue> {
        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        public CalculationParameterValueCollection(Calculation calculation) : base(calculation) {
            this.AddingNew += new AddingNewEventHandler(CollectionAddingNew);
        }

        private void CollectionAddingNew(object sender, AddingNewEventArgs e) {
            e.NewObject = new CalculationParameterValue(this.Calculation);
        }

        /// <summary>
        /// Возвращает формулу
        /// </summary>
        public Calculation Calculation {
            // The constructor accepts only a Calculation as parent, so this cast succeeds.
            get { return (Calculation)this.Parent; }
        }

        public void Refresh() {
            Refresh(this.Calculation.Session);
        }

        /// <summary>
        /// Rows are read with the session passed in, which may differ from the calculation's own.
        /// </summary>
        public override void Refresh(DbSession session) {
            using (DataTable table = session.ExecuteDataTable("SELECT * FROM CalcParameterValue WHERE CalcId = @CalcId",
                new SqlParam("CalcId", this.Calculation.Id))) {
                this.DoRefresh(session, table, "ParameterValueId");
            }
        }

        protected override CalculationParameterValue CreateItem(DbSession session, DataRow row) {
            return new CalculationParameterValue(this.Calculation, row);
        }
    }
}
