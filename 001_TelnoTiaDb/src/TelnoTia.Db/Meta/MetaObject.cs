namespace TelnoTia.Db.Meta
{
    using System;
    using System.Linq;
    using System.Data;
    using System.Data.SqlClient;


    using TelnoTia.Db.Utility;
    using TelnoTia.Db.Scripting;
    using System.ComponentModel;

    /// <summary>
    /// Базовый класс для создания идентифицируемых объектов
    /// </summary>
    public abstract class MetaObject : DbIdentifiedObject<Guid>
    {
        /// <summary>
        /// Создает новый объект - идентифицируемый объект
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        protected MetaObject(object context)
            : base(context)
        {
            // A new object always gets a fresh Guid here, before any save. The constructors that
            // take an id or a row leave InsertKey and Id to the base class.
            this.InsertKey = true;
            this.Id = Guid.NewGuid();
        }
        /// <summary>
        /// Создает новый объект - идентифицируемый объект
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        /// <param name="session">Экземпляр DbSession</param>
        protected MetaObject(object context, DbSession session)
            : base(context, session)
        {
            // Same as the context-only constructor: this builds a new object, not a reference to
            // an existing one.
            this.InsertKey = true;
            this.Id = Guid.NewGuid();
        }
        /// <summary>
        /// Создает ссылку на объект - идентифицируемый объект
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        /// <param name="session">Экземпляр DbSession</param>
        /// <param name="id">Уникальный идентификатор объекта</param>
        protected MetaObject(object context, DbSession session, Guid id)
            : base(context, session, id)
        {
        }
        /// <summary>
        /// Создает ссылку на объект - идентифицируемый объект
        /// </summary>
        /// <param name="context">Контекст создания объекта</param>
        /// <param name="session">Экземпляр DbSession</param>
        /// <param name="row">Строка таблицы, соответствующая полям таблицы для загрузки с сервера</param>
        protected MetaObject(object context, DbSession session, DataRow row)
            : base(context, session, row)
        {
        }

        /// <summary>
        /// Makes a reference without a session. The null leaves the base session unset, and Session
        /// still returns the model's session when Model is known.
        /// </summary>
        protected MetaObject(object context, Guid id)
            : this(context, null, id)
        {
        }

        /// <summary>
        /// Loads from a row without a session, as in the id overload above.
        /// </summary>
        protected MetaObject(object context, DataRow row)
            : this(context, null, row)
        {
        }
        private Model _model;
        /// <summary>
        /// Модель, к которой относится данный объект; определяется по 
        /// переданному в конструктор контексту.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual Model Model { get { return _model; } }
        /// <summary>
        /// Сессия модели, если модель задана, иначе базовая сессия объекта.
        /// </summary>
        public override DbSession Session
        {
            get
            {
                // The model's session overrides the one given to the constructor, so all objects
                // of one model work through the model's session.
                return (this.Model != null) ? this.Model.Session : base.Session;
            }
        }
        /// <summary>
        /// Выполняет инициализацию, описаие и задание начальных значений для полей объекта.
        /// </summary>
        /// <param name="context">Аргумент, бывший в конструкторе</param>
        protected override void InitializeFields(object context)
        {
            // _model is set before the base call, so anything the base does during initialization
            // already sees this object's Model and Session. A MetaObject passed as context hands
            // down its own model; any other context leaves Model null.
            if (context is Model)
                _model = (Model)context;
            else if (context is MetaObject)
                _model = ((MetaObject)context).Model;
                
            base.InitializeFields(context);
        }
        /// <summary>
        /// Проверка версии объекта, в соответствии с метаинформацией объекта
        /// </summary>
        /// <param name="fieldValue">Представляет собой метаинформацию значения объекта, в которой указана версия</param>
        /// <returns>true - объект есть, false - объекта нет</returns>
        protected override bool CheckVersion(FieldValue fieldValue)
        {
            // A field exists in the model when the model version is at least the field version.
            // For example, model 5 with field version 3 gives true, and field version 6 gives
            // false. With no Model this throws NullReferenceException.
            return Model.vVersion >= fieldValue.Version;
        }
        /// <summary>
        /// Осущесвляет проверяет версии объекта в соответстви с именем его свойства
        /// </summary>
        /// <param name="name">Имя объекта в метаинформации модели</param>
        /// <returns>true - объект есть, false - объекта нет</returns>
        public bool CheckFieldNameVersion(string name)
        {
            return CheckVersion(Values[name]);
        }
        /// <summary>
        /// Осущесвляет проверяет версии объекта в соответстви с именем его свойства, если обнаруживает что поля нет - бросает исключение
        /// </summary>
        /// <param name="name">Имя объекта в метаинформации модели</param>
        public void AssertFieldVersion(string name)
        {
            FieldValue info = Values[name];
            // Throws VersionNotFoundException when the field is newer than the model. The message
            // names the field, the field version and the model version.
            if (!CheckVersion(info))
                throw new VersionNotFoundException(string.Concat("field: ", name, "[", info.Version, "] model:[", this.Model.Version, "]"));
        }
    }
    /// <summary>
    /// Представляет собой коллекция идентифицируемого объекта
    /// </summary>
    /// <typeparam name="TItem">Тип объекта</typeparam>
    public abstract class MetaObjectCollection<TItem> : DbIdentifiedObjectCollection<Guid, TItem>
        where TItem : MetaObject
    {
        /// <summary>
        /// Создает коллекцию указанного типа.
        /// </summary>
        /// <param name="parent">Владелец коллекции</param>
        /// <param name="ownItems">Определяет возможность добавления объекта только в одну коллекцию - признак объекта</param>
        protected MetaObjectCollection(DbObject parent, bool ownItems)
            : base(parent, ownItems)
        {
        }

        /// <summary>
        /// Defaults ownItems to true, so an item can belong to only this collection.
        /// </summary>
        protected MetaObjectCollection(DbObject parent)
            : this(parent, true)
        {
        }
    }
}
