/*
 * Builds the model's database storage through a DbSession, with no state of its own. One method
 * creates and seeds the DataType table. One runs the meta schema resource batch by batch and then
 * records the library storage version. One sends the calc resource in a single call. The methods
 * don't call each other, so the caller sets their order.
 */
namespace TelnoTia.Db.Meta
{
    using System;
    using System.ComponentModel;


    using TelnoTia.Db.Utility;
    using TelnoTia.Db.Properties;

    /// <summary>
    /// Вспомогательный класс для создания базы данных
    /// </summary>
    internal static class ModelStorageBuilder
    {
        /// <summary>
        /// Создает базовую таблицу типов данных в модели
        /// </summary>
        /// <param name="session">DbSession</param>
        public static void CreateDataTypes(DbSession session)
        {
            // Creates the DataType table and seeds eight rows, ids 1 to 8, each pairing a display
            // name with a CLR type name and a SQL type name; there is no existence check, so it
            // expects a database without this table.
            session.ExecuteNonQuery(@"
                CREATE TABLE [DataType](
	                [DataTypeId] [bigint] NOT NULL,
	                [IsDeleted] [bit] NOT NULL DEFAULT (0),
	                [Name] [nvarchar](250) NOT NULL,
	                [Description] [nvarchar](500) NULL,
	                [CLRTypeName] [nvarchar](100) NOT NULL,
	                [SQLTypeName] [nvarchar](100) NOT NULL,
                    CONSTRAINT [PK_DataType] PRIMARY KEY 
                    (
	                    [DataTypeId] ASC
                    )
                )

                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (1, 0, N'Число', NULL, N'Decimal', N'decimal(38, 8)')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (2, 0, N'Строка', NULL, N'String', N'nvarchar(500)')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (3, 0, N'Текст', NULL, N'String', N'nvarchar(Max)')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (4, 0, N'Дата', NULL, N'DateTime', N'datetime')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (5, 0, N'Да/Нет', NULL, N'Boolean', N'bit')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (6, 0, N'Идентификатор', NULL, N'Guid', N'uniqueidentifier')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (7, 0, N'Целое число', NULL, N'int', N'int')
                INSERT [DataType] ([DataTypeId], [IsDeleted], [Name], [Description], [CLRTypeName], [SQLTypeName]) VALUES (8, 0, N'Длинное целое', NULL, N'long', N'bigint')
                ");
        }
        /// <summary>
        /// Создает метаинформацию в виде таблиц, процедур и базовых данных
        /// </summary>
        /// <param name="session">DbSession</param>
        public static void CreateMeta(DbSession session)
        {
            // The resource is cut at GO lines, since GO is a batch separator of SQL tools and not
            // a T-SQL statement; any of the four line-break pairs around GO counts, and empty
            // pieces are dropped.
            var metaScripts = Resources.Storage_Meta.Split(
                new[] { "\nGO\n", "\rGO\r", "\rGO\n", "\nGO\r" },
                StringSplitOptions.RemoveEmptyEntries);
            
            // Batches run in resource order, one call each, so later batches can use objects made
            // by earlier ones.
            foreach (var script in metaScripts)
                session.ExecuteNonQuery(script);

            // Runs after every batch because it needs the MetaModel table the scripts create; it
            // stores Model.LibraryStorageVersion under the name Version.
            session.ExecuteNonQuery(@"INSERT INTO [MetaModel] (Name, Value) VALUES ('Version', '" + Model.LibraryStorageVersion + "')");
        }
        /// <summary>
        /// Создает инфраструктуру вычислений в виде дополниетльных функций, групп и расчетных полей
        /// </summary>
        /// <param name="session">DbSession</param>
        public static void CreateCalc(DbSession session)
        {
            // Unlike CreateMeta, this script is sent whole without GO splitting, so it must be a
            // single batch.
            string script = Resources.Storage_Calc;
            session.ExecuteNonQuery(script);
        }
    }
}
