/*
 * Defines metadata items and their collections, each persisted as rows of a meta table and loaded
 * through a DbSession. Each item type names its table and key through TableName and IdFieldName,
 * registers its typed columns in InitializeFields, and names its parent collection in
 * GetParentList. Reference fields first hold a stored Guid. The getters turn that Guid into the
 * referenced object, and most of them write the object back into the field so later reads skip the
 * lookup. Child collections are created on first access, registered in OwnedItems and refreshed
 * from the database. Each collection's Refresh runs a query and hands the rows to DoRefresh, which
 * uses CreateItem to build an item from a row.
 */
using System;
using System.Data;
using System.Collections.Generic;
using TelnoTia.Db.Utility;
using System.ComponentModel;


namespace TelnoTia.Db.Meta
{
    public partial class Model
    {
        public partial class ViewFilterCollection : MetaItemCollection<ViewFilter>
        {
            #region event handlers

            /// <summary>
            /// Supplies the object for a new filter through AddingNewEventArgs, so that a filter
            /// added to this collection is already tied to the view that owns the collection.
            /// </summary>
            private void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                e.NewObject = new ViewFilter(this.View);
            }
            #endregion

            /// <summary>
            /// Casts Parent without checking it, so this throws InvalidCastException if the
            /// collection's parent is not a View.
            /// </summary>
            public View View
            {
                get
                {
                    return (View)Parent;
                }
            }

            /// <summary>
            /// Loads the filters of the owning view ordered by Position, passing the view id as a
            /// SQL parameter, and gives DoRefresh "ViewFilterId" as the key column. The DataTable
            /// is disposed once DoRefresh returns.
            /// </summary>
            public override void Refresh(DbSession session)
            {
                using (DataTable table = session.ExecuteDataTable
                    (@"SELECT * FROM MetaViewFilter (nolock) WHERE ViewId = @ViewId ORDER BY Position",
                        new SqlParam("ViewId", View.Id)))
                    DoRefresh(session, table, "ViewFilterId");
            }

            /// <summary>
            /// Builds one filter from a loaded row and binds it to the same View as the collection.
            /// </summary>
            protected override ViewFilter CreateItem(DbSession session, DataRow row)
            {
                return new ViewFilter(View, row);
            }
        }

        /// <summary>
        /// A form definition stored in MetaForm under key FormId and held in Model.Forms. It may be
        /// bound to an Entity and owns three child collections (elements, event bindings, handlers)
        /// that load on first access. Through IType it exposes its field-bound elements as
        /// properties.
        /// </summary>
        public class Form : MetaItem, IType
        {
            #region static

            /// <summary>
            /// Four event kinds, each an anonymous object with Code and a localized display Name.
            /// Because the array is typed object[], callers reach Code and Name only through
            /// reflection, dynamic or data binding.
            /// </summary>
            public static readonly object[] EventList = new[]
                {
                    new { Code = "open", Name = "Открытие" },
                    new { Code = "validate", Name = "Проверка" },
                    new { Code = "save", Name = "Сохранение" },
                    new { Code = "saved", Name = "После сохранения" }
                };

            #endregion

            #region construct

            /// <summary>
            /// Creates a form that has no id and no row yet.
            /// </summary>
            public Form(Model model) : base(model)
            {
            }

            /// <summary>
            /// Creates a form for a known id without loading a row, passing null as the base's
            /// middle argument.
            /// </summary>
            public Form(Model model, Guid id) : base(model, null, id)
            {
            }

            /// <summary>
            /// Creates a form from a row already read from MetaForm.
            /// </summary>
            public Form(Model model, DataRow row) : base(model, null, row)
            {
            }

            #endregion

            /// <summary>
            /// Before removing the form, clears any reference the bound entity holds to it as its
            /// edit or view form. Forms are compared by Id, not by reference. The entity is saved
            /// before base.DoDelete, so it has already stopped pointing at this form's id when the
            /// form row goes.
            /// </summary>
            protected override void DoDelete(DbSession session)
            {
                bool changed = false;

                if (Entity != null && Entity.EditForm != null && Entity.EditForm.Id == base.Id)
                {
                    Entity.EditForm = null;
                    changed = true;
                }
                if (Entity != null && Entity.ViewForm != null && Entity.ViewForm.Id == base.Id)
                {
                    Entity.ViewForm = null;
                    changed = true;
                }
                // Saves the entity at most once. For example, a form used as both the edit and the
                // view form of its entity has both references cleared, and the entity is then
                // saved one time.
                if (changed)
                    Entity.Save(session);

                base.DoDelete(session);
            }

            /// <summary>
            /// Forms belong to the model-wide list, not to an entity, even when EntityId is set.
            /// </summary>
            protected override IDbObjectCollection GetParentList()
            {
                return Model.Forms;
            }

