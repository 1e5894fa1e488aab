/*
 * Integration tests that run against a database supplied by DatabaseFixture and shared by the
 * class. One test checks the tables that CreateDatabase makes, both for the full feature set and
 * for the required subset in a new database, and then checks web user creation. The other test
 * checks the meta model stored in that database: reading it, writing it, reloading it with Reset
 * and upgrading it from an older storage version.
 */
using System;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C2, C3: a database made by CreateDatabase with all features, and the meta model loaded from it
    /// </summary>
    public class ModelTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture db;

        public ModelTests(DatabaseFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void C2_CreateDatabase_AllAndRequiredFeatures_AndWebUser()
        {
            // The fixture's database was created with every feature, so the model storage and each
            // optional feature table are expected to exist.
            Assert.True(Model.IsModelStorageExists(db.Session));
            // The table name is passed as the assertion message, so a failure shows which table is
            // missing.
            foreach (var table in new[] { "MailQueue", "ChangeLog", "AccessRule", "Activity", "CommentList" })
                Assert.True(db.Session.TableExists("dbo", table), table);

            // A new Guid in the database name gives a separate, empty database for each run, so
            // only the required features can produce tables in it.
            var required = new DbSession(SqlServer.ConnectionString("R" + Guid.NewGuid().ToString("N")));
            required.CreateDatabase(DbSession.DbFeatures.All.Where(f => f.Required));
            // The session is closed and opened again before the new database is queried.
            required.Close();
            required.Open();
            Assert.True(required.TableExists("dbo", "Account"));
            // MailQueue belongs to a feature that is not required, so it must be absent here.
            Assert.False(required.TableExists("dbo", "MailQueue"));
            required.Close();

            db.Session.CreateWebUser("jdoe", "jdoe@example.test", "John", "Doe");
            // The user is read back twice, by account name and by Id, and both reads must give the
            // same Account.
            var user = User.Get(db.Session, "jdoe");
            Assert.Equal("jdoe@example.test", user.EMail);
            Assert.Equal(user.Account, User.Get(db.Session, user.Id).Account);
        }

        [Fact]
        public void C3_LoadModel()
        {
            var model = new Model(db.Session);
            Assert.Equal(Model.LibraryStorageVersion, model.Version);
            Assert.Equal(new Version(Model.LibraryStorageVersion), model.vVersion);
            // Only the setter is called here, yet the reloaded model below must show the new
            // title, so assigning Title alone must store it.
            model.Title = "Тестовая модель";

            var reloaded = new Model(db.Session);
            Assert.Equal("Тестовая модель", reloaded.Title);
            // A fresh storage is expected to hold eight data types and no entities, handlers,
            // views, forms or pages.
            Assert.Equal(8, reloaded.DataTypes.Count);
            Assert.Contains(reloaded.DataTypes.Cast<DataType>(), t => t.SqlTypeName == "uniqueidentifier" && t.ClrTypeName == "Guid");
            Assert.Empty(reloaded.Entities);
            Assert.Empty(reloaded.DataHandlers);
            Assert.Empty(reloaded.Views);
            Assert.Empty(reloaded.Forms);
            Assert.Empty(reloaded.Pages);
            foreach (var name in new[] { "FormsRules", "ViewsRules", "DeletionRules", "MailRules", "PhaseRules" })
                Assert.NotNull(reloaded.RuleTypes.Find(name));

            // a page and a mail setting saved by another session are seen after Reset
            Assert.Empty(reloaded.MailSettings);
            // A second model loaded on the same database adds the page and the mail setting, so
            // the first model's collections are stale until Reset reloads them.
            var other = db.LoadModel();
            other.Pages.AddNew().Name = "Start";
            other.Pages.Find("Start").Save();
            other.MailSettings.AddNew().Name = "Notice";
            other.MailSettings.Find("Notice").Save();
            reloaded.Reset();
            Assert.NotNull(reloaded.Pages.Find("Start"));
            Assert.NotNull(reloaded.MailSettings.Find("Notice"));

            // an older storage is upgraded, and the model that upgraded it reports the new version
            db.Session.ExecuteNonQuery("UPDATE MetaModel SET Value = '3.10' WHERE Name = 'Version'");
            // The stored version was set back to 3.10, so building this model must run the
            // upgrade; the model then reports the library version and has a License.
            var upgraded = new Model(db.Session);
            Assert.Equal(new Version(Model.LibraryStorageVersion), upgraded.vVersion);
            Assert.NotNull(upgraded.License);
            // A model loaded after the upgrade must also read the new version, which shows the
            // upgrade was written to storage.
            Assert.Equal(Model.LibraryStorageVersion, db.LoadModel().Version);
        }
    }
}
