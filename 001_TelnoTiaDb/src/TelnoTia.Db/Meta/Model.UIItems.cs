/*
 * Defines the metadata for form behaviour and related UI items: JavaScript libraries, form
 * handlers with their true/false actions, bindings that attach handlers to form or element events,
 * rule expressions, typical page elements and view filters. Each collection has the same shape.
 * Its constructor hooks AddingNew so that new items are built bound to the collection's parent.
 * Refresh loads a DataTable and passes it with the id column name to DoRefresh, and CreateItem
 * builds an item from a row. Each item sets its parent reference in InitializeFields before
 * calling the base, then registers its columns and defaults. Reference columns hold a Guid until
 * first read, when they are swapped for the resolved object.
 */
namespace TelnoTia.Db.Meta
{
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;
	using System.Data;

	public partial class Model
	{
		#region ================== Collection of Scripts ===================

		/// <summary>
		/// Model-level collection with a null parent, so the owning Model is kept in its own field
		/// for use in item construction.
		/// </summary>
		public class JSLibraryCollection : MetaItemCollection<JSLibrary>
		{
			#region ================== Initial operations ==================

			private Model _model;

			internal JSLibraryCollection(Model model)
				: base(null, true)
			{
				_model = model;
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			public Model Model { get { return _model; } }

			#endregion


			#region ======================== Logic =========================

			/// <summary>
			/// Loads every MetaJSLibrary row, ordered by Name, keyed on JSLibraryId.
			/// </summary>
			public override void Refresh(DbSession session)
			{
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaJSLibrary (nolock) ORDER BY Name"))
				{
					DoRefresh(session, table, "JSLibraryId");
				}
			}

			protected override JSLibrary CreateItem(DbSession session, DataRow row)
			{
				return new JSLibrary(Model, row);
			}

			private void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				e.NewObject = new JSLibrary(Model);
			}

			/// <summary>
			/// Name lookup delegates to Find.
			/// </summary>
			public JSLibrary this[string name]
			{
				get { return Find(name); }
			}

			#endregion
		}

		/// <summary>
		/// Library item whose only added column is Script, stored as NVarChar.
		/// </summary>
		public class JSLibrary : MetaItem
		{
			#region ================== Initial operations ==================

			public JSLibrary(Model model)
				: base(model)
			{
			}

			public JSLibrary(Model model, DataRow row)
				: base(model, model.Session, row)
			{
			}

			protected override IDbObjectCollection GetParentList()
			{
				return Model.JSLibraries;
			}

			protected override void InitializeFields(Object context)
			{
				base.InitializeFields(context);
				Values.Add("Script", SqlDbType.NVarChar);
			}

			protected override string IdFieldName
			{
				get { return "JSLibraryId"; }
			}

			protected override string TableName
			{
				get { return "MetaJSLibrary"; }
			}

			#endregion


			#region ============================== Values ==============================

			public string Script
			{
				get { return DbUtility.DbToString(this["Script"]); }
				set { this["Script"] = value; }
			}

			#endregion
		}

		#endregion


		#region =============== Collections of Form handlers and actions ==============

		/// <summary>
		/// Child collection of one FormHandler; Handler casts Parent back to that type.
		/// </summary>
		public class FormHandlerActionCollection : MetaObjectCollection<FormHandlerAction>
		{
			#region ================== Initial operations ==================

			public FormHandlerActionCollection(FormHandler handler)
				: base(handler, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			private void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				e.NewObject = new FormHandlerAction(Handler);
			}

			#endregion


			#region ======================== Logic =========================

			public FormHandler Handler
			{
				get { return (FormHandler)Parent; }
			}

			public override void Refresh(DbSession session)
			{
				// Rows come from the session helper for this handler; DoRefresh keys them by
				// FormHandlerActionId.
				DataTable table = session.GetFormHandlerActionsByParent(Handler, false);
				DoRefresh(session, table, "FormHandlerActionId");
			}

			protected override FormHandlerAction CreateItem(DbSession session, DataRow row)
			{
				return new FormHandlerAction(Handler, row);
			}

			#endregion
		}

