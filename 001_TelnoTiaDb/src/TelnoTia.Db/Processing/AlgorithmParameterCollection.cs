/*
 * Holds the parameters of one algorithm. Rows from CalcAlgorithmParameter are filtered by the
 * algorithm id, ordered by name and matched by AlgorithmParameterId in the base DoRefresh. New
 * items created through AddNew are already tied to the algorithm.
 */
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class AlgorithmParameterCollection : MetaObjectCollection<AlgorithmParameter>
    {
        public AlgorithmParameterCollection(Algorithm algorithm)
            : base(algorithm, true)
        {
            AddingNew += CollectionAddingNew;
        }

        private void CollectionAddingNew(object sender, AddingNewEventArgs e)
        {
            // Supplies a parameter bound to the owning algorithm for AddNew.
            e.NewObject = new AlgorithmParameter(Algorithm);
        }

        public Algorithm Algorithm { get { return (Algorithm) Parent; } }

        public void Refresh()
        {
            // Convenience overload that uses the algorithm's session.
            Refresh(Algorithm.Session);
        }

        public override void Refresh(DbSession session)
        {
            // The table is disposed once DoRefresh has applied its rows.
            using (DataTable eTable = session.ExecuteDataTable("SELECT * FROM CalcAlgorithmParameter WHERE AlgorithmId = @AlgorithmId ORDER BY Name",
                                                               new SqlParam("AlgorithmId", Algorithm.Id)))
            {
                DoRefresh(session, eTable, "AlgorithmParameterId");
            }
        }
        protected override AlgorithmParameter CreateItem(DbSession session, DataRow row)
        {
            return new AlgorithmParameter(Algorithm, row);
        }
    }
}
