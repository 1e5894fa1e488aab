using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// Project calls whose only purpose is to check what the server provides (the MLString type)
    /// </summary>
    public class StandInBackedTests
    {
        [Fact]
        public void GetMLStringState_NewValueFallsBackToItsOnlyLanguage()
        {
            // Uses master: the check needs only the server's MLString type, not a database of its
            // own.
            SqlServer.Start();
            var session = new DbSession(SqlServer.ConnectionString("master"));
            session.Open();
            try
            {
                Assert.Equal("ok", session.DAO.GetMLStringState());
            }
            finally
            {
                session.Close();
            }
        }
    }
}