		/// <summary>
		/// Describes what a handler does after its rule is evaluated: each outcome has its own
		/// action, message, script and tier, in paired True/False columns.
		/// </summary>
		public class FormHandlerAction : MetaObject
		{
			#region ================== Initial operations ==================

			public FormHandlerAction(FormHandler handler)
				: base(handler)
			{
			}

			public FormHandlerAction(FormHandler handler, Guid id)
				: base(handler, null, id)
			{
			}

			public FormHandlerAction(FormHandler handler, DataRow row)
				: base(handler, null, row)
			{
			}

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public FormHandler Handler { get; private set; }

			public override Model Model
			{
				get { return Handler.Model; }
			}

			protected override IDbObjectCollection GetParentList()
			{
				return Handler.Actions;
			}

			/// <summary>
			/// Handler is assigned before the base call so that Model and GetParentList, which both
			/// go through Handler, already work if base initialization reaches them. New actions
			/// default FormHandlerId to the handler's Id and both tiers to Client.
			/// </summary>
			protected override void InitializeFields(Object context)
			{
				Handler = (FormHandler)context;
				base.InitializeFields(context);
				Values.Add("FormHandlerId", SqlDbType.UniqueIdentifier);
				Values.Add("FormElementId", SqlDbType.UniqueIdentifier);
				Values.Add("TrueAction", SqlDbType.Int);
				Values.Add("FalseAction", SqlDbType.Int);
				Values.Add("TrueMessage", SqlDbType.NVarChar);
				Values.Add("FalseMessage", SqlDbType.NVarChar);
				Values.Add("TrueTier", SqlDbType.Int);
				Values.Add("FalseTier", SqlDbType.Int);
				Values.Add("TrueScript", SqlDbType.NVarChar);
				Values.Add("FalseScript", SqlDbType.NVarChar);
				this["FormHandlerId"] = Handler.Id;
				this["TrueTier"] = (int)Tier.Client;
				this["FalseTier"] = (int)Tier.Client;
			}

			protected override string IdFieldName
			{
				get { return "FormHandlerActionId"; }
			}

			protected override string TableName
			{
				get { return "MetaFormHandlerAction"; }
			}

			#endregion


			#region ============================== Values ==============================

			/// <summary>
			/// The stored Guid is resolved with Handler.Form.Elements.Find. Only a successful
			/// lookup replaces the Guid with the element object. On a miss, null is returned and
			/// the Guid is kept, so a later read tries again.
			/// </summary>
			public FormElement Element
			{
				get
				{
					Object val = this["FormElementId"];
					if (val == null || val is DBNull) return null;
					if (val is FormElement) return (FormElement)val;
					FormElement element = Handler.Form.Elements.Find((Guid)val, true);
					if (element != null)
					{
						LockUpdate();
						try
						{
							this["FormElementId"] = element;
						}
						finally
						{
							UnlockUpdate();
						}
					}
					return element;
				}
				set { this["FormElementId"] = value; }
			}

			/// <summary>
			/// Stored as the int value of FormAction, so the enum's numbers are what the database
			/// holds.
			/// </summary>
			public FormAction TrueAction
			{
				get { return (FormAction)DbUtility.DbToInt(this["TrueAction"]); }
				set { this["TrueAction"] = (int)value; }
			}

			public FormAction FalseAction
			{
				get { return (FormAction)DbUtility.DbToInt(this["FalseAction"]); }
				set { this["FalseAction"] = (int)value; }
			}

			public string TrueMessage
			{
				get { return DbUtility.DbToString(this["TrueMessage"]); }
				set { this["TrueMessage"] = value; }
			}

			/// <summary>
			/// The raw TrueMessage is passed through MultiLanguageUtils.ReplaceSubstring on every
			/// read; the stored value itself is unchanged.
			/// </summary>
			public string CultureTrueMessage
			{
				get { return MultiLanguageUtils.ReplaceSubstring(TrueMessage); }
			}

			public string FalseMessage
			{
				get { return DbUtility.DbToString(this["FalseMessage"]); }
				set { this["FalseMessage"] = value; }
			}

			public string CultureFalseMessage
			{
				get { return MultiLanguageUtils.ReplaceSubstring(FalseMessage); }
			}

			public string TrueScript
			{
				get { return DbUtility.DbToString(this["TrueScript"]); }
				set { this["TrueScript"] = value; }
			}

