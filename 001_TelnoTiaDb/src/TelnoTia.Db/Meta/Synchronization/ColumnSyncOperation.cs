/*
 * One queued step for a column: the action to take and the side it applies to.
 */
namespace TelnoTia.Db.Meta.Synchronization
{
    public class ColumnSyncOperation
    {
        public ColumnSyncAction Action { get; set; }

        public SyncDirection Direction { get; set; }
  
        public ColumnSyncOperation(ColumnSyncAction action, SyncDirection direction)
        {
            Action = action;
            Direction = direction;
        }
    }
}
