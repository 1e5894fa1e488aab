/*
 * Keeps a form element in a tree. Each element sits either directly in its form's element list or
 * in another element's list. Once the element is initialized, the Parent setter moves it between
 * those lists. GetParentList picks the same list by the same rule, and Model and TypeInfo both
 * resolve through the owning Form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace TelnoTia.Db.Meta {
	public partial class Model {
		public partial class FormElement : MetaProperty {
			public Boolean Active;

			private FormElement _parent;

			[Browsable(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public FormElement Parent {
				get {
					return _parent;
				}
				set {
					// Assigning the current parent again does nothing, so the element is never
					// removed from and re-added to the same list.
					if (_parent != value) {
						// Before initialization only the field changes; list membership and the
						// ParentId value are left untouched.
						if (IsInitialized && _parent != null) {
							_parent.Elements.Remove(this);
						}
						else if (IsInitialized && Form != null) {
							Form.Elements.Remove(this);
						}
						_parent = value;
						if (IsInitialized) {
							if (_parent != null) {
								_parent.Elements.Add(this);
							}
							else {
								Form.Elements.Add(this);
							}
							// ParentId receives the parent FormElement object itself, or null for
							// a top-level element, not its Id.
							this["ParentId"] = value;
						}
					}
				}
        	}

			private FormElementCollection _elements;

			private FormEventBindingCollection _events;

			private FormElementAttributeCollection _attributes;

			public FormElement(Form form) : base(form) {
			}

			public FormElement(FormElement parent) : base(parent) {
			}

			public FormElement(Form form, Guid id) : base(form, null, id) {
			}

			public FormElement(FormElement parent, Guid id) : base(parent, null, id) {
			}

			public FormElement(Form form, DataRow row) : base(form, null, row) {
			}

			public FormElement(FormElement parent, DataRow row) : base(parent, null, row) {
			}

			[Browsable(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public Form Form { get; private set; }

			public override Model Model {
				get {
					return Form.Model;
				}
			}

			protected override IDbObjectCollection GetParentList() {
				if (Parent != null) {
					return Parent.Elements;
				}
				return Form.Elements;
			}

			public override IType TypeInfo { get { return Form; } }
		}
    }
}
