namespace TelnoTia.Db {
    using static TelnoTia.Db.MultiLanguageUtils;
    using System;
    using System.Data;
    
    
    #region Area
    /// <summary>
    /// Аналитика
    /// 
    /// Родительский объект, часть пути
    /// </summary>
    public class Area {
        /// <summary>
        /// Ид
        /// 
        /// Уникальный ключ, значение подбирается случайно в начале ввода
        /// </summary>
        public Guid AreaId {
            get;
            private set;
        }

        /// <summary>
        /// Название
        /// 
        /// Название аналитики
        /// </summary>
        public string Name {
            get;
            private set;
        }

        /// <summary>
        /// Описание
        /// 
        /// Краткое описание назначения аналитики.
        /// </summary>
        public string Description {
            get;
            private set;
        }

        /// <summary>
        /// Строка соединения
        /// 
        /// Нужен агенту для соединения с базой для выполнения заадний
        /// </summary>
        public string ConnectionString {
            get;
            private set;
        }

        /// <summary>
        /// База данных
        /// 
        /// указывается, если ConnectionString не указывается, агентом используется SERVER_NAME и она же используется в пути
        /// </summary>
        public string DBName {
            get;
            private set;
        }

        /// <summary>
        /// Машина
        /// 
        /// указывается, если ConnectionString не указывается, агентом используется USER_MACHINE и она же используется в пути
        /// </summary>
        public string Host {
            get;
            private set;
        }

        /// <summary>
        /// Every column read here must exist in the row, or the DataRow indexer throws. DbUtility
        /// handles the conversion of database nulls.
        /// </summary>
        public Area(DataRow row) {
            this.AreaId = DbUtility.DbToGuid(row["AreaId"]);
            this.Name = DbUtility.DbToString(row["Name"]);
            this.Description = DbUtility.DbToString(row["Description"]);
            this.ConnectionString = DbUtility.DbToString(row["ConnectionString"]);
            this.DBName = DbUtility.DbToString(row["DBName"]);
            this.Host = DbUtility.DbToString(row["Host"]);
        }
    }
    #endregion
}
