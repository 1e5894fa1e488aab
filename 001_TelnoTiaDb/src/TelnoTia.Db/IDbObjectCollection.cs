/*
 * Bindable list that reloads from a session, reports pending changes and exposes its Parent
 * DbObject.
 */
using System.ComponentModel;
using static TelnoTia.Db.Meta.Model;


namespace TelnoTia.Db
{
	public interface IDbObjectCollection : IBindingList
	{
		void Refresh(DbSession session);
		bool HasChanges { get; }
		DbObject Parent { get; }
	}
}
