/*
 * Holds the model's calculations, loading every row of Calc ordered by Position and turning each
 * into a Calculation tied to the model.
 */
namespace TelnoTia.Db.Processing {
    using System.Data;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    public class CalculationCollection : MetaObjectCollection<Calculation> {
        private readonly Model _model;

        /// <summary>
        /// Has no parent object; the model is kept separately, and new items from AddingNew are
        /// created for it.
        /// </summary>
        public CalculationCollection(Model model) : base(null) {
            _model = model;
            this.AddingNew += new AddingNewEventHandler(CollectionAddingNew);
        }

        private void CollectionAddingNew(object sender, AddingNewEventArgs e) {
            Calculation calculation = new Calculation(this.Model);
            e.NewObject = calculation;
        }

        public Model Model {
            get { return _model; }
        }

        public void Refresh() {
            Refresh(this.Model.Session);
        }

        public override void Refresh(DbSession session) {
            // DoRefresh keys the rows by CalcId.
            using (DataTable table = session.ExecuteDataTable("SELECT * FROM Calc ORDER BY Position")) {
                this.DoRefresh(session, table, "CalcId");
            }
        }

        protected override Calculation CreateItem(DbSession session, DataRow row) {
            return new Calculation(this.Model, row);
        }
    }
}
