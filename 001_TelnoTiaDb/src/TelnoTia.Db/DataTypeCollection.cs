/*
 * Holds the DataType rows keyed by DataTypeId: Refresh reads the whole DataType table and passes
 * it to DoRefresh, and CreateItem builds a DataType for a row.
 */
namespace TelnoTia.Db
{
    public class DataTypeCollection : DbIdentifiedObjectCollection<long, DataType>
    {
        public DataTypeCollection()
            : base(null, true)
        {
            
        }

        public override void Refresh(DbSession session)
        {
            using (var data = session.ExecuteDataTable("SELECT * FROM DataType"))
            {
                DoRefresh(session, data, "DataTypeId");
            }
        }

        protected override DataType CreateItem(DbSession session, System.Data.DataRow row)
        {
            return new DataType(session, row);
        }
    }
}
