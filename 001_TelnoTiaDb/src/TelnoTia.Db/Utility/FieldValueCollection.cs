/*
 * An ordered collection of FieldValue keyed by exact name. Its Add overloads create fields bound
 * to this collection, and so to its owner. A missing version defaults to 3.0. ContainsName and
 * Find ignore case, unlike the keyed indexer.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace TelnoTia.Db.Utility
{
    public class FieldValueCollection : KeyedCollection<string, FieldValue>, ICloneable
    {
        public DataObject Owner { get; private set; }

        public FieldValueCollection(DataObject owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Adding a name that is already present throws from KeyedCollection.
        /// </summary>
        public FieldValue Add(string name, SqlDbType dataType, long size, object value, bool isReadOnly, Version version = null)
        {
            if (version == null)
            {
                version = new Version(3, 0);
            }
            var result = new FieldValue(this, name, dataType, size, value, isReadOnly, version);
            Add(result);
            return result;
        }

        public FieldValue Add(string name, SqlDbType dataType, bool isReadOnly, Version version = null)
        {
            if (version == null)
            {
                version = new Version(3, 0);
            }
            return Add(name, dataType, 0, null, isReadOnly, version);
        }

        /// <summary>
        /// Gives a writable field with size 0, a null value and version 3.0.
        /// </summary>
        public FieldValue Add(string name, SqlDbType dataType)
        {
            return Add(name, dataType, false);
        }

        protected override string GetKeyForItem(FieldValue item)
        {
            return item.Name;
        }

        public bool ContainsName(string name)
        {
            foreach (FieldValue item in this)
            {
                if (String.Equals(name, item.Name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search ignoring case. Returns the first match, or null.
        /// </summary>
        public FieldValue Find(string name)
        {
            foreach (FieldValue item in this)
            {
                if (String.Equals(name, item.Name, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        #region ICloneable Members

        /// <summary>
        /// The copy has no owner, and each cloned field keeps a null collection, so value writes in
        /// the copy raise no owner notifications.
        /// </summary>
        public object Clone()
        {
            var result = new FieldValueCollection(null);
            foreach (FieldValue item in this)
            {
                result.Add((FieldValue)item.Clone());
            }
            return result;
        }

        #endregion
    }
}
