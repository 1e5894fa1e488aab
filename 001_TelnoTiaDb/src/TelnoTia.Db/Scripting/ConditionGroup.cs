/*
 * A node that combines its children with And or Or, defaulting to And.
 */
namespace TelnoTia.Db.Scripting
{
	using static TelnoTia.Db.Meta.Model;
	using System.Xml.Serialization;

	public class ConditionGroup : ConditionNode
	{
		public enum LogicalOperator
		{
			And = 1,
			Or = 2
		}

		private ConditionNodeList _items;

		public ConditionGroup()
		{
			_items = new ConditionNodeList(this);
			Operator = LogicalOperator.And;
		}

		public LogicalOperator Operator { get; set;}

		/// <summary>
		/// Get-only, so XmlSerializer fills it through Add, which links each child to this group.
		/// </summary>
		public ConditionNodeList Items {
			get { return _items; }
		}
	}
}
