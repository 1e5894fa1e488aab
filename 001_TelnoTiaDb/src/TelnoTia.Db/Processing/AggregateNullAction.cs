/*
 * Null handling choices for aggregation, where Revoke is an alias of Skip at value 0.
 */
namespace TelnoTia.Db.Processing
{
	public enum AggregateNullAction
	{
		Skip,
		Calculate,
		Substitute,
		Revoke = Skip
	}
}
