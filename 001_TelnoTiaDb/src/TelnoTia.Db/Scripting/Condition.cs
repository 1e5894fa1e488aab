/*
 * Holds a tree of condition nodes under one root group and converts it to and from XML text. The
 * root links back to this object, and every child reaches it through its parent chain, which lets
 * leaf nodes read Context. Assigning Serialized replaces the root with a freshly deserialized
 * group, while a null or empty string empties the current root instead.
 */
namespace TelnoTia.Db.Scripting
{
	using System.ComponentModel;
	using System.Xml.Serialization;
	using System.IO;
	using static TelnoTia.Db.Meta.Model;

	/// <summary>
	/// Condition
	/// </summary>
	public class Condition
	{
		/// <summary>
		/// XmlSerializer writes enum values by name, so renaming members changes stored strings.
		/// </summary>
		public enum Comparison
		{
			Equal = 1,
			NotEqual = 2,
			Greater = 3,
			GreaterOrEqual = 4,
			Less = 5,
			LessOrEqual = 6,
			Contains = 7,
			NotContains = 8,
			IsEmpty = 9,
			IsNotEmpty = 10,
			BeginsWith = 11,
			EndsWith = 12
		}

		public enum ValueType
		{
			Value = 0,
			Property = 1,
			Function = 2
		}

		/// <summary>
		/// Корень условия (группа)
		/// </summary>
		public ConditionGroup Root { get; private set; }

		public Condition()
		{
			Root = new ConditionGroup();
            Root.Condition = this;
        }

        /// <summary>
        /// Контекст поиска (владелец коллекции свойств)
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[XmlIgnore]
		public IType Context { get; set;}

        /// <summary>
        /// Сериализованная строка
        /// </summary>
        public string Serialized
		{
			get
			{
				var serializer = new XmlSerializer(typeof(ConditionGroup));
				using (var writer = new StringWriter())
				{
					serializer.Serialize(writer, Root);
					return writer.ToString();
				}
			}

			set
			{
				if (string.IsNullOrEmpty(value))
				{
					Root.Items.Clear();
					return;
				}

				var serializer = new XmlSerializer(typeof(ConditionGroup));
				using (var reader = new StringReader(value))
				{
					Root = (ConditionGroup)serializer.Deserialize(reader);
					// Condition is excluded from XML, so the new root must be relinked here.
					Root.Condition = this;
				}
			}
		}
	}
}
