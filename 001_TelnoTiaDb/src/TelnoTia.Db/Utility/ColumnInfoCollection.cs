/*
 * A collection of ColumnInfo keyed by column name, ignoring case, with a TryGetValue that also
 * works on an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;

namespace TelnoTia.Db.Utility
{
    public class ColumnInfoCollection : KeyedCollection<string, ColumnInfo>
    {
        internal class NameComparer : IEqualityComparer<string>
        {
            readonly CaseInsensitiveComparer _comparer = CaseInsensitiveComparer.DefaultInvariant;

            public bool Equals(string x, string y)
            {
                return _comparer.Compare(x, y) == 0;
            }

            /// <summary>
            /// Lowercasing makes names that differ only in case hash alike, which matches Equals. A
            /// null name throws.
            /// </summary>
            public int GetHashCode(string obj)
            {
                return obj.ToLower().GetHashCode();
            }
        }

        public ColumnInfoCollection()
            : base(new NameComparer())
        {
        }

        protected override string GetKeyForItem(ColumnInfo item)
        {
            return item.Name;
        }

        public bool TryGetValue(string fieldName, out ColumnInfo item)
        {
            item = null;
            // KeyedCollection creates its lookup dictionary only when the first item is added.
            // Until then Dictionary is null and the method returns false with item null.
            return Dictionary != null && Dictionary.TryGetValue(fieldName, out item);
        }
    }
}
