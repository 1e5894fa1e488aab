/*
 * Describes how one column differs between the model and the database. Each constructor fills in
 * the side or sides it is given and queues the operations needed to bring the database in line:
 * add for a model-only column, delete for a database-only one, and rename or type change for a
 * matched pair.
 */
using System;
using TelnoTia.Db.Utility;
namespace TelnoTia.Db.Meta.Synchronization
{
    public class ColumnSync
    {
        public SyncDirection Direction { get; set; }

        public Model.Column ModelInfo { get; set; }
        public ColumnInfo DbInfo { get; set; }

        public bool AreEquals { get; set; }

        private ColumnSyncOperationList operations = new ColumnSyncOperationList();
        public ColumnSyncOperationList Operations
        {
            get { return operations; }
        }

        public string ColumnName
        {
            get
            {
                // A database-only column has no model side, so the name is null.
                if (ModelInfo == null)
                    return null;
                return ModelInfo.Name;
            }
        }

        internal ColumnSync() { }

        internal ColumnSync(Model.Column modelInfo)
        {
            ModelInfo = modelInfo;
            Direction = SyncDirection.Database;
            Operations.Add(ColumnSyncAction.Add, SyncDirection.Database);
        }

        internal ColumnSync(Utility.ColumnInfo dbInfo)
        {
            DbInfo = dbInfo;
            Direction = SyncDirection.Database;
            Operations.Add(ColumnSyncAction.Delete, SyncDirection.Database);
        }

        internal ColumnSync(Model.Column modelInfo, Utility.ColumnInfo dbInfo)
        {
            ModelInfo = modelInfo;
            DbInfo = dbInfo;

            if (!string.Equals(modelInfo.Name, dbInfo.Name, StringComparison.OrdinalIgnoreCase))
                Operations.Add(ColumnSyncAction.Rename, SyncDirection.Database);

            // References match when both are null or both name the same table ignoring case; for
            // example, model Customer and database customer match, while model null and database
            // Customer queues a type change.
            bool referenceNotEquals = !((modelInfo.DataRefTable == null && dbInfo.ReferenceTableName == null) ||
                (modelInfo.DataRefTable != null && dbInfo.ReferenceTableName != null &&
                (0 == string.Compare(modelInfo.DataRefTable, dbInfo.ReferenceTableName, StringComparison.OrdinalIgnoreCase))));

            if (!string.Equals(modelInfo.SqlTypeName, dbInfo.SqlTypeName, StringComparison.OrdinalIgnoreCase) || referenceNotEquals)
                Operations.Add(ColumnSyncAction.ChangeType, SyncDirection.Database);

            // With no operations the pair counts as equal and Direction keeps its default.
            if (Operations.Count == 0)
            {
                AreEquals = true;
            }
            else
            {
                Direction = SyncDirection.Database;
            }
        }
    }
}
