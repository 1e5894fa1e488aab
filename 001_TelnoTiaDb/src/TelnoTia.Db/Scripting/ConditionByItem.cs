/*
 * A leaf node that checks one property of the context type, named by PropertyName, against Value.
 */
namespace TelnoTia.Db.Scripting
{
	using static TelnoTia.Db.Meta.Model;

	/// <summary>
	/// Условие для элемента
	/// </summary>
	public class ConditionByItem : ConditionNode
	{
		public ConditionByItem()
		{
			Comparison = Condition.Comparison.IsEmpty;
		}
		
		private string _propertyName;

		public string PropertyName
		{
			get { return _propertyName; }
			set
			{
				// Changing the name drops the cached property so Item resolves it again.
				if (!string.Equals(_propertyName, value))
				{
					_propertyName = value;
					_item = null;
				}
			}
		}

		private MetaProperty _item;
		public MetaProperty Item
		{
			get
			{
				// Resolved lazily from Condition.Context, so the node must sit in a tree whose
				// root belongs to a Condition; XmlSerializer skips this property because it is
				// get-only.
				if ((_item == null) && (!string.IsNullOrEmpty(PropertyName)))
				{
					_item = TelnoTia.Db.Meta.ITypeHelper.GetProperty(Condition.Context, PropertyName);
				}
				return _item;
			}
		}
		public Condition.Comparison Comparison { get; set;}

		public Condition.ValueType ValueType { get; set; }
		public string Value { get; set; }
	}
}
