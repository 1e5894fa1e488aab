/*
 * A DataSet is a named query stored in the MetaDataSet table; GetData runs that query in a given
 * session with caller-supplied parameters. DataSetCollection is the model's list of all data sets:
 * Refresh loads every row sorted by Name, CreateItem wraps each row, AddingNew supplies blank
 * items, and the string indexer finds a data set by name.
 */
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;

namespace TelnoTia.Db.Meta {
	public partial class Model {

		public class DataSet : MetaItem {

			public DataSet(Model model)
				: base(model) {

			}

			/// <summary>
			/// Items built from a row take the model's session, unlike the parameterless
			/// constructor.
			/// </summary>
			public DataSet(Model model, DataRow row)
				: base(model, model.Session, row) {

			}

			protected override IDbObjectCollection GetParentList() {
				return Model.DataSets;
			}

			protected override void InitializeFields(object context) {
				base.InitializeFields(context);
				Values.Add("Query", SqlDbType.NVarChar, false, null);
			}

			protected override string IdFieldName {
				get { return "DataSetId"; }
			}

			protected override string TableName {
				get { return "MetaDataSet"; }
			}

			public string Query {
				get {
					return DbUtility.DbToString(this["Query"]);
				}
				set {
					this["Query"] = value;
				}
			}

			/// <summary>
			/// Returns null without touching the database when no query is set; otherwise the data
			/// dictionary is passed along with the query to ExecuteDataTables.
			/// </summary>
			public List<DataTable> GetData(DbSession session, IDictionary<string, object> data) {
				if (string.IsNullOrEmpty(Query)) {
					return null;
				}
				return session.ExecuteDataTables(Query, data, true);
			}
		}

		public class DataSetCollection : MetaItemCollection<DataSet> {
			private Model _model;

			/// <summary>
			/// The base gets a null parent, so the model is kept in its own field and used to build
			/// items.
			/// </summary>
			internal DataSetCollection(Model model)
				: base(null, true) {
				this._model = model;
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			public Model Model {
				get {
					return _model;
				}
			}

			public override void Refresh(DbSession session) {
				// Loads every data set sorted by Name and keys each by its DataSetId column.
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaDataSet (nolock) ORDER BY Name"))
					DoRefresh(session, table, "DataSetId");
			}

			protected override DataSet CreateItem(DbSession session, DataRow row) {
				return new DataSet(Model, row);
			}

			void CollectionAddingNew(object sender, System.ComponentModel.AddingNewEventArgs e) {
				e.NewObject = new DataSet(Model);
			}

			/// <summary>
			/// Delegates to Find, so what a missing name returns is decided there.
			/// </summary>
			public DataSet this[string name] {
				get {
					return this.Find(name);
				}
			}
		}
	}
}