            /// <summary>
            /// Registers this type's columns after the base columns. The names must match
            /// MetaForm's columns because they are also used as indexer keys, for example
            /// this["EntityId"].
            /// </summary>
            protected override void InitializeFields(object context)
            {
                base.InitializeFields(context);
                Values.Add("EntityId", SqlDbType.UniqueIdentifier);
                Values.Add("TitleFormula", SqlDbType.NVarChar);
                Values.Add("IsEditForm", SqlDbType.Bit);
            }

            #region public methods

            /// <summary>
            /// Reading Elements loads the element collection if it has not been loaded yet. Find is
            /// passed true along with the id.
            /// </summary>
            public FormElement GetElement(Guid id)
            {
                return Elements.Find(id, true);
            }

            /// <summary>
            /// Flattens the element collection into a new list through GetAllElements. Each call
            /// builds a fresh list, so callers may change it freely.
            /// </summary>
            public List<FormElement> GetElementList()
            {
                List<FormElement> list = new List<FormElement>();
                Elements.GetAllElements(list);
                return list;
            }

            /// <summary>
            /// Same walk as GetElementList, but the elements are keyed by their Guid.
            /// </summary>
            public Dictionary<Guid, FormElement> GetElementDictionary()
            {
                Dictionary<Guid, FormElement> dict = new Dictionary<Guid, FormElement>();
                Elements.GetAllElements(dict);
                return dict;
            }

            #endregion

            #region properties

            /// <summary>
            /// Key column that the base persistence code uses for this table.
            /// </summary>
            protected override string IdFieldName
            {
                get
                {
                    return "FormId";
                }
            }

            /// <summary>
            /// Meta table that the base persistence code reads from and writes to.
            /// </summary>
            protected override string TableName
            {
                get
                {
                    return "MetaForm";
                }
            }

