/*
 * Partial and Full take the implicit values 0 and 1, while None and Invalid are negative.
 */
namespace TelnoTia.Db
{
	public enum LicenseRestrictType
	{
		Partial,
		Full,
		None = -1,
		Invalid = -2
	}
}
