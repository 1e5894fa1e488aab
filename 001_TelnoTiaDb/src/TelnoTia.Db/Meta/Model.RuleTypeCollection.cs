namespace TelnoTia.Db.Meta
{
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;


    using TelnoTia.Db.Utility;

    public partial class Model
    {
        /// <summary>
        /// Коллекция элементов для хранения типов правил
        /// </summary>
        public class RuleTypeCollection : MetaItemCollection<RuleType>
        {
            /// <summary>
            /// Модель, к которой относится данная коллекция.
            /// </summary>
            private Model _model;

            /// <summary>
            /// Конструктор коллекции типов правил
            /// </summary>
            /// <param name="model">Владелец коллекции</param>
            internal RuleTypeCollection(Model model)
                : base(null, true)
            {
            	// The base gets no parent object, so the model is kept here and handed to every
            	// RuleType this collection creates.
            	_model = model;
                AddingNew += new AddingNewEventHandler(CollectionAddingNew);
            }
            /// <summary>
            /// Модель, к которой относится данная коллекция.
            /// </summary>
            public Model Model { get { return _model; } }
            /// <summary>
            /// Осуществляет загрузку данных из базы данных
            /// </summary>
            /// <param name="session">DbSession</param>
            public override void Refresh(DbSession session)
            {
                // Loads every rule type in the table, ordered by Name. Items are matched by
                // RuleTypeId.
                using (var dataTable = session.ExecuteDataTable(@"SELECT * FROM MetaRuleType (nolock) ORDER BY Name"))
                    DoRefresh(session, dataTable, "RuleTypeId");
            }
            /// <summary>
            /// Создает элемент коллекции из строки таблицы. 
            /// </summary>
            /// <param name="session">Живой экзеипляр DbSession.</param>
            /// <param name="row">Строка таблицы, соответствующая полям таблицы для загрузки с сервера</param>
            /// <returns>Созданный элемент</returns>
            protected override RuleType CreateItem(DbSession session, DataRow row)
            {
                return new RuleType(Model, row);
            }
            /// <summary>
            /// Обработчик добавления элемента в коллекцию.
            /// Отвечает за создание нового элемента.
            /// </summary>
            /// <param name="sender">Объект, вызвавший событие</param>
            /// <param name="e">Передаваемые параметры события</param>
            private void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                e.NewObject = new RuleType(Model);
            }
            /// <summary>
            /// Возвращает объект по его названию
            /// </summary>
            /// <param name="name">Название объекта</param>
            /// <returns>Найденный объект</returns>
            public RuleType this[string name]
            {
                // Goes through the base Find. FormHandler.Rule relies on a type named "FormsRules"
                // being found here.
                get { return Find(name); }
            }
        }
    }
}
