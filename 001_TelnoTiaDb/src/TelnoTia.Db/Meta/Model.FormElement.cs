using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
#if LIBRARY
using System.Windows.Forms;
#endif

namespace TelnoTia.Db.Meta
{
	public partial class Model
	{
		#region MetaFormElement
		public partial class FormElement : MetaProperty
		{

			#region Инициализация

			protected override void InitializeFields(object context)
			{
				if (context is FormElement)
				{
					Parent = (FormElement)context;
					Form = this.Parent.Form;
				}
				else
				{
					Form = (Model.Form)context;
				}
				base.InitializeFields(context);

				Values.Add("FormId", SqlDbType.UniqueIdentifier);
				Values.Add("ParentId", SqlDbType.UniqueIdentifier);
				Values.Add("ElementType", SqlDbType.Int);
				Values.Add("IsTemplate", SqlDbType.Bit);
				Values.Add("Popover", SqlDbType.NVarChar);
				Values.Add("IsAccessManaged", SqlDbType.Bit);
				Values.Add("HideIsNew", SqlDbType.Bit);

				Values.Add("ContainerStyle", SqlDbType.Int);
				Values.Add("InputType", SqlDbType.Int);
				Values.Add("Tag", SqlDbType.NVarChar);
				Values.Add("Content", SqlDbType.NVarChar);
				Values.Add("FieldName", SqlDbType.NVarChar);
				Values.Add("IsInheritField", SqlDbType.Bit);
				Values.Add("DependFormElementID", SqlDbType.UniqueIdentifier);
				Values.Add("ViewId", SqlDbType.UniqueIdentifier);
				Values.Add("IsMultiple", SqlDbType.Bit);
				Values.Add("MultiEntityId", SqlDbType.UniqueIdentifier);
				Values.Add("MultiEntityKeyId", SqlDbType.UniqueIdentifier);
				Values.Add("MultiEntityValueId", SqlDbType.UniqueIdentifier);
				Values.Add("IsShowHyperlink", SqlDbType.Bit);

				this["FormId"] = Form;
				this["ParentId"] = Parent;
				this["ElementType"] = (int)FormElementType.Inline;
				this["InputType"] = (int)InputType.Auto;
				this["ContainerStyle"] = (int)ContainerStyle.Section;
				this["IsInheritField"] = true;
				this["IsMultiple"] = false;
				this["IsTemplate"] = false;
				this["IsAccessManaged"] = false;
				this["HideIsNew"] = false;
				this["IsShowHyperlink"] = false;

				// Побочный эффект инициализации - так лучше не делать, просто запомнить
				this["PicklistSource"] = (int)PicklistSource.DataRef;
			}

			protected override string IdFieldName
			{
				get { return "FormElementId"; }
			}

			protected override string TableName
			{
				get { return "MetaFormElement"; }
			}

			#endregion

			#region Замена параметров из поля

			protected override void DoAfterLoad()
			{
				if (this.IsInheritField && Field != null)
				{
					this.Assign(Field);
				}
			}

			public override string GetPropertyName()
			{
				return FieldName;
			}

			#endregion

			#region Работа с объектами

			#region Наборы

			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[OwnedItems]
			public FormElementCollection Elements
			{
				get
				{
					if (_elements == null)
					{
						_elements = new FormElementCollection(this);
						OwnedItems.Add(_elements);
						if (!IsNew)
						{
							_elements.Refresh(Session);
						}
					}
					return _elements;
				}
			}

			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[OwnedItems]
			public FormEventBindingCollection Events
			{
				get
				{
					if (_events == null)
					{
						_events = new FormEventBindingCollection(this);
						OwnedItems.Add(_events);
						if (!IsNew)
						{
							_events.Refresh(Session);
						}
					}
					return _events;
				}
			}
			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[OwnedItems]
			public FormElementAttributeCollection Attributes
			{
				get
				{
					if (_attributes == null)
					{
						_attributes = new FormElementAttributeCollection(this);
						OwnedItems.Add(_attributes);
						if (!IsNew)
						{
							_attributes.Refresh(Session);
						}
					}
					return _attributes;
				}
			}


