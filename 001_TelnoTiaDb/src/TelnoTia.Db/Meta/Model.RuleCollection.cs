namespace TelnoTia.Db.Meta
{
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;


    using TelnoTia.Db.Utility;

    public partial class Model
    {
        /// <summary>
        /// Коллекция элементов для хранения правил
        /// </summary>
        public class RuleCollection : MetaItemCollection<Rule>
        {
            /// <summary>
            /// Конструктор коллекции правил
            /// </summary>
            /// <param name="ruleType">Владелец коллекции</param>
            public RuleCollection(RuleType ruleType)
                : base(ruleType, true)
            {
                // Rules added through AddNew are bound to this collection's rule type.
                AddingNew += new AddingNewEventHandler(CollectionAddingNew);
            }
            /// <summary>
            /// Обработчик добавления элемента в коллекцию.
            /// Отвечает за создание нового элемента.
            /// </summary>
            /// <param name="sender">Объект, вызвавший событие</param>
            /// <param name="e">Передаваемые параметры события</param>
            void CollectionAddingNew(object sender, AddingNewEventArgs e)
            {
                e.NewObject = new Rule(RuleType);
            }
            /// <summary>
            /// Владелец коллекции
            /// </summary>
            public RuleType RuleType { get { return (RuleType)Parent; } }
            /// <summary>
            /// Осуществляет загрузку данных из базы данных
            /// </summary>
            /// <param name="session">DbSession</param>
            public override void Refresh(DbSession session)
            {
                // Loads only rules of the owning type, ordered by Name. "RuleId" is the column
                // matched against existing items.
                using (var dataTable = session.ExecuteDataTable(@"SELECT * FROM MetaRule (nolock) WHERE RuleTypeId = @RuleTypeId ORDER BY Name",
                                    new SqlParam("RuleTypeId", RuleType.Id)))
                    DoRefresh(session, dataTable, "RuleId");
            }
            /// <summary>
            /// Создает элемент коллекции из строки таблицы. 
            /// </summary>
            /// <param name="session">Живой экзеипляр DbSession.</param>
            /// <param name="row">Строка таблицы, соответствующая полям таблицы для загрузки с сервера</param>
            /// <returns>Созданный элемент</returns>
            protected override Rule CreateItem(DbSession session, DataRow row)
            {
                // The row constructor passes no session of its own; the rule gets the row and its
                // parent type only.
                return new Rule(RuleType, row);
            }
        }
    }
}