			public string CultureTrueScript
			{
				get { return MultiLanguageUtils.ReplaceSubstring(TrueScript); }
			}

			/// <summary>
			/// A stored 0 is read as Tier.Client, so a row saved with TrueTier 0 behaves like the
			/// InitializeFields default.
			/// </summary>
			public Tier TrueTier
			{
				get
				{
					if (DbUtility.DbToInt(this["TrueTier"]) == 0)
					{
						return Tier.Client;
					}

					return (Tier)DbUtility.DbToInt(this["TrueTier"]);
				}
				set { this["TrueTier"] = (int)value; }
			}

			public string FalseScript
			{
				get { return DbUtility.DbToString(this["FalseScript"]); }
				set { this["FalseScript"] = value; }
			}

			public string CultureFalseScript
			{
				get { return MultiLanguageUtils.ReplaceSubstring(FalseScript); }
			}

			/// <summary>
			/// Same rule as TrueTier: a stored 0 reads as Tier.Client.
			/// </summary>
			public Tier FalseTier
			{
				get
				{
					if (DbUtility.DbToInt(this["FalseTier"]) == 0)
					{
						return Tier.Client;
					}
					return (Tier)DbUtility.DbToInt(this["FalseTier"]);
				}
				set { this["FalseTier"] = (int)value; }
			}

			#endregion


			#region =============================== Logic ==============================

			/// <summary>
			/// Starts from the False branch's action, tier and script and swaps to the True branch
			/// when ruleResult is true. Only a Script action on Tier.Database with a non-empty
			/// script does anything here; it runs that script through Session.ExecuteNonQuery with
			/// context as parameters. For example, ruleResult true with TrueAction Script and
			/// TrueTier Database runs CultureTrueScript, while the same case with TrueTier Client
			/// does nothing.
			/// </summary>
			public void Execute(bool ruleResult, IDictionary<String, Object> context)
			{
				FormAction action = FalseAction;
				Tier tier = FalseTier;
				string script = CultureFalseScript;
				if (ruleResult)
				{
					action = TrueAction;
					tier = TrueTier;
					script = CultureTrueScript;
				}
				if (action == FormAction.Script && tier == Tier.Database && !String.IsNullOrEmpty(script))
				{
					Session.ExecuteNonQuery(script, context, false);
				}
			}

			/// <summary>
			/// Pairs each FormAction value with a display name, each value appearing once, for use
			/// as a selection list. The order here is not the enum's numeric order.
			/// </summary>
			public static readonly object[] FormActionList =
			{
				new { Id = FormAction.None, Name = "Нет действий" },
				new { Id = FormAction.ValidationError, Name = "Ошибка проверки" },
				new { Id = FormAction.Disable, Name = "Заблокировать" },
				new { Id = FormAction.Enable, Name = "Разблокировать" },
				new { Id = FormAction.Show, Name = "Показать" },
				new { Id = FormAction.Hide, Name = "Скрыть" },
				new { Id = FormAction.Required, Name = "Обязательное" },
				new { Id = FormAction.NonRequired, Name = "Необязательное" },
				new { Id = FormAction.Script, Name = "Скрипт" },
			};

			/// <summary>
			/// These numbers are persisted in TrueAction and FalseAction, so renumbering changes
			/// the meaning of stored rows.
			/// </summary>
			public enum FormAction
			{
				None = 0,
				ValidationError = 1,
				Enable = 2,
				Disable = 3,
				Show = 4,
				Hide = 5,
				Required = 6,
				NonRequired = 7,
				Script = 8,
			}

			#endregion
		}

		/// <summary>
		/// The parent is either a Form or a FormElement. Every member branches on which one it is,
		/// so form-level and element-level bindings share this class.
		/// </summary>
		public class FormEventBindingCollection : MetaObjectCollection<FormEventBinding>
		{
			#region ================== Initial operations ==================