			#endregion

			#endregion

			#region Методы

			public void AddCssClass(string className)
			{
				var classValue = Attributes.Attr["class"];
				if (string.IsNullOrEmpty(classValue))
				{
					Attributes.AddNew(FormElementAttributeType.Property, "class", className);
				}
				else
				{
					var cssClasses = classValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
					var cssClassExist = false;
					foreach (var cssClass in cssClasses)
					{
						if (string.Equals(className, cssClass, StringComparison.OrdinalIgnoreCase))
						{
							cssClassExist = true;
							break;
						}
					}
					if (!cssClassExist)
					{
						Attributes.Attr["class"] = classValue + " " + className;
					}
				}

			}

			public void RemoveCssClass(string className)
			{
				var classValue = Attributes.Attr["class"];
				if (!string.IsNullOrEmpty(classValue))
				{
					var cssClasses = classValue.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
					classValue = "";
					foreach (var cssClass in cssClasses)
					{
						if (!string.Equals(className, cssClass, StringComparison.OrdinalIgnoreCase))
						{
							classValue = classValue + " " + cssClass;
						}
					}
					Attributes.Attr["class"] = classValue.Trim();
				}
			}

			#endregion

			#region Свойства

			public string FieldName
			{
				get { return DbUtility.DbToString(this["FieldName"]); }
				set
				{
					if (!string.Equals(FieldName, value))
					{
						this["FieldName"] = value;
						if (IsInheritField)
						{
							if (Field != null)
							{
								this.Assign(Field);
							}
						}
					}
				}
			}

			[Browsable(false)]
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			public Column Field
			{
				get
				{
					if (string.IsNullOrEmpty(FieldName)) return null;
					if (Form.Entity == null) return null;
					return Form.Entity.FindField(FieldName, true);
				}
				set
				{
					if (value == null)
					{
						this.FieldName = null;
					}
					else
					{
						this.FieldName = value.Name;
					}
				}
			}



			public FormElementType Type
			{
				get { return (FormElementType)DbUtility.DbToInt(this["ElementType"]); }
				set { this["ElementType"] = (int)value; }
			}

			public InputType InputType
			{
				get { return (InputType)DbUtility.DbToInt(this["InputType"]); }
				set { this["InputType"] = (int)value; }
			}

			public ContainerStyle ContainerStyle
			{
				get { return (ContainerStyle)DbUtility.DbToInt(this["ContainerStyle"]); }
				set { this["ContainerStyle"] = (int)value; }
			}

			public bool HideIsNew
			{
				get { return DbUtility.DbToBoolean(this["HideIsNew"]); }
				set { this["HideIsNew"] = value; }
			}

			public bool IsAccessManaged
			{
				get { return DbUtility.DbToBoolean(this["IsAccessManaged"]); }
				set { this["IsAccessManaged"] = value; }
			}

			[DisplayName("Наследовать от поля")]
			[Description("Наследовать параметры определнные в поле")]
			public bool IsInheritField
			{
				get { return DbUtility.DbToBoolean(this["IsInheritField"]); }
				set { this["IsInheritField"] = value; }
			}

			[DisplayName("Шаблон")]
			[Description("Содержимое содержит шаблоны для подстановки")]
			public bool IsTemplate
			{
				get { return DbUtility.DbToBoolean(this["IsTemplate"]); }
				set { this["IsTemplate"] = value; }
			}

			[DisplayName("Множественный выбор")]
			[Description("Множественный выбор")]
			public bool IsMultiple
			{
				get { return DbUtility.DbToBoolean(this["IsMultiple"]); }
				set { this["IsMultiple"] = value; }
			}

