/*
 * Exercises DbSession end to end on a fresh database on the shared test SQL server. The
 * constructor starts the server, creates a uniquely named database through a session on master,
 * then opens this test's own session and creates one Item table. That table covers an identity
 * key, a GUID default, Unicode text, int, datetime, a bit default, decimal and varbinary. xUnit
 * builds a new instance per test, so each test starts with an empty table, and Dispose closes the
 * session if it is still open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TelnoTia.Db;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C1: DbSession against the SQL Server stand-in, on a database of its own with one table
    /// </summary>
    public class SessionTests : IDisposable
    {
        private readonly DbSession session;

        public SessionTests()
        {
            SqlServer.Start();
            // The S prefix keeps the name starting with a letter, and the N format GUID has no
            // hyphens, so the bracketed name is a valid identifier.
            var name = "S" + Guid.NewGuid().ToString("N");
            // The database has to be created from master before a connection string naming it can
            // be opened; that session is closed at once.
            var master = new DbSession(SqlServer.ConnectionString("master"));
            master.Open();
            master.ExecuteNonQuery("CREATE DATABASE [" + name + "]");
            master.Close();

            session = new DbSession(SqlServer.ConnectionString(name));
            session.Open();
            session.ExecuteNonQuery(@"CREATE TABLE [Item](
                [ItemId] [bigint] IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [Code] [uniqueidentifier] NOT NULL DEFAULT (newid()),
                [Name] [nvarchar](255) NULL,
                [Count] [int] NULL,
                [When] [datetime] NULL,
                [Flag] [bit] NOT NULL DEFAULT (0),
                [Amount] [decimal](18, 4) NULL,
                [Data] [varbinary](max) NULL)");
        }

        /// <summary>
        /// Closes only while the session is Active, because a test may already have closed it; the
        /// database stays on the server.
        /// </summary>
        public void Dispose()
        {
            if (session.Active)
                session.Close();
        }

        [Fact]
        public void C1_SessionAndSql()
        {
            var code = Guid.NewGuid();
            var when = new DateTime(2024, 3, 15, 10, 30, 5);
            // Parameters are named without @ in SqlParam, yet they bind to @Code and the others in
            // the SQL; the Cyrillic name checks an nvarchar round trip.
            session.ExecuteNonQuery("INSERT INTO [Item] (Code, Name, [Count], [When], Flag, Amount, Data) VALUES (@Code, @Name, @Count, @When, @Flag, @Amount, @Data)",
                new SqlParam("Code", code), new SqlParam("Name", "Имя"), new SqlParam("Count", 7), new SqlParam("When", when),
                new SqlParam("Flag", true), new SqlParam("Amount", 12.3456m), new SqlParam("Data", new byte[] { 1, 2, 3 }));
            // The same insert with a dictionary of parameters; the other columns are left to NULL
            // or their defaults, which are checked below.
            session.ExecuteNonQuery("INSERT INTO [Item] (Name) VALUES (@Name)", new Dictionary<string, object> { { "Name", "второй" } });

            var row = session.ExecuteDataTable("SELECT * FROM [Item] (nolock) WHERE Code = @Code", new SqlParam("Code", code)).Rows[0];
            // A bigint identity comes back as long, not int.
            Assert.IsType<long>(row["ItemId"]);
            Assert.Equal(code, (Guid)row["Code"]);
            Assert.Equal("Имя", (string)row["Name"]);
            Assert.Equal(7, (int)row["Count"]);
            Assert.Equal(when, (DateTime)row["When"]);
            Assert.True((bool)row["Flag"]);
            Assert.Equal(12.3456m, (decimal)row["Amount"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])row["Data"]);

            // Count was never set, so it arrives as DBNull; Flag and Code got their defaults 0 and
            // newid().
            var second = session.ExecuteDataTable("SELECT TOP 1 * FROM [Item] WHERE Name = @Name", new Dictionary<string, object> { { "Name", "второй" } }).Rows[0];
            Assert.Equal(DBNull.Value, second["Count"]);
            Assert.False((bool)second["Flag"]);
            Assert.NotEqual(Guid.Empty, (Guid)second["Code"]);

            // COUNT(*) is an int, so the scalar unboxes to int and equals 2 for the two inserted
            // rows.
            Assert.Equal(2, (int)session.ExecuteScalar("SELECT COUNT(*) FROM [Item]"));
            // Two statements in one batch give one DataTable each.
            Assert.Equal(2, session.ExecuteDataTables("SELECT 1 AS A; SELECT Name FROM [Item] ORDER BY ItemId").Count);
            using (var reader = session.ExecuteReader("SELECT Name FROM [Item] WHERE [Count] = @Count", new SqlParam("Count", 7)))
            {
                Assert.True(reader.Read());
                Assert.Equal("Имя", reader.GetString(0));
                // Only the first row has Count 7.
                Assert.False(reader.Read());
            }

            // The columns are keyed by name: Item has 8, and varbinary(max) is reported as
            // varbinary(MAX).
            var columns = session.GetColumnsInfo("Item");
            Assert.Equal(8, columns.Count);
            Assert.Equal("varbinary(MAX)", columns["Data"].SqlTypeName);
            TelnoTia.Db.Utility.ColumnInfo missing;
            // A missing table gives an empty result rather than an exception.
            Assert.False(session.GetColumnsInfo("NoSuchTable").TryGetValue("Name", out missing));
            // With an empty dictionary and true as the last argument, @p1 evaluates to NULL, so
            // isnull yields 'none'.
            Assert.Equal("none", session.ExecuteScalar("SELECT isnull(@p1, 'none')", new Dictionary<string, object>(), true));
            // A decimal with 17 integer digits passes through FromDb unchanged.
            Assert.Equal(12345678901234567.89m, DbUtility.FromDb(12345678901234567.89m));
            var text = new SqlCommand("SELECT * FROM [Item] WHERE Name = @Name");
            text.Parameters.AddWithValue("@Name", "x");
            // The parameter's value is written into the text as a quoted literal.
            Assert.Equal("SELECT * FROM [Item] WHERE Name = 'x'", DbUtility.ConvertCommandToText(text));

            session.SetContextInfo("test");
        }

        [Fact]
        public void C1_Transactions_RollbackAndNestedCommit()
        {
            session.BeginTransaction();
            session.ExecuteNonQuery("INSERT INTO [Item] (Name) VALUES ('rolled back')");
            // The rollback discards the insert, so the count is 0 again.
            session.Rollback();
            Assert.Equal(0, (int)session.ExecuteScalar("SELECT COUNT(*) FROM [Item]"));

            // Two nested begins need two nested commits: the first leaves the transaction open,
            // only the outermost one ends it, and the row survives.
            session.NestedBeginTransaction();
            session.NestedBeginTransaction();
            session.ExecuteNonQuery("INSERT INTO [Item] (Name) VALUES ('kept')");
            session.NestedCommit();
            Assert.True(session.IsInTransaction);
            session.NestedCommit();
            Assert.False(session.IsInTransaction);
            Assert.Equal("kept", session.ExecuteScalar("SELECT Name FROM [Item]"));
        }

        [Fact]
        public void C1_BadStatement_RaisesSqlException()
        {
            var e = Assert.Throws<SqlException>(() => session.ExecuteNonQuery("SELECT * FROM [NoSuchTable]"));
            Assert.Contains("NoSuchTable", e.Message);
            // The failed statement leaves the session open, so a second Open throws.
            Assert.Throws<DbSessionOpenedException>(() => session.Open());
        }
    }
}
