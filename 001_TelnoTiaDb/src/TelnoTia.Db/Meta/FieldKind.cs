/*
 * Field kinds with fixed values 0 to 3, with Attribute as the zero default.
 */
namespace TelnoTia.Db.Meta
{
	public enum FieldKind
	{
		Attribute = 0,
		EntityId = 1,
		Measure = 2,
		Value = 3
	}
}
