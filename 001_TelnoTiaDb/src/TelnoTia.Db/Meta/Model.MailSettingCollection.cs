/*
 * Holds the model's mail settings: Refresh reads every row of MailSettings, unfiltered and
 * unsorted, and CreateItem wraps each row in a MailSetting for the model kept in _model. Items
 * added through AddingNew are blank MailSetting objects for that model.
 */
using System.Data;
using System.ComponentModel;

namespace TelnoTia.Db.Meta {
	public partial class Model {

		public class MailSettingCollection : MetaItemCollection<MailSetting> {
			private readonly Model _model;

			public MailSettingCollection(Model model)
				: base(null, true) {
				this._model = model;
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			void CollectionAddingNew(object sender, System.ComponentModel.AddingNewEventArgs e) {
				e.NewObject = new MailSetting(Model);
			}

			public Model Model {
				get {
					return _model;
				}
			}

			public override void Refresh(DbSession session) {
				// Rows are keyed by their MailSettingId column; no ORDER BY is given, so the row
				// order comes from the database.
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MailSettings (nolock) "))
					DoRefresh(session, table, "MailSettingId");
			}

			protected override MailSetting CreateItem(DbSession session, DataRow row) {
				return new MailSetting(Model, row);
			}
		}
	}
}
