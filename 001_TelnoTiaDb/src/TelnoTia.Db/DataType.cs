/*
 * Maps one row of the DataType table to an editable object keyed by a long DataTypeId.
 * InitializeFields registers four NVarChar columns in Values, and each property reads or writes
 * its entry through the base indexer. The key strings used in the properties must therefore equal
 * those registered, including the casing of CLRTypeName and SQLTypeName.
 */
namespace TelnoTia.Db
{
    using static TelnoTia.Db.MultiLanguageUtils;
    using System.ComponentModel;
    using System.Data;

    public class DataType : DbIdentifiedObject<long>
    {
        internal DataType(DbSession session, DataRow row)
            : base(null, session, row)
        {
        }

        /// <summary>
        /// Returning Name makes the object show its name wherever it is turned into text, such as
        /// in lists.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        protected override void InitializeFields(object context)
        {
            // The base setup runs first; the four columns below are added to it.
            base.InitializeFields(context);

            Values.Add("Name", SqlDbType.NVarChar);
            Values.Add("Description", SqlDbType.NVarChar);
            Values.Add("CLRTypeName", SqlDbType.NVarChar);
            Values.Add("SQLTypeName", SqlDbType.NVarChar);
        }

        protected override string IdFieldName
        {
            get { return "DataTypeId"; }
        }

        protected override string TableName
        {
            get { return "DataType"; }
        }

        /// <summary>
        /// Название для использования в программном коде
        /// </summary>
        [DisplayName("Название")]
        [Description("Название для использования в программном коде")]
        public string Name
        {
            get { return (string)this["Name"]; }
            set { this["Name"] = value; }
        }

        [DisplayName("Описание")]
        public string Description
        {
            get { return (string)this["Description"]; }
            set { this["Description"] = value; }
        }

        /// <summary>
        /// Соответствующий тип Common Language Runtime
        /// </summary>
        [DisplayName("Тип CLR")]
        [Description("Соответствующий тип Common Language Runtime")]
        public string ClrTypeName
        {
            get { return (string)this["CLRTypeName"]; }
            set { this["CLRTypeName"] = value; }
        }

        /// <summary>
        /// Соответствующий тип MS SQL
        /// </summary>
        [DisplayName("Тип MS SQL")]
        [Description("Соответствующий тип MS SQL")]
        public string SqlTypeName
        {
            get { return (string)this["SQLTypeName"];}
            set { this["SQLTypeName"] = value; }
        }	
    }
}
