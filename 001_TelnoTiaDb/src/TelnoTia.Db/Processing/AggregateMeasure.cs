/*
 * Links one fact-table measure column to an aggregate and stores how that column is bound in the
 * aggregate's query. Each link is a CalcAggregateMeasure row keyed by AggregateId plus FieldId.
 * The Do* methods read, insert, update and delete the row by that key. Model and Entity come from
 * the owning aggregate, and GetParentList points back at its Measures list.
 */
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class AggregateMeasure: MeasureMapBase
    {
        #region <<< Constructor >>>
        public AggregateMeasure(Aggregate aggregate): base(aggregate) { }
        public AggregateMeasure(Aggregate aggregate, DataRow row): base(aggregate, row) { }
        #endregion

        #region <<< Properties >>>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Aggregate Aggregate { get; private set; }

        public override Model Model { get { return Aggregate.Model; } }
        /// <summary>
        /// The fact table comes from the aggregate, so changing Aggregate.Entity changes it for
        /// every measure.
        /// </summary>
        public override Model.Entity Entity { get { return Aggregate.Entity; } }
        #endregion

        protected override IDbObjectCollection GetParentList()
        {
            return Aggregate.Measures;
        }

        protected override void InitializeFields(object context)
        {
            // The owning aggregate arrives as the context and must be set before Aggregate.Id is
            // read below.
            Aggregate = (Aggregate) context;

            base.InitializeFields(context);

            Values.Add("AggregateId", SqlDbType.UniqueIdentifier, false);

            // AggregateId together with FieldId forms the key that DoSelect, DoUpdate and DoDelete
            // filter on.
            this["AggregateId"] = Aggregate.Id;
            // New measures default to binding All, which BulidQuery turns into a condition against
            // the outer query row.
            this["MeasureBindingId"] = MeasureBindingStyle.All;
        }

        /// <summary>
        /// Reloads this single link by its two-part key instead of by a surrogate id.
        /// </summary>
        protected override DataTable DoSelect(DbSession session)
        {
            return session.ExecuteDataTable("SELECT * FROM CalcAggregateMeasure WHERE AggregateId = @AggregateId AND FieldId = @FieldId",
                                            new SqlParam("AggregateId", this["AggregateId"]),
                                            new SqlParam("FieldId", this["FieldId"]));
        }

        protected override void DoInsert(DbSession session)
        {
            // ItemId and Formula go through DbUtility.ToDb, while the key and binding values are
            // passed as they are.
            session.ExecuteNonQuery("INSERT INTO CalcAggregateMeasure (AggregateId, FieldId, MeasureBindingId, ItemId, Formula) " +
                                    " VALUES (@AggregateId, @FieldId, @MeasureBindingId, @ItemId, @Formula)",
                                    new SqlParam("AggregateId", this["AggregateId"]),
                                    new SqlParam("FieldId", this["FieldId"]),
                                    new SqlParam("MeasureBindingId", this["MeasureBindingId"]),
                                    new SqlParam("ItemId", DbUtility.ToDb(this["ItemId"])),
                                    new SqlParam("Formula", DbUtility.ToDb(this["Formula"])));
        }

        protected override void DoUpdate(DbSession session)
        {
            // Only the binding, item and formula change; the key columns are used only to locate
            // the row.
            session.ExecuteNonQuery("UPDATE CalcAggregateMeasure SET " +
                                    " MeasureBindingId = @MeasureBindingId, " +
                                    " ItemId = @ItemId, " +
                                    " Formula = @Formula " +
                                    " WHERE AggregateId = @AggregateId AND FieldId = @FieldId",
                                    new SqlParam("AggregateId", this["AggregateId"]),
                                    new SqlParam("FieldId", this["FieldId"]),
                                    new SqlParam("MeasureBindingId", this["MeasureBindingId"]),
                                    new SqlParam("ItemId", DbUtility.ToDb(this["ItemId"])),
                                    new SqlParam("Formula", DbUtility.ToDb(this["Formula"])));
        }

        protected override void DoDelete(DbSession session)
        {
            // Deletes exactly the row matching this aggregate and column.
            session.ExecuteNonQuery("DELETE FROM CalcAggregateMeasure WHERE AggregateId = @AggregateId AND FieldId = @FieldId",
                                    new SqlParam("AggregateId", this["AggregateId"]),
                                    new SqlParam("FieldId", this["FieldId"]));
        }
    }
}
