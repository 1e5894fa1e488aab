/*
 * Holds the choice list of a meta property. Each MetaPicklistValue is one row of the MetaPicklist
 * table, keyed by ValueId and tied to its property through ItemId. MetaPicklist is the collection
 * that loads those rows for one property. Refresh reads the rows with session.GetPicklist and
 * hands them to DoRefresh, which builds each value through CreateItem. Values added through the
 * binding list's AddingNew are created already bound to the same property.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;

namespace TelnoTia.Db.Meta {
	public partial class Model {
		public abstract partial class MetaProperty : MetaItem {
			public partial class MetaPicklistValue : MetaObject {
				[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
				public MetaProperty Item { get; private set; }

				public override Model Model {
					get {
						return Item.Model;
					}
				}

				protected override IDbObjectCollection GetParentList() {
					return Item.Picklist;
				}

				protected override void InitializeFields(Object context) {
					// The context is the owning property; Item must be set before ItemId is
					// filled, because ItemId is copied from Item.Id.
					this.Item = (MetaProperty)context;
					base.InitializeFields(context);

					Values.Add("ItemId", SqlDbType.UniqueIdentifier, false);
					Values.Add("Position", SqlDbType.Int, false);
					Values.Add("Value", SqlDbType.NVarChar, false);
					Values.Add("Name", SqlDbType.NVarChar, false);
					this["ItemId"] = Item.Id;
				}

				protected override String IdFieldName {
					get { return "ValueId"; }
				}

				protected override String TableName {
					get { return "MetaPicklist"; }
				}

				[DisplayName("Позиция в списке")]
				public Int32 Position {
					get {
						return DbUtility.DbToInt(this["Position"]);
					}
					set {
						this["Position"] = value;
					}
				}

				[DisplayName("Значение")]
				public String Value {
					get {
						return DbUtility.DbToString(this["Value"]);
					}
					set {
						this["Value"] = value;
					}
				}

				[DisplayName("Название")]
				public String Name {
					get {
						return DbUtility.DbToString(this["Name"]);
					}
					set {
						this["Name"] = value;
					}
				}
			}

			public class MetaPicklist : MetaObjectCollection<MetaPicklistValue> {
				public MetaPicklist(MetaProperty item) : base(item, true) {
					// Hooking AddingNew lets bound editors add rows; the handler supplies a value
					// bound to this collection's property.
					AddingNew += new AddingNewEventHandler(CollectionAddingNew);
				}

				private void CollectionAddingNew(object sender, AddingNewEventArgs e) {
					e.NewObject = new MetaPicklistValue(this.Item);
				}

				public MetaProperty Item {
					get {
						return (MetaProperty)Parent;
					}
				}

				public override void Refresh(DbSession session) {
					DataTable table = session.GetPicklist(Item, false);
					// Rows are matched to existing values by the ValueId column.
					DoRefresh(session, table, "ValueId");
				}

				protected override MetaPicklistValue CreateItem(DbSession session, DataRow row) {
					return new MetaPicklistValue(this.Item, row);
				}
			}
		}
	}
}
