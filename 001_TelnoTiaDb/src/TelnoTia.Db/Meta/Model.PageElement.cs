/*
 * PageElement is one element of a page layout stored in MetaPageElement. All elements of a page
 * sit in one flat PageElementCollection owned by the Page; nesting comes only from ParentId, and
 * each element's Elements property filters that flat list for its children. Getters for the
 * parent, view and typical element turn stored Guids into objects from the page or the model, and
 * some write the object back into the slot. GetDataSource builds a picklist from a view or a
 * query. The collection loads a page's elements by PageId in Position order and gives each new
 * element the next free position below 1000.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using TelnoTia.Db.Scripting;

namespace TelnoTia.Db.Meta {
	public partial class Model {

		public class PageElement : MetaItem {
			/// <summary>
			/// Holds the parent once it is resolved, so the ParentId lookup is not repeated.
			/// </summary>
			private PageElement _parent;
			private PageElementCollection _elements;
			/// <summary>
			/// A plain field, outside the registered Values columns.
			/// </summary>
			public bool Active;

			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public Page Page {
				get;
				private set;
			}
			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public PageElement Parent {
				get {
					// Looks up the parent only while the ParentId slot holds a Guid; if the lookup
					// finds nothing, _parent stays null and the lookup runs again on the next
					// read.
					if (_parent == null && this["ParentId"] is Guid)
						_parent = Page.GetElement((Guid)this["ParentId"]);
					return _parent;
				}
				set {
					// Once the item is initialized, a change of parent removes the element from
					// the page's flat list, re-adds it and records the new parent in ParentId;
					// before initialization only _parent is set.
					if (_parent != value) {
						if (IsInitialized && this.Page != null) {
							this.Page.Elements.Remove(this);
						}
						_parent = value;
						if (IsInitialized) {
							this.Page.Elements.Add(this);
							this["ParentId"] = value;
						}
					}
				}
			}

			public override Model Model {
				get {
					// Page must be set before Model is read; InitializeFields sets Page before
					// calling base.InitializeFields.
					return Page.Model;
				}
			}

			public PageElement(Page page)
				: base(page) {
			}

			public PageElement(PageElement parent)
				: base(parent) {
			}

			public PageElement(Page page, Guid id)
				: base(page, null, id) {

			}

			public PageElement(PageElement parent, Guid id)
				: base(parent, null, id) {

			}

			public PageElement(Page page, DataRow row)
				: base(page, null, row) {

			}

			public PageElement(PageElement parent, DataRow row)
				: base(parent, null, row) {

			}

			protected override IDbObjectCollection GetParentList() {
				return Page.Elements;
			}

			protected override void InitializeFields(object context) {
				// The context is either the parent element, whose Page is taken, or the page
				// itself; any other type makes the cast to Page throw InvalidCastException.
				if (context is PageElement) {
					Parent = (PageElement)context;
					Page = Parent.Page;
				} else {
					Page = (Page)context;
				}
				base.InitializeFields(context);
				Values.Add("PageId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("ParentId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("ElementType", SqlDbType.Int, false, null);
				Values.Add("IsTemplate", SqlDbType.Bit, false, null);
				Values.Add("Popover", SqlDbType.NVarChar, false, null);
				Values.Add("IsAccessManaged", SqlDbType.Bit, false, null);
				Values.Add("ContainerStyle", SqlDbType.Int, false, null);
				Values.Add("InputType", SqlDbType.Int, false, null);
				Values.Add("Tag", SqlDbType.NVarChar, false, null);
				Values.Add("Content", SqlDbType.NVarChar, false, null);
				Values.Add("ViewId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("IsShowHyperlink", SqlDbType.Bit, false, null);
				Values.Add("Position", SqlDbType.Int, false, null);
				Values.Add("PicklistSource", SqlDbType.Int, false, null);
				Values.Add("PicklistQuery", SqlDbType.NVarChar, false, null);
				Values.Add("PicklistViewId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("PicklistValueField", SqlDbType.NVarChar, false, null);
				Values.Add("PicklistNameField", SqlDbType.NVarChar, false, null);
				Values.Add("IsTypical", SqlDbType.Bit, false, null);
				Values.Add("TypicalElementId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("IsVisible", SqlDbType.Bit, false, null);
				Values.Add("IsUserWidget", SqlDbType.Bit, false, null);

				// The slots get the Page and parent objects, not their Guids; ParentId is null for
				// a top-level element.
				this["PageId"] = Page;
				this["ParentId"] = Parent;
				// Defaults for a new element: inline type, automatic input, tab container, no
				// picklist source, visible, and every other flag false. Position is not set here;
				// the collection's AddingNew sets it.
				this["ElementType"] = (int)FormElementType.Inline;
				this["InputType"] = (int)InputType.Auto;
				this["ContainerStyle"] = (int)ContainerStyle.Tab;
				this["IsTemplate"] = false;
				this["IsAccessManaged"] = false;
				this["IsShowHyperlink"] = false;
				this["PicklistSource"] = (int)PicklistSource.None;
				this["IsTypical"] = false;
				this["IsVisible"] = true;
				this["IsUserWidget"] = false;
			}

			protected override string IdFieldName {
				get { return "PageElementId"; }
			}

			protected override string TableName {
				get { return "MetaPageElement"; }
			}

			/// <summary>
			/// Overridden with an empty body, so the base class's after-load step is not run for
			/// page elements.
			/// </summary>
			protected override void DoAfterLoad() {
			}

			/// <summary>
			/// Scans every element of the page on each call and compares Parent by reference, which
			/// may itself run the parent lookup for each element.
			/// </summary>
			public IEnumerable<PageElement> Elements { get { return Page.Elements.Where(i => i.Parent == this); } }

			[DisplayName("Позиция в списке")]
			public int Position {
				get {
					return DbUtility.DbToInt(this["Position"]);
				}
				set {
					this["Position"] = value;
				}
			}

			[DisplayName("Источник списка")]
			public PicklistSource PicklistSource {
				get {
					return (PicklistSource)DbUtility.DbToInt(this["PicklistSource"]);
				}
				set {
					this["PicklistSource"] = (int)value;
				}
			}

			[DisplayName("Запрос выбора")]
			public string PicklistQuery {
				get {
					return DbUtility.DbToString(this["PicklistQuery"]);
				}
				set {
					this["PicklistQuery"] = value;
				}
			}

			public View PicklistView {
				// Unlike View, this casts the slot to Guid and does not cache the found View; the
				// setter always stores an Id or DBNull, never the object. An id missing from
				// Model.Views yields null.
				get {
					View view;
					object container = this["PicklistViewId"];
					if (container == null || container is DBNull) {
						return null;
					}
					if (Model.Views.TryGetValue((Guid)container, out view)) {
						return view;
					}
					return null;
				}
				set {
					if (value == null) {
						this["PicklistViewId"] = DBNull.Value;
						return;
					}
					this["PicklistViewId"] = value.Id;
				}
			}

			public Guid PicklistViewId {
				get {
					object container = this["PicklistViewId"];
					if (container == null || container is DBNull) {
						return Guid.Empty;
					}
					return (Guid)container;
				}
				set {
					// Guid.Empty is stored as DBNull, and DBNull reads back as Guid.Empty, so the
					// two mean the same thing.
					if (value.Equals(Guid.Empty)) {
						this["PicklistViewId"] = DBNull.Value;
						return;
					}
					this["PicklistViewId"] = value;
				}
			}

			[DisplayName("Поле значения")]
			public string PicklistValueField {
				get {
					return DbUtility.DbToString(this["PicklistValueField"]);
				}
				set {
					this["PicklistValueField"] = value;
				}
			}

			[DisplayName("Поле названия")]
			public string PicklistNameField {
				get {
					return DbUtility.DbToString(this["PicklistNameField"]);
				}
				set {
					this["PicklistNameField"] = value;
				}
			}

			public FormElementType Type {
				// The property Type reads and writes the ElementType column.
				get {
					return (FormElementType)DbUtility.DbToInt(this["ElementType"]);
				}
				set {
					this["ElementType"] = (int)value;
				}
			}
			public InputType InputType {
				get {
					return (InputType)DbUtility.DbToInt(this["InputType"]);
				}
				set {
					this["InputType"] = (int)value;
				}
			}
			public ContainerStyle ContainerStyle {
				get {
					return (ContainerStyle)DbUtility.DbToInt(this["ContainerStyle"]);
				}
				set {
					this["ContainerStyle"] = (int)value;
				}
			}
			public bool IsAccessManaged {
				get {
					return DbUtility.DbToBoolean(this["IsAccessManaged"]);
				}
				set {
					this["IsAccessManaged"] = value;
				}
			}

			[DisplayName("Шаблон")]
			[Description("Содержимое содержит шаблоны для подстановки")]
			public bool IsTemplate {
				get {
					return DbUtility.DbToBoolean(this["IsTemplate"]);
				}
				set {
					this["IsTemplate"] = value;
				}
			}
			public string Tag {
				get {
					return DbUtility.DbToString(this["Tag"]);
				}
				set {
					this["Tag"] = value;
				}
			}
			public string Content {
				get {
					return DbUtility.DbToString(this["Content"]);
				}
				set {
					this["Content"] = value;
				}
			}
			public string CultureContent {
				get {
					// Computed from Content on each read and never stored.
					return MultiLanguageUtils.ReplaceSubstring(Content);
				}
			}
			public string Popover {
				get {
					return DbUtility.DbToString(this["Popover"]);
				}
				set {
					this["Popover"] = value;
				}
			}
			public bool IsTypical {
				get {
					return DbUtility.DbToBoolean(this["IsTypical"]);
				}
				set {
					this["IsTypical"] = value;
				}
			}
			public bool IsVisible {
				get {
					return DbUtility.DbToBoolean(this["IsVisible"]);
				}
				set {
					this["IsVisible"] = value;
				}
			}
			public bool IsUserWidget {
				get {
					return DbUtility.DbToBoolean(this["IsUserWidget"]);
				}
				set {
					this["IsUserWidget"] = value;
				}
			}
			public PageElement TypicalElement {
				get {
					object container = this["TypicalElementId"];
					if (container == null || container is DBNull) {
						return null;
					}
					if (container is PageElement) {
						return (PageElement)container;
					}
					if (Guid.Empty == (Guid)container) {
						return null;
					}
					PageElement element = null;
					// Resolves from Model.TypicalPageElements, not from the page's own elements;
					// an unknown id yields null, and that null replaces the Guid in the slot.
					if (Model.TypicalPageElements.ContainsKey((Guid)container)) {
						element = Model.TypicalPageElements.Items[(Guid)container];
					}
					LockUpdate();
					try {
						this["TypicalElementId"] = element;
					}
					finally {
						UnlockUpdate();
					}
					return element;
				}
				set {
					this["TypicalElementId"] = value;
				}
			}
			public View View {
				get {
					object container = this["ViewId"];
					if (container == null || container is DBNull) {
						return null;
					}
					if (container is View) {
						return (View)container;
					}
					if (Guid.Empty == (Guid)container) {
						return null;
					}
					View view = null;
					// An unknown id yields null, and that null is written over the Guid, so later
					// reads return null through the first branch.
					if (Model.Views.ContainsKey((Guid)container)) {
						view = Model.Views.Items[(Guid)container];
					}
					LockUpdate();
					try {
						this["ViewId"] = view;
					}
					finally {
						UnlockUpdate();
					}
					return view;
				}
				set {
					this["ViewId"] = value;
				}
			}
			/// <summary>
			/// The property name is spelled IsShowHypelink, but it maps to the IsShowHyperlink
			/// column.
			/// </summary>
			public bool IsShowHypelink {
				get {
					return DbUtility.DbToBoolean(this["IsShowHyperlink"]);
				}
				set {
					this["IsShowHyperlink"] = value;
				}
			}

			public virtual DataTable GetDataSource(DbSession session, IDictionary<string, object> context) {
				string sql = "";
				// Adds this element's Id to the caller's dictionary when no PageElementId is
				// given, so the caller's dictionary is changed and the query can use it as a
				// parameter.
				if (!context.ContainsKey("PageElementId")) {
					context["PageElementId"] = Id;
				}

				// The Items source builds no SQL, so it ends with null.
				if (PicklistSource == PicklistSource.Items) {
				} else if (PicklistSource == PicklistSource.View) {
					View view = PicklistView;
					// When the view cannot be resolved, sql stays empty and the method returns
					// null.
					if (view != null) {
						return view.Select(session, context);
					}
				} else if (PicklistSource == PicklistSource.Query || PicklistSource == PicklistSource.Auto) {
					// With both a query and a view, the text before the first "order by" in the
					// view's query (case-insensitive) is put in place of {view} as a derived
					// table. Example: a view query "SELECT a FROM X ORDER BY a" and a picklist
					// query "SELECT a FROM {view}" give "SELECT a FROM (SELECT a FROM X ) t". An
					// "order by" at index 0 is not cut.
					if (!string.IsNullOrEmpty(PicklistQuery) && PicklistView != null) {
						sql = PicklistQuery;
						string baseQuery = PicklistView.Query;
						int orderByIndex = baseQuery.IndexOf("order by", StringComparison.InvariantCultureIgnoreCase);
						if (orderByIndex > 0)
							baseQuery = baseQuery.Substring(0, orderByIndex);
						sql = sql.Replace("{view}", "(" + baseQuery + ") t");
					} else if (!string.IsNullOrEmpty(PicklistQuery)) {
						sql = PicklistQuery;
					}
				}
				// Runs the query with the context entries as its parameters; null when no SQL was
				// built.
				if (!string.IsNullOrEmpty(sql)) {
					return session.ExecuteDataTable(sql, context, true);
				}
				return null;
			}

		}

		/// <summary>
		/// Holds all elements of one page, whose parent may be the Page or a PageElement; Page
		/// resolves through either. Sort orders the list by Position, and AddingNew numbers each
		/// new element after the existing ones.
		/// </summary>
		public class PageElementCollection : MetaItemCollection<PageElement> {

			public PageElementCollection(Page page)
				: base(page, true) {
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			public void Sort() {
				// Finds the Position property descriptor by name and sorts ascending through
				// ApplySortCore.
				PropertyDescriptor pd = TypeDescriptor.GetProperties(typeof(PageElement)).Find("Position", false);
				ApplySortCore(pd, ListSortDirection.Ascending);
			}

			void CollectionAddingNew(object sender, AddingNewEventArgs e) {
				// A new element is built for the same parent as the collection, either a parent
				// element or the page.
				if (Parent is PageElement) {
					e.NewObject = new PageElement((PageElement)Parent);
				}
				else {
					e.NewObject = new PageElement((Page)Parent);
				}
				if (Count > 0) {
					// The new Position is one more than the highest existing position below 1000,
					// and 1 if there is none. Example: positions 1, 3 and 1005 give 4; an empty
					// list or one holding only positions of 1000 and above gives 1.
					int position = 1;
					foreach (PageElement i in this) {
						if (i.Position >= position && i.Position < 1000) position = i.Position + 1;
					}
					((PageElement)e.NewObject).Position = position;

				} else
					((PageElement)e.NewObject).Position = 1;
			}

			public Page Page {
				get {
					return (Parent is PageElement) ? ((PageElement)Parent).Page : (Page)Parent;
				}
			}

			public override void Refresh(DbSession session) {
				// Loads all elements of the page in Position order, keyed by PageElementId; the
				// filter uses Page.Id even when the collection's parent is an element.
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaPageElement (nolock) WHERE PageId = @PageId ORDER BY Position", new SqlParam("PageId", Page.Id)))
					DoRefresh(session, table, "PageElementId");
			}

			protected override PageElement CreateItem(DbSession session, DataRow row) {
				return (Parent is PageElement) ? new PageElement((PageElement)Parent, row) : new PageElement(Page, row);
			}
		}
	}
}
