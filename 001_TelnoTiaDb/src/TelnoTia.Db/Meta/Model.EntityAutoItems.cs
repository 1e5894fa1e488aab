/*
 * Generates default metadata for an entity and applies schema changes to its tables.
 * CreateAutoForm builds a form tree and calls the two CreateAutoInput overloads for each column
 * and role it collects from the entity and every base entity. CreateAutoView walks the same Base
 * chain to build a SELECT that joins each ancestor table, resolves reference and picklist columns
 * to display text, and fills the view's columns in the same order. Change describes one
 * table-level or column-level change and runs its SQL through a DbSession, and DoDelete clears
 * rows that depend on an entity. EntityCollection loads entities from MetaEntity and looks them up
 * by table name.
 */
using System;
using System.Linq;
using System.Data;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using TelnoTia.Db.Utility;



namespace TelnoTia.Db.Meta
{
    public partial class Model : MarshalByRefObject
    {
		#region Entity

        public partial class Entity : MetaItem, Model.IType
        {
			/// <summary>
			/// Pairs four EntityKind values with display captions. The array's declared type is
			/// object[], so callers get plain objects that are KindName items at run time.
			/// </summary>
			public static readonly object[] KindDisplayList = new KindName<EntityKind, string>[]
			{
				new KindName<EntityKind, string>(EntityKind.Measure, "Измерение"),
				new KindName<EntityKind, string>(EntityKind.MeasureGroup, "Таблица фактов"),
				new KindName<EntityKind, string>(EntityKind.Informational, "Другое"),
				new KindName<EntityKind, string>(EntityKind.ManyToMany, "Многие ко многим"),
			};

            /// <summary>
            /// Lazily reads column information for the entity's physical table through the model
            /// session's current connection and transaction, then keeps it in _columnsInfo for
            /// later reads.
            /// </summary>
            public ColumnInfoCollection ColumnsInfo
            {
                get
                {
                    // The first check skips the lock once the value is loaded.
                    if (_columnsInfo == null)
                    {
                        lock (_columnsLock)
                        {
                            // The second check is needed because another thread may have loaded
                            // the value while this one waited for the lock, and without it the
                            // table would be queried twice.
                            if (_columnsInfo == null)
                            {
                                _columnsInfo = DbUtility.GetColumnsInfo(Model.Session.Connection, Model.Session.Transaction, EntityTableName);
                            }
                        }
                    }
                    return _columnsInfo;
                }
            }

            /// <summary>
            /// Doubles each single quote so the value can sit between quotes in a T-SQL string
            /// literal. For example, O'Neil becomes O''Neil. Convert.ToString turns null into an
            /// empty string.
            /// </summary>
            private static string EscapeSqlLiteral(object value)
            {
                return Convert.ToString(value).Replace("'", "''");
            }