			public string Tag
			{
				get { return DbUtility.DbToString(this["Tag"]); }
				set { this["Tag"] = value; }
			}

			public string Content
			{
				get { return DbUtility.DbToString(this["Content"]); }
				set { this["Content"] = value; }
			}

			[Browsable(false)]
			public string CultureContent
			{
				get
				{
					return MultiLanguageUtils.ReplaceSubstring(Content);
				}
			}

			public string Popover
			{
				get { return DbUtility.DbToString(this["Popover"]); }
				set { this["Popover"] = value; }
			}

			public Model.View View
			{
				get
				{
					var viewId = this["ViewId"];
					if (viewId == null || viewId is DBNull)
					{
						return null;
					}
					else if (viewId is View)
					{
						return (View)viewId;
					}
					else
					{

						var g = (Guid)viewId;
						if (Guid.Empty == g) { return null; }
						Model.View value = null;
						if (this.Model.Views.ContainsKey(g))
						{
							value = this.Model.Views.Items[g];
						}
						LockUpdate();
						try
						{
							this["ViewId"] = value;
						}
						finally
						{
							UnlockUpdate();
						}
						return value;
					}
				}
				set { this["ViewId"] = value; }
			}

			public Model.Entity MultiEntity
			{
				get
				{
					var multiEntityId = this["MultiEntityId"];
					if (multiEntityId == null || multiEntityId is DBNull)
					{
						return null;
					}
					else if (multiEntityId is Entity)
					{
						return (Entity)multiEntityId;
					}
					else
					{
						var g = (Guid)multiEntityId;
						if (Guid.Empty == g) { return null; }
						Model.Entity value = this.Model.Entities.Items[g];
						LockUpdate();
						try
						{
							this["MultiEntityId"] = value;
						}
						finally
						{
							UnlockUpdate();
						}
						return value;
					}
				}
				set { this["MultiEntityId"] = value; }
			}

			public Model.Column MultiEntityKey
			{
				get
				{
					var id = this["MultiEntityKeyId"];
					if (id == null || id is DBNull)
					{
						return null;
					}
					else if (id is Column)
					{
						return (Column)id;
					}
					else
					{
						var g = (Guid)id;
						if (Guid.Empty == g) { return null; }
						if (MultiEntity != null)
						{
							Model.Column value = MultiEntity.Columns.SingleOrDefault(i => i.Id.Equals(g));
							LockUpdate();
							try
							{
								this["MultiEntityKeyId"] = value;
							}
							finally
							{
								UnlockUpdate();
							}
							return value;
						}
						return null;
					}
				}
				set { this["MultiEntityKeyId"] = value; }
			}

			public Model.Column MultiEntityValue
			{
				get
				{
					var id = this["MultiEntityValueId"];
					if (id == null || id is DBNull)
					{
						return null;
					}
					else if (id is Column)
					{
						return (Column)id;
					}
					else
					{
						var g = (Guid)id;
						if (Guid.Empty == g) { return null; }
						if (MultiEntity != null)
						{
							Model.Column value = MultiEntity.Columns.SingleOrDefault(i => i.Id.Equals(g));
							LockUpdate();
							try
							{
								this["MultiEntityValueId"] = value;
							}
							finally
							{
								UnlockUpdate();
							}
							return value;
						}
						return null;
					}
				}
				set { this["MultiEntityValueId"] = value; }
			}

			public bool IsShowHypelink
			{
				get { return DbUtility.DbToBoolean(this["IsShowHyperlink"]); }
				set { this["IsShowHyperlink"] = value; }
			}

			public FormElement DependFormElement
			{
				get
				{
					var dependFormElementId = this["DependFormElementID"];
					if (dependFormElementId == null || dependFormElementId is DBNull)
					{
						return null;
					}
					else if (dependFormElementId is FormElement)
					{
						return (FormElement)dependFormElementId;
					}
					else
					{
						var g = (Guid)dependFormElementId;
						if (Guid.Empty == g) { return null; }
						return Form.Elements.Find(g, true);
					}
				}
				set { this["DependFormElementID"] = value; }
			}
			#endregion

