/*
 * Holds the data handlers of one entity: the entity is the collection's parent, Refresh loads only
 * that entity's rows from MetaDataHandler, and RefreshAll loads every row in the table. Items
 * added through the AddingNew event are new DataHandler objects built for the entity's model.
 */
using System.Data;
using System.ComponentModel;

namespace TelnoTia.Db.Meta {
	public partial class Model {

		public class DataHandlerCollection : MetaItemCollection<DataHandler> {

			/// <summary>
			/// The entity is passed to the base class as parent, and the entity property casts it
			/// back from Parent.
			/// </summary>
			public DataHandlerCollection(Entity entity)
				: base(entity, true) {
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			void CollectionAddingNew(object sender, AddingNewEventArgs e) {
				e.NewObject = new DataHandler(entity.Model);
			}

			public Entity entity {
				get {
					return (Entity)Parent;
				}
			}

			public override void Refresh(DbSession session) {
				// Rows are filtered by the entity's Id through the @EntityId parameter and keyed
				// by their DataHandlerId column.
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaDataHandler (nolock) WHERE EntityId = @EntityId",
					new SqlParam("EntityId", entity.Id)))
					DoRefresh(session, table, "DataHandlerId");
			}

			public void RefreshAll(DbSession session) {
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaDataHandler (nolock) "))
					DoRefresh(session, table, "DataHandlerId");
			}

			protected override DataHandler CreateItem(DbSession session, DataRow row) {
				return new DataHandler(entity.Model, row);
			}
		}
	}
}