            /// <summary>
            /// Builds a form for this entity. In view mode it is a read-only page with a header,
            /// action buttons, main area, sidebar and footer. In edit mode it is only a tab
            /// container. Both modes then place inputs in the same order: hidden and ungrouped
            /// columns first, then one tab panel per display group, then a single Roles panel.
            /// </summary>
            public Form CreateAutoForm(bool viewMode)
            {
                Form form = new Form(Model);
                form.Entity = this;
                string formClass = "";
                form.IsEditForm = !viewMode;

                if (viewMode)
                {
                    form.Title = Title + " (просмотр)";
                    formClass = "ViewForm";
                }
                else
                {
                    form.Title = Title + " (редактирование)";
                    formClass = "EditForm";
                }
                // Picks a form name not yet in Model.Forms. The first try has no number, and later
                // tries count up from 1. For example, with Deal and DealEditForm taken, the next
                // try is Deal1EditForm, then Deal2EditForm.
                string newFormName = Name + formClass;
                int i = 0;
                while (Model.Forms.Find(newFormName) != null)
                {
                    i++;
                    newFormName = Name + i + formClass; 
                }
                form.Name = newFormName;

                FormElement parent;

                // In view mode the layout row holds the header, the main content and the sidebar.
                // The footer is added later beside the layout at the form root.
                if (viewMode)
                {
                    FormElement layout = form.Elements.AddNew();
                    layout.Type = FormElementType.Tag;
                    layout.Title = "Макет";
                    layout.Tag = "div";
                    layout.Attributes.AddNew(FormElementAttributeType.Property, "class", "row");

                    FormElement header = layout.Elements.AddNew();
                    header.Type = FormElementType.Tag;
                    header.Title = "Заголовок";
                    header.Tag = "div";
                    header.Name = "header";
                    header.Attributes.AddNew(FormElementAttributeType.Property, "id", "header");


                    FormElement headerTitleSection = header.Elements.AddNew();
                    headerTitleSection.Type = FormElementType.Tag;
                    headerTitleSection.Title = "Содержимое заголовка";
                    headerTitleSection.Tag = "span";
                    headerTitleSection.Attributes.AddNew(FormElementAttributeType.Property, "class", "span8");
                    headerTitleSection.Name = "headerTitleSection";

                    FormElement entityName = headerTitleSection.Elements.AddNew();
                    entityName.Type = FormElementType.Tag;
                    // The heading's title and visible content both come from the entity title,
                    // localized for the current thread culture.
                    entityName.Title = MultiLanguageUtils.TryThreadCultureString(Title);
                    entityName.Tag = "h1";
                    entityName.Name = "entityName";
                    entityName.Content = MultiLanguageUtils.TryThreadCultureString(Title);
                    entityName.Attributes.AddNew(FormElementAttributeType.Property, "id", "entityName");

                    // A subtitle bound to the record's display field is added only when the entity
                    // names one.
                    if (!String.IsNullOrEmpty(EntityDisplayFieldName))
                    {
                        FormElement headerTitle = headerTitleSection.Elements.AddNew();
                        headerTitle.Type = FormElementType.Tag;
                        headerTitle.Title = MultiLanguageUtils.TryThreadCultureString("Название");
                        headerTitle.Tag = "h2";
                        headerTitle.Name = "headerTitle";
                        headerTitle.FieldName = EntityDisplayFieldName;
                    }

                    FormElement headerActionBar = header.Elements.AddNew();
                    headerActionBar.Type = FormElementType.Tag;
                    headerActionBar.Title = "Кнопки";
                    headerActionBar.Tag = "span";
                    headerActionBar.Attributes.AddNew(FormElementAttributeType.Property, "id", "actionBar");
                    headerActionBar.Attributes.AddNew(FormElementAttributeType.Property, "class", "span4");
                    headerActionBar.Name = "headerActionBar";

                    // Walks this entity and each of its bases. isActivity becomes true if any of
                    // them is named exactly "Activity"; the comparison is case-sensitive.
                    bool isActivity = false;
                    Entity parentEntity = this;
                    while (parentEntity != null)
                    {
                        if (parentEntity.Name == "Activity")
                        {
                            isActivity = true;
                        }

                        parentEntity = parentEntity.Base;
                    }
                    if (isActivity)
                    {
                        // The stage button group is raw inline HTML whose links call
                        // MoveToNextPhase and MoveToPrevPhase in page script. Text between ##
                        // markers is kept literally in the content.
                        FormElement actionStage = headerActionBar.Elements.AddNew();
                        actionStage.Title = "Этап";
                        actionStage.Name = "Stage";
                        actionStage.Type = FormElementType.Inline;
                        actionStage.Content = actionStage.Content + "<div class='btn-group'>";
                        actionStage.Content = actionStage.Content + "   <a class='btn' href='javascript: MoveToNextPhase();'><i class='icon-flag icon-white'></i>&nbsp;##Этап##</a>";
                        actionStage.Content = actionStage.Content + "   <a class='btn dropdown-toggle' data-toggle='dropdown'>";
                        actionStage.Content = actionStage.Content + "       <span class='caret'></span>";
                        actionStage.Content = actionStage.Content + "   </a>";
                        actionStage.Content = actionStage.Content + "   <ul class='dropdown-menu'>";
                        actionStage.Content = actionStage.Content + "      <li>";
                        actionStage.Content = actionStage.Content + "         <a href='javascript: MoveToPrevPhase();'><i class='icon-arrow-left'></i>&nbsp;##Назад##</a>";
                        actionStage.Content = actionStage.Content + "      </li>";
                        actionStage.Content = actionStage.Content + "   </ul>";
                        actionStage.Content = actionStage.Content + "</div>";

                    }


                    // The edit and close buttons are added in every view form. Their captions are
                    // localized when the form is generated, not when it is shown.
                    FormElement headerActionEdit = headerActionBar.Elements.AddNew();
                    headerActionEdit.Type = FormElementType.Inline;
                    headerActionEdit.Content = headerActionEdit.Content + "<div class='btn-group pull-right'>";
                    headerActionEdit.Content = headerActionEdit.Content + "    <a class='btn' href='javascript: Taldenia.Workspace.currentFormEdit();'><i class='icon-pencil icon-white'></i>&nbsp;" + MultiLanguageUtils.TryThreadCultureString("Редактировать") + "</a>";
                    headerActionEdit.Content = headerActionEdit.Content + "    <a class='btn' href='javascript: Taldenia.Workspace.currentFormClose();'><i class='icon-remove icon-white'></i>&nbsp;" + MultiLanguageUtils.TryThreadCultureString("Закрыть") + "</a>";
                    headerActionEdit.Content = headerActionEdit.Content + "</div>";

                    FormElement content = layout.Elements.AddNew();
                    content.Type = FormElementType.Tag;
                    content.Title = "Основное содержание";
                    content.Name = "main";
                    content.Tag = "div";
                    content.Attributes.AddNew(FormElementAttributeType.Property, "id", "main");
                    content.Attributes.AddNew(FormElementAttributeType.Property, "class", "span12");

                    // The sidebar is created hidden through an inline display: none style.
                    FormElement sidebar = layout.Elements.AddNew();
                    sidebar.Type = FormElementType.Tag;
                    sidebar.Title = "Боковая панель";
                    sidebar.Tag = "div";
                    sidebar.Name = "sidebar";
                    sidebar.Attributes.AddNew(FormElementAttributeType.Property, "id", "sidebar");
                    sidebar.Attributes.AddNew(FormElementAttributeType.Property, "style", "display: none");
                    sidebar.Attributes.AddNew(FormElementAttributeType.Property, "class", "span4");

                    FormElement sidebarHeader = sidebar.Elements.AddNew();
                    sidebarHeader.Type = FormElementType.Tag;
                    sidebarHeader.Title = "Заголовок";
                    sidebarHeader.Tag = "div";
                    sidebarHeader.Name = "sidebarHeader";
                    sidebarHeader.Content = "&nbsp;";
                    sidebarHeader.Attributes.AddNew(FormElementAttributeType.Property, "id", "sidebarHeader");
                    sidebarHeader.Attributes.AddNew(FormElementAttributeType.Property, "class", "sidebar-header");

                    // In view mode the tab container sits inside the main content element. In edit
                    // mode it is the form's top-level element.
                    parent = content.Elements.AddNew();

                    // The footer is added to form.Elements rather than to layout, so it follows
                    // the layout at the root.
                    FormElement footer = form.Elements.AddNew();
                    footer.Type = FormElementType.Tag;
                    footer.Title = "Подвал";
                    footer.Tag = "div";
                    footer.Content = "&nbsp;";
                    footer.Attributes.AddNew(FormElementAttributeType.Property, "class", "row");

                    FormElement footerContainer = footer.Elements.AddNew();
                    footerContainer.Type = FormElementType.Tag;
                    footerContainer.Title = "Содержимое подвала";
                    footerContainer.Tag = "div";
                    footerContainer.Attributes.AddNew(FormElementAttributeType.Property, "class", "span12");
                }
                else
                {
                    parent = form.Elements.AddNew();
                }

                // Both branches leave parent as an empty element, and it is configured here as the
                // tab container named "tabs".
                parent.Type = FormElementType.Container;
                parent.ContainerStyle = ContainerStyle.Tab;
                parent.Name = "tabs";

                // Все поля собранные с иерархии
                var allColumns = new List<Column>();
                // Columns are gathered from this entity first and then from each base entity up
                // the chain.
                for (Entity e = this; e != null; e = e.Base)
                {
                    foreach (Column column in e.Columns)
                    {
                        allColumns.Add(column);
                    }
                }

                // Поля отсортированные по группе и позиции
                var columns = allColumns.OrderBy(c => c.DisplayGroup + c.Position.ToString("0000000000"));


                // First pass. Every hidden column, whether grouped or not, and every visible
                // ungrouped column goes straight into the tab container ahead of any panel.
                foreach (Column column in columns)
                {
                    if (!column.IsVisible || String.IsNullOrEmpty(column.DisplayGroup))
                    {
                        CreateAutoInput(parent, column, viewMode);
                    }
                }

                // Second pass. Because columns are sorted by group, each change of DisplayGroup
                // opens exactly one new panel. Panels are named tab1, tab2 and so on in order.
                var currentGroup = "";
                FormElement panel = null;
                int tabIndex = 0;
                foreach (Column column in columns)
                {
                    if (column.IsVisible && !String.IsNullOrEmpty(column.DisplayGroup))
                    {
                        if (!String.Equals(currentGroup, column.DisplayGroup))
                        {
                            tabIndex = tabIndex + 1;
                            currentGroup = column.DisplayGroup;

                            panel = parent.Elements.AddNew();
                            // Position is the element count after adding, so it is the panel's
                            // 1-based index in the container.
                            panel.Position = parent.Elements.Count;
                            panel.Title = MultiLanguageUtils.TryThreadCultureString(currentGroup);
                            panel.Type = FormElementType.Panel;
                            panel.Name = "tab" + tabIndex;
                        }

                        CreateAutoInput(panel, column, viewMode);
                    }
                }

                // Resetting panel makes roles go into their own panel instead of being appended to
                // the last group panel.
                panel = null;

                // Roles come from this entity and every base. The Roles panel is created on the
                // first role found, so an entity chain without roles gets no Roles tab. Sort
                // reorders each entity's Roles list in place.
                for (Entity e = this; e != null; e = e.Base)
                {
                    // перед добавлением на форму сортируем роли по порядку на форме, чтобы была возможность
                    // регулировать порядок на форме
                    e.Roles.Sort();
                    foreach (Role role in e.Roles)
                    {
                        // страницу отдельную делаем - чтобы ролей на первой странице не мелькало
                        if (panel == null)
                        {
                            tabIndex = tabIndex + 1;
                            panel = parent.Elements.AddNew();
                            panel.Title = MultiLanguageUtils.TryThreadCultureString("Роли");
                            panel.Type = FormElementType.Panel;
                            panel.Position = parent.Elements.Count;
                            panel.Name = "tab" + tabIndex;
                        }

                        CreateAutoInput(panel, role, viewMode);
                    }
                }

                return form;
            }

