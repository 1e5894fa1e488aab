/*
 * Holds the metadata of one table column and builds its SQL type declaration in SqlTypeName,
 * adding a length, a precision and scale, or a MAX suffix depending on the type. ToString returns
 * the column name, so a column displays by name.
 */
using System;
using System.Data;

namespace TelnoTia.Db.Utility
{
    public class ColumnInfo
    {
        /// <summary>
        /// Имя поля
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Порядковый номер
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Значение по умолчанию
        /// </summary>
        public string Default { get; set; }

        /// <summary>
        /// Допускает пустое значение
        /// </summary>
        public bool IsNullable { get; set; }

        /// <summary>
        /// Тип данных
        /// </summary>
        public SqlDbType DataType { get; set; }

        /// <summary>
        /// Строковое представление имени типа данных
        /// </summary>
        public string DataTypeName { get; set; }

        /// <summary>
        /// Длина поля
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Точность
        /// </summary>
        public int Precision { get; set; }

        /// <summary>
        /// Масштаб
        /// </summary>
        public int Scale { get; set; }

        /// <summary>
        /// Признак первичного ключа
        /// </summary>
        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Таблица, на которую ссылается внешний ключ
        /// </summary>
        public string ReferenceTableName { get; set; }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The type is found with DbUtility.SqlNameToType(DataTypeName), and the text keeps
        /// DataTypeName as stored. Examples: nvarchar with Length 50 gives "nvarchar(50)", with
        /// Length 0 or -1 gives "nvarchar(MAX)", and char with Length 0 gives plain "char". Types
        /// not listed get no suffix.
        /// </summary>
        public string SqlTypeName
        {
            get
            {
                string spec = "";
                switch (DbUtility.SqlNameToType(DataTypeName))
                {
                    case SqlDbType.Binary:
                        if (Length > 0)
                        {
                            spec = "(" + Length + ")";
                        }
                        break;
                    case SqlDbType.Char:
                        if (Length > 0)
                        {
                            spec = "(" + Length + ")";
                        }
                        break;
                    // The suffix uses Precision and Scale but is added only when Length is
                    // positive. Decimal with Precision 18, Scale 2 and Length 9 gives "decimal(18,
                    // 2)"; with Length 0 it gives the bare name.
                    case SqlDbType.Decimal:
                        if (Length > 0)
                        {
                            spec = "(" + Precision + ", " + Scale + ")";
                        }
                        break;
                    case SqlDbType.NChar:
                        if (Length > 0)
                        {
                            spec = "(" + Length + ")";
                        }
                        break;
                    // For the three variable-length types, a Length of zero or less becomes MAX
                    // instead of being dropped.
                    case SqlDbType.NVarChar:
                        if (Length > 0)
                        {
                            spec = "(" + Length + ")";
                        }
                        else
                        {
                            spec = "(MAX)";
                        }
                        break;
                    case SqlDbType.VarBinary:
                        if (Length > 0)
                        {
                            spec = "(" + Length + ")";
                        }
                        else
                        {
                            spec = "(MAX)";
                        }
                        break;
                    case SqlDbType.VarChar:
                        if (Length > 0)
                        {
                            spec = "(" + Length + ")";
                        }
                        else
                        {
                            spec = "(MAX)";
                        }
                        break;
                }
                return DataTypeName + spec;
            }
        }
    }
}
