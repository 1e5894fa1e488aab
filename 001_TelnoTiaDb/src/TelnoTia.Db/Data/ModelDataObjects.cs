/*
 * Base classes for database objects bound to a metadata model. ModelDataObject takes its Model
 * from the construction context, which can be a Model or another ModelDataObject. It routes
 * Session through that model when one is present and stamps creation and change audit columns
 * before saving. ModelEntityObject ties an object to a Model.Entity, from which it derives its
 * Model, table name and id field name.
 */
using System;
using System.ComponentModel;
using System.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Data
{
    public abstract class ModelDataObject : DbIdentifiedObject<long>
    {
        private Model _model;
        /// <summary>
        /// User whose Id fills the author columns in OnSaving; when it is null, the author columns
        /// are left untouched.
        /// </summary>
        private User _sessionUser;

        protected ModelDataObject(object context, User sessionUser)
            : base(context)
        {
            _sessionUser = sessionUser;
        }

        protected ModelDataObject(object context, DbSession session, User sessionUser)
            : base(context, session)
        {
            _sessionUser = sessionUser;
        }

        protected ModelDataObject(object context, DbSession session, User sessionUser, long id)
            : base(context, session, id)
        {
            _sessionUser = sessionUser;
        }

        protected ModelDataObject(object context, DbSession session, User sessionUser, DataRow row)
            : base(context, session, row)
        {
            _sessionUser = sessionUser;
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual Model Model
        {
            get
            {
                return _model;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual User SessionUser
        {
            get { return _sessionUser; }
        }

        /// <summary>
        /// Prefers the model's session; the object's own session is used only when no model was
        /// found in the context.
        /// </summary>
        public override DbSession Session
        {
            get
            {
                if (Model == null) return base.Session;
                return Model.Session;
            }
        }

        /// <summary>
        /// Only a Model or a ModelDataObject context sets the model; any other context leaves it
        /// null, and Session then falls back to the base session.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            if (context is Model)
            {
                _model = (Model)context;
            }
            else if (context is ModelDataObject)
            {
                _model = ((ModelDataObject)context).Model;
            }
            base.InitializeFields(context);
        }

        /// <summary>
        /// Audit columns are filled only if Values defines them. Creation author and date are set
        /// on the save of a new object, and change author and date on every save, all using local
        /// DateTime.Now.
        /// </summary>
        protected override void OnSaving()
        {
            if (IsNew)
            {
                if (Values.ContainsName("CreationAuthorId") && SessionUser != null)
                {
                    this["CreationAuthorId"] = SessionUser.Id;
                }
                if (Values.ContainsName("CreationDate"))
                {
                    this["CreationDate"] = DateTime.Now;
                }
            }
            if (Values.ContainsName("ChangeAuthorId") && SessionUser != null)
            {
                this["ChangeAuthorId"] = SessionUser.Id;
            }
            if (Values.ContainsName("ChangeDate"))
            {
                this["ChangeDate"] = DateTime.Now;
            }
            base.OnSaving();
        }

    }

    /// <summary>
    /// Collection of model data objects keyed by long ids; it adds nothing to its base.
    /// </summary>
    public abstract class ModelDataObjectCollection<TItem> : DbIdentifiedObjectCollection<long, TItem> where TItem : ModelDataObject
    {
        protected ModelDataObjectCollection(DbObject parent, bool ownItems)
            : base(parent, ownItems)
        {
        }
    }

    /// <summary>
    /// Object whose table name and id field come from a Model.Entity passed as context.
    /// </summary>
    public class ModelEntityObject : ModelDataObject
    {
        private Model.Entity _objectEntity;

        protected ModelEntityObject(object context, User user) : base(context, user)
        { }

        protected ModelEntityObject(object context, DbSession session, User user)
            : base(context, session, user)
        {
        }

        protected ModelEntityObject(object context, DbSession session, long id, User user)
            : base(context, session, user, id)
        {
        }

        protected ModelEntityObject(object context, DbSession session, DataRow row, User user)
            : base(context, session, user, row)
        {
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual Model.Entity ObjectEntity
        {
            get
            {
                return _objectEntity;
            }
        }

        /// <summary>
        /// The entity's model takes precedence over any model set from the context.
        /// </summary>
        public override Model Model
        {
            get
            {
                if (ObjectEntity == null) return base.Model;
                return ObjectEntity.Model;
            }
        }

        /// <summary>
        /// Uses the session resolved by ModelDataObject and falls back to the model's session when
        /// that is null.
        /// </summary>
        public override DbSession Session
        {
            get
            {
                if (base.Session == null) return Model.Session;
                return base.Session;
            }
        }

        /// <summary>
        /// The entity is set before base.InitializeFields runs. A Model.Entity context is neither a
        /// Model nor a ModelDataObject, so the model then comes only from ObjectEntity.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            if (context is Model.Entity)
            {
                _objectEntity = (Model.Entity)context;
            }
            else if (context is ModelEntityObject)
            {
                _objectEntity = ((ModelEntityObject)context).ObjectEntity;
            }
            base.InitializeFields(context);
        }
        
        /// <summary>
        /// Both this and TableName read ObjectEntity, so the context must be a Model.Entity or a
        /// ModelEntityObject that has one.
        /// </summary>
        protected override string IdFieldName
        {
            get 
            {
                return ObjectEntity.EntityIdFieldName;
            }
        }

        protected override string TableName
        {
            get 
            {
                return ObjectEntity.EntityQualifiedTableName;
            }
        }
    }

}