            /// <summary>
            /// Chooses the input kind for a column in a fixed order: hidden columns get Hidden;
            /// view mode gets Label with a display path; read-only or computed columns get Label;
            /// picklist columns get ComboBox; all others are chosen by SQL type. For example, a
            /// visible, editable Bit column in edit mode becomes a CheckBox. Position is the
            /// 1-based index within the parent.
            /// </summary>
            public FormElement CreateAutoInput(FormElement parent, Column column, bool viewMode)
            {
                FormElement input = parent.Elements.AddNew();
                input.Position = input.ParentList.Count;
                input.Type = FormElementType.Input;
                input.Name = column.Name;
                input.Title = MultiLanguageUtils.TryThreadCultureString(column.Title);
                input.Description = column.Description;
                input.FieldName = column.Name;
                if (!column.IsVisible)
                {
                    input.InputType = InputType.Hidden;
                }
                else if (viewMode)
                {
                    input.InputType = InputType.Label;
                    // Rebinds the label to a navigation path ending in the referenced entity's
                    // display field. For example, PropertyName Owner with display field Name gives
                    // "Owner.Name".
                    if (column.DataRef != null)
                    {
                        input.FieldName = column.PropertyName + "." + column.DataRef.EntityDisplayFieldName;
                    }
                    else if (IsEntityElement && String.Equals(column.Name, "EntityId", StringComparison.OrdinalIgnoreCase))
                    {
                        input.FieldName = "Entity.Title";
                    }
                    else if (column.PicklistSource == PicklistSource.Items)
                    {
                        input.FieldName = column.PropertyName + "Name";
                    }
                }
                else if (!column.IsEditable || column.IsComputed)
                {
                    input.InputType = InputType.Label;
                    if (column.DataRef != null)
                    {
                        input.FieldName = column.PropertyName + "." + column.DataRef.EntityDisplayFieldName;
                    }
                }
                else if (column.PicklistSource != PicklistSource.None && column.PicklistSource != PicklistSource.Entity || column.PicklistSource == PicklistSource.Entity && column.Kind == FieldKind.Measure)
                {
                    input.InputType = InputType.ComboBox;
                }
                else
                {
                    // Integer and fractional SQL types both map to Number, and date types map to a
                    // date picker.
                    switch (column.SqlDataType)
                    {
                        case SqlDbType.Int:
                        case SqlDbType.BigInt:
                            input.InputType = InputType.Number;
                            break;

                        case SqlDbType.Money:
                        case SqlDbType.Float:
                        case SqlDbType.Decimal:

                            input.InputType = InputType.Number;
                            break;

                        case SqlDbType.Bit:
                            input.InputType = InputType.CheckBox;
                            break;

                        case SqlDbType.DateTime:
                        case SqlDbType.Date:
                            input.InputType = InputType.DatePicker;
                            break;

                        case SqlDbType.NText:
                            input.InputType = InputType.Multiline;
                            break;

                        case SqlDbType.Char:
                        case SqlDbType.VarChar:
                        case SqlDbType.NChar:
                        case SqlDbType.NVarChar:
                        case SqlDbType.Udt:
                            // A string column with Length 0 gets a multiline box, and any other
                            // length gets a single-line text box.
                            if (column.Length == 0)
                            {
                                input.InputType = InputType.Multiline;
                                break;
                            }

                            input.InputType = InputType.Text;
                            break;

                        // Any SQL type not listed, such as uniqueidentifier, falls back to a plain
                        // text input.
                        default:
                            input.InputType = InputType.Text;
                            break;

                    }

                }
                return input;
            }

