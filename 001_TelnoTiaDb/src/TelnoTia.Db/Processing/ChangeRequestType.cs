/*
 * Change request kinds with fixed values: Replace 0, Add 1 and Delete 2.
 */
namespace TelnoTia.Db.Processing
{
	public enum ChangeRequestType
	{
		Replace = 0,
		Add = 1,
		Delete = 2
	}
}