            /// <summary>
            /// The EntityId field holds one of three things: null or DBNull when unset, a Guid
            /// loaded from the row, or the Entity object after the first resolution or a set.
            /// Guid.Empty counts as no entity. Any other content makes the (Guid) cast throw.
            /// </summary>
            [DisplayName("Сущность")]
            [Description("Сущность")]
            public Entity Entity
            {
                get
                {
                    object entityField = this["EntityId"];
                    if (entityField == null || entityField is DBNull)
                        return null;
                    if (entityField is Entity)
                        return (Entity)entityField;
                    else if (Guid.Empty == (Guid)entityField)
                        return null;
                    else
                    {
                        // Looks up the stored Guid in the model's entity list.
                        Entity entity = Model.Entities.Items[(Guid)entityField];
                        // Writes the resolved Entity back into the field so the next read returns
                        // it through the "is Entity" branch. The finally block keeps UnlockUpdate
                        // paired with LockUpdate even if the assignment throws.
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
                }
                // Stores the Entity object itself, or null, in place of a Guid. The getter returns
                // it as is.
                set { this["EntityId"] = value; }
            }

            /// <summary>
            /// Cache for the element collection. It stays null until Elements is first read.
            /// </summary>
            FormElementCollection _elements;
            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            [OwnedItems]
            public FormElementCollection Elements
            {
                get
                {
                    // Creates the collection once and registers it in OwnedItems. It loads stored
                    // rows only for a form that is not new, because a new form has none. The
                    // Events and Handlers getters below follow the same rule.
                    if (_elements == null)
                    {
                        _elements = new FormElementCollection(this);
                        OwnedItems.Add(_elements);
                        if (!IsNew)
                            _elements.Refresh(Session);
                    }
                    return _elements;
                }
            }

            FormEventBindingCollection _events;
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
                            _events.Refresh(Session);
                    }
                    return _events;
                }
            }

            FormHandlerCollection _handlers;
            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            [OwnedItems]
            public FormHandlerCollection Handlers
            {
                get
                {
                    if (_handlers == null)
                    {
                        _handlers = new FormHandlerCollection(this);
                        OwnedItems.Add(_handlers);
                        if (!IsNew)
                            _handlers.Refresh(Session);
                    }
                    return _handlers;
                }
            }

            /// <summary>
            /// DbToString converts the raw field value, which may be DBNull, into a string.
            /// </summary>
            public string TitleFormula
            {
                get { return DbUtility.DbToString(this["TitleFormula"]); }
                set { this["TitleFormula"] = value; }
            }

            /// <summary>
            /// Read through DbUtility.DbToBoolean, so a DBNull field is not cast directly.
            /// </summary>
            public bool IsEditForm
            {
                get { return DbUtility.DbToBoolean(this["IsEditForm"]); }
                set { this["IsEditForm"] = value; }
            }

            #region IType members

            /// <summary>
            /// IType view of the form: the entity it edits or shows.
            /// </summary>
            Entity IType.GetEntity()
            {
                return Entity;
            }

            /// <summary>
            /// Only elements with a non-empty FieldName count as properties. Elements without a
            /// field binding are left out, and the order follows GetAllElements.
            /// </summary>
            IList<MetaProperty> IType.GetProperties()
            {
                List<FormElement> elements = GetElementList();
                List<MetaProperty> props = new List<MetaProperty>();
                foreach (FormElement element in elements)
                    if (!string.IsNullOrEmpty(element.FieldName))
                        props.Add(element);
                return props;
            }

            /// <summary>
            /// Resolves a property by field name rather than by element name, passing true to
            /// FindByField.
            /// </summary>
            MetaProperty IType.GetProperty(string name)
            {
                return Elements.FindByField(name, true);
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Model-wide list of forms. Its base is given a null parent, so the owning model is kept
        /// in its own property.
        /// </summary>
        public class FormCollection : MetaItemCollection<Form>
        {
            public FormCollection(Model model)
                : base(null, true)
            {
                Model = model;
                // A form added through the collection's AddingNew mechanism is created against the
                // stored model.
                AddingNew += (sender, e) => e.NewObject = new Form(Model);
            }

            public Model Model { get; private set; }

            /// <summary>
            /// Loads every form row, ordered by Name, keyed by FormId.
            /// </summary>
            public override void Refresh(DbSession session)
            {
                using (DataTable table = session.ExecuteDataTable("SELECT * FROM MetaForm (nolock) ORDER BY Name"))
                    DoRefresh(session, table, "FormId");
            }

            /// <summary>
            /// Builds a form from a row against the same model.
            /// </summary>
            protected override Form CreateItem(DbSession session, DataRow row)
            {
                return new Form(Model, row);
            }
        }

        /// <summary>
        /// A link from an owner entity to a child entity, optionally through one column of the
        /// child, together with an AssociationType stored as an int. It is stored in
        /// MetaAssociation under key AssociationId.
        /// </summary>
        public class Association : MetaItem
        {
            public Association(Entity entity)
                : base(entity)
            {
            }

            public Association(Entity entity, Guid id)
                : base(entity, null, id)
            {
            }

            public Association(Entity entity, DataRow row)
                : base(entity, null, row)
            {
            }

            /// <summary>
            /// Returns null when the association has no owner. Otherwise it returns the owner's
            /// Associations collection, which loads that collection if needed.
            /// </summary>
            protected override IDbObjectCollection GetParentList()
            {
                return Owner == null ? null : Owner.Associations;
            }

            /// <summary>
            /// Registers the four link columns.
            /// </summary>
            protected override void InitializeFields(object context)
            {
                base.InitializeFields(context);
                Values.Add("OwnerEntityId", SqlDbType.UniqueIdentifier);
                Values.Add("ChildEntityId", SqlDbType.UniqueIdentifier);
                Values.Add("ChildFieldId", SqlDbType.UniqueIdentifier);
                Values.Add("AssociationType", SqlDbType.Int);
                // Stores whatever context the base passes into InitializeFields as the owner
                // value.
                this["OwnerEntityId"] = context;
                // Stored as an int, not as the enum, which matches what the Type setter writes.
                this["AssociationType"] = (int)AssociationType.Undefined;
            }

            protected override string IdFieldName
            {
                get
                {
                    return "AssociationId";
                }
            }

            protected override string TableName
            {
                get
                {
                    return "MetaAssociation";
                }
            }

            /// <summary>
            /// Resolves OwnerEntityId with the same null, Guid.Empty, Guid or cached-object rules
            /// as Form.Entity, caching the resolved entity back into the field.
            /// </summary>
            public Entity Owner
            {
                get
                {
                    object field = this["OwnerEntityId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is Entity)
                        return (Entity)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                    {
                        Entity entity = Model.Entities.Items[(Guid)field];
                        LockUpdate();
                        try
                        {
                            this["OwnerEntityId"] = entity;
                        }
                        finally
                        {
                            UnlockUpdate();
                        }
                        return entity;
                    }
                }
                set { this["OwnerEntityId"] = value; }
            }

            /// <summary>
            /// Resolves ChildEntityId in the same way as Owner and caches the entity once it is
            /// found.
            /// </summary>
            public Entity Child
            {
                get
                {
                    object field = this["ChildEntityId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is Entity)
                        return (Entity)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                    {
                        Entity entity = Model.Entities.Items[(Guid)field];
                        LockUpdate();
                        try
                        {
                            this["ChildEntityId"] = entity;
                        }
                        finally
                        {
                            UnlockUpdate();
                        }
                        return entity;
                    }
                }
                set { this["ChildEntityId"] = value; }
            }

            /// <summary>
            /// The child column can only be resolved through Child. When Child is null this returns
            /// null, even if a Column object is already stored in the field.
            /// </summary>
            public Column ChildField
            {
                get
                {
                    object field = this["ChildFieldId"];
                    if (field == null || field is DBNull || Child == null)
                        return null;
                    if (field is Column)
                        return (Column)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                    {
                        // Searches only the child entity's own columns, not the columns it
                        // inherits, and loads them if they have not been loaded yet.
                        Column column = Child.Columns.Items[(Guid)field];
                        LockUpdate();
                        try
                        {
                            this["ChildFieldId"] = column;
                        }
                        finally
                        {
                            UnlockUpdate();
                        }
                        return column;
                    }
                }
                set { this["ChildFieldId"] = value; }
            }

            /// <summary>
            /// The getter unboxes the field directly. It relies on the field holding an int, as set
            /// by InitializeFields or the setter; if the field held DBNull, the cast would throw.
            /// </summary>
            public AssociationType Type
            {
                get { return (AssociationType)this["AssociationType"]; }
                set { this["AssociationType"] = (int)value; }
            }
        }

        /// <summary>
        /// Associations owned by one entity, which is the collection's parent.
        /// </summary>
        public class AssociationCollection : MetaItemCollection<Association>
        {
            #region construct

            public AssociationCollection(Entity entity)
                : base(entity, true)
            {
                // Each new association gets the owning entity through CollectionAddingNew below.
                AddingNew += new AddingNewEventHandler(CollectionAddingNew);
            }

            #endregion

            #region event handlers

            private void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                e.NewObject = new Association(Entity);
            }
            #endregion

            /// <summary>
            /// Casts Parent without checking it, so this throws InvalidCastException if the parent
            /// is not an Entity.
            /// </summary>
            public Entity Entity
            {
                get
                {
                    return (Entity)Parent;
                }
            }

            /// <summary>
            /// Loads only the associations whose OwnerEntityId equals this entity's id, ordered by
            /// Position.
            /// </summary>
            public override void Refresh(DbSession session)
            {
                using (DataTable table = session.ExecuteDataTable
                    (@"SELECT * FROM MetaAssociation (nolock) WHERE OwnerEntityId = @EntityId ORDER BY Position",
                        new SqlParam("EntityId", Entity.Id)))
                    DoRefresh(session, table, "AssociationId");
            }

            protected override Association CreateItem(DbSession session, DataRow row)
            {
                return new Association(Entity, row);
            }
        }

        /// <summary>
        /// A named category of rules that owns a Rule collection. The constants below are codes
        /// used as keys into Model.RuleTypes; Entity.DeletionRule, for example, looks up the
        /// DeletionRules type.
        /// </summary>
        public class RuleType : MetaItem
        {
            #region constants

            /// <summary>
            /// Code of default FormRule type.
            /// </summary>
            public const string FormsRules = "FormsRules";
            /// <summary>
            /// Code of default ViewRule type.
            /// </summary>
            public const string ViewsRules = "ViewsRules";
            /// <summary>
            /// Code of default EntityDeletionRule type.
            /// </summary>
            public const string DeletionRules = "DeletionRules";

            #endregion

            public RuleType(Model model) : base(model)
            {
            }

            /// <summary>
            /// Unlike the other row constructors in this file, this one passes the model's Session
            /// as the base's middle argument.
            /// </summary>
            public RuleType(Model model, DataRow row) : base(model, model.Session, row)
            {
            }

            protected override IDbObjectCollection GetParentList()
            {
                return Model.RuleTypes;
            }

            /// <summary>
            /// IsSystem defaults to false. AllowedTiers is left unset, which the getter reads as
            /// all tiers.
            /// </summary>
            protected override void InitializeFields(object context)
            {
                base.InitializeFields(context);
                Values.Add("IsSystem", SqlDbType.Bit);
                Values.Add("AllowedTiers", SqlDbType.Int);
                this["IsSystem"] = false;
            }

            protected override string IdFieldName
            {
                get
                {
                    return "RuleTypeId";
                }
            }

            protected override string TableName
            {
                get
                {
                    return "MetaRuleType";
                }
            }

            /// <summary>
            /// Unlike Form's collections, these rules are refreshed even when the rule type is new.
            /// </summary>
            private RuleCollection _rules;
            [OwnedItems]
            public RuleCollection Rules
            {
                get
                {
                    if (_rules == null)
                    {
                        _rules = new RuleCollection(this);
                        OwnedItems.Add(_rules);
                        _rules.Refresh(Session);
                    }
                    return _rules;
                }
            }

            public bool IsSystem
            {
                get { return DbUtility.DbToBoolean(this["IsSystem"]); }
                set { this["IsSystem"] = value; }
            }

            /// <summary>
            /// A stored value of 0 means no restriction. For example, a fresh rule type reads back
            /// as Database | Server | Client. The setter stores null for 0, so assigning an empty
            /// Tier value also reads back as all three tiers.
            /// </summary>
            public Tier AllowedTiers
            {
                get
                {
                    int tiers = DbUtility.DbToInt(this["AllowedTiers"]);
                    return tiers == 0
                        ? Tier.Database | Tier.Server | Tier.Client
                        : (Tier)tiers;
                }
                set
                {
                    // Turns 0 into null. Any other value is stored as its int.
                    this["AllowedTiers"] = (int)value == 0 ? null : (int?)value;
                }
            }
        }

        public partial class Entity : MetaItem, IType
        {
            /// <summary>
            /// Shared placeholder entity created on first access, with no model, Id Guid.Empty and
            /// blank title and name. The getters in this file likewise treat Guid.Empty as "no
            /// reference".
            /// </summary>
            private static Entity _empty;
            public static Entity Empty
            {
                get
                {
                    if (_empty == null)
                    {
                        _empty = new Entity(null);
                        _empty.Id = Guid.Empty;
                        _empty.Title = "";
                        _empty.Name = "";
                    }
                    return _empty;
                }
            }

            #region construct

            /// <summary>
            /// Creates an entity that has no id and no row yet.
            /// </summary>
            public Entity(Model model) : base(model)
            {
            }

            public Entity(Model model, Guid id)
                : base(model, null, id)
            {
            }

            public Entity(Model model, DataRow row) : base(model, null, row)
            {
            }

            #endregion

            protected override IDbObjectCollection GetParentList()
            {
                return Model.Entities;
            }

            /// <summary>
            /// Registers every MetaEntity column and sets defaults for a new entity. The defaults
            /// include schema "dbo", kind Measure and IsViewProcessLink true; all other flags are
            /// false and SearchWeight is 0.
            /// </summary>
            protected override void InitializeFields(object context)
            {
                base.InitializeFields(context);
                Values.Add("IsAbstract", SqlDbType.Bit);
                Values.Add("IsSystem", SqlDbType.Bit);
                Values.Add("ListTitle", SqlDbType.NVarChar);
                Values.Add("TableName", SqlDbType.NVarChar);
                Values.Add("IdFieldName", SqlDbType.NVarChar);
                Values.Add("DisplayFieldName", SqlDbType.NVarChar);
                Values.Add("EntityKindId", SqlDbType.Int);
                Values.Add("OwnerName", SqlDbType.NVarChar);
                Values.Add("BaseId", SqlDbType.UniqueIdentifier);
                Values.Add("ViewFormId", SqlDbType.UniqueIdentifier);
                Values.Add("EditFormId", SqlDbType.UniqueIdentifier);
                Values.Add("DefaultViewId", SqlDbType.UniqueIdentifier);
                Values.Add("IsEntityElement", SqlDbType.Bit);
                Values.Add("DeletionRuleId", SqlDbType.UniqueIdentifier);
                Values.Add("DeletionQuery", SqlDbType.NVarChar);
                Values.Add("SearchWeight", SqlDbType.Int);
                Values.Add("IsViewHomeVisible", SqlDbType.Bit);
                Values.Add("IsViewSocialVisible", SqlDbType.Bit);
                Values.Add("IsViewProcessLink", SqlDbType.Bit);
                Values.Add("IsAccessMatrixVisible", SqlDbType.Bit);
                // IsViewSampled is registered with a version argument, and its property calls
                // AssertFieldVersion before every read and write.
                Values.Add("IsViewSampled", SqlDbType.Bit, false, new Version(3, 14));
                this["OwnerName"] = "dbo";
                this["IsAbstract"] = false;
                this["IsSystem"] = false;
                this["EntityKindId"] = EntityKind.Measure;
                this["IsEntityElement"] = false;
                this["SearchWeight"] = 0;
                this["IsViewHomeVisible"] = false;
                this["IsViewSocialVisible"] = false;
                this["IsViewProcessLink"] = true;
                this["IsAccessMatrixVisible"] = false;
                this["IsViewSampled"] = false;
            }

            /// <summary>
            /// Table name as it was before the first change made through EntityTableName since the
            /// entity was last loaded.
            /// </summary>
            string _oldTableName;
            /// <summary>
            /// Clears the remembered table name after a load, so the next change records the name
            /// as it was loaded.
            /// </summary>
            protected override void DoAfterLoad()
            {
                base.DoAfterLoad();
                _oldTableName = null;
            }

            /// <summary>
            /// Collects this entity's columns and then each ancestor's, nearest first, by following
            /// Base until it is null. A new list is built on each read.
            /// </summary>
            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public List<Column> Fields
            {
                get
                {
                    List<Column> list = new List<Column>();
                    Entity entity = this;
                    while (entity != null)
                    {
                        foreach (Column column in entity.Columns)
                            list.Add(column);
                        entity = entity.Base;
                    }
                    return list;
                }
            }

            /// <summary>
            /// Checks the entity's own columns first and then ancestors from the nearest outward,
            /// so a derived column shadows a base column with the same field name. When
            /// searchInherited is false, only own columns are checked.
            /// </summary>
            public Column FindField(string fieldName, bool searchInherited)
            {
                Column result = Columns.FindByFieldName(fieldName);
                if (result != null)
                    return result;
                if (searchInherited)
                {
                    Entity entity = Base;
                    while (entity != null)
                    {
                        result = entity.Columns.FindByFieldName(fieldName);
                        if (result != null)
                            return result;
                        entity = entity.Base;
                    }
                }
                return null;
            }

            /// <summary>
            /// Starts with this entity itself, so x.IsInherits(x) is true. Each step compares with
            /// == against the next entity up the Base chain.
            /// </summary>
            public bool IsInherits(Entity entity)
            {
                Entity current = this;
                while (current != null)
                {
                    if (current == entity)
                        return true;
                    current = current.Base;
                }
                return false;
            }

            protected override string IdFieldName
            {
                get
                {
                    return "EntityId";
                }
            }

            protected override string TableName
            {
                get
                {
                    return "MetaEntity";
                }
            }

            /// <summary>
            /// With includeInherited false, the loop breaks after the first pass and returns only
            /// this entity's columns. With true, the result matches Fields.
            /// </summary>
            public List<Column> GetColumns(bool includeInherited)
            {
                List<Column> result = new List<Column>();
                Entity entity = this;
                while (entity != null)
                {
                    foreach (Column column in entity.Columns)
                        result.Add(column);
                    if (!includeInherited)
                        break;
                    entity = entity.Base;
                }
                return result;
            }

            /// <summary>
            /// Same walk as GetColumns, applied to roles.
            /// </summary>
            public List<Role> GetRoles(bool includeInherited)
            {
                List<Role> result = new List<Role>();
                Entity entity = this;
                while (entity != null)
                {
                    foreach (Role role in entity.Roles)
                        result.Add(role);
                    if (!includeInherited)
                        break;
                    entity = entity.Base;
                }
                return result;
            }

            #region properties

            /// <summary>
            /// Lazily created column collection. Like the Associations, Roles and DataHandlers
            /// collections below, it is refreshed from the database on first access, even when the
            /// entity is new.
            /// </summary>
            ColumnCollection _columns;
            [DisplayName("Колонки")]
            [Description("Список колонок")]
            [Category("Определение")]
            [OwnedItems]
            public ColumnCollection Columns
            {
                get
                {
                    if (_columns == null)
                    {
                        _columns = new ColumnCollection(this);
                        OwnedItems.Add(_columns);
                        _columns.Refresh(Session);
                    }
                    return _columns;
                }
            }

            AssociationCollection _associations;
            [DisplayName("Ассоциации")]
            [Description("Список связанных сущностей")]
            [Category("Определение")]
            [OwnedItems]
            public AssociationCollection Associations
            {
                get
                {
                    if (_associations == null)
                    {
                        _associations = new AssociationCollection(this);
                        OwnedItems.Add(_associations);
                        _associations.Refresh(Session);
                    }
                    return _associations;
                }
            }

            RoleCollection _roles;
            [DisplayName("Роли")]
            [Description("Список ролей")]
            [Category("Определение")]
            [OwnedItems]
            public RoleCollection Roles
            {
                get
                {
                    if (_roles == null)
                    {
                        _roles = new RoleCollection(this);
                        OwnedItems.Add(_roles);
                        _roles.Refresh(Session);
                    }
                    return _roles;
                }
            }

            DataHandlerCollection _dataHandlers;
            [OwnedItems]
            public DataHandlerCollection DataHandlers
            {
                get
                {
                    if (_dataHandlers == null)
                    {
                        _dataHandlers = new DataHandlerCollection(this);
                        OwnedItems.Add(_dataHandlers);
                        _dataHandlers.Refresh(Session);
                    }
                    return _dataHandlers;
                }
            }

            /// <summary>
            /// Falls back to ToString() when no list title is stored or the stored title is empty.
            /// </summary>
            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public string ListTitle
            {
                get
                {
                    return string.IsNullOrEmpty(DefaultListTitle) ? ToString() : DefaultListTitle;
                }
            }

            [DisplayName("Заголовок списка")]
            [Description("Заголовок для списка элементов")]
            [Category("Отображение")]
            public string DefaultListTitle
            {
                get { return DbUtility.DbToString(this["ListTitle"]); }
                set { this["ListTitle"] = value; }
            }

            /// <summary>
            /// Maps to the stored TableName column. The setter also records the previous name.
            /// </summary>
            [DisplayName("Название таблицы")]
            [Description("Таблица БД")]
            [Category("База данных")]
            public string EntityTableName
            {
                get { return DbUtility.DbToString(this["TableName"]); }
                set
                {
                    // Captures the name only while nothing has been recorded. For example,
                    // renaming A to B and then to C leaves "A" recorded. If the loaded name was
                    // empty, however, the next change records the intermediate name instead.
                    if (String.IsNullOrEmpty(_oldTableName))
                        _oldTableName = EntityTableName;
                    this["TableName"] = value;
                }
            }

            [DisplayName("Схема")]
            [Description("Схема")]
            [Category("База данных")]
            public string EntityOwner
            {
                get { return DbUtility.DbToString(this["OwnerName"]); }
                set { this["OwnerName"] = value; }
            }

            /// <summary>
            /// Brackets the table name, adding the schema only when it is set and is not dbo. For
            /// example, owner "DBO" and table "T" give "[T]", and owner "s" gives "[s].[T]". The
            /// schema comparison ignores case under the current culture.
            /// </summary>
            [Browsable(false)]
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public string EntityQualifiedTableName
            {
                get
                {
                    if (String.IsNullOrEmpty(EntityOwner) || EntityOwner.Equals("dbo", StringComparison.CurrentCultureIgnoreCase))
                        return "[" + EntityTableName + "]";
                    else
                        return "[" + EntityOwner + "].[" + EntityTableName + "]";
                }
            }

            /// <summary>
            /// Unlike the form and view references, the resolved base entity is not cached back
            /// into BaseId, so every read of a Guid value repeats the lookup in Model.Entities.
            /// </summary>
            [DisplayName("Наследует от")]
            [Description("Базовая сущность")]
            [Category("Определение")]
            public Entity Base
            {
                get
                {
                    object field = this["BaseId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is Entity)
                        return (Entity)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                        return Model.Entities.Items[(Guid)field];
                }
                set { this["BaseId"] = value; }
            }

            /// <summary>
            /// Ancestors only, nearest first. The entity itself is not included.
            /// </summary>
            public List<Entity> Bases
            {
                get
                {
                    List<Entity> list = new List<Entity>();
                    Entity entity = Base;
                    while (entity != null)
                    {
                        list.Add(entity);
                        entity = entity.Base;
                    }
                    return list;
                }
            }

            [DisplayName("Правило удаления")]
            [Description("Правило проверки возможности удаления")]
            public Rule DeletionRule
            {
                // Resolves the rule inside the DeletionRules rule type, which loads that type's
                // rules if needed. The result is not cached back into the field.
                get
                {
                    object field = this["DeletionRuleId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is Rule)
                        return (Rule)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                        return Model.RuleTypes[RuleType.DeletionRules].Rules.Items[(Guid)field];
                }
                set
                {
                    this["DeletionRuleId"] = value;
                }
            }

            public string DeletionQuery
            {
                get { return DbUtility.DbToString(this["DeletionQuery"]); }
                set { this["DeletionQuery"] = value; }
            }

            [DisplayName("Системная")]
            [Description("Системная сущность")]
            [Category("Определение")]
            public bool IsSystem
            {
                get { return DbUtility.DbToBoolean(this["IsSystem"]); }
                set { this["IsSystem"] = value; }
            }

            [DisplayName("Абстрактная")]
            [Description("Абстрактная сущность")]
            [Category("Определение")]
            public bool IsAbstract
            {
                get { return DbUtility.DbToBoolean(this["IsAbstract"]); }
                set { this["IsAbstract"] = value; }
            }

            [DisplayName("Тип")]
            [Description("Вид сущности")]
            [Category("Определение")]
            public EntityKind Kind
            {
                get { return (EntityKind)this["EntityKindId"]; }
                set { this["EntityKindId"] = (int)value; }
            }

            [DisplayName("Ключ")]
            [Description("Название поля идентификатора")]
            [Category("Определение")]
            public string EntityIdFieldName
            {
                get { return DbUtility.DbToString(this["IdFieldName"]); }
                set { this["IdFieldName"] = value; }
            }

            /// <summary>
            /// Returns the entity's own key field name if it is non-empty. Otherwise it returns the
            /// first non-empty name found walking up Base. If none is found, the last empty value
            /// read is returned. For example, a child with no name whose parent has "Id" returns
            /// "Id".
            /// </summary>
            public string GetEntityIdFieldName()
            {
                string name = EntityIdFieldName;

                if (String.IsNullOrEmpty(name))
                {
                    Entity entity = Base;
                    while (entity != null)
                    {
                        name = entity.EntityIdFieldName;
                        if (!String.IsNullOrEmpty(name))
                            break;
                        entity = entity.Base;
                    }
                }

                return name;
            }

            [DisplayName("Поле названия")]
            [Description("Название поля используемого для вывода на экран строки")]
            [Category("Определение")]
            public string EntityDisplayFieldName
            {
                get { return DbUtility.DbToString(this["DisplayFieldName"]); }
                set { this["DisplayFieldName"] = value; }
            }

            /// <summary>
            /// Same inheritance lookup as GetEntityIdFieldName, applied to the display field name.
            /// </summary>
            public string GetEntityDisplayFieldName()
            {
                string name = EntityDisplayFieldName;

                if (String.IsNullOrEmpty(name))
                {
                    Entity entity = Base;
                    while (entity != null)
                    {
                        name = entity.EntityDisplayFieldName;
                        if (!String.IsNullOrEmpty(name))
                            break;
                        entity = entity.Base;
                    }
                }

                return name;
            }

            /// <summary>
            /// Resolves EditFormId through Model.Forms and caches the Form object back into the
            /// field under LockUpdate and UnlockUpdate. Form.DoDelete clears this reference when
            /// the form is deleted.
            /// </summary>
            [DisplayName("Форма редактирования")]
            [Description("Форма редактирования")]
            public Form EditForm
            {
                get
                {
                    object field = this["EditFormId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is Form)
                        return (Form)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                    {
                        Form form = Model.Forms.Items[(Guid)field];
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
                }
                set { this["EditFormId"] = value; }
            }

            /// <summary>
            /// Same resolve-and-cache pattern as EditForm, applied to ViewFormId.
            /// </summary>
            [DisplayName("Форма просмотра")]
            [Description("Форма просмотра")]
            public Form ViewForm
            {
                get
                {
                    object field = this["ViewFormId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is Form)
                        return (Form)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                    {
                        Form form = Model.Forms.Items[(Guid)field];
                        LockUpdate();
                        try
                        {
                            this["ViewFormId"] = form;
                        }
                        finally
                        {
                            UnlockUpdate();
                        }
                        return form;
                    }
                }
                set { this["ViewFormId"] = value; }
            }

            /// <summary>
            /// Resolves the view through Model.Views and caches it back into DefaultViewId in the
            /// same way as the form references.
            /// </summary>
            [DisplayName("Представление по умолчанию")]
            [Description("Представление по умолчанию")]
            public View DefaultView
            {
                get
                {
                    object field = this["DefaultViewId"];
                    if (field == null || field is DBNull)
                        return null;
                    if (field is View)
                        return (View)field;
                    else if (Guid.Empty == (Guid)field)
                        return null;
                    else
                    {
                        View view = Model.Views.Items[(Guid)field];
                        LockUpdate();
                        try
                        {
                            this["DefaultViewId"] = view;
                        }
                        finally
                        {
                            UnlockUpdate();
                        }
                        return view;
                    }
                }
                set { this["DefaultViewId"] = value; }
            }

            public bool IsEntityElement
            {
                get { return DbUtility.DbToBoolean(this["IsEntityElement"]); }
                set { this["IsEntityElement"] = value; }
            }

            [DisplayName("Вес в поисковом индексе")]
            [Description("Вес в поисковом индексе")]
            public int SearchWeight
            {
                get { return DbUtility.DbToInt(this["SearchWeight"]); }
                set { this["SearchWeight"] = value; }
            }

            [DisplayName("Показывать кнопку домой")]
            [Description("Показывать пользователю кнопку домой в пути")]
            public bool IsViewHomeVisible
            {
                get { return DbUtility.DbToBoolean(this["IsViewHomeVisible"]); }
                set { this["IsViewHomeVisible"] = value; }
            }

            [DisplayName("Показывать социальный блок")]
            [Description("Показывать социальный блок")]
            public bool IsViewSocialVisible
            {
                get { return DbUtility.DbToBoolean(this["IsViewSocialVisible"]); }
                set { this["IsViewSocialVisible"] = value; }
            }

            [DisplayName("Показывать ссылки")]
            [Description("Показывать ссылки в представлениях")]
            public bool IsViewProcessLink
            {
                get { return DbUtility.DbToBoolean(this["IsViewProcessLink"]); }
                set { this["IsViewProcessLink"] = value; }
            }

            [DisplayName("Показывать в матрице доступа")]
            [Description("Показывать в матрице доступа")]
            public bool IsAccessMatrixVisible
            {
                get { return DbUtility.DbToBoolean(this["IsAccessMatrixVisible"]); }
                set { this["IsAccessMatrixVisible"] = value; }
            }

            /// <summary>
            /// Both accessors call AssertFieldVersion before touching the field, which was
            /// registered with a version in InitializeFields.
            /// </summary>
            [Browsable(false)]
            [DisplayName("Выборки")]
            [Description("Выборки")]
            [Category("Определение")]
            public bool IsViewSampled
            {
                get
                {
                    AssertFieldVersion("IsViewSampled");
                    return DbUtility.DbToBoolean(this["IsViewSampled"]);
                }
                set
                {
                    AssertFieldVersion("IsViewSampled");
                    this["IsViewSampled"] = value;
                }
            }

            #endregion

            /// <summary>
            /// _columnsInfo is volatile, so a read on one thread sees the latest assignment made on
            /// another.
            /// </summary>
            private object _columnsLock = new object();
            private volatile ColumnInfoCollection _columnsInfo;
        }

    }
}