            /// <summary>
            /// Role inputs bind to Identifier + ".Name" as a label in view mode, and to Identifier
            /// + "Id" as an account picker in edit mode. IsMultiple is copied from the role. Unlike
            /// column inputs, Position is not set here.
            /// </summary>
            public FormElement CreateAutoInput(FormElement parent, Role role, bool viewMode)
            {
                FormElement input = parent.Elements.AddNew();
                input.Type = FormElementType.Input;
                input.Name = role.Identifier; 
                input.Title = MultiLanguageUtils.TryThreadCultureString(role.Name);
                if (viewMode)
                {
                    input.FieldName = role.Identifier + ".Name";
                    input.InputType = InputType.Label;
                }
                else
                {
                    input.FieldName = role.Identifier + "Id";
                    input.InputType = InputType.Account;
                }
                input.IsMultiple = role.IsMultiply;
                return input;
            }

            /// <summary>
            /// Builds a list view for the entity. It picks a free name and a position after the
            /// entity's existing views, then walks the entity and its bases to build one SELECT.
            /// Each visible column adds both a SELECT expression and a matching ViewColumn, so the
            /// view columns follow the query's column order.
            /// </summary>
            public View CreateAutoView()
            {
                string viewName = this.Name + "View";
                int i = 0;
                // Name probing works like form naming: DealView, then Deal1View, Deal2View and so
                // on.
                while (this.Model.Views.Contains(viewName))
                {
                    i++;
                    viewName = this.Name + i.ToString() + "View";
                }

                View view = new View(Model);
                view.Entity = this;
                view.Name = viewName;
                view.Title = MultiLanguageUtils.TryThreadCultureString(ListTitle);
                // Equals(v.Entity) is this.Equals, so only views of this entity count. For
                // example, existing positions 2 and 5 give 6, and no views gives 0 + 1 = 1.
                view.Position = Model.Views.Where(v => Equals(v.Entity)).Select(v => v.Position).DefaultIfEmpty(0).Max() + 1;

                var select = "";
                var columns = "";
                var joins = "";
                var order = "";
                Entity currentEntity = this;
                Column linkColumn = null;
                Entity parentEntity = null;
                // On each pass, parentEntity holds the more-derived entity already in the FROM
                // clause. Each base table is INNER JOINed on equal id fields: Base.[BaseIdField] =
                // Derived.[DerivedIdField]. Every row therefore needs a matching row in every
                // ancestor table.
                while (currentEntity != null)
                {

                    if (parentEntity == null)
                    {
                        joins = currentEntity.EntityQualifiedTableName;
                    }
                    else
                    {
                        joins = joins + " INNER JOIN " + currentEntity.EntityQualifiedTableName +
                                     " ON " + currentEntity.EntityQualifiedTableName + ".[" + currentEntity.EntityIdFieldName +
                                     "] = " + parentEntity.EntityQualifiedTableName + ".[" + parentEntity.EntityIdFieldName + "]";
                    }
                    foreach (Column column in currentEntity.Columns)
                    {
                        // Only the first id column found, which is this entity's own, becomes
                        // linkColumn. It is always selected, whatever its visibility, and its
                        // IsVisible is copied onto the view column. Id columns of ancestors reach
                        // the else branch and are handled like ordinary columns.
                        if (linkColumn == null && String.Equals(currentEntity.EntityIdFieldName, column.Name))
                        {
                            linkColumn = column;
                            ViewColumn viewc = view.Columns.AddNew();
                            viewc.Assign(column);
                            viewc.Name = column.Name;
                            viewc.Title = MultiLanguageUtils.TryThreadCultureString(column.Title);
                            viewc.Position = view.Columns.Count;
                            viewc.DisplayWidth = column.GetDisplayWidth();
                            viewc.IsVisible = column.IsVisible;
                            if (!String.IsNullOrEmpty(columns))
                                columns = columns + ", ";
                            columns = columns + currentEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                            // MLString columns are read through GetLangOrDefault(@UserLang), so
                            // whoever runs the query must supply a @UserLang parameter.
                            if (column.DataTypeName == "MLString")
                            {
                                columns = columns + ".GetLangOrDefault(@UserLang) as [" + column.Name + "]";
                            }
                        }
                        else
                        {
                            if (column.IsVisible)
                            {

                                // Looks for a display column up the referenced entity's base
                                // chain. It stops at the first entity that names a display field
                                // and also has that column in its own Columns. It throws when no
                                // entity in the chain qualifies.
                                if (column.DataRef != null)
                                {
                                    Column displayColumn = null;

                                    Entity refEntity = column.DataRef;
                                    while (refEntity != null && displayColumn == null)
                                    {
                                        if (!String.IsNullOrEmpty(refEntity.EntityDisplayFieldName))
                                        {
                                            displayColumn = refEntity.Columns.Find(refEntity.EntityDisplayFieldName);
                                        }
                                        refEntity = refEntity.Base;
                                    }
                                    if (displayColumn == null)
                                    {
                                        throw new Exception("don't find display name column for " + column.DataRef.Name);
                                    }
                                    // The join goes to the entity that owns the display column,
                                    // which may be an ancestor of DataRef rather than DataRef
                                    // itself.
                                    Entity refDisplayEntity = displayColumn.Entity;


                                    // For example, reference property Owner to an entity whose
                                    // display field is Name gives the output column OwnerName. If
                                    // the owning entity is User, the alias is User_Name.
                                    var alias = refDisplayEntity.Name + "_" + displayColumn.PropertyName;
                                    var columnName = column.PropertyName + refDisplayEntity.EntityDisplayFieldName;

                                    // Counts text matches of the alias in the join string, with
                                    // the alias used as a regex pattern. Each LEFT JOIN writes its
                                    // alias twice. So a second reference to the same display
                                    // entity sees a count of 2 and gets the alias
                                    // User_NameUser_Name_2, which keeps the two joins apart.
                                    var aliasCount = Regex.Matches(joins, alias).Count;
                                    if (aliasCount > 0)
                                    {
                                        alias = alias + alias + "_" + aliasCount;
                                    }


                                    // LEFT JOIN keeps rows whose reference is null, which then
                                    // show a NULL display value.
                                    joins = joins + " LEFT JOIN " + refDisplayEntity.EntityQualifiedTableName +
                                      " " + alias +
                                      " ON " + alias + ".[" + refDisplayEntity.EntityIdFieldName +
                                      "] = " + currentEntity.EntityQualifiedTableName + ".[" + column.Name + "]";

                                    if (!String.IsNullOrEmpty(columns))
                                        columns = columns + ", ";
                                    columns = columns + alias + "." + refDisplayEntity.EntityDisplayFieldName;
                                    if (displayColumn.DataTypeName == "MLString")
                                    {
                                        columns = columns + ".GetLangOrDefault(@UserLang)";
                                    }

                                    columns = columns + " AS [" + columnName + "]";

                                    // The view column takes the output alias as its name so it
                                    // matches the SELECT. DisplayWidth is not set on this branch.
                                    ViewColumn viewc = view.Columns.AddNew();
                                    viewc.Assign(column);
                                    viewc.Name = columnName;
                                    viewc.Title = MultiLanguageUtils.TryThreadCultureString(column.Title);
                                    viewc.Position = view.Columns.Count;
                                }
                                else if (currentEntity.IsEntityElement && String.Equals(column.Name, "EntityId", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!String.IsNullOrEmpty(columns))
                                        columns = columns + ", ";
                                    columns = columns + "[MetaEntity].[Title] AS Entity";
                                    joins = joins + " LEFT JOIN [MetaEntity] ON [MetaEntity].[EntityId] = " + currentEntity.EntityQualifiedTableName + ".[EntityId]";
                                    ViewColumn viewc = view.Columns.AddNew();
                                    viewc.Assign(column);
                                    viewc.Name = "Entity";
                                    viewc.Title = MultiLanguageUtils.TryThreadCultureString(column.Title);
                                    viewc.Position = view.Columns.Count;
                                    viewc.DisplayWidth = column.GetDisplayWidth();
                                    viewc.IsVisible = false;
                                    ViewGroup grp = view.Groups.AddNew();
                                    grp.Name = viewc.Name;
                                }
                                else if (column.PicklistSource == PicklistSource.Items)
                                {
                                    if (!String.IsNullOrEmpty(columns))
                                        columns = columns + ", ";
                                    columns = columns + currentEntity.EntityQualifiedTableName + ".[" + column.Name + "]";
                                    columns = columns + ", CASE " + currentEntity.EntityQualifiedTableName + ".[" + column.Name + "]";

                                    foreach (MetaProperty.MetaPicklistValue value in column.Picklist)
                                    {
                                        columns = columns + " WHEN '" + EscapeSqlLiteral(value.Value) + "' THEN '" + EscapeSqlLiteral(value.Name) + "'";
                                    }

                                    columns = columns + " END AS  [" + column.PropertyName + "Name]";

                                    ViewColumn viewc = view.Columns.AddNew();
                                    viewc.Assign(column);
                                    viewc.Name = column.Name;
                                    viewc.Title = MultiLanguageUtils.TryThreadCultureString(column.Name);
                                    viewc.Position = view.Columns.Count;
                                    viewc.IsVisible = false;

                                    ViewColumn viewcName = view.Columns.AddNew();
                                    viewcName.Assign(column);
                                    viewcName.Name = column.PropertyName + "Name";
                                    viewcName.Title = MultiLanguageUtils.TryThreadCultureString(column.Title);
                                    viewcName.Position = view.Columns.Count;
                                    viewcName.DisplayWidth = column.DisplayWidth;
                                }
                                else
                                {
                                    if (!String.IsNullOrEmpty(columns))
                                        columns = columns + ", ";
                                    columns = columns + currentEntity.EntityQualifiedTableName + ".[" + column.Name + "]";

                                    if (column.DataTypeName == "MLString")
                                    {
                                        columns = columns + ".GetLangOrDefault(@UserLang) as [" + column.Name + "]";
                                    }

                                    ViewColumn viewc = view.Columns.AddNew();
                                    viewc.Assign(column);
                                    viewc.Name = column.Name;
                                    viewc.Title = MultiLanguageUtils.TryThreadCultureString(column.Title);
                                    viewc.Position = view.Columns.Count;
                                    viewc.DisplayWidth = column.GetDisplayWidth();
                                }
                            }
                        }
                    }

                    parentEntity = currentEntity;
                    currentEntity = currentEntity.Base;
                }

                // Builds the final statement in the order SELECT, FROM and joins, optional WHERE,
                // optional ORDER BY.
                select = "SELECT " + columns + " FROM " + joins;

                // When the key is numeric, rows whose key equals -1 are left out.
                // linkColumn.Entity qualifies the key with the table that owns it.
                if (linkColumn != null && DbUtility.IsNumeric(linkColumn.SqlDataType))
                {
                    select = select + " WHERE " + linkColumn.Entity.EntityQualifiedTableName + ".[" + linkColumn.Name + "] != -1";
                }

                if (!String.IsNullOrEmpty(order))
                {
                    select = select + " ORDER BY " + order;
                }

                view.Query = StupidButifyQuery(select);
                return view;
            }

