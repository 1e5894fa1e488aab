namespace TelnoTia.Db.Meta
{
    using System.Collections.Generic;
    
    public partial class Model
    {
        /// <summary>
        /// Метаинформация, описывающая тип объекта предметной области
        /// </summary>
        public interface IType
        {
            /// <summary>
            /// Список свойств объекта
            /// </summary>
            /// <returns>Список свойств объекта</returns>
            IList<MetaProperty> GetProperties();
            /// <summary>
            /// Возвращает свойство объекта по его имени
            /// </summary>
            /// <param name="name">Имя свойства</param>
            /// <returns>Найденное свойство или null</returns>
            MetaProperty GetProperty(string name);
            /// <summary>
            /// Возвращает сущность, к которой относится тип
            /// </summary>
            /// <returns>Владелец объекта</returns>
            Entity GetEntity();
        }
    }
}
