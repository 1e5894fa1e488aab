/*
 * One named, typed field of a DataObject. Writing Value compares the old and new values with
 * DbUtility.DbEquals and, only when they differ, tells the owner before and after storing the new
 * value. SetValue stores with no notification, which DbObject.Load uses to fill from a row.
 */
using System;
using System.Data;

namespace TelnoTia.Db.Utility
{
    public class FieldValue : MarshalByRefObject, ICloneable
    {
        public string Name { get; private set; }
        public SqlDbType DataType { get; internal set; }
        public long Size { get; internal set; }
        private object _value;
        public bool IsReadOnly { get; internal set; }
        public string Formula { get; set; }
        public Version Version { get; internal set; }
        private readonly FieldValueCollection _collection;
        public FieldValueCollection Collection { get { return _collection; } }

        internal FieldValue(FieldValueCollection collection, string name, SqlDbType dataType, long size, object value)
        {
            _collection = collection;
            Name = name;
            DataType = dataType;
            Size = size;
            _value = value;
        }

        internal FieldValue(FieldValueCollection collection, string name, SqlDbType dataType, long size, object value, bool isReadOnly, Version version)
        {
            _collection = collection;
            Name = name;
            DataType = dataType;
            Size = size;
            _value = value;
            IsReadOnly = isReadOnly;
            Version = version;
        }

        public DataObject Owner { get { return _collection == null ? null : _collection.Owner; } }

        public object Value
        {
            get { return _value; }
            // Example: setting the same value again does nothing. Setting a different one calls
            // OnFieldChanging, stores the value, then calls OnFieldChanged, each only if the field
            // has an owner.
            set
            {
                if (!DbUtility.DbEquals(_value, value))
                {
                    object oldValue = _value;
                    if (Owner != null) Owner.OnFieldChanging(Name, oldValue, value);
                    SetValue(value);
                    if (Owner != null) Owner.OnFieldChanged(Name, oldValue, value);
                }
            }
        }

        protected internal void SetValue(object value)
        {
            _value = value;
        }


        /// <summary>
        /// True when the stored value is an IDbIdentified object that has not been saved yet.
        /// </summary>
        public bool IsDefferedValue
        {
            get { return _value is IDbIdentified && ((IDbIdentified)_value).IsNew; }
        }

        public object Clone()
        {
            // The copy has no collection, so its Owner is null and writes to it notify nobody. The
            // value object itself is passed over as is, not cloned.
            return new FieldValue(null, Name, DataType, Size, Value, IsReadOnly, Version) { Formula = Formula };
        }

    }
}
