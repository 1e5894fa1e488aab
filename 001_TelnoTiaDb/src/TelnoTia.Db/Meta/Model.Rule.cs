namespace TelnoTia.Db.Meta
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;


    using TelnoTia.Db.Utility;
    using TelnoTia.Db.Scripting;

    public partial class Model
    {
        /// <summary>
        /// Представляет собой правило проверки или вычисления значений для программного кода
        /// </summary>
        public class Rule : MetaItem
        {
            /// <summary>
            /// Создает новое правило в модели
            /// </summary>
            /// <param name="parent">Родительский тип правила</param>
            public Rule(RuleType parent)
                : base(parent)
            {
            }
            /// <summary>
            /// Создает ссылку на правило в модели по заданному уникальному идентификатору
            /// </summary>
            /// <param name="parent">Родительский тип правила</param>
            /// <param name="id">Уникальный идентификатор</param>
            public Rule(RuleType parent, Guid id)
                : base(parent, null, id)
            {
            }
            /// <summary>
            /// Создает ссылку на правила в модели из существующей строки таблицы
            /// </summary>
            /// <param name="parent">Родительский тип правила</param>
            /// <param name="row">Существующая строка таблицы</param>
            public Rule(RuleType parent, DataRow row)
                : base(parent, null, row)
            {
            }
            /// <summary>
            /// Родительский тип правила
            /// </summary>
            [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
            public new RuleType Type { get; private set; }
            /// <summary>
            /// Модель, к которой принадлежит данный объект
            /// </summary>
            public override Model Model { get { return Type.Model; } }
            /// <summary>
            /// Коллекция, список которой домжен меняться вместе с объектом. 
            /// Используется для связывания объекта с формой.
            /// </summary>
            /// <returns>Коллекция или null</returns>
            protected override IDbObjectCollection GetParentList()
            {
                return Type.Rules;
            }
            /// <summary>
            /// Выполняет инициализацию, описаие и задание начальных значений для полей объекта.
            /// </summary>
            /// <param name="context">Аргумент, бывший в конструкторе</param>
            protected override void InitializeFields(object context)
            {
                // Must come before anything reads Model or the parent list, since both go through
                // Type. The RuleType arrives here as the constructor context.
                Type = (RuleType)context;
                
                base.InitializeFields(context);
                
                Values.Add("RuleTypeId", SqlDbType.UniqueIdentifier);
                Values.Add("Tier", SqlDbType.Int);
                Values.Add("IsCustom", SqlDbType.Bit);
                Values.Add("Script", SqlDbType.NVarChar);
                Values.Add("Condition", SqlDbType.NVarChar);
                Values.Add("IsDefault", SqlDbType.Bit);
                Values.Add("AndOr", SqlDbType.Int);

                // New rules default to the parent type, the Database tier, and And combination of
                // expressions.
                this["RuleTypeId"] = Type.Id;
                this["Tier"] = Tier.Database;
                this["AndOr"] = (int)AndOrConsistency.And;
            }
            /// <summary>
            /// Имя поля в таблице, отвечающее за идентификатор правила
            /// </summary>
            protected override string IdFieldName { get { return "RuleId"; } }
            /// <summary>
            /// Имя таблицы для чтения/записи
            /// </summary>
            protected override string TableName { get { return "MetaRule"; } }
            /// <summary>
            /// Определяет уровень, на котором формируется код (БД, вне БД, 
            /// браузер пользователя, выражения Scripting)
            /// </summary>
            public Tier Tier { get { return (Tier)DbUtility.DbToInt(this["Tier"]); } set { this["Tier"] = (int)value; } }
            /// <summary>
            /// Определяет, может ли правило быть изменено назначенное по 
            /// умолчанию.
            /// </summary>
            public bool IsCustom { get { return DbUtility.DbToBoolean(this["IsCustom"]); } set { this["IsCustom"] = value; } }
            /// <summary>
            /// Текст программного кода
            /// </summary>
            public string Script { get { return DbUtility.DbToString(this["Script"]); } set { this["Script"] = value; } }
            /// <summary>
            /// Сериализованное представление выражения в Scripting
            /// </summary>
            public string ConditionXml { get { return DbUtility.DbToString(this["Condition"]); } set { this["Condition"] = value; } }
            /// <summary>
            /// Устанавливает, применяется ли данное правило на типе по умолчанию
            /// </summary>
            public bool IsDefault { get { return DbUtility.DbToBoolean(this["IsDefault"]); } set { this["IsDefault"] = value; } }
            /// <summary>
            /// Stored as int: 1 means And, 2 means Or. Any other stored number casts to an unnamed
            /// enum value without error.
            /// </summary>
            public AndOrConsistency AndOr { get { return (AndOrConsistency)DbUtility.DbToInt(this["AndOr"]); } set { this["AndOr"] = (int)value; } }

            private RuleExpressionCollection _expressions;
            /// <summary>
            /// Выражения в правиле
            /// </summary>
            [DisplayName("Выражения"), Description("Список выражений"), OwnedItems()]
            public RuleExpressionCollection Expressions
            {
                get
                {
                    // Created on first access and registered in OwnedItems. The first read always
                    // queries the database, even for a rule that is not saved yet.
                    if (_expressions == null)
                    {
                        _expressions = new RuleExpressionCollection(this);
                        OwnedItems.Add(_expressions);
                        _expressions.Refresh(Session);
                    }
                    return _expressions;
                }
            }
            /// <summary>
            /// Создает объект правила в Scripting
            /// </summary>
            /// <returns>TelnoTia.Db.Scripting.Condition</returns>
            public Condition CreateCondition(IType context)
            {
                // A new Condition is built on every call. Changes to the returned object are not
                // written back to ConditionXml.
                var value = new Condition();
                value.Context = context;
                value.Serialized = ConditionXml;
                return value;
            }
            public bool Check(DbSession session, IDictionary<string, object> context)
            {
                // A rule with no Script always passes.
                if (string.IsNullOrEmpty(Script))
                    return true;
                // The script runs as a scalar query with context as its parameters, and the first
                // value is read as a boolean.
                return DbUtility.DbToBoolean(session.ExecuteScalar(Script, context));
            }
            /// <summary>
            /// The numbers 1 and 2 are what the AndOr column stores, so they must not change.
            /// </summary>
            public enum AndOrConsistency
            {
                And = 1,
                Or = 2
            }
        }
        /// <summary>
        /// Перечислимый тип определяющий место создания источника данных.
        /// </summary>
        [Flags]
        public enum Tier
        {
            /// <summary>
            /// База данных SQL Server
            /// </summary>
            Database = 0x0001,
            /// <summary>
            /// Серверная часть, Microsoft .NET Framework
            /// </summary>
            Server = 0x0002,
            /// <summary>
            /// Клиентская часть, JavaScript.
            /// </summary>
            Client = 0x0004,
            /// <summary>
            /// Спецвыражения TelnoTia.Db.Scripting.Expression
            /// </summary>
            Expression = 0x0008,
            /// <summary>
            /// Service is an alias with the same value as Server (0x0002), not a separate flag.
            /// Values compare equal, and ToString may print either name.
            /// </summary>
            Service = Server
        }
    }
}
