/*
 * Describes a stored list view. A MetaView row holds the query, owning entity, display flags and
 * an optional edit form, and owns lazily loaded columns, groups and filters. ViewCollection loads
 * every view of a model ordered by name, and ViewColumnCollection loads one view's MetaViewColumn
 * rows ordered by Position. Each ViewColumn is a MetaProperty whose display width can fall back to
 * the matching entity field. Through IType a view exposes its columns as properties, and DoDelete
 * removes rows and meta items pointing at the view first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace TelnoTia.Db.Meta {
	public partial class Model {
		public partial class View {
			/// <summary>
			/// Columns, Groups and Filters share one pattern: the collection is built on first
			/// read, registered in OwnedItems, then filled from the view's Session. The first
			/// access therefore queries the database, and later reads return the same instance.
			/// </summary>
			private ViewColumnCollection _columns;

			[DisplayName("Колонки")]
			[Description("Список колонок")]
			[OwnedItems]
			public ViewColumnCollection Columns {
				get {
					if (_columns == null) {
						_columns = new ViewColumnCollection(this);
						OwnedItems.Add(_columns);
						_columns.Refresh(Session);
					}
					return _columns;
				}
			}

			private ViewGroupCollection _groups;
	        [DisplayName("Группировка")]
	        [Description("Группировка")]
	        [OwnedItems]
	        public ViewGroupCollection Groups
	        {
	            get
	            {
	                if (_groups == null)
	                {
	                    _groups = new ViewGroupCollection(this);
	                    OwnedItems.Add(_groups);
	                    _groups.Refresh(Session);
	                }
	                return _groups;
	            }
	        }

			private ViewFilterCollection _filters;
	        [DisplayName("Фильтры")]
	        [Description("Фильтры")]
	        [OwnedItems]
	        public ViewFilterCollection Filters
	        {
	            get
	            {
	                if (_filters == null)
	                {
	                    _filters = new ViewFilterCollection(this);
	                    OwnedItems.Add(_filters);
	                    _filters.Refresh(Session);
	                }
	                return _filters;
	            }
	        }

	        [DisplayName("Сущность")]
	        [Description("Сущность")]
	        public Entity Entity
	        {
	            get
	            {
	                // EntityId may hold null, DBNull, a Guid or an already resolved Entity, and
	                // Guid.Empty means no entity. A non-empty Guid is looked up in Model.Entities,
	                // and the Entity object is written back into the field so later reads return
	                // it directly.
	                object value = this["EntityId"];
	                if (value == null || value is DBNull) return null;
	                if (value is Entity) return (Entity)value;
	                if (Guid.Empty == (Guid)value) return null;
	                var entity = Model.Entities.Items[(Guid)value];
	                // The write-back is bracketed by LockUpdate and UnlockUpdate, with the unlock
	                // in finally so a failing write cannot leave the view locked.
	                LockUpdate();
	                try
	                {
	                    this["EntityId"] = entity;
	                }
	                finally
	                {
	                    UnlockUpdate();
	                }
	                return entity;
	            }
	            set
	            {
	                this["EntityId"] = value;
	            }
            }

	        [DisplayName("Запрос")]
	        [Description("Запрос возвращающий данные представления")]
	        public string Query
	        {
	            get
	            {
	                return DbUtility.DbToString(this["Query"]);
	            }
	            set
	            {
	                this["Query"] = value;
	            }
	        }

	        [DisplayName("Показывать")]
	        [Description("Показывать пользователю в списке представлений")]
			public bool IsVisible
	        {
	            get
	            {
	                return DbUtility.DbToBoolean(this["IsVisible"]);
	            }
	            set
	            {
	                this["IsVisible"] = value;
	            }
            }

            public bool IsInitiallyCollapsed
            {
                get
                {
                    return DbUtility.DbToBoolean(this["IsInitiallyCollapsed"]);
                }
                set
                {
                    this["IsInitiallyCollapsed"] = value;
                }
            }

			[DisplayName("Широкие строки")]
			[Description("Выравнивать высоту строк исходя из содержимого.")]
			public bool IsWideString {
				get {
                    return DbUtility.DbToBoolean(this["IsWideString"]);
                }
                set {
                    this["IsWideString"] = value;
                }
			}

	        [DisplayName("Видимость расширенных фильтров")]
	        [Description("Выравнивать высоту строк исходя из содержимого.")]
	        public bool IsExtFilterVisible {
	        	get {
	               return DbUtility.DbToBoolean(this["IsExtFilterVisible"]);
	            }
	            set {
	                this["IsExtFilterVisible"] = value;
	            }
	        }

	        [DisplayName("Позиция")]
	        [Description("Позиция представления в меню")]
			[Category("Отображение")]
	        public int Position
	        {
	            get
	            {
	                return DbUtility.DbToInt(this["Position"]);
	            }
	            set
	            {
	                this["Position"] = value;
	            }
	        }

			[DisplayName("Предварительная функция представления")]
	        [Description("Функция JS, вызываемая для изменения дефолтных установок представления перед показом")]
			[Category("Отображение")]
	        public string PreprocessFunction
	        {
	            get
	            {
	                return DbUtility.DbToString(this["PreprocessFunction"]);
	            }
	            set
	            {
	                this["PreprocessFunction"] = value;
	            }
	        }

			[Browsable(false)]
			[DisplayName("Сущность")]
	        [Description("Сущность")]
	        public Form EditForm
	        {
	            get
	            {
	            	// EditFormId was registered with version 3.13, so each access first goes
	            	// through AssertFieldVersion. After that check the getter resolves and caches
	            	// the Form exactly as Entity does with EntityId.
	            	AssertFieldVersion("EditFormId");
	                object value = this["EditFormId"];
	                if (value == null || value is DBNull) return null;
	                if (value is Form) return (Form)value;
	                if (Guid.Empty == (Guid)value) return null;
	                var form = Model.Forms.Items[(Guid)value];
	                LockUpdate();
	                try
	                {
	                    this["EditFormId"] = form;
	                }
	                finally
	                {
	                    UnlockUpdate();
	                }
	                return form;
	            }
	            set
	            {
	            	AssertFieldVersion("EditFormId");
	                this["EditFormId"] = value;
	            }
            }
		}

		public class ViewCollection : MetaItemCollection<View> {
			private readonly Model _model;

			/// <summary>
			/// The collection has no parent object, so the owning Model is kept in its own field
			/// and passed to every View it creates.
			/// </summary>
			public ViewCollection(Model model) : base(null, true) {
				_model = model;
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			private void CollectionAddingNew(object sender, AddingNewEventArgs e) {
				e.NewObject = new View(this.Model);
			}

			public Model Model {
				get {
					return _model;
				}
			}

			public override void Refresh(DbSession session) {
                // Loads all MetaView rows ordered by Name and hands them to DoRefresh keyed by
                // ViewId.
                using (var table = session.ExecuteDataTable("SELECT * FROM MetaView (nolock) ORDER BY Name")) {
					DoRefresh(session, table, "ViewId");
				}
			}

			protected override View CreateItem(DbSession session, DataRow row) {
				return new View(this.Model, row);
			}

            public void SortByPosition()
            {
                // Sorts the list in place by Position ascending, with the property looked up by
                // name through the type descriptor.
                var prop = TypeDescriptor.GetProperties(typeof(View)).Find("Position", false);
                ApplySortCore(prop, ListSortDirection.Ascending);
            }
        }

		public class ViewColumn : MetaProperty {
			public ViewColumn(View view) : base(view) {
			}

			public ViewColumn(View view, Guid id) : base(view, null, id) {
			}

			public ViewColumn(View view, DataRow row) : base(view, null, row) {
			}

			[Browsable(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public View View { get; private set; }

			public override Model Model {
				get {
					return View.Model;
				}
			}

			protected override IDbObjectCollection GetParentList() {
				return View.Columns;
			}

			public override IType TypeInfo { get { return View; } }

			/// <summary>
			/// View is set from the context before base initialization, and ViewId stores the
			/// view's Guid. EditField is the one column here registered with version 3.13.
			/// </summary>
			protected override void InitializeFields(Object context) {
				View = (View)context;
				base.InitializeFields(context);
				Values.Add("ViewId", SqlDbType.UniqueIdentifier, false);
				Values.Add("Expression", SqlDbType.NVarChar, false);
				Values.Add("Url", SqlDbType.NVarChar, false);
				Values.Add("FontFamily", SqlDbType.NVarChar, false);
				Values.Add("FontSize", SqlDbType.NVarChar, false);
				Values.Add("Color", SqlDbType.NVarChar, false);
				Values.Add("Align", SqlDbType.NVarChar, false);
				Values.Add("HtmlClass", SqlDbType.NVarChar, false);
				Values.Add("EditField", SqlDbType.NVarChar, false, new Version(3,13));
				this["ViewId"] = View.Id;
			}

			protected override string IdFieldName {
				get { return "ViewColumnId"; }
			}

			protected override string TableName {
				get { return "MetaViewColumn"; }
			}

			public override int GetDisplayWidth() {
				// A column with DisplayWidth 0 borrows the width of the entity field with the same
				// Name, searching inherited fields too. For example, column Amount with width 0
				// and an entity field Amount of width 120 returns 120. Otherwise, or when the view
				// has no entity or no such field, the base calculation is used.
				if (DisplayWidth == 0 && View.Entity != null && View.Entity.FindField(Name, true) != null) {
                    return View.Entity.FindField(Name, true).GetDisplayWidth();
                }
				return base.GetDisplayWidth();
			}

			public override String GetPropertyName() {
				// Columns are addressed by their Name as the property name.
				return Name;
			}

			public String Url {
				get {
					return DbUtility.DbToString(this["Url"]);
				}
				set {
					this["Url"] = value;
				}
			}

			public String Expression {
				get {
					return DbUtility.DbToString(this["Expression"]);
				}
				set {
					this["Expression"] = value;
				}
			}

			public String FontFamily {
				get {
					return DbUtility.DbToString(this["FontFamily"]);
				}
				set {
					this["FontFamily"] = value;
				}
			}

			public String FontSize {
				get {
					return DbUtility.DbToString(this["FontSize"]);
				}
				set {
					this["FontSize"] = value;
				}
			}

			public String Color {
				get {
					return DbUtility.DbToString(this["Color"]);
				}
				set {
					this["Color"] = value;
				}
			}

			public String Align {
				get {
					return DbUtility.DbToString(this["Align"]);
				}
				set {
					this["Align"] = value;
				}
			}

			public String HtmlClass {
				get {
					return DbUtility.DbToString(this["HtmlClass"]);
				}
				set {
					this["HtmlClass"] = value;
				}
			}

			public String EditField {
				get {
					// Every read and write of EditField goes through AssertFieldVersion first.
					AssertFieldVersion("EditField");
					return DbUtility.DbToString(this["EditField"]);
				}
				set {
					AssertFieldVersion("EditField");
					this["EditField"] = value;
				}
			}

			[Browsable(true)]
			public String EditFieldVersionProxy {
				get {
					if(CheckFieldNameVersion("EditField")) {
						return DbUtility.DbToString(this["EditField"]);
					}
					return null;
				}
				set {
					if(CheckFieldNameVersion("EditField")) {
						this["EditField"] = value;
					}
				}
			}
		}

		public class ViewColumnCollection : MetaItemCollection<ViewColumn> {
			public ViewColumnCollection(View view) : base(view, true) {
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			private void CollectionAddingNew(object sender, AddingNewEventArgs e) {
				e.NewObject = new ViewColumn(View);
			}

			public View View {
				get {
					return (View)Parent;
				}
			}

			/// <summary>
			/// Returns the first column whose Name matches ignoring case, or null;
			/// IType.GetProperty relies on it.
			/// </summary>
			public ViewColumn FindField(String fieldName) {
				foreach (ViewColumn field in this) {
					if (String.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase)) {
						return field;
					}
				}
				return null;
			}

			public override void Refresh(DbSession session) {
                // Only this view's columns are read, in Position order, and matched to items by
                // ViewColumnId.
                using (var table = session.ExecuteDataTable("SELECT * FROM MetaViewColumn (nolock) WHERE ViewId = @ViewId ORDER BY Position",
                    new SqlParam("ViewId", View.Id))) {
                    DoRefresh(session, table, "ViewColumnId");
				}
			}

			protected override ViewColumn CreateItem(DbSession session, DataRow row) {
				return new ViewColumn(View, row);
			}
		}

		public partial class View : MetaItem, IType {
			public View(Model model) : base(model) {
			}

			public View(Model model, Guid id) : base(model, null, id) {
			}

			public View(Model model, DataRow row) : base(model, null, row) {
			}

	        protected override IDbObjectCollection GetParentList()
	        {
	            return this.Model.Views;
	        }

            protected override void InitializeFields(Object context) {
				base.InitializeFields(context);

				Values.Add("Query", SqlDbType.NVarChar, false);
				Values.Add("EntityId", SqlDbType.UniqueIdentifier, false);
				Values.Add("IsVisible", SqlDbType.Bit, false);
                Values.Add("IsInitiallyCollapsed", SqlDbType.Bit, false);
				Values.Add("Position", SqlDbType.Int, false);
				Values.Add("PreprocessFunction", SqlDbType.NVarChar, false);
				Values.Add("IsWideString", SqlDbType.Bit, false);
				Values.Add("IsExtFilterVisible", SqlDbType.Bit, false);
				Values.Add("EditFormId", SqlDbType.UniqueIdentifier, false, new Version(3, 13));

				// New views default to visible, not initially collapsed, not wide-string and with
				// extended filters hidden.
				this["IsVisible"] = true;
                this["IsInitiallyCollapsed"] = false;
				this["IsWideString"] = false;
				this["IsExtFilterVisible"] = false;
			}

			protected override String IdFieldName {
				get { return "ViewId"; }
			}

			protected override String TableName {
				get { return "MetaView"; }
			}

			protected override void DoDelete(DbSession session) {
				// GroupAllowedView rows are matched by this view's Id and ViewSample rows by its
				// Name, so both parameters are sent.
				var sql =
@"delete from GroupAllowedView where AllowedViewId = @ViewId
;

delete from ViewSample where viewName = @viewName
;
";
				session.ExecuteNonQuery(sql, new SqlParam("ViewId", Id), new SqlParam("viewName", Name));

				// Form and page elements showing this view are collected with ToList before any
				// Delete call, so each loop works on a fixed copy of the matches.
				foreach(var form in Model.Forms) {
					foreach(var fe in form.Elements.Where( i => i.View != null && i.View.Id == Id).ToList()) {
						fe.Delete();
					}
				}
				foreach(var page in Model.Pages) {
					foreach(var pe in page.Elements.Where( i => i.View != null && i.View.Id == Id).ToList()) {
						pe.Delete();
					}
				}
				// Entity fields whose PicklistViewId equals this view's Id are deleted as well,
				// and all of this happens before base.DoDelete.
				foreach(var entity in Model.Entities) {
					foreach(var c in entity.Fields.Where( i => i.PicklistViewId == Id)) {
						c.Delete();
					}
				}

				base.DoDelete(session);
			}

			public DataTable Select(DbSession session, IDictionary<String, Object> context) {
				// Returns null without running anything when no query is stored. Otherwise the
				// query text runs with the caller's context dictionary.
				if (String.IsNullOrEmpty(Query)) {
					return null;
				}
				return session.ExecuteDataTable(Query, context, true);
			}

			/// <summary>
			/// Reading Columns here loads the columns on first use; the result is a new list
			/// holding the same column objects.
			/// </summary>
			IList<MetaProperty> IType.GetProperties() {
				var properties = new List<MetaProperty>();
				foreach(var col in Columns) {
					properties.Add(col);
				}
				return properties;
			}

			MetaProperty IType.GetProperty(String name) {
				return Columns.FindField(name);
			}

			Entity IType.GetEntity() {
				return  Entity;
			}
		}
    }
}
