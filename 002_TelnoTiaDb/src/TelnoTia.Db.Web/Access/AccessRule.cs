/*
 * Maps rows of the AccessRule table to objects tied to one entity and phase, and loads the rules
 * of an entity and phase as a collection. The rule's columns are registered in InitializeFields.
 * The Entity and Rule getters turn a stored Guid into a model object on first read and write that
 * object back into the same field, so later reads return it directly. The collection gives every
 * item it creates its own entity and phase, both for new items through AddingNew and for loaded
 * rows through CreateItem.
 */
using System;
using System.ComponentModel;
using System.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Web.Access
{
    public class AccessRule : DbIdentifiedObject<long>
    {
        /// <summary>
        /// Entity and PhaseId are assigned after the base constructor has run. For the row
        /// constructor, this means the given entity and phase take precedence over any values set
        /// during base construction.
        /// </summary>
        public AccessRule(Meta.Model.Entity entity, long phaseId)
        :base(entity, entity.Session)
        {
            Entity = entity;
            PhaseId = phaseId;
        }

        public AccessRule(Meta.Model.Entity entity, long phaseId, long id)
        :base(entity, entity.Session, id)
        {
            Entity = entity;
            PhaseId = phaseId;
        }

        public AccessRule(Meta.Model.Entity entity, long phaseId, DataRow row)
        : base(entity, entity.Session, row)
        {
            Entity = entity;
            PhaseId = phaseId;
        }

        /// <summary>
        /// Set from the context entity in InitializeFields; the Entity and Rule getters use it to
        /// resolve Guids into model objects.
        /// </summary>
        private TelnoTia.Db.Meta.Model _model;
        public TelnoTia.Db.Meta.Model Model
        {
            get
            {
                return _model;
            }
        }

        #region Db object members
        protected override void InitializeFields(object context)
        {
            // The context is cast to Meta.Model.Entity, so any other context type throws here.
            // _model is taken before the fields are registered.
            _model = ((Meta.Model.Entity)context).Model;
            base.InitializeFields(context);
            // Each column is registered with its SQL type. Position starts at 0, so a new rule has
            // a defined position before one is set.
            Values.Add("EntityId", SqlDbType.UniqueIdentifier, false);
            Values.Add("PhaseId", SqlDbType.BigInt, false);
            Values.Add("RuleId", SqlDbType.UniqueIdentifier, false);
            Values.Add("Name", SqlDbType.NVarChar, false);
            Values.Add("Position", SqlDbType.BigInt, false);
            this["Position"] = 0;
        }

        protected override string IdFieldName
        {
            get { return "AccessRuleId"; }
        }

        protected override string TableName
        {
            get { return "AccessRule"; }
        }
        #endregion

        public long PhaseId
        {
            get
            {
                // The stored value is converted through DbUtility.DbToLong before it is returned.
                return DbUtility.DbToLong(this["PhaseId"]);
            }
            set
            {
                this["PhaseId"] = value;
            }
        }

        public string Name
        {
            get { return DbUtility.DbToString(this["Name"]); }
            set { this["Name"] = value; }
        }

        public Int64 Position
        {
            get { return DbUtility.DbToLong(this["Position"]); }
            set { this["Position"] = value; }
        }

        [DisplayName("Сущность"), Description("Сущность")]
        public TelnoTia.Db.Meta.Model.Entity Entity
        {
            get
            {
                // The field can hold null, DBNull, an Entity object that was cached earlier, or a
                // raw Guid.
                object obj = this["EntityId"];
                if ((obj == null) || (obj is DBNull))
                    return null;
                if (obj is Meta.Model.Entity)
                    return (Meta.Model.Entity)obj;
                else
                {
                    // Any value that is neither an Entity nor a Guid fails at this cast.
                    // Guid.Empty is treated as no entity.
                    if (Guid.Empty == (Guid)obj)
                    {
                        return null;
                    }
                    // The entity is looked up by Guid in the model's Entities.Items. The first
                    // access through Model requires InitializeFields to have set _model.
                    Meta.Model.Entity entity = Model.Entities.Items[(Guid)obj];
                    // The resolved object replaces the Guid inside LockUpdate/UnlockUpdate. The
                    // finally block makes sure the lock is released even if the assignment throws.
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
            set
            {
                // The setter stores whatever it is given, so the field may then hold an Entity or
                // null, and the getter handles both.
                this["EntityId"] = value;
            }
        }

        public Meta.Model.Rule Rule
        {
            get
            {
                // Resolves the rule the same way Entity does, but searches only the rules of the
                // "AccessRules" rule type.
                object obj = this["RuleId"];
                if ((obj == null) || (obj is DBNull))
                    return null;
                if (obj is Meta.Model.Rule)
                    return (Meta.Model.Rule)obj;
                else
                {
                    if (Guid.Empty == (Guid)obj)
                    {
                        return null;
                    }
                    Meta.Model.Rule rule = Model.RuleTypes["AccessRules"].Rules.Items[(Guid)obj];
                    LockUpdate();
                    try
                    {
                        this["RuleId"] = rule;
                    }
                    finally
                    {
                        UnlockUpdate();
                    }
                    return rule;
                }
            }
            set
            {
                this["RuleId"] = value;
            }
        }
    }

    /// <summary>
    /// Loads and creates the access rules of one entity and one phase; both are fixed at
    /// construction.
    /// </summary>
    public class AccessRuleCollection : DbIdentifiedObjectCollection<Int64, AccessRule>
    {
        public AccessRuleCollection(TelnoTia.Db.Meta.Model.Entity entity, long phaseId)
        : base(null, true)
        {
            _phaseId = phaseId;
            _entity = entity;
            // Without this handler, items added through AddingNew would not get the collection's
            // entity and phase.
            AddingNew += new AddingNewEventHandler(CollectionAddingNew);
        }

        void CollectionAddingNew(object sender, AddingNewEventArgs e)
        {
            e.NewObject = new AccessRule(Entity, PhaseId);
        }

        TelnoTia.Db.Meta.Model.Entity _entity;
        public TelnoTia.Db.Meta.Model.Entity Entity
        {
            get
            {
                return _entity;
            }
        }

        long _phaseId;
        public long PhaseId
        {
            get { return _phaseId; }
        }

        public override void Refresh(DbSession session)
        {
            // Fetches the rule rows for Entity.Id and PhaseId and lets DoRefresh match them to
            // items by the AccessRuleId column.
            using (DataTable table = session.DAO.GetAccessRule(Entity.Id, PhaseId))
            {
                DoRefresh(session, table, "AccessRuleId");
            }
        }

        protected override AccessRule CreateItem(DbSession session, DataRow row)
        {
            // Loaded rows are built with the collection's entity and phase, in the same way as new
            // items.
            return new AccessRule(Entity, PhaseId, row);
        }
    }
}
