/*
 * Picklist sources, where the last four names are aliases sharing values with Auto, None and
 * Items.
 */
namespace TelnoTia.Db.Meta
{
	public enum PicklistSource
	{
		Auto = 0,
		None = 1,
		Items = 2,
		Query = 3,
		View = 4,
		Entity = Auto,
		DataRef = Auto,
		AttributeOnly = None,
		FromDatabase = Items
	}
}
