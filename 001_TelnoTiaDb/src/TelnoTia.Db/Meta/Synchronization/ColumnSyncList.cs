/*
 * Bindable list of column differences; binding may edit items but not add or remove them.
 */
using System.ComponentModel;
namespace TelnoTia.Db.Meta.Synchronization
{
    public class ColumnSyncList : BindingList<ColumnSync>
    {
        public ColumnSyncList()
        {
            AllowNew = false;
            AllowEdit = true;
            AllowRemove = false;
        }
    }
}
