/*
 * Static helpers for SQL Server work through ADO.NET. They turn values into the form sent as
 * parameters and back, read a table's columns and keys through system stored procedures, map
 * between SQL type names, SqlDbType and CLR types, compare values loosely, scan query text for
 * parameter names, render a command as literal SQL, and order table rows into an indented picklist
 * tree. The converters build on each other: DataRow extensions call the DbTo* methods, DbIsEmpty
 * and DbEquals call ToDb, and GetColumnsInfo calls SqlNameToType and ExecuteDataTable. The class
 * holds no fields, so every method works only on its arguments and on what the database returns.
 */
using System;
using System.Security;
using System.Xml;

using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static TelnoTia.Db.Meta.Model;
using TelnoTia.Db.Utility;

namespace TelnoTia.Db
{
    /// <summary>
    /// Stateless class of static and extension methods; nothing is cached between calls, so the
    /// methods may be called in any order.
    /// </summary>
    public static class DbUtility
    {
        /// <summary>
        /// Извлекает все параметры из объекта DataObject или Dictionary
        /// </summary>
        public static IDictionary<string, object> ExtractParameters(object context)
        {
            // Stays null for a null context and for any type other than the two handled, so
            // callers get null rather than an empty dictionary.
            IDictionary<string, object> Parameters = null;
            if (context != null)
            {
                if (context is IDictionary<string, object>)
                {
                    // A dictionary argument is returned as the same instance, not a copy, so later
                    // changes to the result also change the caller's dictionary.
                    Parameters = (IDictionary<string, object>) context;
                } else if (context is DataObject)
                {
                    Parameters = new Dictionary<string, object>();
                    // Each field becomes one entry keyed by its name; two fields with the same
                    // name make Dictionary.Add throw ArgumentException.
                    foreach (FieldValue fv in ((DataObject) context).Values)
                    {
                        object val = fv.Value;
                        if (val is IDbIdentified)
                        {
                            // Referenced objects are replaced by their Id, so the value can be
                            // bound as a plain query parameter.
                            val = ((IDbIdentified) val).Id;
                        }
                        Parameters.Add(new KeyValuePair<string, object>(fv.Name, val));
                    }
                }
            }
            
            return Parameters;
        }

        /// <summary>
        /// Извлекает параметры из запроса
        /// </summary>
        public static IList<string> ExtractParamsFromQuery(string query)
        {
            // One pass, character by character, with a three-state machine. Scan looks for a quote
            // or '@'. Skip ignores everything up to the closing quote, so an '@' inside a string
            // literal is not a parameter. Param collects the name. Example: "where a = @id and b =
            // 'x@y'" yields only "id". Names come back without '@', in order of appearance, with
            // repeats kept. A null query throws.
            List<string> Params = new List<string>();
            char ch;
            ScanMode mode = ScanMode.Scan;
            string param = string.Empty;
            for (int i = 0; i < query.Length; i++)
            {
                ch = query[i];
                if (mode == ScanMode.Scan)
                {
                    if (ch == '\'')
                        mode = ScanMode.Skip;

                    if (ch == '@')
                    {
                        mode = ScanMode.Param;
                        param = string.Empty;
                    }
                } else if (mode == ScanMode.Skip)
                {
                    if (ch == '\'')
                        mode = ScanMode.Scan;
                } else if (mode == ScanMode.Param)
                {
                    // Only ASCII letters, digits and underscore extend a name; the first other
                    // character ends it and the collected name is stored.
                    if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9' || ch == '_')
                    {
                        param += ch;
                    } else
                    {
                        mode = ScanMode.Scan;
                        Params.Add(param);
                    }
                }
            }
            // A parameter at the very end of the text has no terminating character, so it is
            // stored here: "select @id" gives ["id"].
            if (mode == ScanMode.Param)
                Params.Add(param);

            return Params;
        }

        // Converts object value from DataBase to long
        // null, DBNULL, empty string -> -1
        // numeric value -> as is
        public static long DbToId(object value)
        {
            // The empty test goes through ToString, so an empty string also gives -1. Other values
            // go through Convert.ToInt64, which throws FormatException on non-numeric text.
            // DbToLong returns 0 for the same missing values, not -1.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? -1 : Convert.ToInt64(value));
        }

        /// <summary>
        /// Возвращает информацию о колонках в таблице
        /// </summary>
        public static ColumnInfoCollection GetColumnsInfo(SqlConnection connection, SqlTransaction transaction, string tableName)
        {
            // Uses dbo as the owner.
            return GetColumnsInfo(connection, transaction, "dbo", tableName);
        }