            Entity IType.GetEntity()
            {
                return this;
            }

            /// <summary>
            /// Copies into a new list because List&lt;Column&gt; cannot be returned as
            /// IList&lt;MetaProperty&gt;; generic lists are not covariant.
            /// </summary>
            IList<MetaProperty> IType.GetProperties()
            {
                List<Column> columns = GetColumns(true);
                List<MetaProperty> props = new List<MetaProperty>();
                foreach (Column column in columns)
                {
                    props.Add(column);
                }
                return props;
            }

            MetaProperty IType.GetProperty(string name)
            {
                return FindField(name, true);
            }

            /// <summary>
            /// One pending schema change. With Column null it applies to the entity's table,
            /// otherwise to that column. Type selects add, rename or delete.
            /// </summary>
            public class Change
            {
                public ChangeType Type
                {
                    get;
                    set;
                }

                public Column Column
                {
                    get;
                    set;
                }

                public Entity Entity
                {
                    get;
                    set;
                }

                public string OldName
                {
                    get;
                    set;
                }

                public string NewName
                {
                    get;
                    set;
                }



                /// <summary>
                /// Builds a human-readable description of the change. Table renames read
                /// Entity.OldTableName and column renames read Column.OldName, while Apply uses the
                /// OldName and NewName properties. A Type outside the enum, such as the default 0,
                /// gives the fallback text.
                /// </summary>
                public override string ToString()
                {
                    if (Column == null)
                    {
                        if (Type == ChangeType.Add)
                        {
                            return "Добавить таблицу '" + Entity.EntityTableName + "'";
                        }
                        if (Type == ChangeType.Rename)
                        {
                            return "Переименовать таблицу '" + Entity.OldTableName + "' в '" + Entity.EntityTableName + "'";
                        }
                        if (Type == ChangeType.Delete)
                        {
                            return "Удалить таблицу '" + Entity.EntityTableName + "'";
                        }
                    }
                    else
                    {
                        if (Type == ChangeType.Add)
                        {
                            return "Добавить поле '" + Column.Name + "'";
                        }
                        if (Type == ChangeType.Rename)
                        {
                            return "Переименовать поле '" + Column.OldName + "' в '" + Column.Name + "'";
                        }
                        if (Type == ChangeType.Delete)
                        {
                            return "Удалить поле '" + Column.Name + "'";
                        }
                    }
                    return "Ошибка";
                }

