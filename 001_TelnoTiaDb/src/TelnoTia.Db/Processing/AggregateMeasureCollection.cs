/*
 * Holds the measure links of one aggregate. Refresh rebuilds the list from CalcAggregateMeasure
 * rows with change notifications paused. Contains lets Aggregate.UpdateMeasures test whether a
 * column already has a link.
 */
using System;
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class AggregateMeasureCollection : DbObjectCollection<AggregateMeasure>
    {
        public AggregateMeasureCollection(Aggregate aggregate): base(aggregate, true)
        {
            AddingNew += CollectionAddingNew;
        }

        private void CollectionAddingNew(object sender, AddingNewEventArgs e)
        {
            e.NewObject = new AggregateMeasure(Aggregate);
        }
        public Aggregate Aggregate { get { return (Aggregate) Parent; } }

        public override void Refresh(DbSession session)
        {
            // Notifications are paused during the reload so bound views are not updated once per
            // removed or added item.
            RaiseListChangedEvents = false;
            // The list is cleared and rebuilt rather than merged, so any unsaved in-memory
            // measures are dropped.
            this.ClearItems();
            using (DataTable t = session.ExecuteDataTable("SELECT * FROM CalcAggregateMeasure WHERE AggregateId = @AggregateId",
                                                         new SqlParam("AggregateId", Aggregate.Id)))
            {
                foreach (DataRow row in t.Rows)
                {
                    AggregateMeasure measure = new AggregateMeasure(Aggregate, row);
                    Add(measure);
                }
            }
            RaiseListChangedEvents = true;
            // One reset notification replaces the events suppressed above.
            ResetBindings();
        }

        /// <summary>
        /// Linear scan over FieldId values. Guid.Equals(object) is false for null or DBNull, so
        /// links without a field never match.
        /// </summary>
        public bool Contains(Guid columnId)
        {
            foreach (AggregateMeasure item in this)
            {
                if (columnId.Equals(item["FieldId"]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
