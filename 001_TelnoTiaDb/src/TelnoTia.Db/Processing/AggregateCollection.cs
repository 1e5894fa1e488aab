/*
 * Holds the aggregates of one algorithm and loads them from CalcAggregate. Rows are filtered by
 * the algorithm id and ordered by name, then passed to the base DoRefresh under the AggregateId
 * key. CreateItem turns each row into an Aggregate.
 */
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class AggregateCollection : MetaObjectCollection<Aggregate>
    {
        public AggregateCollection(Algorithm algorithm)
            : base(algorithm, true)
        {
            // A bound list's AddNew raises AddingNew; the handler supplies an Aggregate already
            // tied to the owning algorithm.
            AddingNew += CollectionAddingNew;
        }

        private void CollectionAddingNew(object sender, AddingNewEventArgs e)
        {
            e.NewObject = new Aggregate(Algorithm);
        }

        /// <summary>
        /// The parent passed to the base constructor is the algorithm, cast back here.
        /// </summary>
        public Algorithm Algorithm { get { return (Algorithm) Parent; } }

        public override void Refresh(DbSession session)
        {
            // The DataTable is disposed as soon as DoRefresh has consumed it.
            using (DataTable eTable = session.ExecuteDataTable("SELECT * FROM CalcAggregate WHERE AlgorithmId = @AlgorithmId ORDER BY Name",
                                                               new SqlParam("AlgorithmId", Algorithm.Id)))
            {
                DoRefresh(session, eTable, "AggregateId");
            }
        }
        protected override Aggregate CreateItem(DbSession session, DataRow row)
        {
            return new Aggregate(Algorithm, row);
        }
    }
}
