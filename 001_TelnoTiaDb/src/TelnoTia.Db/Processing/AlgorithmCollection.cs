/*
 * Holds every algorithm of a model. Refresh loads all CalcAlgorithm rows with no filter or
 * ordering, and the base DoRefresh matches them by AlgorithmId. The model is kept in its own field
 * because the base collection is given no parent.
 */
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class AlgorithmCollection : MetaObjectCollection<Algorithm>
    {
        private readonly Model _model;

        /// <summary>
        /// The base receives null as its parent, so Model is the only link back to the model.
        /// </summary>
        public AlgorithmCollection(Model model) : base(null, true)
        {
            _model = model;
            AddingNew += CollectionAddingNew;
        }

        private void CollectionAddingNew(object sender, AddingNewEventArgs e)
        {
            e.NewObject = new Algorithm(Model);
        }

        public Model Model { get { return _model; } }
        
        /// <summary>
        /// Convenience overload that uses the model's own session.
        /// </summary>
        public void Refresh()
        {
            Refresh(Model.Session);
        }

        public override void Refresh(DbSession session)
        {
            // All rows are read, so every algorithm in the database ends up in this model's list.
            using (DataTable eTable = session.ExecuteDataTable("SELECT * FROM CalcAlgorithm"))
            {
                DoRefresh(session, eTable, "AlgorithmId");
            }
        }

        protected override Algorithm CreateItem(DbSession session, DataRow row)
        {
            return new Algorithm(Model, row);
        }
    }
}
