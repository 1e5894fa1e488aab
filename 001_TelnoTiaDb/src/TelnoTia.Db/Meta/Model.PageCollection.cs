/*
 * Holds every page of the model: Refresh reads all MetaPage rows sorted by Name and keys them by
 * PageId, CreateItem wraps each row in a Page for the model kept in _model, and AddingNew supplies
 * blank pages for that model.
 */
using System.Data;
using System.ComponentModel;

namespace TelnoTia.Db.Meta {
	public partial class Model {

		public class PageCollection : MetaItemCollection<Page> {
			private readonly Model _model;

			public PageCollection(Model model)
				: base(null, true) {
				this._model = model;
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			void CollectionAddingNew(object sender, System.ComponentModel.AddingNewEventArgs e) {
				e.NewObject = new Page(Model);
			}

			public Model Model {
				get {
					return _model;
				}
			}

			public override void Refresh(DbSession session) {
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaPage (nolock) ORDER BY Name"))
					DoRefresh(session, table, "PageId");
			}

			protected override Page CreateItem(DbSession session, DataRow row) {
				return new Page(Model, row);
			}
		}
	}
}
