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
			if (e.ListChangedType == ListChangedType.ItemAdded){
				this[e.NewIndex].Parent = Parent;
			}
		}

		public ConditionGroup Parent {
			get { return _parent; }
		}
	}
}
