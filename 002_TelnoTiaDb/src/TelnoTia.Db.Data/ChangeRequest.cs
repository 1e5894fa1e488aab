/*
 * Maps one row of the ChangeRequest table, keyed by ChangeRequestId, onto typed properties over
 * the base class's named value store. Each property reads or writes a named slot registered in
 * InitializeFields, so a slot must be registered there before any property touches it. Entity and
 * ReviewCycle are cached objects resolved from their stored ids on first read. Setting an id
 * clears the matching cache, and setting an object writes its id back, so the id and the cached
 * object stay in step.
 */
using System;
using System.Data;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Data
{
    public class ChangeRequest : ModelDataObject
    {
        public ChangeRequest(Model model, DbSession session, User user)
            : base(model, session, user)
        {
        }
        public ChangeRequest(Model model, DbSession session, User user, long id)
            : base(model, session, user, id)
        {
        }

        protected ChangeRequest(Model model, DbSession session, User user, DataRow row)
            : base(model, session, user, row)
        {
        }

        /// <summary>
        /// Adds twelve column slots after the base ones. Then it sets the four flags to false, so
        /// they hold false until something else is written. CreationAuthorId, CreationDate,
        /// ChangeAuthorId and ChangeDate have no typed property here and are reachable only through
        /// the indexer.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            base.InitializeFields(context);
            Values.Add("EntityId", SqlDbType.UniqueIdentifier, false, null);
            Values.Add("DataId", SqlDbType.BigInt, false, null);
            Values.Add("ReviewCycleId", SqlDbType.BigInt, false, null);
            Values.Add("Description", SqlDbType.NVarChar, false, null);
            Values.Add("IsAgreed", SqlDbType.Bit,false, null);
            Values.Add("IsDeclined", SqlDbType.Bit, false, null);
            Values.Add("IsOnReview", SqlDbType.Bit, false, null);
            Values.Add("IsDraft", SqlDbType.Bit, false, null);
            Values.Add("CreationAuthorId", SqlDbType.BigInt, false, null);
            Values.Add("CreationDate", SqlDbType.DateTime, false, null);
            Values.Add("ChangeAuthorId", SqlDbType.BigInt, false, null);
            Values.Add("ChangeDate", SqlDbType.DateTime, false, null);

            this["IsAgreed"] = false;
            this["IsDeclined"] = false;
            this["IsOnReview"] = false;
            this["IsDraft"] = false;
        }


        /// <summary>
        /// Names the key column of this table; the base class reads it through this override, while
        /// TableName names the table itself.
        /// </summary>
        protected override string IdFieldName
        {
            get { return "ChangeRequestId"; }
        }

        protected override string TableName
        {
            get { return "ChangeRequest"; }
        }

        /// <summary>
        /// Writing the id drops the cached Entity, so the next Entity read looks it up again under
        /// the new id.
        /// </summary>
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
                // Guid.Empty counts as no linked entity, which is also what the setter stores when
                // given null.
                if (EntityId.Equals(Guid.Empty))
                {
                    return null;
                }
                if (_entity != null)
                {
                    return _entity;
                }

                // Looked up in the model's entity items by id, then kept until EntityId or Entity
                // is set again.
                _entity = Model.Entities.Items[EntityId];
                return _entity;
            }
            set
            {
                // The given object itself becomes the cache, so a later read returns it without a
                // model lookup.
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

        public Int64 DataId
        {
            get { return this["DataId"].DbToLong(); }
            set { this["DataId"] = value; }
        }

        public ReviewCycle ReviewCycle
        {
            get 
            {
                // A ReviewCycleId of 0 counts as no linked cycle, and null is returned without
                // loading anything.
                if (ReviewCycleId == 0)
                {
                    return null;
                }

                if (_reviewCycle != null)
                {
                    return _reviewCycle;
                }

                // Loads the cycle through its id constructor and caches it; a new instance is
                // built only after ReviewCycleId changes or the setter clears the cache.
                _reviewCycle = new ReviewCycle(Model, Session, SessionUser, ReviewCycleId);
                return _reviewCycle;
            }
            set 
            { 
                _reviewCycle = value;
                if (value == null)
                {
                    // Entity stores Guid.Empty for null, but clearing the cycle writes a database
                    // null to its slot.
                    this["ReviewCycleId"] = DBNull.Value;
                }
                else
                {
                    this["ReviewCycleId"] = value.Id;
                }
            }
        }
        public Int64 ReviewCycleId
        {
            get { return this["ReviewCycleId"].DbToLong(); }
            set 
            { 
                // Changing the id clears the cached cycle, so the next ReviewCycle read builds it
                // again for the new id.
                this["ReviewCycleId"] = value;
                this._reviewCycle = null;
            }
        }
        public String Description
        {
            get { return this["Description"].DbToString(); }
            set { this["Description"] = value; }
        }
        public Boolean IsAgreed
        {
            get { return this["IsAgreed"].DbToBoolean(); }
            set { this["IsAgreed"] = value; }
        }
        public Boolean IsDeclined
        {
            get { return this["IsDeclined"].DbToBoolean(); }
            set { this["IsDeclined"] = value; }
        }

        public Boolean IsOnReview
        {
            get { return this["IsOnReview"].DbToBoolean(); }
            set { this["IsOnReview"] = value; }
        }

        public Boolean IsDraft
        {
            get { return this["IsDraft"].DbToBoolean(); }
            set { this["IsDraft"] = value; }
        }

        /// <summary>
        /// Cache behind ReviewCycle; null means not yet loaded or cleared by an id change.
        /// </summary>
        private ReviewCycle _reviewCycle;
        private Entity _entity;
    }
}
