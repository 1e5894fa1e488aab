/*
 * Association kinds, of which only Undefined, value 0, is declared.
 */
namespace TelnoTia.Db.Meta
{
	public enum AssociationType
	{
		Undefined = 0
	}
}
