/*
 * Column sync actions numbered as powers of two, from Add 1 up to ChangeType 8.
 */
namespace TelnoTia.Db.Meta.Synchronization
{
	public enum ColumnSyncAction
	{
		None = 0,
		Add = 1,
		Delete = 2,
		Rename = 4,
		ChangeType = 8
	}
}
