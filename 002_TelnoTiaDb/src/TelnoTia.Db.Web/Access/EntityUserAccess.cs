/*
 * Maps a string key to the effective access of one element. Each key is a fixed prefix followed by
 * the id: Guid ids use the "N" format of 32 hex digits with no hyphens, and long ids use their
 * decimal form. For example, document 15 is stored under "document15". Each getter returns null
 * when its key is absent.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Web.Access
{
    public class EntityUserAccess : Dictionary<string, ElementAccess>
    {
        /// <summary>
        /// A flag stored on the map; none of the lookups here reads it.
        /// </summary>
        public bool HasRoles { get; set; }

        public ElementAccess GetFieldAccess(Meta.Model.Column field)
        {
            ElementAccess item;
            // The key must be built with the "N" Guid format. A key built from the default
            // hyphenated form would not be found.
            if (TryGetValue("field" + field.Id.ToString("N"), out item))
            {
                return item;
            }
            return null;
        }

        public ElementAccess GetRoleAccess(Meta.Model.Role role)
        {
            ElementAccess item;
            // The role key uses the default ToString() of the role's Id, with no format argument.
            if (TryGetValue("role" + role.Id.ToString(), out item))
            {
                return item;
            }
            return null;
        }

        public ElementAccess GetDocumentAccess(long id)
        {
            ElementAccess item;
            if (TryGetValue("document" + id.ToString(), out item))
            {
                return item;
            }
            return null;
        }

        public ElementAccess GetPointAccess(long id)
        {
            ElementAccess item;
            if (TryGetValue("point" + id.ToString(), out item))
            {
                return item;
            }
            return null;
        }

        public ElementAccess GetFormElementAccess(Meta.Model.FormElement element)
        {
            ElementAccess item;
            // Uses the same "N" Guid format as field keys, but with the "formelement" prefix.
            if (TryGetValue("formelement" + element.Id.ToString("N"), out item))
            {
                return item;
            }
            return null;
        }
    }
}
