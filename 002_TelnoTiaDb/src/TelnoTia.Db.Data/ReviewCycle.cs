/*
 * Maps one row of the ReviewCycle table, keyed by ReviewCycleId, onto typed properties over the
 * base class's named value store, in the same pattern as ChangeRequest. The Entity link is cached
 * from EntityId and cleared whenever EntityId is written. Reviewers is built as a
 * ReviewerCollection bound to this cycle and filled from the database on first access. Later reads
 * return that same collection without reloading.
 */
using System;
using System.Data;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Data
{
    public class ReviewCycle : ModelDataObject
    {
        public ReviewCycle(Model model, DbSession session, User sessionUser)
            : base(model, session, sessionUser)
        {
        }
        public ReviewCycle(Model model, DbSession session, User sessionUser, long id)
            : base(model, session, sessionUser, id)
        {
        }

        protected ReviewCycle(Model model, DbSession session, User sessionUser, DataRow row)
            : base(model, session, sessionUser, row)
        {
        }

        /// <summary>
        /// Adds five column slots after the base ones; unlike ChangeRequest, the two flags get no
        /// default value here.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            base.InitializeFields(context);
            Values.Add("EntityId", SqlDbType.UniqueIdentifier, false, null);
            Values.Add("Name", SqlDbType.NVarChar, false, null);
            Values.Add("DocumentId", SqlDbType.BigInt, false, null);
            Values.Add("IsSystem", SqlDbType.Bit, false, null);
            Values.Add("IsGrouping", SqlDbType.Bit, false, null);
        }

        protected override string IdFieldName
        {
            get { return "ReviewCycleId"; }
        }

        protected override string TableName
        {
            get { return "ReviewCycle"; }
        }
        /// <summary>
        /// The collection is created and refreshed only on first access, through this object's
        /// Session. After that, database changes are not seen here until Refresh is called on the
        /// collection again.
        /// </summary>
        public ModelDataObjectCollection<Reviewer> Reviewers
        {
            get 
            {
                if (_reviewers == null)
                {
                    _reviewers = new ReviewerCollection(this);
                    _reviewers.Refresh(Session);
                }
                return _reviewers; 
            }
        }
        public Guid EntityId
        {
            get { return this["EntityId"].DbToGuid(); }
            set
            {
                this["EntityId"] = value;
                this._entity = null;
            }
        }

        public Entity Entity
        {
            get
            {
                // Guid.Empty marks no linked entity; the setter writes it when given null.
                if (EntityId.Equals(Guid.Empty))
                {
                    return null;
                }
                if (_entity != null)
                {
                    return _entity;
                }

                // Resolved from the model's entities by id and cached until EntityId or Entity is
                // set.
                _entity = Model.Entities.Items[EntityId];
                return _entity;
            }
            set
            {
                _entity = value;
                if (value == null)
                {
                    this["EntityId"] = Guid.Empty;
                }
                else
                {
                    this["EntityId"] = value.Id;
                }
            }
        }

        public String Name
        {
            get { return this["Name"].DbToString(); }
            set { this["Name"] = value; }
        }
        public Int64 DocumentId
        {
            get { return this["DocumentId"].DbToLong(); }
            set { this["DocumentId"] = value; }
        }
        public Boolean IsSystem
        {
            get { return this["IsSystem"].DbToBoolean(); }
            set { this["IsSystem"] = value; }
        }

        public Boolean IsGrouping
        {
            get { return this["IsGrouping"].DbToBoolean(); }
            set { this["IsGrouping"] = value; }
        }

        private Entity _entity;
        private ReviewerCollection _reviewers;
    }
}
