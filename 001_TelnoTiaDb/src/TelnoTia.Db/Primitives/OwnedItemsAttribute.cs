/*
 * Empty marker attribute; it carries no data, only its presence.
 */
using System;

namespace TelnoTia.Db
{
    class OwnedItemsAttribute : Attribute
    {
        public OwnedItemsAttribute()
        {
        }
    }
}
