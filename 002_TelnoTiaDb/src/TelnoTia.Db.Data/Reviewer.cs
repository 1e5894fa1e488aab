/*
 * Maps one row of the Reviewer table, keyed by ReviewerId, and is built from a ReviewCycle whose
 * Session and user it reuses. When InitializeFields receives a ReviewCycle as context, it keeps it
 * as Cycle and stamps that cycle's id into ReviewCycleId. Account and Role are read-only lookups,
 * fetched on first read from positive AccountId and RoleId values and dropped when those ids are
 * set.
 */
using System;
using System.Data;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Data
{
    public class Reviewer : ModelDataObject
    {
        public Reviewer(ReviewCycle cycle):base(cycle,cycle.Session,cycle.SessionUser)
        {

        }
        public Reviewer(ReviewCycle cycle, long id)
            : base(cycle, cycle.Session, cycle.SessionUser, id)
        {
        }

        public Reviewer(ReviewCycle cycle, DataRow row)
            : base(cycle, cycle.Session, cycle.SessionUser, row)
        {
        }

        protected override void InitializeFields(object context)
        {
            // The cycle must be stored before Cycle.Id is read below, because Cycle is the only
            // source of the parent id.
            if(context is ReviewCycle)
            {
                _cycle = (ReviewCycle)context;
            }
            base.InitializeFields(context);
            Values.Add("ReviewCycleId", SqlDbType.BigInt, false, null);
            Values.Add("AccountId", SqlDbType.BigInt, false, null);
            Values.Add("RoleId", SqlDbType.BigInt, false, null);

            // Each reviewer starts linked to its cycle's current id.
            this["ReviewCycleId"] = Cycle.Id;


        }


        protected override string IdFieldName
        {
            get { return "ReviewerId"; }
        }

        protected override string TableName
        {
            get { return "Reviewer"; }
        }

        public ReviewCycle Cycle
        {
            get { return _cycle; }
        }

        public Int64 AccountId
        {
            get { return this["AccountId"].DbToLong(); }
            set 
            {
                _account = null;
                this["AccountId"] = value;
            }
        }

        public User Account
        {
            get
            {
                // Only a positive id is looked up; 0 or a negative id leaves Account null.
                if (AccountId > 0 && _account == null)
                {
                    _account = User.Get(Session, AccountId);
                }
                return _account;
            }
        }

        public Int64 RoleId
        {
            get { return this["RoleId"].DbToLong(); }
            set
            {
                _role = null;
                this["RoleId"] = value;
            }
        }

        public Role Role
        {
            get 
            {
                if (_role == null && RoleId > 0)
                {
                    // Fetched once per RoleId; setting RoleId clears it, so the next read fetches
                    // again.
                    _role = Role.Get(Model, Session, RoleId);
                }
                return _role;
            }
        }

        private ReviewCycle _cycle;
        private User _account;
        private Role _role;
    }
}