			public static readonly object[] TypeList = new[]
			{
				new {Value = FormElementType.Inline, Name = "Встроенный HTML"},
				new {Value = FormElementType.Tag, Name = "Тег HTML"},
				new {Value = FormElementType.CSS, Name = "CSS"},
				new {Value = FormElementType.Script, Name = "Java Script"},
				new {Value = FormElementType.Input, Name = "Элемент управления"},
				new {Value = FormElementType.Panel, Name = "Панель"},
				new {Value = FormElementType.Container, Name = "Группа панелей"},
				new {Value = FormElementType.Button, Name = "Кнопка"},
				new {Value = FormElementType.View, Name = "Табличная часть"},
				new {Value = FormElementType.Binding, Name = "Bindings"},
			};

			public static readonly object[] ContainerStyleList = new[]
			{
				new {Value = ContainerStyle.Section, Name = "Секции"},
				new {Value = ContainerStyle.Accordion, Name = "Аккордеон"},
				new {Value = ContainerStyle.Tab, Name = "Закладки"},
			};

			public static readonly object[] InputTypeList = new[]
			{
				new {Value = InputType.Auto, Name = "Авто"},
				new {Value = InputType.Text, Name = "Текст"},
				new {Value = InputType.Number, Name = "Число"},
				new {Value = InputType.ComboBox, Name = "Выпадающий список"},
				new {Value = InputType.DatePicker, Name = "Дата"},
				new {Value = InputType.CheckBox, Name = "Флажок"},
				new {Value = InputType.RadioButton, Name = "Группа переключателей"},
				new {Value = InputType.Select, Name = "Список"},
				new {Value = InputType.Account, Name = "Пользователи"},
				new {Value = InputType.Label, Name = "Подпись"},
				new {Value = InputType.Hidden, Name = "Скрытый"},
				new {Value = InputType.Multiline, Name = "Многострочный текст"},
				new {Value = InputType.Password, Name = "Пароль"},
			};

			public static readonly object[] EventList = new[]
			{
				new {Value = "focus", Name = "Вход в элемент"},
				new {Value = "blur", Name = "Выход из элемента"},
				new {Value = "change", Name = "Изменение"},
				new {Value = "select", Name = "Выделение текста"},
				new {Value = "click", Name = "Щелчок"},
				new {Value = "dblclick", Name = "Двойной щелчок"},
				new {Value = "keypress", Name = "Нажатие символьной клавишы"},
			};

			public override DataTable GetDataSource(DbSession session, IDictionary<string, object> context)
			{
				if (Type == FormElementType.Input && InputType == InputType.Account)
				{
					var role = this.Form.Entity.Roles.Find(Name, true);
					if (role == null)
					{
						throw new DbException(session, "Не найдена роль '" + Name + "'");
					}
					return role.GetDataSource(session, context);
				}
				else if (Type == FormElementType.Input && InputType != InputType.Account && IsMultiple && IsInheritField)
				{
					if (MultiEntityValue == null) { throw new DbException(session, "Не указано поле значений для множественного выбора ('" + ToString() + "')"); }
					return MultiEntityValue.GetDataSource(session, context);
				}
				else
				{
					return base.GetDataSource(session, context);
				}
			}

