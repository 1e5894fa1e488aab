/*
 * Contract for objects that carry a database id and a new-instance flag.
 */
namespace TelnoTia.Db
{
	public interface IDbIdentified
	{
		object Id { get; }
		bool IsNew { get; }
	}

}