			public FormEventBindingCollection(Form form)
				: base(form, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			public FormEventBindingCollection(FormElement parent)
				: base(parent, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			/// <summary>
			/// New bindings are created against the same kind of parent as the collection, so they
			/// get a Parent when it is an element, or none for a form.
			/// </summary>
			private void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				if (Parent is FormElement)
				{
					e.NewObject = new FormEventBinding((FormElement)Parent);
				}
				else
				{
					e.NewObject = new FormEventBinding((Form)Parent);
				}
			}

			#endregion


			#region ========================= Logic ==========================

			/// <summary>
			/// For an element-owned collection, goes up to the element's form; otherwise the parent
			/// itself is the form.
			/// </summary>
			public Form Form
			{
				get
				{
					if (Parent is FormElement)
					{
						return ((FormElement)Parent).Form;
					}
					return (Form)Parent;
				}
			}

			/// <summary>
			/// Element collections load the bindings of that element. Form collections use the
			/// form-level query. Both key on FormEventBindingId.
			/// </summary>
			public override void Refresh(DbSession session)
			{
				if (Parent is FormElement)
				{
					DataTable table = session.GetFormEventBindingsByParent((FormElement)Parent, false);
					DoRefresh(session, table, "FormEventBindingId");
				}
				else
				{
					DataTable table = session.GetFormEventBindingsByParentForm(Form, false);
					DoRefresh(session, table, "FormEventBindingId");
				}
			}

			protected override FormEventBinding CreateItem(DbSession session, DataRow row)
			{
				if (Parent is FormElement)
				{
					return new FormEventBinding((FormElement)Parent, row);
				}
				return new FormEventBinding(Form, row);
			}

			#endregion
		}

		/// <summary>
		/// Links an event name to a FormHandler by id, at form level when Parent is null or on a
		/// specific element otherwise.
		/// </summary>
		public class FormEventBinding : MetaObject
		{
			#region ================== Initial operations ==================

			public FormEventBinding(Form form)
				: base(form)
			{
			}

			public FormEventBinding(Form form, Guid id)
				: base(form, null, id)
			{
			}

			public FormEventBinding(Form form, DataRow row)
				: base(form, null, row)
			{
			}

			public FormEventBinding(FormElement element)
				: base(element)
			{
			}

			public FormEventBinding(FormElement element, Guid id)
				: base(element, null, id)
			{
			}

			public FormEventBinding(FormElement element, DataRow row)
				: base(element, null, row)
			{
			}

			/// <summary>
			/// Renders as "Event(handler)", e.g. Event "Change" with a handler shown as "Check"
			/// gives "Change(Check)". An unresolved handler gives "Change(?)", and an empty Event
			/// falls back to the base text.
			/// </summary>
			public override string ToString()
			{
				if (!String.IsNullOrEmpty(Event))
				{
					if (Handler != null)
					{
						return Event + "(" + Handler.ToString() + ")";
					}
					else
					{
						return Event + "(?)";
					}
				}
				return base.ToString();
			}

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public Form Form { get; private set; }

			/// <summary>
			/// Null means the binding belongs to the form itself rather than to an element.
			/// </summary>
			FormElement _parent;

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public FormElement Parent
			{
				get { return _parent; }
				// Once initialized, the setter removes the binding from the old owner's Events and
				// adds it to the new owner's. The owner is the element, or the form's Events when
				// the element is null. It also stores the new element in FormElementId. Removal
				// must happen before _parent is overwritten, since it uses the old value. While
				// not initialized, only the field changes.
				set
				{
					if (IsInitialized)
					{
						if (_parent != null)
						{
							_parent.Events.Remove(this);
						}
						else
						{
							Form.Events.Remove(this);
						}
					}
					_parent = value;
					if (IsInitialized)
					{
						if (_parent != null)
						{
							_parent.Events.Add(this);
						}
						else
						{
							Form.Events.Add(this);
						}
						this["FormElementId"] = value;
					}
				}
			}

			public override Model Model
			{
				get { return Form.Model; }
			}

			protected override IDbObjectCollection GetParentList()
			{
				return Form.Events;
			}