                /// <summary>
                /// Runs the change through the session. A Type value outside the three cases does
                /// nothing. Column deletion first drops the column's default constraints and
                /// foreign keys, because SQL Server refuses to drop a column that a constraint
                /// still depends on.
                /// </summary>
                public void Apply(DbSession session)
                {

                    if (Column == null)
                    {

                        if (Type == ChangeType.Add)
                        {
                            Entity.CreateTable(session);
                        }
                        else if (Type == ChangeType.Rename)
                        {
                            // sp_rename receives its names as quoted literals escaped with
                            // EscapeSqlLiteral. The 'object' type renames the table itself.
                            session.ExecuteNonQuery("exec sp_rename '" + EscapeSqlLiteral(OldName) + "', '" + EscapeSqlLiteral(NewName) + "', 'object'");
                        }
                        else if (Type == ChangeType.Delete)
                        {
                            session.ExecuteNonQuery("DROP TABLE " + Entity.EntityQualifiedTableName);
                        }
                    }
                    else
                    {
                        if (Type == ChangeType.Add)
                        {
                            var script = "ALTER TABLE " + Column.Entity.EntityQualifiedTableName + " ADD " + Column.Entity.CreateColumnScript(Column);
                            session.ExecuteNonQuery(script);
                        }
                        else
                        {
                            if (Type == ChangeType.Rename)
                            {
                                // The first argument is the qualified table name followed by "."
                                // and the old column name, which is the form sp_rename expects for
                                // the 'column' type.
                                session.ExecuteNonQuery("exec sp_rename '" + EscapeSqlLiteral(Column.Entity.EntityQualifiedTableName + "." + OldName) + "', '" + EscapeSqlLiteral(NewName) + "', 'column'");
                            }
                            else
                            {
                                if (Type == ChangeType.Delete)
                                {
                                    // Finds default constraints on this table and column by
                                    // matching the unqualified table name and the column name
                                    // against the catalog views.
                                    var query = @"select cs.Name from sys.default_constraints cs
                                inner join sysobjects o on cs.parent_object_id = o.id
                                inner join syscolumns c on c.id = o.id and cs.parent_column_id = c.colid
                                where o.name = @Table and c.name = @Column";
                                    using (DataTable cons = session.ExecuteDataTable(query, new SqlParam("Table", Column.Entity.EntityTableName),
                                                                                      new SqlParam("Column", Column.Name)))
                                    {
                                        foreach (DataRow row in cons.Rows)
                                        {
                                            // Each constraint name is bracket-quoted with any ]
                                            // doubled. The statement runs through ExecuteDataTable
                                            // even though it returns no rows.
                                            session.ExecuteDataTable("ALTER TABLE " + Column.Entity.EntityQualifiedTableName + " DROP CONSTRAINT [" +
                                                                     Convert.ToString(row["Name"]).Replace("]", "]]") + "]");
                                        }

                                    }

                                    // Matches foreign keys where the column is on either the
                                    // referencing or the referenced side. DISTINCT collapses the
                                    // one row per column pair that multi-column keys produce.
                                    query = @"select distinct fk.name
                            from sys.foreign_keys fk
                            inner join sysobjects po on fk.parent_object_id = po.id
                            inner join sysobjects ro on fk.referenced_object_id = ro.id
                            inner join sys.foreign_key_columns fc on fc.constraint_object_id = fk.object_id
                            inner join syscolumns pc on fc.parent_object_id = pc.id and fc.parent_column_id = pc.colid
                            inner join syscolumns rc on fc.referenced_object_id = rc.id and fc.referenced_column_id = rc.colid
                            where (po.name = @Table and pc.name = @Column) or (ro.name = @Table and rc.name = @Column)";
                                    using (DataTable cons = session.ExecuteDataTable(query, new SqlParam("Table", Column.Entity.EntityTableName),
                                                                                      new SqlParam("Column", Column.Name)))
                                    {
                                        foreach (DataRow row in cons.Rows)
                                        {
                                            session.ExecuteDataTable("ALTER TABLE " + Column.Entity.EntityQualifiedTableName + " DROP CONSTRAINT [" +
                                                                     Convert.ToString(row["Name"]).Replace("]", "]]") + "]");
                                        }

                                    }

                                    // The column is dropped only after its constraints are gone.
                                    query = "ALTER TABLE " + Column.Entity.EntityQualifiedTableName + " DROP COLUMN [" + Column.Name + "]";
                                    session.ExecuteNonQuery(query);
                                }
                            }
                        }

                    }
                }

            }

