/*
 * Period lengths from Year to Day, numbered 1 to 6, so no member is zero.
 */
namespace TelnoTia.Db
{
	public enum PeriodType
	{
		Year = 1,
		HalfYear = 2,
		Quarter = 3,
		Month = 4,
		Week = 5,
		Day = 6
	}
}