			/// <summary>
			/// An element context sets Parent and takes Form from that element; a form context sets
			/// Form only. FormId and FormElementId are stored as the objects themselves, so
			/// FormElementId is null for form-level bindings.
			/// </summary>
			protected override void InitializeFields(Object context)
			{
				if (context is FormElement)
				{
					Parent = (FormElement)context;
					Form = Parent.Form;
				}
				else
				{
					Form = (Form)context;
				}
				base.InitializeFields(context);
				Values.Add("FormId", SqlDbType.UniqueIdentifier);
				Values.Add("FormElementId", SqlDbType.UniqueIdentifier);
				Values.Add("Event", SqlDbType.NVarChar);
				Values.Add("FormHandlerId", SqlDbType.UniqueIdentifier);
				this["FormId"] = Form;
				this["FormElementId"] = Parent;
			}

			protected override string IdFieldName
			{
				get { return "FormEventBindingId"; }
			}

			protected override string TableName
			{
				get { return "MetaFormEventBinding"; }
			}

			#endregion


			#region ============================== Values ==============================

			public string Event
			{
				get { return DbUtility.DbToString(this["Event"]); }
				set { this["Event"] = value; }
			}

			/// <summary>
			/// Resolves the stored Guid through Form.Handlers.TryGetValue and caches the object in
			/// place. The setter stores only value.Id, so the next read resolves again.
			/// </summary>
			public FormHandler Handler
			{
				get
				{
					FormHandler handler;
					Object val = this["FormHandlerId"];
					if (val == null || val is DBNull) return null;
					if (val is FormHandler) return (FormHandler)val;
					if (Form.Handlers.TryGetValue((Guid)val, out handler))
					{
						LockUpdate();
						try
						{
							this["FormHandlerId"] = handler;
						}
						finally
						{
							UnlockUpdate();
						}
						return handler;
					}
					return null;
				}
				set { this["FormHandlerId"] = value.Id; }
			}

			/// <summary>
			/// Returns the handler's Guid whether the column holds a Guid or an already resolved
			/// FormHandler, or null when unset. GetBindings relies on it to compare bindings
			/// without resolving handlers.
			/// </summary>
			public Object HandlerId
			{
				get
				{
					Object val = this["FormHandlerId"];
					if (val == null || val is DBNull) return null;
					if (val is FormHandler) return ((FormHandler)val).Id;
					return DbUtility.DbToGuid(val);
				}
				set { this["FormHandlerId"] = DbUtility.DbToGuid(value); }
			}

			#endregion
		}

		#endregion


		#region ===================== Operations with Form handlers ====================

		/// <summary>
		/// Handlers of one form; rows come from session.GetFormHandlers and are keyed by
		/// FormHandlerId.
		/// </summary>
		public class FormHandlerCollection : MetaItemCollection<FormHandler>
		{
			#region ================== Initial operations ==================

			public FormHandlerCollection(Form form)
				: base(form, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			private void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				e.NewObject = new FormHandler(Form);
			}

			#endregion


			#region ======================== Logic =========================

			public Form Form
			{
				get { return (Form)Parent; }
			}

			public override void Refresh(DbSession session)
			{
				DataTable table = session.GetFormHandlers(Form, false);
				DoRefresh(session, table, "FormHandlerId");
			}

			protected override FormHandler CreateItem(DbSession session, DataRow row)
			{
				return new FormHandler(Form, row);
			}

			#endregion
		}

		/// <summary>
		/// Rule-driven handler on a form. It owns a lazily loaded action collection and is attached
		/// to events through FormEventBinding rows that point back to it.
		/// </summary>
		public class FormHandler : MetaItem
		{
			#region ================== Initial operations ==================

			public FormHandler(Form form)
				: base(form)
			{
			}

			public FormHandler(Form form, Guid id)
				: base(form, null, id)
			{
			}

			public FormHandler(Form form, DataRow row)
				: base(form, null, row)
			{
			}

			/// <summary>
			/// When the handler has neither Title nor Name but does have a rule, it displays as the
			/// rule.
			/// </summary>
			public override string ToString()
			{
				if (String.IsNullOrEmpty(Title) &&
					String.IsNullOrEmpty(Name) &&
					Rule != null)
				{
					return Rule.ToString();
				}
				return base.ToString();
			}

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public Form Form { get; private set; }

			public override Model Model
			{
				get { return Form.Model; }
			}

			protected override IDbObjectCollection GetParentList()
			{
				return Form.Handlers;
			}

