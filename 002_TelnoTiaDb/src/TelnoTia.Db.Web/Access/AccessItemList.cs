/*
 * Holds the access items of one configuration and finds one item by type and identifier. Each
 * lookup scans the list in order and returns the first match, or null if nothing matches. Field
 * and form-element lookups parse ItemId as a Guid, so hyphen and case formatting of the stored
 * string does not matter. A non-Guid ItemId on an item of those types makes the Guid constructor
 * throw. Role, document, point and phase lookups compare ItemId with the id's ToString() exactly,
 * so a document id of 42 matches "42" but not "042".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Web.Access
{
    public class AccessItemList : List<AccessItem>
    {
        /// <summary>
        /// The comparison of the string ItemId with an arbitrary id is left to DbUtility.DbEquals,
        /// so this works for any id type that helper accepts.
        /// </summary>
        public AccessItem GetItem(AccessItemType itemType, object id)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == itemType)
                {
                    if (DbUtility.DbEquals(item.ItemId, id))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public AccessItem GetFieldAccess(Meta.Model.Column field)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == AccessItemType.Field)
                {
                    // Items of other types are never parsed, because the type check above runs
                    // first.
                    if (field.Id.Equals(new Guid(item.ItemId)))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public AccessItem GetRoleAccess(Meta.Model.Role role)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == AccessItemType.Role)
                {
                    // Exact string comparison: a role id whose ToString() differs from the stored
                    // text will not match.
                    if (item.ItemId == role.Id.ToString())
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Type and id are tested in one condition; the document id is rendered in decimal with no
        /// padding.
        /// </summary>
        public AccessItem GetDocumentAccess(long id)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == AccessItemType.Document && 
                    item.ItemId == id.ToString())
            {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Works the same way as GetDocumentAccess, but for items of type Point.
        /// </summary>
        public AccessItem GetPointAccess(long id)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == AccessItemType.Point &&
                    item.ItemId == id.ToString())
            {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Works the same way as GetDocumentAccess, but for items of type Phase.
        /// </summary>
        public AccessItem GetPhaseAccess(long id)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == AccessItemType.Phase &&
                    item.ItemId == id.ToString())
                {
                    return item;
                }
            }
            return null;
        }

        public AccessItem GetFormElementAccess(Meta.Model.FormElement element)
        {
            foreach (AccessItem item in this)
            {
                if (item.ItemType == AccessItemType.FormElement)
                {
                    // Equality is tested on the element's Guid against the parsed ItemId, matching
                    // GetFieldAccess.
                    if (element.Id.Equals(new Guid(item.ItemId)))
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }
}
