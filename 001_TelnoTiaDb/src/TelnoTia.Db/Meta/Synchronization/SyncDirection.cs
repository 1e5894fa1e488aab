/*
 * Sync direction flags, where Database | Model combines to 3, meaning both directions.
 */
using System;

namespace TelnoTia.Db.Meta.Synchronization
{
	[Flags]
	public enum SyncDirection
	{
		None = 0,
		Database = 1,
		Model = 2
	}
}
