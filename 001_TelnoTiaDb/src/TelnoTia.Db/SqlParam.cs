/*
 * Named value for a SQL parameter. ToDb maps null, Guid.Empty and any value whose ToString is null
 * or empty (such as "") to DBNull.Value, and passes every other value through.
 */
using System;

namespace TelnoTia.Db
{
    public class SqlParam
    {
        public readonly String Name;
        public readonly Object Value;
        public readonly bool Ignore;

        public SqlParam(String name, Object value)
        {
            Name = name;
            Value = value;
        }

        public SqlParam(String name, Object value, bool ignore)
        {
            Name = name;
            Value = value;
            Ignore = ignore;
        }

        public Object ToDb()
        {
            if (Value == null)
                return DBNull.Value;

            if(Value is Guid && ((Guid)Value) == Guid.Empty)
                return DBNull.Value;
            
            if(String.IsNullOrEmpty(Value.ToString()))
                return DBNull.Value;
            
            return Value;
        }
    }
}