			protected override void PreProcessPickQuery(ref string query)
			{
				if (Type == FormElementType.Input && InputType == InputType.ComboBox && DependFormElement != null)
				{

					string queryFilter = string.Empty;

					var refEntity = Model.Entities.FindTable(DataRefTable);
					var dependEntity = Model.Entities.FindTable(DependFormElement.DataRefTable);

					var linkField = refEntity.Fields
						.Find(i => i.DataRefEntityId == DependFormElement.DataRefEntityId);
					if (linkField == null) { return; }

					queryFilter = linkField.Name + " = @" + DependFormElement.FieldName;

					Regex regex = new Regex(@"\s((\[)?dbo(\])?\.)?((\[)?" + this.DataRefTable + @"(\])?)\s+(\(nolock\))?");
					MatchCollection matches = regex.Matches(query);
					if (matches.Count == 0) { return; }
					Match match = matches[0];

					string rest = query.Substring(match.Index + match.Length);
					query = query.Substring(0, match.Index);
					query = query + " (select * from " + "\r\n" +
								match.Value + " where " + queryFilter + ") " + match.Groups[4] + " \r\n";
					query = query + rest;


				}
			}

			protected override void DoDelete(DbSession session)
			{
				string deleteSql = @"delete from AccessItemRole
where accessItemId in (select AccessItemId from AccessItem
where itemType = N'formElement'
  and itemId = replace(convert(nvarchar(50), @formElementId),'-','')
)
;

delete from accessItem
where itemType = N'formElement'
  and itemId = replace(convert(nvarchar(50), @formElementId),'-','')
;";
				session.ExecuteNonQuery(deleteSql, new SqlParam("formElementId", Id));

				// Удаляем ссылки на елейменты на которые ссылаются в обработчиках действий
				List<DbObject> actions = new List<DbObject>();
				foreach (Model.FormHandler handler in Form.Handlers)
				{
					actions.AddRange(handler.Actions.Where(action => action.Element != null && action.Element.Id == Id));
				}
				actions.ForEach(action => { action.Delete(); });

				base.DoDelete(session);
			}

			#region для небольших вычичлений

			[Browsable(false)]
			public string MultiEntitySelectQuery
			{
				get
				{
					if (this.MultiEntityKey == null || this.MultiEntityValue == null || this.MultiEntity == null) { throw new ArgumentNullException("MultiEntityKey or MultiEntityValue or MultiEntity"); }
					return "SELECT [" + this.MultiEntityValue.Name + "] FROM " + this.MultiEntity.EntityQualifiedTableName + " WHERE [" + this.MultiEntityKey.Name + "] = @Id";
				}
			}

			[Browsable(false)]
			public string MultiEntityDeleteQuery
			{
				get
				{
					if (this.MultiEntityKey == null || this.MultiEntity == null) { throw new ArgumentNullException("MultiEntityKey or MultiEntity"); }
					return "DELETE FROM " + this.MultiEntity.EntityQualifiedTableName + " WHERE [" + this.MultiEntityKey.Name + "] = @Id";
				}
			}

			[Browsable(false)]
			public string MultiEntityInsertQuery
			{
				get
				{
					if (this.MultiEntityKey == null || this.MultiEntityValue == null || this.MultiEntity == null) { throw new ArgumentNullException("MultiEntityKey or MultiEntityValue or MultiEntity"); }
					return "INSERT INTO " + this.MultiEntity.EntityQualifiedTableName + " ([" + this.MultiEntityKey.Name + "], [" + this.MultiEntityValue.Name + "]) VALUES (@Id, @Value)";
				}
			}


			#endregion
		}

		#endregion

		#region MetaFormElement

		public class FormElementCollection : MetaItemCollection<FormElement>
		{

			#region Инициализация

			public FormElementCollection(Model.Form form)
				: base(form, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			public FormElementCollection(Model.FormElement parent)
				: base(parent, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
			}

			public void Sort()
			{
				var propertyDescriptorCollection = TypeDescriptor.GetProperties(typeof(FormElement));
				var propertyByName = propertyDescriptorCollection.Find("Position", false);
				this.ApplySortCore(propertyByName, ListSortDirection.Ascending);
			}

			void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				if (Parent is FormElement)
				{
					e.NewObject = new FormElement((FormElement)Parent);
				}
				else
				{
					e.NewObject = new FormElement((Form)Parent);
				}

				if (this.Count > 0)
				{
					int newPosition = 1;
					foreach (FormElement i in this)
					{
						if (i.Position >= newPosition && i.Position < 1000)
						{
							newPosition = i.Position + 1;
						}
					}
					((FormElement)e.NewObject).Position = newPosition;
				}
				else
				{
					((FormElement)e.NewObject).Position = 1;
				}

			}
			#endregion