			/// <summary>
			/// New handlers get FormId from the form, Enabled true and Position 0.
			/// </summary>
			protected override void InitializeFields(Object context)
			{
				Form = (Form)context;
				base.InitializeFields(context);
				Values.Add("FormId", SqlDbType.UniqueIdentifier);
				Values.Add("RuleId", SqlDbType.UniqueIdentifier);
				Values.Add("Enabled", SqlDbType.Bit);
				Values.Add("Position", SqlDbType.BigInt);
				this["FormId"] = Form.Id;
				this["Enabled"] = true;
				this["Position"] = 0;
			}

			#region ========== Misc methods ==========

			/// <summary>
			/// The linked rule is saved before the handler's own save.
			/// </summary>
			protected override void OnSaving()
			{
				if (Rule != null)
				{
					Rule.Save();
				}
				base.OnSaving();
			}

			/// <summary>
			/// Every binding that references this handler, at form or element level, is deleted in
			/// the same session before the handler itself.
			/// </summary>
			protected override void DoDelete(DbSession session)
			{
				foreach (FormEventBinding binding in GetBindings())
				{
					binding.Delete(session);
				}
				base.DoDelete(session);
			}

			#endregion

			protected override string IdFieldName
			{
				get { return "FormHandlerId"; }
			}

			protected override string TableName
			{
				get { return "MetaFormHandler"; }
			}

			/// <summary>
			/// Adds a form-level binding through Form.Events.AddNew, so it gets the form as owner,
			/// then names the event and points it at this handler.
			/// </summary>
			public FormEventBinding Bind(string eventName)
			{
				FormEventBinding binding = Form.Events.AddNew();
				binding.Event = eventName;
				binding.Handler = this;
				return binding;
			}

			/// <summary>
			/// Same as the form-level overload, but the binding is created in the given element's
			/// Events.
			/// </summary>
			public FormEventBinding Bind(string eventName, FormElement element)
			{
				FormEventBinding binding = element.Events.AddNew();
				binding.Event = eventName;
				binding.Handler = this;
				return binding;
			}

			/// <summary>
			/// Scans the form's own Events and then every element reached by
			/// Form.Elements.Traverse, matching on HandlerId. Unresolved Guid links and resolved
			/// object links are both found.
			/// </summary>
			public List<FormEventBinding> GetBindings()
			{
				List<FormEventBinding> list = new List<FormEventBinding>();
				foreach (FormEventBinding binding in Form.Events)
				{
					if (Id.Equals(binding.HandlerId))
					{
						list.Add(binding);
					}
				}
				Form.Elements.Traverse(delegate(FormElement element)
				{
					foreach (FormEventBinding binding in element.Events)
					{
						if (Id.Equals(binding.HandlerId))
						{
							list.Add(binding);
						}
					}
				});
				return list;
			}

			#endregion


			#region ============================== Values ==============================

			FormHandlerActionCollection _actions;

			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[OwnedItems]
			public FormHandlerActionCollection Actions
			{
				// Created on first access and registered in OwnedItems. Stored rows are loaded
				// only when the handler is not new, because a new handler has no saved actions
				// yet.
				get
				{
					if (_actions == null)
					{
						_actions = new FormHandlerActionCollection(this);
						OwnedItems.Add(_actions);
						if (!IsNew)
						{
							_actions.Refresh(Session);
						}
					}
					return _actions;
				}
			}

			public bool Enabled
			{
				get { return DbUtility.DbToBoolean(this["Enabled"]); }
				set { this["Enabled"] = value; }
			}

			public int Position
			{
				get { return DbUtility.DbToInt(this["Position"]); }
				set { this["Position"] = value; }
			}

			/// <summary>
			/// The rule is looked up among rules of the "FormsRules" type and cached in place of
			/// the Guid. RuleChanged is subscribed at that moment, so later edits to the rule set
			/// IsChanged on the handler, and OnSaving then saves the rule too.
			/// </summary>
			public Rule Rule
			{
				get
				{
					Rule rule;
					Object val = this["RuleId"];
					if (val == null || val is DBNull) return null;
					if (val is Rule) return (Rule)val;
					if (Model.RuleTypes["FormsRules"].Rules.TryGetValue((Guid)val, out rule))
					{
						LockUpdate();
						try
						{
							this["RuleId"] = rule;
							if (rule != null)
							{
								rule.Changed += new EventHandler(RuleChanged);
							}
						}
						finally
						{
							UnlockUpdate();
						}
						return rule;
					}
					return null;
				}
				set { this["RuleId"] = value; }
			}

