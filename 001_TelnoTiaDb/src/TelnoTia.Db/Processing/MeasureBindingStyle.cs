/*
 * Measure binding styles numbered from 1 up to Expression at 6, so no member is zero.
 */
namespace TelnoTia.Db.Processing
{
	public enum MeasureBindingStyle
	{
		Empty = 1,
		All,
		Ignore,
		Value,
		Parameter,
		Expression
	}
}
