namespace TelnoTia.Db.Meta
{
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;


    using TelnoTia.Db.Utility;

    public partial class Model
    {
        /// <summary>
        /// Представляет собой группу, в которую могут входить элементы 
        /// представления
        /// </summary>
        public partial class ViewGroup : MetaItem
        {
            /// <summary>
            /// Имя поля в таблице, отвечающее за идентификатор группы
            /// </summary>
            protected override string IdFieldName { get { return "ViewGroupId"; } }
            /// <summary>
            /// Имя таблицы для чтения/записи
            /// </summary>
            protected override string TableName { get { return "MetaViewGroup"; } }
            /// <summary>
            /// Позиция группы, отвечает за порядковый номер в списке
            /// </summary>
            [DisplayName("Позиция в списке")]
            public int Position { get { return DbUtility.DbToInt(this["Position"]); } set { this["Position"] = value; } }
            /// <summary>
            /// Формула, результат выполнения которой регистрируется и доступен в 
            /// представлении как группа.
            /// </summary>
            public string Expression { get { return DbUtility.DbToString(this["Expression"]); } set { this["Expression"] = value; } }
        }
        /// <summary>
        /// Коллекция элементов для хранения групп представлений
        /// </summary>
        public class ViewGroupCollection : MetaItemCollection<ViewGroup>
        {
            /// <summary>
            /// Конструктор коллекции групп представления
            /// </summary>
            /// <param name="view">Владелец коллекции</param>
            public ViewGroupCollection(View view)
                : base(view, true)
            {
                // Subscribed in the constructor, so every item created through AddNew belongs to
                // this collection's view before it is added.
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
                // The new group is bound to the owning view, the same owner that loaded items get
                // in CreateItem.
                e.NewObject = new ViewGroup(View);
            }
            /// <summary>
            /// Владелец коллекции
            /// </summary>
            public View View { get { return (View)Parent; } }
            /// <summary>
            /// Осуществляет загрузку данных из базы данных
            /// </summary>
            /// <param name="session">DbSession</param>
            public override void Refresh(DbSession session)
            {
                // Rows are read in Position order, so the collection keeps list order after a
                // reload. The nolock hint may return rows from uncommitted transactions. DoRefresh
                // is given ViewGroupId as the key column.
                using (var dataTable = session.ExecuteDataTable(@"SELECT * FROM MetaViewGroup (nolock) WHERE ViewId = @ViewId ORDER BY Position",
                                    new SqlParam("ViewId", View.Id)))
                    DoRefresh(session, dataTable, "ViewGroupId");
            }
            /// <summary>
            /// Создает элемент коллекции из строки таблицы. 
            /// </summary>
            /// <param name="session">Живой экзеипляр DbSession.</param>
            /// <param name="row">Строка таблицы, соответствующая полям таблицы для загрузки с сервера</param>
            /// <returns>Созданный элемент</returns>
            protected override ViewGroup CreateItem(DbSession session, DataRow row)
            {
                // Every loaded group gets the owning view as its parent, matching the parent given
                // to newly added groups.
                return new ViewGroup(View, row);
            }
        }
    }
}
