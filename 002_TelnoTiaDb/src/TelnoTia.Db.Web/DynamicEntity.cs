/*
 * Exposes one entity record to handler scripts as a dynamic object whose member reads are resolved
 * against the entity's column and role metadata. Load fills it either from a ready dictionary or
 * by fetching data for an id through EntityHelper, and keeps the many-to-many entities whose
 * columns include one with this entity's Id. Reading a member returns a plain column value,
 * another DynamicEntity loaded on demand for reference columns, or Account entities for roles;
 * assignments are refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Web
{
    public class DynamicEntity : DynamicObject
    {
        /// <summary>
        /// May be null after Load, which IsNull and the _IsNull member report.
        /// </summary>
        protected IDictionary<string, object> _data;

        /// <summary>
        /// False until a Load call; before that, every member read fails.
        /// </summary>
        protected Boolean IsLoaded;

        protected Model Model;
        protected Entity entity;
        protected DbSession session;
        protected IList<Entity> ManyToManyEntities;
        
        public Boolean IsNull
        {
            get
            {
                return this.data == null;
            }
        }

        public Entity Entity
        {
            get
            {
                return this.entity;
            }
            set
            {
                this.entity = value;
            }
        }

        public DbSession Session
        {
            get
            {
                return this.session;
            }
            set
            {
                this.session = value;
            }
        }

        public IDictionary<string, object> data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        public DynamicEntity(Model model)
            : base()
        {
            this.Model = model;
        }

        /// <summary>
        /// The id is whatever value a reference or role column holds, and it may be null.
        /// </summary>
        public void Load(DbSession session, Entity entity, object id)
        {
            this.Entity = entity;
            this.Session = session;
            this.data = EntityHelper.GetEntityData(session, entity, id, false, true, true, true);
            this.IsLoaded = true;
            this.ManyToManyEntities = Model.Entities.Where(i => i.Kind == EntityKind.ManyToMany).ToList();

            int index = 0;
            // Filters the list in place; the index advances only when an item is kept, because
            // RemoveAt shifts the later items down.
            while (index < this.ManyToManyEntities.Count)
            {
                if (this.ManyToManyEntities[index].GetColumns(true).Any(a => a.Id == this.Entity.Id))
                {
                    index++;
                }
                else
                {
                    this.ManyToManyEntities.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// loadData is stored by reference, so later changes to that dictionary show through this
        /// object.
        /// </summary>
        public void Load(DbSession session, Entity entity, IDictionary<string, object> loadData)
        {
            this.Entity = entity;
            this.Session = session;
            this.data = loadData;
            this.IsLoaded = true;
            this.ManyToManyEntities = Model.Entities.Where(i => i.Kind == EntityKind.ManyToMany).ToList();

            int index = 0;
            while (index < this.ManyToManyEntities.Count)
            {
                if (this.ManyToManyEntities[index].GetColumns(true).Any(a => a.Id == this.Entity.Id))
                {
                    index++;
                }
                else
                {
                    this.ManyToManyEntities.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Lets scripts write entity.GetPropertyByName("X") for names that are computed at runtime.
        /// Any other call falls to the base, which returns false, so the runtime binder throws.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            if (binder.Name == "GetPropertyByName" && args.Length == 1 && args[0] is string)
            {
                return GetPropertyByName(args[0] as String, out result);
            }

            return base.TryInvokeMember(binder, args, out result);
        }

        /// <summary>
        /// Lookup order: _Entity and _IsNull first, then a column with that name
        /// (case-insensitive), then a column named name + "Id", then a role identifier. Otherwise
        /// it returns false and the dynamic access fails. Example: reading Customer with only a
        /// CustomerId column that has a DataRef returns a DynamicEntity of the referenced entity,
        /// loaded by that id.
        /// </summary>
        private Boolean GetPropertyByName(String name, out Object result)
        {
            result = null;
            if(!IsLoaded)
            {
                return false;
            }

            if (name == "_Entity")
            {
                result = this.Entity;
                return true;
            }

            if(name == "_IsNull")
            {
                result = this.data == null;
                return true;
            }

            var columns = this.Entity.GetColumns(true);
            // SingleOrDefault throws if two columns match the name case-insensitively.
            var column = columns.SingleOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if(column != null)
            {
                if (column.DataRef == null)
                {
                    // With no data, this returns true and a null result, so any column of an empty
                    // record reads as null. A key missing from the data makes TryGetValue return
                    // false, and the access fails.
                    return this.data == null || this.data.TryGetValue(column.Name, out result);
                }
                else
                {
                    DynamicEntity reference = new DynamicEntity(this.Model);
                    // The referenced record is fetched through the id overload of Load; with null
                    // data the id passed is null.
                    reference.Load(this.Session, column.DataRef, this.data?[column.Name]);
                    result = reference;
                    return true;
                }
            }

            // Lets scripts write Customer for a CustomerId column.
            column = columns.SingleOrDefault(i => i.Name.Equals(name + "Id", StringComparison.OrdinalIgnoreCase));

            if(column != null)
            {
                if (column.DataRef == null)
                {
                    return this.data == null || this.data.TryGetValue(column.Name, out result);
                }
                else
                {
                    DynamicEntity reference = new DynamicEntity(this.Model);
                    reference.Load(this.Session, column.DataRef, this.data?[column.Name]);
                    result = reference;
                    return true;
                }
            }

            // A role's value is stored in the data under its identifier plus "Id".
            Role role = this.Entity.GetRoles(true).SingleOrDefault(i => i.Identifier.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (role != null)
            {
                if (!role.IsMultiply)
                {
                    Object accountId = null;
                    // A list value contributes its first element and a string value is used
                    // directly; an empty list or any other value gives a null result. The id is
                    // loaded as the model entity named "Account".
                    if(this.data[role.Identifier + "Id"] is IList && (this.data[role.Identifier + "Id"] as IList).Count > 0)
                    {
                        accountId = (this.data[role.Identifier + "Id"] as IList)[0];
                    }
                    else if(this.data[role.Identifier + "Id"] != null && this.data[role.Identifier + "Id"] is string)
                    {
                        accountId = this.data[role.Identifier + "Id"];
                    }

                    if(accountId != null)
                    {
                        DynamicEntity account = new DynamicEntity(this.Model);
                        account.Load(this.Session, this.Model.Entities.Find("Account"), accountId);
                        result = account;
                        return true;
                    }
                    else
                    {
                        result = null;
                        return true;
                    }
                }
                else
                {
                    // For a multiple role the value is read as a list, and each id becomes its own
                    // Account DynamicEntity loaded separately.
                    var accountIds = this.data[role.Identifier + "Id"] as IList;
                    List<Object> list = new List<Object>(accountIds.Count);

                    foreach(var id in accountIds)
                    {
                        DynamicEntity account = new DynamicEntity(this.Model);
                        account.Load(this.Session, this.Model.Entities.Find("Account"), id);
                        list.Add(account);
                    }

                    result = list;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Property syntax such as context.AfterEntity.Name goes through the same lookup.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return GetPropertyByName(binder.Name, out result);
        }

        /// <summary>
        /// Returning false makes any assignment in a script throw at runtime, so these entities are
        /// read-only to scripts.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            return false;
        }
    }
}