            /// <summary>
            /// Before the base deletion, removes the entity's access, mail, expression and
            /// group-modification rows in one parameterized batch. Link tables such as mailrulelink
            /// and MailSettingsRole are cleared before MailSettings, whose ids their subqueries
            /// select.
            /// </summary>
            protected override void DoDelete(DbSession session)
            {
                session.ExecuteNonQuery(@"delete from accessitemrole where ParentEntityId = @EntityId;
delete from accessItem where EntityId = @EntityId;
delete from AccessPhaseRule where EntityId = @EntityId;

delete from mailrulelink where MailSettingId in (select MailSettingId from MailSettings where EntityId = @EntityId);
delete from MailSettingsRole where MailSettingId in (select MailSettingId from MailSettings where EntityId = @EntityId);
delete from MailSettings where EntityId = @EntityId;

delete from MetaExpression where EntityId = @EntityId;

delete from GroupModifiedEntity where ModifiedEntityId = @EntityId;
;"
                    , new SqlParam("EntityId", Id));

                base.DoDelete(session);
            }


            /// <summary>
            /// Values start at 1, so a default Change.Type of 0 matches none of them.
            /// </summary>
            public enum ChangeType { Rename = 1, Add = 2, Delete = 3 }
        }

        #endregion

        #region EntityCollection

