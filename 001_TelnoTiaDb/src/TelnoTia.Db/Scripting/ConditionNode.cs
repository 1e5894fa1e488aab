/*
 * Base of group and leaf nodes, keeping each node's Parent link and its parent's list membership
 * in step.
 */
namespace TelnoTia.Db.Scripting
{
	using System.ComponentModel;
	using System.Xml.Serialization;

	/// <summary>
	/// Узел условия
	/// </summary>
	[XmlInclude(typeof(ConditionGroup))]
	[XmlInclude(typeof(ConditionByItem))]
	public abstract class ConditionNode
	{
		private Condition _condition;
		private ConditionGroup _parent;

		protected ConditionNode()
		{
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[XmlIgnore]
		public Condition Condition
		{
			get
			{
				// Only the root's own field counts; other nodes climb the parent chain.
				if (Parent != null)
				{
					return Parent.Condition;
				}
				return _condition;
			}
			set { _condition = value; }
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[XmlIgnore]
		public ConditionGroup Parent
		{
			get { return _parent; }
			set
			{
				// The reference and Contains checks end the mutual calls with ConditionNodeList.
				// Example: moving a node from A to B removes it from A's list, which sets Parent
				// to null, and then adds it to B, whose callback finds Parent already set to B.
				if (!ReferenceEquals(_parent, value))
				{
					if ((_parent != null) && _parent.Items.Contains(this))
					{
						_parent.Items.Remove(this);
					}
					_parent = value;
					if (value != null)
					{
						_condition = value.Condition;
						if (!value.Items.Contains(this))
						{
							value.Items.Add(this);
						}
					}
				}
			}
		}
	}
}