			#region Методы

			public void Traverse(Action<FormElement> action)
			{
				foreach (FormElement i in this)
				{
					action(i);
					i.Elements.Traverse(action);
				}
			}

			public void GetAllElements(List<FormElement> list)
			{
				foreach (FormElement i in this)
				{
					list.Add(i);
					i.Elements.GetAllElements(list);
				}
			}

			public void GetAllElements(System.Collections.Generic.Dictionary<Guid, FormElement> list)
			{
				foreach (FormElement i in this)
				{
					list.Add(i.Id, i);
					i.Elements.GetAllElements(list);
				}
			}

			public FormElement FindByField(string name, bool recursive)
			{
				foreach (FormElement i in this)
				{
					if (string.Equals(i.FieldName, name, StringComparison.OrdinalIgnoreCase)
						|| string.Equals(i.PropertyName, name, StringComparison.OrdinalIgnoreCase))
					{
						return i;
					}
					else if (recursive)
					{
						FormElement found = i.Elements.FindByField(name, true);
						if (found != null)
						{
							return found;
						}
					}
				}
				return null;
			}

			public FormElement Find(string name, bool recursive)
			{
				foreach (FormElement i in this)
				{
					if (String.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
					{
						return i;
					}
					else if (recursive)
					{
						FormElement found = i.Elements.Find(name, true);
						if (found != null)
						{
							return found;
						}
					}
				}
				return null;
			}

			public FormElement Find(Guid id, bool recursive)
			{
				foreach (FormElement i in this)
				{
					if (i.Id.Equals(id))
					{
						return i;
					}
					else if (recursive)
					{
						FormElement found = i.Elements.Find(id, true);
						if (found != null)
						{
							return found;
						}
					}
				}
				return null;
			}

			#endregion

			#region Свойства

			public Form Form
			{
				get
				{
					if (this.Parent is FormElement)
					{
						return ((FormElement)this.Parent).Form;
					}
					else
					{
						return (Form)this.Parent;
					}
				}
			}

			#endregion

			#region Загрузка / сохранение

			public override void Refresh(DbSession session)
			{
				DataTable t;
				if (this.Parent is FormElement)
				{
					t = session.GetFormElementsByParent((FormElement)this.Parent, false);
					DoRefresh(session, t, "FormElementId");
				}
				else
				{
					DataTable tf = session.GetFormElementsByParentForm(Form, false);
					DoRefresh(session, tf, "FormElementId");
				}
			}

			protected override FormElement CreateItem(DbSession session, DataRow row)
			{
				if (this.Parent is FormElement)
				{
					return new FormElement((FormElement)this.Parent, row);
				}
				else
				{
					return new FormElement(Form, row);
				}
			}

			#endregion
		}

		#endregion

		#region MetaFormElementAttribute
		public class FormElementAttribute : MetaObject
		{
			#region Инициализация

			public FormElementAttribute(FormElement parent)
				: base(parent)
			{
			}

			public FormElementAttribute(FormElement parent, Guid id)
				: base(parent, null, id)
			{
			}

			public FormElementAttribute(FormElement parent, DataRow row)
				: base(parent, null, row)
			{
			}

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public FormElement Element { get; private set; }

			public override Model Model
			{
				get { return Element.Model; }
			}

			protected override IDbObjectCollection GetParentList()
			{
				return Element.Attributes;
			}

			protected override void InitializeFields(object context)
			{
				Element = (FormElement)context;
				base.InitializeFields(context);

				Values.Add("FormElementId", SqlDbType.UniqueIdentifier);
				Values.Add("AttributeType", SqlDbType.Int);
				Values.Add("Name", SqlDbType.NVarChar);
				Values.Add("Value", SqlDbType.NVarChar);

				this["FormElementId"] = Element;
				this["AttributeType"] = FormElementAttributeType.Property;
			}

