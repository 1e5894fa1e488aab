/*
 * Represents one stored access setting for a single item of an entity's access configuration,
 * together with its per-role overrides, and moves them to and from the database through the
 * session's DAO. Load(DbSession) reads the role rows of an already saved item and passes each one
 * to Load(DataRow), which appends a role. Save writes the item row first, then inserts or updates
 * every role under the item's Id, and then deletes stored roles whose ids it did not just write.
 * Saving a new item reads Owner.Entity, PhaseId and RuleId, so Owner must be set before that first
 * Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;
using System.Web.UI;
using TelnoTia.Db.Meta;
using System.Web.UI.WebControls.WebParts;
using Newtonsoft.Json.Linq;
using System.ServiceModel;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace TelnoTia.Db.Web.Access
{
    public class AccessItem
    {
        /// <summary>
        /// Item defaults start visible and read-only, while role defaults start visible and
        /// editable, and neither is separate. Roles starts as an empty list so that Load and Save
        /// can iterate it without a null check.
        /// </summary>
        public AccessItem(EntityAccess owner, AccessItemType itemType, string itemId)
        {
            Owner = owner;

            ItemType = itemType;
            ItemId = itemId;
            DefaultIsVisible = true;
            DefaultIsReadonly = true;
            DefaultIsSeparate = false;
            RoleDefaultIsVisible = true;
            RoleDefaultIsReadonly = false;
            RoleDefaultIsSeparate = false;
            Roles = new List<AccessItemRole>();
        }

        /// <summary>
        /// Read only on the insert path of Save, for the entity id and the optional phase and rule
        /// ids.
        /// </summary>
        public EntityAccess Owner;

        /// <summary>
        /// Zero means the item is not yet stored: Load returns at once and Save inserts and assigns
        /// the new key here.
        /// </summary>
        public long Id { get; set; }
        public AccessItemType ItemType { get; set; }
        public string ItemId { get; set; }

        public bool IsRequired { get; set; }

        public bool DefaultIsVisible { get; set; }
        public bool DefaultIsReadonly { get; set; }
        /// <summary>
        /// Save sends a zero review cycle id as null, and does the same for
        /// RoleDefaultReviewCycleId and for each role's ReviewCycleId.
        /// </summary>
        public long DefaultReviewCycleId { get; set; }
        public bool DefaultIsSeparate { get; set; }

        public bool RoleDefaultIsVisible { get; set; }
        public bool RoleDefaultIsReadonly { get; set; }
        public long RoleDefaultReviewCycleId { get; set; }
        public bool RoleDefaultIsSeparate { get; set; }

        public List<AccessItemRole> Roles { get; set; }

        public override string ToString()
        {
            // Joins the item type's string form and ItemId with no separator between them.
            return AccessUtils.ToJSString(ItemType) + ItemId;
        }

        public void Load(DbSession session)
        {
            if (Id == 0)
                return;
            // Rows are appended to Roles without clearing it first, so calling Load twice on the
            // same instance adds every role a second time.
            using (DataTable table = session.DAO.GetAccessItemRole(Id))
            {
                foreach (DataRow row in table.Rows)
                {
                    Load(row);
                }
            }
        }

        public void Load(DataRow row)
        {
            // A row whose AccessItemRoleId converts to 0 adds no role.
            if (DbUtility.DbToLong(row["AccessItemRoleId"]) != 0)
            {
                // Each role is given the item's type string, the same form that Save stores as the
                // item type.
                AccessItemRole role = new AccessItemRole(AccessUtils.ToJSString(ItemType));
                role.Id = DbUtility.DbToLong(row["AccessItemRoleId"]);
                role.RoleId = DbUtility.DbToLong( row["RoleId"]);
                role.ParentEntityId = DbUtility.DbToGuid(row["ParentEntityId"]);
                role.IsVisible = DbUtility.DbToBoolean(row["IsVisible"]);
                role.IsReadonly = DbUtility.DbToBoolean(row["IsReadonly"]);
                role.ReviewCycleId = DbUtility.DbToLong(row["ReviewCycleId"]); 
                role.IsSeparate = DbUtility.DbToBoolean(row["IsSeparate"]);
                Roles.Add(role);
            }
        }

        public void Save(DbSession session)
        {
            string itemType = AccessUtils.ToJSString(ItemType);

            // primary information
            if (Id == 0)
                Id = session.DAO.InsertAccessItem(Owner.Entity.Id, Owner.PhaseId != 0 ? (long?)Owner.PhaseId : null, Owner.RuleId != 0 ? (long?)Owner.RuleId : null, itemType, ItemId, IsRequired, DefaultIsVisible, DefaultIsReadonly, DefaultIsSeparate, DefaultReviewCycleId != 0 ? (long?)DefaultReviewCycleId : null, RoleDefaultIsVisible, RoleDefaultIsReadonly, RoleDefaultIsSeparate, RoleDefaultReviewCycleId != 0 ? (long?)RoleDefaultReviewCycleId : null);
            else
                session.DAO.UpdateAccessItem(Id, itemType, ItemId, IsRequired, DefaultIsVisible, DefaultIsReadonly, DefaultIsSeparate, DefaultReviewCycleId != 0 ? (long?)DefaultReviewCycleId : null, RoleDefaultIsVisible, RoleDefaultIsReadonly, RoleDefaultIsSeparate, RoleDefaultReviewCycleId != 0 ? (long?)RoleDefaultReviewCycleId : null);

            // Collects the id of every role after it has been saved, so newly inserted roles are
            // kept. A non-empty list is passed to DeleteAccessItemExcept. When there are no roles,
            // DeleteAccessItem(Id) is called instead, so an empty id list is never sent.
            List<string> ids = new List<string>();
            // roles
            foreach (AccessItemRole role in this.Roles)
            {
                // A role with Id 0 is inserted under this item's Id, which the insert above has
                // already assigned, and its new key is written back.
                if (role.Id == 0)
                    role.Id = session.DAO.InsertAccessItemRole(Id, role.RoleId, role.ParentEntityId, role.IsVisible, role.IsReadonly, role.IsSeparate, role.ReviewCycleId != 0 ? (long?)role.ReviewCycleId : null);
                else
                    session.DAO.UpdateAccessItemRole(role.Id, Id, role.RoleId, role.ParentEntityId, role.IsVisible, role.IsReadonly, role.IsSeparate, role.ReviewCycleId != 0 ? (long?)role.ReviewCycleId : null);
                ids.Add(role.Id.ToString());
            }

            // remove old item roles
            if (ids.Count > 0)
                session.DAO.DeleteAccessItemExcept(Id, ids);
            else
                session.DAO.DeleteAccessItem(Id);
        }
    }
}
