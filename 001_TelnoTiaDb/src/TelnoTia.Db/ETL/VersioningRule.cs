/*
 * Enumerates three versioning rules with fixed stored values 0, 1 and 2.
 */
namespace TelnoTia.Db.ETL
{
	public enum VersioningRule
	{
		NoVersions = 0,
		OnlyNew = 1,
		UnionAll = 2
	}
}