        /// <summary>
        /// Возвращает информацию о колонках в таблице
        /// </summary>
        public static ColumnInfoCollection GetColumnsInfo(SqlConnection connection, SqlTransaction transaction, string owner, string tableName)
        {
            // Columns are filled from sp_columns first. Primary and foreign key data is then
            // applied to entries looked up by column name, so key rows for a name not collected in
            // the first pass are ignored.
            ColumnInfoCollection Result = new ColumnInfoCollection();

            // A null or empty owner falls back to dbo, matching the three-argument overload.
            if (string.IsNullOrEmpty(owner))
            {
                owner = "dbo";
            }
            using (SqlCommand columnsCmd = new SqlCommand("exec sp_columns @table_name = @tableName, @table_owner = @owner", connection, transaction))
            {
                // Table name and owner are bound as parameters of the system procedure; a null
                // table name is sent as an empty string.
                columnsCmd.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                columnsCmd.Parameters.AddWithValue("@owner", owner);
                using (DataTable columns = columnsCmd.ExecuteDataTable())
                {
                    foreach (DataRow row in columns.Rows)
                    {
                        // Each sp_columns row becomes one ColumnInfo. TYPE_NAME is both mapped to
                        // a SqlDbType and kept as a normalized name, so "int identity" gives
                        // DataType Int and DataTypeName "int". SqlNameToType throws
                        // NotSupportedException for an unlisted type name, and that exception
                        // leaves the whole call.
                        ColumnInfo column = new ColumnInfo
                                                {
                                                    Name = DbToString(row["COLUMN_NAME"]),
                                                    Position = DbToInt(row["ORDINAL_POSITION"]),
                                                    Default = DbToString(row["COLUMN_DEF"]),
                                                    IsNullable = DbToString(row["IS_NULLABLE"]) == "YES",
                                                    DataType = SqlNameToType((string)row["TYPE_NAME"]),
                                                    DataTypeName = NormalizeSqlDataTypeName(DbToString(row["TYPE_NAME"])),
                                                    Length = DbToInt(row["LENGTH"]),
                                                    Precision = DbToInt(row["PRECISION"]),
                                                    Scale = DbToInt(row["SCALE"]),
                                                };
                        // (max) string and binary columns are reported with a length of at least
                        // 2147483646; those columns get Length and Precision 0, which serves as
                        // the MAX marker.
                        if (column.Length >= 2147483646 && (column.DataType == SqlDbType.NVarChar || column.DataType == SqlDbType.VarChar || column.DataType == SqlDbType.VarBinary)) // MAX
                        {
                            column.Length = 0;
                            column.Precision = 0;
                        }
                        else if (column.DataType == SqlDbType.NVarChar || column.DataType == SqlDbType.NChar)
                        {
                            // The LENGTH reported for Unicode types counts bytes, two per
                            // character, so it is halved: an NVarChar(50) column reported as 100
                            // becomes 50.
                            column.Length /= 2;
                        }
                        Result.Add(column);
                    }
                }
            }

            // Primary key lookup is best effort: any exception is swallowed, and the columns are
            // returned without IsPrimaryKey flags.
            try
            {
                using (SqlCommand keysCmd = new SqlCommand("exec sp_pkeys @table_name = @tableName, @table_owner = @owner", connection, transaction))
                {
                    keysCmd.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                    keysCmd.Parameters.AddWithValue("@owner", owner);
                    using (DataTable pks= keysCmd.ExecuteDataTable())
                    {
                        foreach (DataRow row in pks.Rows)
                        {
                            ColumnInfo column;
                            // Only columns already collected are marked; key rows naming any other
                            // column are skipped.
                            if (Result.TryGetValue((string)row["COLUMN_NAME"], out column))
                            {
                                column.IsPrimaryKey = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {}

            // Foreign keys are read the same best-effort way: each referencing column of this
            // table gets the name of the table it points to.
            try
            {
                // sp_fkeys is filtered by the foreign-key table name only, with no owner
                // restriction.
                using (SqlCommand fksCmd = new SqlCommand("exec sp_fkeys @fktable_name = @tableName", connection, transaction))
                {
                    fksCmd.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
                    using (DataTable fks = fksCmd.ExecuteDataTable())
                    {
                        foreach (DataRow fk in fks.Rows)
                        {
                            ColumnInfo col;
                            if (Result.TryGetValue((string)fk["FKCOLUMN_NAME"], out col))
                            {
                                col.ReferenceTableName = (string)fk["PKTABLE_NAME"];
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {}

            return Result;
        }

        /// <summary>
        /// Проверяет сущестует ли в БД таблица
        /// </summary>
        public static bool TableExists(this SqlConnection connection, string owner, string tableName)
        {
            // Opens a separate connection from the same connection string. The check therefore
            // does not depend on the passed connection being open and does not run inside its
            // transaction.
            using (SqlConnection conn = new SqlConnection(connection.ConnectionString))
            {
                conn.Open();

                // The restrictions for the Tables schema collection are catalog, schema, table
                // name and table type. The nulls leave catalog and type open, so a row of any
                // table type with the given owner and name counts.
                using (DataTable table = conn.GetSchema(SqlClientMetaDataCollectionNames.Tables, new[] {null, owner, tableName, null}))
                {
                    return table.Rows.Count > 0;
                }
            }
        }

        /// <summary>
        /// Проверяет сущестует ли в БД таблица
        /// </summary>
        public static bool TableExists(this DbSession session, string owner, string tableName)
        {
            // The session's connection supplies only its connection string, through the
            // SqlConnection overload.
            return TableExists(session.Connection, owner, tableName);
        }

        /// <summary>
        /// Преобразует тип данных в рамках SQL сервера в тип .NET
        /// </summary>
        public static Type SqlTypeToCLR(SqlDbType sqlType)
        {
            // Maps each listed SqlDbType to the CLR type of its values. Udt maps to string, and
            // any type not listed, such as Xml, falls through to object.
            switch (sqlType)
            {
                case SqlDbType.BigInt:
                    {
                        return typeof(Int64);
                    }
                case SqlDbType.Binary:
                    {
                        return typeof(byte[]);
                    }
                case SqlDbType.Bit:
                    {
                        return typeof(bool);
                    }
                case SqlDbType.Char:
                    {
                        return typeof(string);
                    }
                case SqlDbType.Date:
                    {
                        return typeof(DateTime);
                    }
                case SqlDbType.DateTime:
                    {
                        return typeof(DateTime);
                    }
                case SqlDbType.DateTime2:
                    {
                        return typeof(DateTime);
                    }
                case SqlDbType.DateTimeOffset:
                    {
                        return typeof(DateTimeOffset);
                    }
                case SqlDbType.Decimal:
                    {
                        return typeof(decimal);
                    }
                case SqlDbType.Float:
                    {
                        return typeof(double);
                    }
                case SqlDbType.Image:
                    {
                        return typeof(byte[]);
                    }
                case SqlDbType.Int:
                    {
                        return typeof(Int32);
                    }
                case SqlDbType.Money:
                    {
                        return typeof(decimal);
                    }
                case SqlDbType.NChar:
                    {
                        return typeof(string);
                    }
                case SqlDbType.NText:
                    {
                        return typeof(string);
                    }
                case SqlDbType.NVarChar:
                    {
                        return typeof(string);
                    }
                case SqlDbType.Real:
                    {
                        return typeof(float);
                    }
                case SqlDbType.SmallDateTime:
                    {
                        return typeof(DateTime);
                    }
                case SqlDbType.SmallInt:
                    {
                        return typeof(Int16);
                    }
                case SqlDbType.SmallMoney:
                    {
                        return typeof(decimal);
                    }
                case SqlDbType.Text:
                    {
                        return typeof(string);
                    }
                case SqlDbType.Time:
                    {
                        return typeof(TimeSpan);
                    }
                case SqlDbType.Timestamp:
                    {
                        return typeof(byte[]);
                    }
                case SqlDbType.TinyInt:
                    {
                        return typeof(byte);
                    }
                case SqlDbType.UniqueIdentifier:
                    {
                        return typeof(Guid);
                    }
                case SqlDbType.VarBinary:
                    {
                        return typeof(byte[]);
                    }
                case SqlDbType.VarChar:
                    {
                        return typeof(string);
                    }
                case SqlDbType.Udt:
                    {
                        return typeof(string);
                    }
                case SqlDbType.Variant:
                    {
                        return typeof(object);
                    }
            }
            return typeof(object);
        }

        /// <summary>
        /// Преобразует тип данных в рамках .NET в тип SqlServer
        /// </summary>
        public static SqlDbType CLRTypeToSql(Type type)
        {
            // Types are compared exactly, so a nullable such as int? matches no branch and yields
            // Variant.
            Type t = type.UnderlyingSystemType;
            if (t == typeof(Int64))
            {
                return SqlDbType.BigInt;
            }
            else if (t == typeof(Int32))
            {
                return SqlDbType.Int;
            }
            else if (t == typeof(byte[]))
            {
                // byte[] maps to Binary rather than VarBinary, and string maps to NVarChar. A type
                // read from a column, sent through SqlTypeToCLR and back here, can therefore come
                // out as a different SqlDbType.
                return SqlDbType.Binary;
            }
            else if (t == typeof(bool))
            {
                return SqlDbType.Bit;
            }
            else if (t == typeof(string))
            {
                return SqlDbType.NVarChar;
            }
            else if (t == typeof(DateTime))
            {
                return SqlDbType.DateTime;
            }
            else if (t == typeof(DateTimeOffset))
            {
                return SqlDbType.DateTimeOffset;
            }
            else if (t == typeof(decimal))
            {
                return SqlDbType.Decimal;
            }
            else if (t == typeof(double))
            {
                return SqlDbType.Float;
            }
            else if (t == typeof(float))
            {
                return SqlDbType.Real;
            }
            else if (t == typeof(short))
            {
                return SqlDbType.SmallInt;
            }
            else if (t == typeof(TimeSpan))
            {
                return SqlDbType.Time;
            }
            else if (t == typeof(byte))
            {
                return SqlDbType.TinyInt;
            }
            else if (t == typeof(Guid))
            {
                return SqlDbType.UniqueIdentifier;
            }
            return SqlDbType.Variant;
        }

        /// <summary>
        /// Убирает лишние детали из имен типов, полученных из Sql запросов
        /// </summary>
        public static string NormalizeSqlDataTypeName (string name)
        {
            // The suffix test ignores case: "int identity" and "INT IDENTITY" both lose the
            // suffix. The name must not be null, because ToUpper is called on it. ntext is
            // reported as nvarchar.
            if (name.ToUpper().EndsWith(" IDENTITY"))
            {
                name = name.Substring(0, name.Length - " IDENTITY".Length);
            }
            if (string.Equals ("ntext", name, StringComparison.CurrentCultureIgnoreCase))
            {
                name = "nvarchar";
            }
            return name;
        }

        /// <summary>
        /// Преобразует текстовое представление типа данных SQL сервера в тип SqlDbType
        /// </summary>
        public static SqlDbType SqlNameToType(string typeName)
        {
            // Normalization runs first and matching ignores case through ToUpper, so "bigint
            // identity" gives BigInt.
            switch (NormalizeSqlDataTypeName (typeName).ToUpper())
            {
                case "BIGINT":
                    return SqlDbType.BigInt;
                case "BINARY":
                    return SqlDbType.Binary;
                case "BIT":
                    return SqlDbType.Bit;
                case "CHAR":
                    return SqlDbType.Char;
                case "DATE":
                    return SqlDbType.Date;
                case "DATETIME":
                    return SqlDbType.DateTime;
                case "DATETIME2":
                    return SqlDbType.DateTime2;
                case "DATETIMEOFFSET":
                    return SqlDbType.DateTimeOffset;
                case "DECIMAL":
                    return SqlDbType.Decimal;
                case "FLOAT":
                    return SqlDbType.Float;
                case "IMAGE":
                    return SqlDbType.Image;
                case "INT":
                    return SqlDbType.Int;
                case "MONEY":
                    return SqlDbType.Money;
                case "NCHAR":
                    return SqlDbType.NChar;
                case "NTEXT":
                    return SqlDbType.NVarChar;
                case "NUMERIC":
                    return SqlDbType.Decimal;
                case "NVARCHAR":
                    return SqlDbType.NVarChar;
                case "REAL":
                    return SqlDbType.Real;
                case "SMALLDATETIME":
                    return SqlDbType.SmallDateTime;
                case "SMALLINT":
                    return SqlDbType.SmallInt;
                case "SMALLMONEY":
                    return SqlDbType.SmallMoney;
                case "SQL_VARIANT":
                    return SqlDbType.Variant;
                case "TEXT":
                    return SqlDbType.Text;
                case "TIME":
                    return SqlDbType.Time;
                case "TIMESTAMP":
                    return SqlDbType.Timestamp;
                case "TINYINT":
                    return SqlDbType.TinyInt;
                case "UNIQUEIDENTIFIER":
                    return SqlDbType.UniqueIdentifier;
                case "VARBINARY":
                    return SqlDbType.VarBinary;
                case "VARCHAR":
                    return SqlDbType.VarChar;
                case "XML":
                    return SqlDbType.Xml;
                // The MLSTRING type name maps to Udt.
                case "MLSTRING":
                    return SqlDbType.Udt;
                default:
                    // Unknown names throw instead of getting a default, so GetColumnsInfo fails on
                    // any table that has a column of an unlisted type.
                    throw new NotSupportedException("Не поддерживаемый тип данных \"" + typeName + "\"");

            }
        }

        /// <summary>
        /// Преобразует тип данных в рамках SQL сервера в его текстовое представление
        /// </summary>
        public static string SqlTypeToName(SqlDbType type)
        {
            // Returns the enum member name, such as "NVarChar", not a SQL declaration with a
            // length.
            return type.ToString();
        }

        /// <summary>
        /// Выполняет команду и возвращает результирующую таблицу
        /// </summary>
        public static DataTable ExecuteDataTable(this SqlCommand command)
        {
            // Returns the first result set, or null when the command produces none.
            return ExecuteDataTables (command).FirstOrDefault ();
        }

        /// <summary>
        /// Быполняет команду и возвращает результиурющие таблицы
        /// </summary>
        public static List<DataTable> ExecuteDataTables(this SqlCommand command)
        {
            // All result sets are produced by DbSession.ExecutePreparedCommand; this method and
            // ExecuteDataTable add no logic of their own.
            return DbSession.ExecutePreparedCommand(command);
        }

        /// <summary>
        /// Приводит значение типа bool в представление для Db (bit, int)
        /// </summary>
        public static int BoolToDb(bool value)
        {
            // true becomes 1 and false 0, an int that fits both bit and int columns.
            return value ? 1 : 0;
        }

        /// <summary>
        /// Приводит значение Id к формату принятому в DB (int or long)
        /// 0 -> DBNull
        /// </summary>
        public static object IdToDb(long id)
        {
            // Only 0 becomes DBNull; any other id, negatives such as -1 included, is passed on as
            // a boxed long.
            return id == 0 ? DBNull.Value : (object) id;
        }

        /// <summary>
        /// Приводит значение string в допустимое представление для Db
        /// null или пустое значение -> DbNull
        /// не инициализированное значение -> DbNull
        /// не null значение -> as is
        /// </summary>
        public static object StringToDb(string value)
        {
            // Both null and "" become DBNull; whitespace-only strings are kept as they are.
            return string.IsNullOrEmpty(value) ? DBNull.Value : (object)value;
        }

        /// <summary>
        /// Приводит значение типа bool в JS представление (var, string)
        /// Конвертирует в js-представление ("true", "false")
        /// </summary>
        public static object ToJS(this bool value)
        {
            // Returns the lowercase literals as strings, ready to be placed in script text.
            return (value ? "true" : "false");
        }

        /// <summary>
        /// Приводит значение типа Guid в допустимое для БД представление
        /// </summary>
        public static object GuidToDb(Guid value)
        {
            // Guid.Empty means no value and becomes DBNull.
            return value == Guid.Empty ? DBNull.Value : (object) value;
        }

        /// <summary>
        /// Приводит значение в допустимое для БД представление.
        /// </summary>
        public static object ToDb(this object value)
        {
            // Checks run in order: null, then bool (to 1 or 0), then Guid (Empty to DBNull), then
            // objects with an Id, which recurse on the Id. Because bool is handled first, false
            // becomes 0 and never reaches the empty-text test below.
            if (value == null) return DBNull.Value;
            if (value is bool) return BoolToDb((bool) value);
            if (value is Guid) return GuidToDb((Guid) value);
            if (value is IDbIdentified) return ToDb(((IDbIdentified)value).Id); // NOTE: признак того что объекты DataObject могут быть переданы как параметры запроса. 

            // Any other value becomes DBNull only when its ToString is empty, so "" becomes DBNull
            // while 0, 42 or a DateTime come back unchanged.
            return string.IsNullOrEmpty(value.ToString()) ? DBNull.Value : value;
        }

        /// <summary>
        /// Приводит значение типа bool в допустимое для БД представление
        /// </summary>
        public static object ToDb(this bool value)
        {
            // Chosen at compile time when the static type is bool; gives the same result as the
            // object overload.
            return BoolToDb(value);
        }

        /// <summary>
        /// Приводит значение типа string в допустимое для БД представление
        /// </summary>
        public static object ToDb(this string value)
        {
            // Same rule as StringToDb; picked when the static type is string, so the object
            // overload is not used.
            return string.IsNullOrEmpty(value) ? DBNull.Value : (object) value;
        }

        /// <summary>
        /// Извлекает значение из записи
        /// Логическое null и DBNull -> null
        /// любое другое значение -> as is
        /// </summary>
        public static object Value(this DataRow row, string columnName)
        {
            // Reads the column through FromDb, so DBNull comes back as null and decimals lose
            // their trailing zeros.
            return FromDb(row[columnName]);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу string
        /// </summary>
        public static string ToString(this DataRow row, string columnName)
        {
            // The column must exist in the row, otherwise the DataRow indexer throws
            // ArgumentException.
            return DbToString(row[columnName]);
        }

        public static int ToInt(this DataRow row, string columnName)
        {
            // Null, DBNull or empty text give 0; see DbToInt for conversion and rounding.
            return DbToInt(row[columnName]);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу int;
        /// </summary>
        public static int ToInt(this DataRow row, string columnName, int defaultValue)
        {
            // defaultValue is returned for null, DBNull or empty text instead of 0.
            return DbToInt(row[columnName], defaultValue);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу long
        /// </summary>
        public static long ToLong(this DataRow row, string columnName)
        {
            // Null, DBNull or empty text give 0.
            return DbToLong(row[columnName]);
        }

        public static long ToLong(this DataRow row, string columnName, long defaultValue)
        {
            // defaultValue is returned for null, DBNull or empty text.
            return DbToLong(row[columnName], defaultValue);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу bool
        /// </summary>
        public static bool ToBoolean(this DataRow row, string columnName)
        {
            // The strings "true" and "false" are read in any case; other values go through
            // DbToInt.
            return DbToBoolean(row[columnName]);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу DateTime
        /// </summary>
        public static DateTime ToDateTime(this DataRow row, string columnName)
        {
            // DBNull gives DateTime.MinValue rather than null.
            return DbToDateTime(row[columnName]);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу decimal
        /// </summary>
        public static decimal ToDecimal(this DataRow row, string columnName)
        {
            // Null, DBNull or empty text give 0m.
            return DbToDecimal(row[columnName]);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу decimal
        /// </summary>
        public static decimal ToDecimal(this DataRow row, string columnName, decimal defaultValue)
        {
            return DbToDecimal(row[columnName], defaultValue);
        }

        /// <summary>
        /// Извлекает значение и приводит к типу Guid
        /// </summary>
        public static Guid ToGuid(this DataRow row, string columnName)
        {
            // DBNull or empty text gives Guid.Empty.
            return DbToGuid(row[columnName]);
        }

        // convert value from DataBase to unified .NET value
        // DBNull -> null
        // any other value -> as is
        // NOTE: you can change this conversion logic and see how quickly broke all app
        public static object FromDb(object value)
        {
            // Only DBNull and decimal values are changed. Decimals are normalized, so 2.500m from
            // the database becomes 2.5m. Every other value, null included, passes unchanged.
            if (value is DBNull)
            {
                return null;
            } else if (value is decimal)
            {
                return ((decimal)value).Normalize();
            } else
            {
                return value;
            }
        }

        // converts object value from DataBase to string
        // null, DBNULL -> string.Empty
        // any other value -> as is
        public static string DbToString(this object value)
        {

            // An MLString resolves to one language: the current language is passed, with the
            // default language as fallback.
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }
            else if (value is MLString)
            {
                return ((MLString)value).GetLangOrDefaultLang(MultiLanguageUtils.CurrentLanguage, MultiLanguageUtils.DefaultLanguage);
            }
            else
            {
                // Convert.ToString uses the current culture, so numbers and dates are formatted by
                // the thread's culture.
                return Convert.ToString(value);
            }
        }

        // converts object value from DataBase to string
        // null, DBNULL -> string.Empty
        // else value.ToString (format)
        // конвертирование идет с подачи DateTime.ToString(), поэтому формат date можно использовать только для дат
        public static string DbToString(object value, string format)
        {
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }
            // Only DateTime uses the format; other values ignore it and are converted as in the
            // one-argument overload.
            if (value is DateTime)
            {
                return ((DateTime) value).ToString(format);
            }
            else if (value is MLString)
            {
                return ((MLString)value).GetLangOrDefaultLang(MultiLanguageUtils.CurrentLanguage, MultiLanguageUtils.DefaultLanguage);
            }
            
            return Convert.ToString(value);
        }

        // converts object value from DataBase to int
        // null, DBNULL, empty string -> zero (0)
        public static int DbToInt(object value)
        {
            // The empty test goes through ToString, so "" gives 0. Convert.ToInt32 rounds
            // fractions to the nearest even number on ties (2.5 gives 2, 3.5 gives 4) and throws
            // FormatException for non-numeric text.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? 0 : Convert.ToInt32(value));
        }
        // converts object value from DataBase to int
        // null, DBNULL, empty string -> default
        public static int DbToInt(object value, int defaultValue)
        {
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? defaultValue : Convert.ToInt32(value));
        }

        // converts object value from DataBase to int
        // null, DBNULL, empty string -> null
        public static int? DbToIntNull(object value)
        {
            // Returns null instead of 0 for missing values, so a stored 0 and a missing value stay
            // apart.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? (int?)null : Convert.ToInt32(value));
        }

        // converts object value from DataBase to int
        // null, DBNULL, empty string -> defaultValue
        public static int? DbToIntNull(object value, int defaultValue)
        {
            // Missing values give the default wrapped as int?, so this overload never returns
            // null.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? (int?)defaultValue : Convert.ToInt32(value));
        }

        // converts object value from DataBase to long
        // null, DBNULL, empty string -> zero
        public static long DbToLong(this object value)
        {
            // Missing values give 0; DbToId gives -1 for the same input.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? 0 : Convert.ToInt64(value));
        }

        // converts object value from DataBase to long
        // null, DBNULL, empty string -> default
        public static long DbToLong(object value, long defaultValue)
        {
            // Missing values give defaultValue; other values go through Convert.ToInt64 and may
            // throw on non-numeric text.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? defaultValue : Convert.ToInt64(value));
        }

        // converts object value from DataBase to long
        // null, DBNULL, empty string -> null
        public static long? DbToLongNull(object value)
        {
            // Returns null instead of 0 for missing values.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? null : (long?)Convert.ToInt64(value));
        }

        // converts object value from DataBase to bool
        // null, DBNULL -> false
        // zero (0) -> false
        // any other value -> true
        public static bool DbToBoolean(this object value)
        {
            // The string tests come before DbToInt because Convert.ToInt32 would throw on "true".
            // So "TRUE" gives true, 1 or a boxed true gives true, and 0 gives false.
            if (value == null || value is DBNull)
            {
                return false;
            }
            if (value is string && string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (value is string && string.Equals((string)value, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return (DbToInt(value) != 0);
        }

        // converts object value from DataBase to DateTime
        // null, DBNULL -> DateTime.MinValue
        public static DateTime DbToDateTime(object value)
        {
            if (value == null || value is DBNull)
            {
                return DateTime.MinValue;
            }
            else
            {
                // Strings are parsed with the current culture; unparsable text throws
                // FormatException.
                return Convert.ToDateTime(value);
            }
        }

        // converts object value from DataBase to DateTime
        // null, DBNULL -> null
        public static DateTime? DbToDateTimeNull(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            else
            {
                return Convert.ToDateTime(value);
            }
        }

        // converts object value from DataBase to Date or DateOnly
        // null, DBNULL -> DateTime.MinValue
        // any value -> DbToDateTime(value).Date, if size of value is greater than date, hours, minutes and seconds  are truncated
        // NOTE: object returned has DateTime type and has hours, minutes and seconds trancated
        public static DateTime DbToDate(object value)
        {
            // Time is dropped: 2012-12-01 13:32 becomes 2012-12-01 00:00. Missing values give
            // DateTime.MinValue.
            return DbToDateTime(value).Date;
        }

        // converts object value from DataBase to decimal
        // null, DBNULL, empty string -> zero
        public static decimal DbToDecimal(object value)
        {
            // Null, DBNull or empty text give 0m; other text goes through Convert.ToDecimal in the
            // current culture.
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? Decimal.Zero : Convert.ToDecimal(value));
        }
        // converts object value from DataBase to decimal
        // null, DBNULL, empty string -> default
        public static decimal DbToDecimal(object value, decimal defaultValue)
        {
            return (value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? defaultValue : Convert.ToDecimal(value));
        }

        // converts object value from DataBase to Guid
        //null,DBNULL, empty string -> Guid.Empty
        public static Guid DbToGuid(this object value)
        {
            // Non-empty values are parsed from their text form, so both a Guid and a string in
            // Guid format are accepted; any other text throws FormatException.
            return value == null || value is DBNull || string.IsNullOrEmpty(value.ToString()) ? Guid.Empty : new Guid(value.ToString()); // присваивание остальные значения в новый гуид
        }

        // Indicates whether SqlCommand has parameter with specified name
        // NOTE: searching is case insensitive
        public static bool ContainsParameter(this SqlCommand cmd, string name)
        {
            // Names are compared exactly except for case, so "@Id" matches "@id" but not "Id".
            foreach (SqlParameter param in cmd.Parameters)
            {
                if (string.Equals(param.ParameterName, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Нормализует значение имеющего тип decimal
        /// </summary>
        public static decimal Normalize(this decimal value)
        {
            // Dividing by a one written with many trailing zeros lets decimal division pick the
            // smallest scale that holds the result. The value is unchanged, but 1.2300m becomes
            // 1.23m, so the text form loses the trailing zeros.
            return value / 1.000000000000000000000000000000000m;
        }
        /// <summary>
        /// Проверяет, содержит ли массив данное значение
        /// </summary>
        public static bool Contains(this Array array, object value)
        {
            // Three tests per item: same reference, then Equals, then text ignoring case. So an
            // array holding 5 contains "5", and "ABC" matches "abc".
            foreach (var item in array)
            {
                if (item == value) return true;
                if (item != null && value != null)
                {
                    if (item.Equals(value)) return true;
                    if (string.Equals(item.ToString(), value.ToString(), StringComparison.InvariantCultureIgnoreCase)) return true;
                }
            }

            return false;

        }

        public static bool DbIsEmpty(object value)
        {
            // Empty means whatever ToDb turns into DBNull: null, DBNull, "", Guid.Empty, or an
            // object whose Id maps to DBNull. 0 and false are not empty.
            return ToDb(value) is DBNull;
        }

        /// <summary>
        /// Проверяет, является ли значение численным
        /// </summary>
        public static bool IsNumeric(object value)
        {
            // Decided by the runtime type code, so a string such as "12" is not numeric, and null
            // gives TypeCode.Empty, which is not numeric either.
            return IsNumeric(Convert.GetTypeCode(value));
        }

        /// <summary>
        /// Проверяет, типу данных сиквела является численным (не учитывает дату и строки)
        /// </summary>
        public static bool IsNumeric(SqlDbType dbType)
        {
            // Bit, the date types and the string types return false.
            switch (dbType)
            {
                case SqlDbType.TinyInt:
                case SqlDbType.SmallInt:
                case SqlDbType.Int:
                case SqlDbType.BigInt:

                case SqlDbType.SmallMoney:
                case SqlDbType.Money:

                case SqlDbType.Real:
                case SqlDbType.Float:
                case SqlDbType.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Проверяет, является ли тип данных численным
        /// </summary>
        public static bool IsNumeric(TypeCode typeCode)
        {
            // Boolean, Char, DateTime, String and Empty codes return false.
            switch (typeCode)
            {
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:

                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:

                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Проверяет, равны ли значения value1 и value2
        /// При проверке значения null, DBNull и пустые строки эквивалентны
        /// </summary>
        public static bool DbEquals(object obj1, object obj2, SqlDbType? type = null)
        {
            // NOTE: компаратор Date полагает, что "2012-12-01T00:00:00" != "2012-12-01T13:32:43". Поэтому если один из параметров Date, то надо отбросить время у обоих
            if (type == SqlDbType.Date && !DbIsEmpty(obj1) && !DbIsEmpty(obj2)) // сравнить первые и вторые
            {
                // The recursive call passes no type, so the two truncated DateTimes take the
                // general path below and compare by Equals.
                return DbEquals(DbToDate(obj1), DbToDate(obj2)); // если тип в SearchModel - Date, то они конвеертируются в нем и как DateTime
            }

            // Both sides are first put in database form, so true and 1 both become 1, and "" and
            // Guid.Empty both become DBNull.
            obj1 = ToDb(obj1);
            obj2 = ToDb(obj2);

            // The reference check covers two DBNull.Value instances and the same object passed
            // twice.
            if (obj1 == obj2)
            {
                return true;
            }

            // Any mix of null, DBNull and empty strings counts as equal.
            if ((obj1 == null || obj1 is DBNull || obj1 is string && string.IsNullOrEmpty(obj1.ToString())) &&
                (obj2 == null || obj2 is DBNull || obj2 is string && string.IsNullOrEmpty(obj2.ToString())))
            {
                return true;
            }

            if (obj1 != null && !(obj1 is DBNull) && obj2 != null && !(obj2 is DBNull))
            {
                if (obj1.Equals(obj2))
                {
                    return true;
                }

                // Values are compared as decimals when the given type is numeric or both values
                // have numeric type codes. Example: 1.50m and the double 1.5 differ by Equals but
                // are both 1.5m here, so they are equal.
                if ((type != null && IsNumeric(type.Value)) || (IsNumeric(obj1) && IsNumeric(obj2)))
                {
                    decimal d1;
                    try
                    {
                        // Text is parsed with en-US first, and ru-RU is tried only after a
                        // FormatException; a value that fails both throws out of the method. New
                        // culture objects are created on every call.
                        d1 = Convert.ToDecimal(obj1, new System.Globalization.CultureInfo("en-US"));
                    }
                    catch (FormatException)
                    {
                        d1 = Convert.ToDecimal(obj1, new System.Globalization.CultureInfo("ru-RU"));
                    }
                    decimal d2;
                    try
                    {
                        d2 = Convert.ToDecimal(obj2, new System.Globalization.CultureInfo("en-US"));
                    }
                    catch (FormatException)
                    {
                        d2 = Convert.ToDecimal(obj2, new System.Globalization.CultureInfo("ru-RU"));
                    }

                    return d1.Equals(d2);
                }

                // Last resort is text equality, so 5 and "5" match even without a numeric type.
                if (string.Equals(obj1.ToString(), obj2.ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        public static byte[] GetBytes(string str)
        {
            // Copies the string's UTF-16 code units as they lie in memory, two bytes per char,
            // with no encoding step; "AB" gives 4 bytes.
            byte[] bytes = new byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Transforms SqlCommand to SQL
        /// Values without parameters may be incorrect
        /// </summary>
        public static string ConvertCommandToText(SqlCommand cmd)
        {
            // Each parameter is put inline as a literal. Parameters of other DbTypes, such as
            // Binary, stay as @name in the text.
            string txt = cmd.CommandText;
            foreach (SqlParameter p in cmd.Parameters)
            {
                // The pattern matches the name with a leading '@', followed by a non-word
                // character or the end of the text, so replacing @id leaves @idx alone; group 2
                // puts that following character back. Names stored with or without '@' both work
                // because of TrimStart.
                var regexp = new System.Text.RegularExpressions.Regex("(@" + p.ParameterName.TrimStart('@') + ")([^\\w]|$)");

                if (p.Value is DBNull)
                {
                    txt = regexp.Replace(txt, "null$2");
                }
                else if (p.DbType == DbType.Date)
                {
                    DateTime value = (DateTime)p.Value;
                    txt = regexp.Replace(txt, "'" + value.ToString("yyyy-MM-dd") + "'$2");
                }
                else if (p.DbType == DbType.DateTime)
                {
                    DateTime value = (DateTime)p.Value;
                    txt = regexp.Replace(txt, "'" + value.ToString("yyyy-MM-dd HH:mm:ss") + "'$2");
                }
                else if (p.DbType == DbType.Guid || p.DbType == DbType.String || p.DbType == DbType.Boolean)
                {
                    // Single quotes inside the value are doubled, so O'Neil becomes 'O''Neil'.
                    // Booleans are written as their text, 'True' or 'False'.
                    txt = regexp.Replace(txt, "'" + p.Value.ToString().Replace("'", "''") + "'$2");
                }
                else if (p.DbType == DbType.Int16 || p.DbType == DbType.Int32 || p.DbType == DbType.Int64 ||
                    p.DbType == DbType.UInt16 || p.DbType == DbType.UInt32 || p.DbType == DbType.UInt64 ||
                    p.DbType == DbType.Double || p.DbType == DbType.Decimal || p.DbType == DbType.Single)
                {
                    // Numbers are written with ToString in the current culture.
                    txt = regexp.Replace(txt, p.Value.ToString() + "$2");
                }

            }
            return txt;
        }

        /// <summary>
        /// States of the scanner in ExtractParamsFromQuery: Skip is inside a quoted literal, Scan
        /// is plain text, and Param is reading a parameter name.
        /// </summary>
        private enum ScanMode
        {
            Skip,
            Scan,
            Param
        }

        /// <summary>
        /// Builds picklist entries from a table. When a ParentKey column is present, rows are
        /// reordered depth-first under their parents and indented by depth; otherwise they keep
        /// table order at depth 0. Each row travels as a KeyValuePair of the row and its depth.
        /// </summary>
        public static BindingList<PicklistResultTuple> TryMakeTree(DataTable dt, string keyName, string displayName, bool isSystem)
        {
            var result = new BindingList<PicklistResultTuple>();

            // Without explicit names, the first column is the key and the second the display text;
            // a table with fewer columns makes the column indexer throw.
            if (string.IsNullOrEmpty(keyName))
                keyName = dt.Columns[0].ColumnName;
            if (string.IsNullOrEmpty(displayName))
                displayName = dt.Columns[1].ColumnName;

            var rows = new List<object>();
            foreach (DataRow row in dt.Rows)
                rows.Add(new KeyValuePair<DataRow, int>(row, 0));

            List<object> list;
            // Only rows reachable from a root, a row whose ParentKey is null, reach the list; a
            // row whose parent is never reached is left out.
            if (dt.Columns.Contains("ParentKey"))
            {
                list = new List<object>();
                ProcessTree(rows, list, null, 0, keyName, "ParentKey");
            }
            else
                list = rows;

            foreach(KeyValuePair<DataRow, int> row in list)
            {
                if (row.Key[displayName] is string)
                {
                    var displayValue = (string)row.Key[displayName];
                    // For system lists the text is localized: text starting with "##" goes through
                    // ThreadCultureString, and any other text through TryThreadCultureString.
                    if (isSystem)
                        displayValue = displayValue.IndexOf("##", StringComparison.Ordinal) == 0 ? MultiLanguageUtils.ThreadCultureString(displayValue) : MultiLanguageUtils.TryThreadCultureString(displayValue);

                    string shift = String.Empty;
                    // One HTML indent fragment is added per level, so a row at depth 2 is prefixed
                    // twice.
                    for (int i = 0; i < row.Value; i++ )
                        shift += "&nbsp;&nbsp;&#0183;&nbsp;&nbsp; ";

                    result.Add(new PicklistResultTuple(row.Key, keyName, displayName, shift + displayValue));
                }
                else
                    result.Add(new PicklistResultTuple(row.Key, keyName, displayName));
            }

            return result;


        }
        /// <summary>
        /// Moves rows whose ParentKey equals key from baseArray to newArray, each at the given
        /// level, and right after each one recursively moves its children at level + 1. This gives
        /// a depth-first order.
        /// </summary>
        private static int ProcessTree(IList<object> baseArray, IList<object> newArray, int? key, int level, string keyName, string parentKeyName)
        {
            int movedCount = 0;
            for (int index = 0; index < baseArray.Count; index++)
            {
                var node = (KeyValuePair<DataRow, int>)baseArray[index];
                // Keys are compared as int?, so a null ParentKey matches the root call, where key
                // is null; both key columns must convert to int.
                if (DbToIntNull(node.Key[parentKeyName]) == key)
                {
                    newArray.Add(new KeyValuePair<DataRow, int>(node.Key, level));
                    // Removing the node shifts later items left, so the index steps back one place
                    // to look at the same position again.
                    baseArray.Remove(node);
                    --index;
                    ++movedCount;
                    var count = ProcessTree(baseArray, newArray, DbToIntNull(node.Key[keyName]), level + 1, keyName, parentKeyName);
                    movedCount = movedCount + count;
                    // If children were moved, more removals happened at unknown positions, so the
                    // scan starts over (-1, then ++ gives 0); otherwise it goes on from the
                    // position after the removal.
                    index = count > 0 ? -1 : index;
                }
            }
            // Returns the total number of rows moved, counting this level and every deeper one.
            // Example: A(key 1, no parent), B(key 2, parent 1) and C(key 3, no parent) come out as
            // A at 0, B at 1, C at 0, and the top call returns 3.
            return movedCount;
        }


    }
}
