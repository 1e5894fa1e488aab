/*
 * A Page is a row of MetaPage with a title formula, a master flag, an optional master page and a
 * placeholder name. Its elements live in a PageElementCollection that is created and loaded the
 * first time Elements is read. GetElement, GetElementList and GetElementDictionary all go through
 * Elements, so any of them can trigger that first load. MasterPage resolves the stored id to a
 * Page from the model and keeps the object in the slot.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

namespace TelnoTia.Db.Meta {

	public partial class Model {

		public class Page : MetaItem {
			private PageElementCollection _elements;

			public Page(Model model)
				: base(model) {

			}

			public Page(Model model, Guid id)
				: base(model, null, id) {

			}

			public Page(Model model, DataRow row)
				: base(model, null, row) {

			}

			protected override IDbObjectCollection GetParentList() {
				return Model.Pages;
			}

			protected override void InitializeFields(object context) {
				base.InitializeFields(context);
				Values.Add("TitleFormula", SqlDbType.NVarChar, false, null);
				Values.Add("IsMaster", SqlDbType.Bit, false, null);
				Values.Add("MasterPageId", SqlDbType.UniqueIdentifier, false, null);
				Values.Add("PlaceholderName", SqlDbType.NVarChar, false, null);

				// New pages start as ordinary pages, not master pages.
				this["IsMaster"] = false;
			}

			public PageElement GetElement(Guid id) {
				// Scans the whole element list; returns null when no element has this id, and
				// SingleOrDefault throws if two elements share it.
				return this.Elements.Where(i => i.Id == id).SingleOrDefault();
			}

			public List<PageElement> GetElementList() {
				return this.Elements.ToList();
			}

			public Dictionary<Guid, PageElement> GetElementDictionary() {
				// ToDictionary throws ArgumentException if two elements share an Id.
				return this.Elements.ToDictionary(i => i.Id);
			}

			protected override string IdFieldName {
				get { return "PageId"; }
			}

			protected override string TableName {
				get { return "MetaPage"; }
			}

			[OwnedItems]
			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public PageElementCollection Elements {
				get {
					// On first access the collection is created, registered with OwnedItems, and
					// loaded from the database only for pages already saved; a new page starts
					// with an empty list.
					if (_elements == null) {
						_elements = new PageElementCollection(this);
						OwnedItems.Add(_elements);
						if (!IsNew) {
							_elements.Refresh(Session);
						}
					}
					return _elements;
				}
			}
			public string PlaceholderName {
				get {
					return DbUtility.DbToString(this["PlaceholderName"]);
				}
				set {
					this["PlaceholderName"] = value;
				}
			}
			public bool IsMaster {
				get {
					return DbUtility.DbToBoolean(this["IsMaster"]);
				}
				set {
					this["IsMaster"] = value;
				}
			}
			public string TitleFormula {
				get {
					return DbUtility.DbToString(this["TitleFormula"]);
				}
				set {
					this["TitleFormula"] = value;
				}
			}
			public Page MasterPage {
				get {
					object container = this["MasterPageId"];
					if (container == null || container is DBNull) {
						return null;
					}
					if (container is Page) {
						return container as Page;
					}
					if (Guid.Empty == (Guid)container) {
						return null;
					}
					Page page = null;
					// Unlike the Entity lookups of other items, this checks ContainsKey first, so
					// an id missing from Model.Pages yields null; that null is then written over
					// the Guid, so later reads return null through the first branch.
					if (Model.Pages.ContainsKey((Guid)container)) {
						page = Model.Pages.Items[(Guid)container];
					}
					LockUpdate();
					try {
						this["MasterPageId"] = page;
					}
					finally {
						UnlockUpdate();
					}
					return page;
				}
				set {
					this["MasterPageId"] = value;
				}
			}
		}
	}
}
