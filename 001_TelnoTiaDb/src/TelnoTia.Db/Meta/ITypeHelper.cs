using System.Collections.Generic;
namespace TelnoTia.Db.Meta
{
    /// <summary>
    /// Вспомогательный класс с методами расширения для интерфейса
    /// TelnoTia.Db.Meta.Model.IType
    /// </summary>
    public static class ITypeHelper
    {
        /// <summary>
        /// Поиск свойства по значению пути для данного TelnoTia.Db.Meta.Model.IType
        /// </summary>
        /// <param name="type">TelnoTia.Db.Meta.Model.IType</param>
        /// <param name="path">Путь к свойства</param>
        /// <returns>TelnoTia.Db.Meta.Model.MetaProperty или null</returns>
        public static Model.MetaProperty GetProperty(this Model.IType type, string path)
        {
            // A null or empty path yields null instead of throwing.
            if (string.IsNullOrEmpty(path))
                return null;
            string[] parts = path.Split('.');
            Model.MetaProperty result = null;
            Model.IType curType = type;
            foreach (string part in parts)
            {
                if (curType != null)
                    result = curType.GetProperty(part);
                else
                    result = null;
                if (result == null)
                    break;
                // The found property's DataRef is the type for the next segment; if it is null,
                // any further segment resolves to null.
                curType = result.DataRef;
            }
            // Only the last property is returned, so "Order.Customer.Name" gives Name, or null if
            // any segment fails.
            return result;
        }
        /// <summary>
        /// Обработка пути как перечисляемых по точкам элементов и возврат списка свойств
        /// </summary>
        /// <param name="type">TelnoTia.Db.Meta.Model.IType для определения пути</param>
        /// <param name="path">Путь к свойству</param>
        /// <returns>Список свойств перечисленных в указанном пути или null</returns>
        public static IEnumerable<Model.MetaProperty> ParsePath(this Model.IType type, string path)
        {
            List<Model.MetaProperty> result = new List<Model.MetaProperty>();
            // Path must not be null: it is split here without the check GetProperty makes.
            string[] parts = path.Split('.');
            Model.MetaProperty prop = null;
            Model.IType curType = type;

            foreach (string part in parts)
            {
                if (curType != null)
                    prop = curType.GetProperty(part);
                else
                    prop = null;
                if (prop == null)
                {
                    // One unresolved segment discards the properties already found, so callers get
                    // null and never a partial chain.
                    result = null;
                    break;
                }
                result.Add(prop);
                curType = prop.DataRef;
            }
            return (result != null && result.Count > 0) ? result : null;
        }
    }
}