			void RuleChanged(object sender, EventArgs e)
			{
				IsChanged = true;
			}

			#endregion
		}

		#endregion


		#region ======================= General rules section ==========================

		/// <summary>
		/// Expressions of one rule, loaded from MetaExpression by RuleId, ordered by Name and keyed
		/// by MetaExpressionId. Items can also be found by name.
		/// </summary>
		public class RuleExpressionCollection : MetaItemCollection<RuleExpression>
		{
			#region ================== Initial operations ==================

			internal RuleExpressionCollection(Rule rule)
				: base(rule, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			#endregion


			#region ============================== Logic ==============================

			public Rule Rule
			{
				get { return (Rule)Parent; }
			}

			public override void Refresh(DbSession session)
			{
				string sqlText = "SELECT * FROM MetaExpression (nolock) WHERE RuleId = @RuleId ORDER BY Name";
				SqlParam[] pars = new SqlParam[]
				{
					new SqlParam("RuleID", Rule.Id)
				};
				using (DataTable table = session.ExecuteDataTable(sqlText, pars))
				{
					DoRefresh(session, table, "MetaExpressionId");
				}
			}

			protected override RuleExpression CreateItem(DbSession session, DataRow row)
			{
				return new RuleExpression(Rule, row);
			}

			void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				e.NewObject = new RuleExpression(Rule);
			}

			public RuleExpression this[string name]
			{
				get { return Find(name); }
			}

			#endregion
		}

		#endregion


		#region ====================== Collection of Typical elements ==================

		/// <summary>
		/// Parent is a new Page built on the model, not an existing page. Refresh loads every
		/// MetaPageElement row flagged IsTypical = 1, ordered by Position, regardless of page.
		/// </summary>
		public class TypicalPageElementCollection : PageElementCollection
		{
			#region ================== Initial operations ==================

			public TypicalPageElementCollection(Model model)
				: base(new Page(model))
			{
			}

			#endregion


			#region ============================== Logic ==============================

			public override void Refresh(DbSession session)
			{
				using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaPageElement (nolock) WHERE IsTypical = 1 ORDER BY Position"))
				{
					DoRefresh(session, table, "PageElementId");
				}
			}

			#endregion
		}

		#endregion


		#region ======================= Operations with view filters ===================

		/// <summary>
		/// Child of a View with one added column, Position. ViewId is set from the view when the
		/// item is initialized.
		/// </summary>
		public class ViewFilter : MetaItem
		{
			#region ================== Initial operations ==================

			public ViewFilter(View view)
				: base(view)
			{
			}

			public ViewFilter(View view, Guid id)
				: base(view, null, id)
			{
			}

			public ViewFilter(View view, DataRow row)
				: base(view, null, row)
			{
			}

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public View View { get; private set; }

			public override Model Model
			{
				get { return View.Model; }
			}

			protected override IDbObjectCollection GetParentList()
			{
				return View.Filters;
			}

			protected override void InitializeFields(Object context)
			{
				View = (View)context;
				base.InitializeFields(context);
				Values.Add("ViewId", SqlDbType.UniqueIdentifier);
				Values.Add("Position", SqlDbType.Int);
				this["ViewId"] = View.Id;
			}

			protected override string IdFieldName
			{
				get { return "ViewFilterId"; }
			}

			protected override string TableName
			{
				get { return "MetaViewFilter"; }
			}

			#endregion


			#region ============================= Values =============================

			[DisplayName("Позиция в списке")]
			public int Position
			{
				get { return DbUtility.DbToInt(this["Position"]); }
				set { this["Position"] = value; }
			}

			#endregion
		}

		#endregion


		public partial class ViewFilterCollection : MetaItemCollection<ViewFilter>
		{
			/// <summary>
			/// Filters of one view, with the view as parent; new items are built through the
			/// registered AddingNew handler.
			/// </summary>
			public ViewFilterCollection(View view) : base(view, true) => AddingNew += CollectionAddingNew;
		}
	}
}
