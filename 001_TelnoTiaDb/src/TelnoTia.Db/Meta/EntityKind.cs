/*
 * Entity kinds, from Informational to ManyToMany, with fixed values 0 to 3.
 */
namespace TelnoTia.Db.Meta
{
	public enum EntityKind
	{
		Informational = 0,
		Measure = 1,
		MeasureGroup = 2,
		ManyToMany = 3
	}
}
