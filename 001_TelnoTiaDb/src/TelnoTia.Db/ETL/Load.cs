/*
 * Persists one run of a loader as a row of the Load table keyed by LoadId, recording the source
 * format, date, file or address, success and undo state. BaseLoader.Load saves it before opening
 * its transaction and again afterwards, once Success reflects the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using TelnoTia.Db;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.ETL
{
    public class LoadInfo : DbIdentifiedObject<long>
    {
        /// <summary>
        /// These plain fields are not registered in Values; BaseLoader.Load sets Processed when
        /// DoLoad returns false and copies a caught exception's message into ErrorMessage.
        /// </summary>
        public bool Processed;
        public bool HasLoadErrors;
        public string ErrorMessage = "";
        public List<Exception> Errors = new List<Exception>();

        public LoadInfo()
            : base(null)
        { }

        public LoadInfo(DbSession session)
            : base(null, session)
        {
        }
        public LoadInfo(DbSession session, long id)
            : base(null, session, id)
        {
        }
        public LoadInfo(DbSession session, DataRow row)
            : base(null, session, row)
        {
        }

        protected override string IdFieldName
        {
            get { return "LoadId"; }
        }

        protected override string TableName
        {
            get { return "Load"; }
        }

        /// <summary>
        /// Columns are registered after base initialization. Defaults then follow: SourceDate is
        /// set to the local current time, and Success and IsUndone to false.
        /// </summary>
        protected override void InitializeFields(object context)
        {
            base.InitializeFields(context);

            Values.Add("SourceDate", SqlDbType.DateTime, false);
            Values.Add("SourceFormatId", SqlDbType.BigInt, false);
            Values.Add("SourceFile", SqlDbType.Binary, false);
            Values.Add("SourceUrl", SqlDbType.NVarChar, false);
            Values.Add("CreateDateTime", SqlDbType.DateTime, true);
            // ChangeDateTime gets the SQL formula GetUTCDate(), the server's current UTC time,
            // instead of a client-side value.
            Values.Add("ChangeDateTime", SqlDbType.DateTime, false).Formula = "GetUTCDate()";
            Values.Add("Success", SqlDbType.Bit, false);
            Values.Add("IsUndone", SqlDbType.Bit, true);

            this["SourceDate"] = DateTime.Now;
            this["Success"] = false;
            this["IsUndone"] = false;
        }

        [System.ComponentModel.DisplayName("Дата")]
        public DateTime SourceDate
        {
            get
            {
                return (DateTime)this["SourceDate"];
            }
            set
            {
                this["SourceDate"] = value;
            }
        }

        /// <summary>
        /// Stored through DbUtility conversions so the bit column maps to a bool in both
        /// directions.
        /// </summary>
        [System.ComponentModel.DisplayName("Успешно")]
        public bool Success
        {
            get
            {
                return DbUtility.DbToBoolean(this["Success"]);
            }
            set
            {
                this["Success"] = DbUtility.ToDb(value);
            }
        }

        /// <summary>
        /// Read-only here; nothing in this class changes it from its default of false.
        /// </summary>
        [System.ComponentModel.DisplayName("Отменена")]
        public bool IsUndone
        {
            get
            {
                return DbUtility.DbToBoolean(this["IsUndone"]);
            }
        }

        [System.ComponentModel.DisplayName("Источник")]
        public long SourceFormatId
        {
            // Direct casts: the stored value must be a boxed long, a byte array and a string
            // respectively.
            get { return (long)this["SourceFormatId"]; }
            set { this["SourceFormatId"] = value; }
        }

        [System.ComponentModel.DisplayName("Файл данных")]
        public byte[] SourceFile
        {
            get { return (byte[])this["SourceFile"]; }
            set { this["SourceFile"] = value; }
        }

        [System.ComponentModel.DisplayName("Адрес данных")]
        public string SourceUrl
        {
            get { return (string)this["SourceUrl"]; }
            set { this["SourceUrl"] = value; }
        }

        [System.ComponentModel.DisplayName("Дата создания")]
        public DateTime CreateDateTime
        {
            get { return (DateTime)this["CreateDateTime"]; }
        }

        [System.ComponentModel.DisplayName("Дата изменения")]
        public DateTime ChangeDateTime
        {
            get { return (DateTime)this["ChangeDateTime"]; }
        }
    }
}