			protected override string IdFieldName
			{
				get { return "FormElementAttributeId"; }
			}

			protected override string TableName
			{
				get { return "MetaFormElementAttribute"; }
			}
			#endregion

			#region Свойства

			public FormElementAttributeType Type
			{
				get { return (FormElementAttributeType)this["AttributeType"]; }
				set { this["AttributeType"] = (int)value; }
			}

			public string Name
			{
				get { return DbUtility.DbToString(this["Name"]); }
				set { this["Name"] = value; }
			}

			public string Value
			{
				get { return DbUtility.DbToString(this["Value"]); }
				set { this["Value"] = value; }
			}
			#endregion
		}
		#endregion

		#region MetaFormElementAttributeCollection
		public class FormElementAttributeCollection : MetaObjectCollection<FormElementAttribute>
		{
			#region Инициализация
			public FormElementAttributeCollection(FormElement element)
				: base(element, true)
			{
				AddingNew += new AddingNewEventHandler(CollectionAddingNew);
				this.Attr = new AttributeCollectionValues(this);
			}

			void CollectionAddingNew(object sender, AddingNewEventArgs e)
			{
				e.NewObject = new FormElementAttribute(Element);
			}
			#endregion

			#region Методы
			public FormElement Element
			{
				get { return (FormElement)this.Parent; }
			}
			public AttributeCollectionValues Attr { get; private set; }

			public FormElementAttribute AddNew(FormElementAttributeType type, string name, string value)
			{
				FormElementAttribute attribute = base.AddNew();
				attribute.Type = type;
				attribute.Name = name;
				attribute.Value = value;
				return attribute;
			}
			#endregion

			#region Загрузка/сохранение
			public override void Refresh(DbSession session)
			{
				DataTable table = session.GetFormElementAttributesByParent(Element, false);
				DoRefresh(session, table, "FormElementAttributeId");
			}

			protected override FormElementAttribute CreateItem(DbSession session, DataRow row)
			{
				return new FormElementAttribute(Element, row);
			}
			#endregion

			public class AttributeCollectionValues
			{
				protected FormElementAttributeCollection Attributes { get; private set; }

				internal AttributeCollectionValues(FormElementAttributeCollection attributes)
				{
					this.Attributes = attributes;
				}

				public string this[string name]
				{
					get
					{
						foreach (FormElementAttribute i in Attributes)
						{
							if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
							{
								return i.Value;
							}
						}
						return null;
					}
					set
					{
						foreach (FormElementAttribute i in Attributes)
						{
							if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
							{
								i.Value = value;
								return;
							}
						}
						Attributes.AddNew(FormElementAttributeType.Property, name, value);
					}
				}
			}

		}
		#endregion

		#region ViewGroup
		public partial class ViewGroup : MetaItem
		{
			#region Инициализация

			public ViewGroup(View view)
				: base(view)
			{
			}

			public ViewGroup(View view, Guid id)
				: base(view, null, id)
			{
			}

			public ViewGroup(View view, DataRow row)
				: base(view, null, row)
			{
			}

			[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
			[Browsable(false)]
			public View View { get; private set; }

			public override Model Model
			{
				get { return this.View.Model; }
			}

			protected override IDbObjectCollection GetParentList()
			{
				return this.View.Groups;
			}

			protected override void InitializeFields(object context)
			{
				View = (View)context;
				base.InitializeFields(context);

				Values.Add("ViewId", SqlDbType.UniqueIdentifier);
				Values.Add("Position", SqlDbType.Int);
				Values.Add("Expression", SqlDbType.NVarChar);

				this["ViewId"] = View.Id;
			}
			#endregion
		}

		#endregion

	}

}
