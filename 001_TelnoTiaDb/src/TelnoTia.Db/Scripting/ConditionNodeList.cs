/*
 * Child list of one group that sets Parent on each added or replaced node and clears it on each
 * removed one.
 */
namespace TelnoTia.Db.Scripting
{
	using System.ComponentModel;

	public class ConditionNodeList : BindingList<ConditionNode>
	{
		private ConditionGroup _parent;

		internal ConditionNodeList(ConditionGroup parent)
		{
			_parent = parent;
		}

		protected override void OnListChanged(ListChangedEventArgs e)
		{
			base.OnListChanged(e);
			if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemChanged){
				this[e.NewIndex].Parent = Parent;
			}
		}

		protected override void RemoveItem(int index)
		{
			// Read before removal, while the index still points at it.
			ConditionNode node = this[index];
			base.RemoveItem(index);
			node.Parent = null;
		}

		protected override void SetItem(int index, ConditionNode item)
		{
			ConditionNode node = this[index];
			base.SetItem(index, item);
			// The old node stays attached if it still sits at another index.
			if (!Contains(node)) node.Parent = null;
		}

		public ConditionGroup Parent {
			get { return _parent; }
		}
	}
}
