/*
 * Models the roles defined on an entity, stored in the Role table under a 64-bit RoleId, and the
 * per-entity RoleCollection that loads and searches them. The collection is refreshed with
 * session.GetRolesByEntity and DoRefresh, builds each Role from a data row through CreateItem, and
 * creates blank roles for AddingNew. Its Find overloads search the entity's own roles first and
 * can then walk up the chain of base entities. A Role reads and writes its columns through the
 * indexer and takes its session from its entity when it has one. It clears its access,
 * mail-setting and expression rows before its own deletion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace TelnoTia.Db.Meta
{
    public partial class Model
    {
        public class RoleCollection : DbIdentifiedObjectCollection<Int64, Role>
        {
            internal RoleCollection(Entity parent)
                : base(parent, true)
            {
                AddingNew += new AddingNewEventHandler(CollectionAddingNew);
            }

            public Entity Entity { get { return (Entity) Parent; } }

            /// <summary>
            /// Matches Identifier ignoring case and returns the first match. A role on this entity
            /// hides one with the same identifier on a base entity, because the own list is
            /// searched completely before any base.
            /// </summary>
            public Role Find(String identifier, Boolean searchInherited)
            {
                foreach (Role role in this)
                {
                    if (String.Equals(role.Identifier, identifier, StringComparison.OrdinalIgnoreCase)) return role;
                }
                if (searchInherited && this.Entity != null)
                {
                    // Walks Entity.Base upward, nearest base first, reading each entity's Roles,
                    // and stops after the entity whose Base is null.
                    for (Entity entity = this.Entity.Base; entity != null; entity = entity.Base)
                    {
                        foreach (Role role in entity.Roles)
                        {
                            if (String.Equals(role.Identifier, identifier, StringComparison.OrdinalIgnoreCase)) return role;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Same search order as the identifier overload, comparing Id instead; returns null
            /// when neither this entity nor, if asked, any base entity holds the id.
            /// </summary>
            public Role Find(long id, Boolean searchInherited)
            {
                foreach (Role role in this)
                {
                    if (role.Id == id) return role;
                }
                if (searchInherited && this.Entity != null)
                {
                    for (Entity entity = this.Entity.Base; entity != null; entity = entity.Base)
                    {
                        foreach (Role role in entity.Roles)
                        {
                            if (role.Id == id) return role;
                        }
                    }
                }
                return null;
            }

            public void Sort()
            {
                // Sorts the list in place by the Position property ascending, found by name
                // through the type descriptor, so lower Position values come first.
                var prop = TypeDescriptor.GetProperties(typeof(Role)).Find("Position", false);
                ApplySortCore(prop, ListSortDirection.Ascending);
            }

            public override void Refresh(DbSession session)
            {
                // The entity's role rows are handed to DoRefresh with RoleId as the key column.
                var table = session.GetRolesByEntity(this.Entity, false);
                DoRefresh(session, table, "RoleId");
            }

            protected override Role CreateItem(DbSession session, DataRow row)
            {
                return new Role(this.Entity, session, row);
            }

            private void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                e.NewObject = new Role(this.Entity);
            }
        }

        public class Role : DbIdentifiedObject<Int64>
        {
            /// <summary>
            /// Shared placeholder role with no entity, Id 0 and blank Identifier and Name, created
            /// on the first read of Empty and returned on every later read.
            /// </summary>
            private static Role _empty;
            public static Role Empty
            {
                get
                {
                    if (_empty == null)
                    {
                        _empty = new Role(null);
                        _empty.Id = 0;
                        _empty.Identifier = "";
                        _empty.Name = "";
                    }
                    return _empty;
                }
            }

            public static Role Get(Model model, DbSession session, Int64 roleId)
            {
                // Only the first returned row is used, and null comes back when no row has this
                // RoleId. The owning Entity is looked up in model.Entities by the row's EntityId
                // before the Role is built.
                using (var table = session.ExecuteDataTable("SELECT * FROM Role (nolock) WHERE RoleId = @RoleId ORDER BY Position, Name", new SqlParam("RoleId", roleId)))
                {
                    if (table.Rows.Count > 0)
                    {
                        return new Role(model.Entities.Items[DbUtility.ToGuid(table.Rows[0], "EntityId")], session, table.Rows[0]);
                    }
                    return null;
                }
            }

            [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public Entity Entity { get; private set; }

            /// <summary>
            /// The two constructors that take neither an id nor a row set InsertKey to false; the
            /// id and row constructors leave it at the base default.
            /// </summary>
            internal Role(Entity entity) : base(entity) { InsertKey = false; }

            internal Role(Entity entity, DbSession session) : base(entity, session) { InsertKey = false; }

            internal Role(Entity entity, DbSession session, Int64 id) : base(entity, session, id) {}

            internal Role(Entity entity, DbSession session, DataRow row) : base(entity, session, row) {}

            public override String ToString() { return this.Name; }

            /// <summary>
            /// With no entity, as for Empty, the base session is used; otherwise the entity's
            /// session.
            /// </summary>
            public override DbSession Session { get { return this.Entity == null ? base.Session : this.Entity.Session; } }

            protected override IDbObjectCollection GetParentList() { return this.Entity.Roles; }

            protected override void InitializeFields(Object context)
            {
                // Entity is taken from the context before base initialization so later steps,
                // including the EntityId default, can use it.
                this.Entity = (Entity)context;
                base.InitializeFields(context);
                Values.Add("EntityId", SqlDbType.UniqueIdentifier, false);
                Values.Add("Name", SqlDbType.NVarChar, false);
                Values.Add("Position", SqlDbType.Int, false);
                Values.Add("Identifier", SqlDbType.NVarChar, false);
                Values.Add("IsMultiply", SqlDbType.Bit, false);
                Values.Add("AllowUsers", SqlDbType.Bit, false);
                Values.Add("AllowOrgUnit", SqlDbType.Bit, false);
                Values.Add("Default", SqlDbType.NVarChar, false);
                // EntityId holds the Entity object itself rather than its Guid. New roles start
                // with IsMultiply and AllowOrgUnit false and AllowUsers true.
                this["EntityId"] = this.Entity;
                this["IsMultiply"] = false;
                this["AllowUsers"] = true;
                this["AllowOrgUnit"] = false;
            }

            protected override String IdFieldName { get { return "RoleId"; } }

            protected override String TableName { get { return "Role"; } }

            public String Name
            {
                get
                {
                    return DbUtility.DbToString(this["Name"]);
                }
                set
                {
                    this["Name"] = value;
                }
            }

            [DisplayName("Позиция в списке")]
            public Int32 Position
            {
                get
                {
                    return DbUtility.DbToInt(this["Position"]);
                }
                set
                {
                    this["Position"] = value;
                }
            }

            public String Identifier
            {
                get
                {
                    return DbUtility.DbToString(this["Identifier"]);
                }
                set
                {
                    this["Identifier"] = value;
                }
            }

            public Boolean IsMultiply
            {
                get
                {
                    return DbUtility.DbToBoolean(this["IsMultiply"]);
                }
                set
                {
                    this["IsMultiply"] = value;
                }
            }

            public Boolean AllowUsers
            {
                get
                {
                    return DbUtility.DbToBoolean(this["AllowUsers"]);
                }
                set
                {
                    this["AllowUsers"] = value;
                }
            }

            public Boolean AllowOrgUnit
            {
                get
                {
                    return DbUtility.DbToBoolean(this["AllowOrgUnit"]);
                }
                set
                {
                    this["AllowOrgUnit"] = value;
                }
            }

            public String Default
            {
                get
                {
                    return DbUtility.DbToString(this["Default"]);
                }
                set
                {
                    this["Default"] = value;
                }
            }

            public DataTable GetDataSource(DbSession session, IDictionary<String, Object> context)
            {
                // Runs dbo.GetRoleAccounts with three parameters: this role's AllowUsers and
                // AllowOrgUnit flags and UserLang from MultiLanguageUtils.CurrentLanguage.
                Dictionary<String, Object> sqlContext = new Dictionary<string, object>();
                sqlContext["AllowUsers"] = AllowUsers;
                sqlContext["AllowOrgUnit"] = AllowOrgUnit;
                sqlContext["UserLang"] = MultiLanguageUtils.CurrentLanguage;
                return session.ExecuteStoredProcDataTable("dbo.GetRoleAccounts", sqlContext);
            }

            /// <summary>
            /// Joins the entity title and the role name with " - ". For example, title Orders and
            /// name Manager give "Orders - Manager"; without an entity the result starts with " -
            /// ".
            /// </summary>
            public String EntityRoleTitle { get { return (this.Entity != null ? this.Entity.Title : String.Empty) + " - " + this.Name; } }

            protected override void DoDelete(DbSession session)
            {
                // Access items for a role store the RoleId as text with any '-' characters
                // removed, so the AccessItemRole rows under those items and the items themselves
                // are matched on that converted value. The child rows are removed before the items
                // they hang from.
                var sql =
@"delete from AccessItemRole
where accessItemId in (select AccessItemId from AccessItem
where itemType = N'role'
  and itemId = replace(convert(nvarchar(50), @RoleId),'-','')
)
;

delete from accessItem
where itemType = N'role'
  and itemId =  replace(convert(nvarchar(50), @RoleId),'-','')
;

delete from AccessItemRole where RoleId = @RoleId
;

delete from MailSettingsRole where RoleId = @RoleId
;

delete from MetaExpression where RoleId = @RoleId
;
";

                // All five deletes run as one batch with the single RoleId parameter, before
                // base.DoDelete is called for the role itself.
                session.ExecuteNonQuery(sql,
                    new SqlParam("RoleId", this.Id));

                base.DoDelete(session);
            }
        }
    }
}