        /// <summary>
        /// Holds the model's entities and builds new items bound to the owning model.
        /// </summary>
        public class EntityCollection : MetaItemCollection<Entity>
        {
            private readonly Model _model;

            public EntityCollection(Model model)
                :base(null, true)
            {
                _model = model;
                // The AddingNew handler makes items created through AddNew real Entity instances
                // tied to this model.
                AddingNew += CollectionAddingNew;
            }

            private void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                e.NewObject = new Entity(Model);
            }

            public Model Model
			{
				get { return _model; }
			}

            public override void Refresh(DbSession session)
            {
                // Loads every MetaEntity row ordered by name. The NOLOCK hint reads without shared
                // locks, so uncommitted rows may be seen. DoRefresh matches rows on EntityId and
                // builds items through CreateItem.
                using (DataTable dt = session.ExecuteDataTable("SELECT * FROM MetaEntity (nolock) ORDER BY Name"))
                {
                    DoRefresh(session, dt, "EntityId");
                }
            }

            protected override Entity CreateItem(DbSession session, DataRow row)
            {
                return new Entity(Model, row);
            }

            /// <summary>
            /// Case-insensitive check that skips entities marked deleted.
            /// </summary>
            public bool ContainsTable(string tableName)
            {
                foreach (Entity e in this)
                {
                    if (!e.IsDeleted && String.Equals(e.EntityTableName, tableName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Returns the first entity whose table name matches, ignoring case. Unlike
            /// ContainsTable it does not skip deleted entities, so it can return null only when no
            /// entity matches at all.
            /// </summary>
            public Entity FindTable(string tableName)
            {
                foreach (Entity e in this)
                {
                    if (String.Equals(e.EntityTableName, tableName, StringComparison.OrdinalIgnoreCase))
                        return e;
                }
                return null;
            }

        }
        #endregion

        public partial class Column : MetaProperty
		{
			private static Column _empty = null;
		}
	}
}
