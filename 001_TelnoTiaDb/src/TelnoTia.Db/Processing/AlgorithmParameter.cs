/*
 * Describes a named, typed parameter of an algorithm, stored as a CalcAlgorithmParameter row. It
 * optionally refers to an entity and a data type, both stored as ids and resolved through the
 * model's lookup tables. ParameterName gives the name in SQL parameter form.
 */
using System;
using System.Data;
using System.ComponentModel;
using TelnoTia.Db.Meta;

namespace TelnoTia.Db.Processing
{
    public class AlgorithmParameter: MetaItem
    {
        #region <<< Constructor >>>
        public AlgorithmParameter(Algorithm algorithm): base(algorithm) { }
        public AlgorithmParameter(Algorithm algorithm, Guid id): base(algorithm, null, id) { }
        public AlgorithmParameter(Algorithm algorithm, DataRow row): base(algorithm, null, row) { }
        #endregion

        #region <<< Properties >>>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Algorithm Algorithm { get; private set; }

        /// <summary>
        /// Resolved through the owning algorithm, which InitializeFields sets from the context.
        /// </summary>
        public override Model Model { get { return Algorithm.Model; } }
        #endregion

        protected override IDbObjectCollection GetParentList()
        {
            return Algorithm.Parameters;
        }

        protected override void InitializeFields(object context)
        {
            // Must come first, because Algorithm.Id is read below.
            Algorithm = (Algorithm) context;

            base.InitializeFields(context);

            Values.Add("AlgorithmId", SqlDbType.UniqueIdentifier, false);
            Values.Add("DataTypeId", SqlDbType.BigInt, false);
            Values.Add("EntityId", SqlDbType.UniqueIdentifier, false);

            this["AlgorithmId"] = Algorithm.Id;
            // New parameters start with data type id 8.
            this["DataTypeId"] = 8;
        }


        protected override string IdFieldName
        {
            get { return "AlgorithmParameterId"; }
        }

        protected override string TableName
        {
            get { return "CalcAlgorithmParameter"; }
        }

        public string ParameterName
        {
            get { return "@" + Name; }
        }

        [DisplayName("Измерение"), Description("Измерение параметра")]
        public Model.Entity Entity
        {
            get
            {
                object id = this["EntityId"];
                // A missing id gives null instead of a lookup in Model.Entities.
                if (id == null || id is DBNull) return null;
                return Model.Entities.Items[(Guid) id];
            }
            set
            {
                if (value == null)
                {
                    this["EntityId"] = DBNull.Value;
                    return;
                }
                this["EntityId"] = value.Id;
            }
        }

        [DisplayName("ИД таблицы фактов"), Description("")]
        public object EntityId
        {
            get
            {
                object id = this["EntityId"];
                if (id == null || id is DBNull) return null;
                return (Guid) id;
            }
            set
            {
                if (value == null)
                {
                    this["EntityId"] = DBNull.Value;
                    return;
                }
                this["EntityId"] = value;
            }
        }
        
        [DisplayName("Тип данных"), Description("Тип данных праметра")]
        public DataType DataType
        {
            get
            {
                object id = this["DataTypeId"];
                if (id == null || id is DBNull) return null;
                // The stored id is converted with DbUtility.DbToLong and used as the key into the
                // model's data types.
                return Model.DataTypes.Items[DbUtility.DbToLong(id)];
            }
            set
            {
                if (value == null)
                {
                    this["DataTypeId"] = DBNull.Value;
                    return;
                }
                this["DataTypeId"] = value.Id;
            }
        }


        [DisplayName("Тип данных"), Description("Тип данных праметра")]
        public long DataTypeId
        {
            get
            {
                return DbUtility.DbToLong(this["DataTypeId"]);
            }
            set
            {
                // Zero is treated as no type and stored as DBNull.
                if (value == 0)
                {
                    this["DataTypeId"] = DBNull.Value;
                    return;
                }
                this["DataTypeId"] = value;
            }
        }
    }
}
