/*
 * Holds the measure mappings of one calculation. Refresh rebuilds the list from the CalcMeasure
 * rows with its CalcId, and Contains checks whether a column already has a mapping.
 */
namespace TelnoTia.Db.Processing {
    using System;
    using System.Data;
    using System.ComponentModel;
    using TelnoTia.Db.Meta;

    /// <summary>
    /// Реализует коллекцию измерений формулы
    /// </summary>
    public class CalculationMeasureCollection : DbObjectCollection<CalculationMeasure> {
        /// <summary>
        /// Инициализирует новый экземпляр класса
        /// </summary>
        public CalculationMeasureCollection(Calculation calculation) : base(calculation) {
            this.AddingNew += new AddingNewEventHandler(CollectionAddingNew); 
        }

        /// <summary>
        /// New rows added through the list belong to the owning calculation.
        /// </summary>
        private void CollectionAddingNew(object sender, AddingNewEventArgs e) {
            e.NewObject = new CalculationMeasure(this.Calculation);
        }

        /// <summary>
        /// Возвращает формулу
        /// </summary>
        public Calculation Calculation {
            get { return (Calculation)this.Parent; }
        }

        public void Refresh() {
            Refresh(Calculation.Session);
        }

        public override void Refresh(DbSession session) {
            // Change notifications are off while the list is cleared and refilled; one
            // ResetBindings then tells bound views that the whole list changed, instead of raising
            // one event per row.
            this.RaiseListChangedEvents = false;
            this.ClearItems();
            using (DataTable table = session.ExecuteDataTable("SELECT * FROM CalcMeasure WHERE CalcId = @CalcId",
                new SqlParam("CalcId", this.Calculation.Id))) {
                foreach (DataRow row in table.Rows) {
                    CalculationMeasure calculationMeasure = new CalculationMeasure(this.Calculation, row);
                    this.Add(calculationMeasure);
                }
            }
            this.RaiseListChangedEvents = true;
            this.ResetBindings();
        }

        /// <summary>
        /// Проверяет, содержится ли уже измерение с ключом в списке
        /// </summary>
        /// <param name="columnId">Идентификатор измерения</param>
        /// <returns>Признак того, что измерение содержится в списке – Да / Нет</returns>
        public bool Contains(Guid columnId) {
            // Compares against the raw FieldId value, so a mapping is found even when its column
            // is no longer in the entity; an unset FieldId never matches.
            foreach (CalculationMeasure measure in this) {
                if (columnId.Equals(measure["FieldId"])) {
                    return true;
                }
            }
            return false;
        }
    }
}
