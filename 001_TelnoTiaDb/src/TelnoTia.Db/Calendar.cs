/*
 * Runs the sysFillTime statement on the caller's session, sending the start and end of the date
 * range as named parameters.
 */
using System;

namespace TelnoTia.Db
{
    public class Calendar : MarshalByRefObject
    {
        public static void FillTime(DbSession session, DateTime startDate, DateTime endDate)
        {
            session.ExecuteNonQuery("EXEC sysFillTime @StartDate, @EndDate",
                new SqlParam("StartDate", startDate),
                new SqlParam("EndDate", endDate));
        }
    }
}
