/*
 * Bindable list of the operations queued for one column. Binding may edit entries but not add or
 * remove them, so code adds through the Add helper, which builds an operation from an action and a
 * direction and returns it.
 */
using System;
using System.ComponentModel;
namespace TelnoTia.Db.Meta.Synchronization
{
    public class ColumnSyncOperationList : BindingList<ColumnSyncOperation>
    {
        public ColumnSyncOperationList()
        {
            AllowNew = false;
            AllowEdit = true;
            AllowRemove = false;
        }
        
        public ColumnSyncOperation Add(ColumnSyncAction action, SyncDirection direction)
        {
            var item = new ColumnSyncOperation(action, direction);
            base.Add(item);
            return item;
        }

        public override string ToString()
        {
            var result = "";
            foreach (var item in this)
            {
                if (item.Action == ColumnSyncAction.Add)
                {
                    result = result ?? "";
                }
            }
            return result;
        }
    }
}
