/*
 * Runs the session's DAO against a real database shared through a class fixture. Each test inserts
 * the rows it needs, by raw SQL through the Insert helper or through DAO inserts, then checks the
 * DAO's reads and updates against them. Fresh GUIDs and per-test account names keep most rows
 * apart from those of other tests. The area test makes a database, backs it up and drops it, and
 * restores the backup as a new area. It then resolves that area's connection string from a request
 * host and checks server settings through a session on master.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using TelnoTia.Db;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C20: DbSession.DAO business data, one test per purpose, on rows each test makes; W12: AreaManager and the DAO's area calls
    /// </summary>
    public class DaoTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// xUnit creates one fixture for the whole class and passes the same instance to each
        /// test's constructor.
        /// </summary>
        private readonly DatabaseFixture db;
        /// <summary>
        /// All DAO calls go through the fixture's session, so they see the rows inserted through
        /// db.Session.
        /// </summary>
        private readonly DbSession._DAO dao;

        public DaoTests(DatabaseFixture db)
        {
            this.db = db;
            dao = db.Session.DAO;
        }

        private long Insert(string sql, params SqlParam[] ps)
        {
            // SELECT @@identity in the same batch returns the identity value just made, so this
            // only suits tables with an identity key.
            return DbUtility.DbToLong(db.Session.ExecuteScalar(sql + "; SELECT @@identity", ps));
        }

        private long Account(string name)
        {
            // The login doubles as the first name, so a board row for "social.author" shows
            // "social.author Test". The id is then read back by login.
            db.Session.CreateWebUser(name, name + "@example.test", name, "Test");
            return User.Get(db.Session, name).Id;
        }

        private static Stream Text(string text)
        {
            // File bodies are UTF-8 bytes, so "second body" counts as 11 bytes in the size checks.
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void C20_ActivityPhasesAndCheckPoints()
        {
            var project = Guid.NewGuid();
            // Registers the entity named Point so dbo.GetEntityId('Point') below finds an id for
            // point activities.
            db.Session.ExecuteNonQuery("INSERT INTO MetaEntity (EntityId, Name) VALUES (NEWID(), 'Point')");
            // The phases are given positions 1 and 2, and the phase reads return them in that
            // order.
            var init = Insert("INSERT INTO ActivityPhase (EntityId, Name, Position) VALUES (@E, N'Начало', 1)", new SqlParam("E", project));
            var done = Insert("INSERT INTO ActivityPhase (EntityId, Name, Position) VALUES (@E, N'Конец', 2)", new SqlParam("E", project));
            // The gate template finishes a phase and is not required, while the report template is
            // required and finishes none.
            var gate = Insert("INSERT INTO PointTemplate (Name, IsRequired, IsPhaseFinish) VALUES (N'Ворота', 0, 1)");
            var report = Insert("INSERT INTO PointTemplate (Name, IsRequired, IsPhaseFinish) VALUES (N'Отчёт', 1, 0)");
            foreach (var t in new[] { gate, report })
                db.Session.ExecuteNonQuery("INSERT INTO PointTemplateMetaEntity VALUES (@T, @E); INSERT INTO PointTemplateActivityPhase VALUES (@T, @P)",
                    new SqlParam("T", t), new SqlParam("E", project), new SqlParam("P", init));
            var activity = Insert("INSERT INTO Activity (EntityId, ActivityPhaseId) VALUES (@E, @P)", new SqlParam("E", project), new SqlParam("P", init));
            var point = Insert("INSERT INTO Activity (EntityId, ParentId) VALUES (dbo.GetEntityId('Point'), @A)", new SqlParam("A", activity));
            db.Session.ExecuteNonQuery("INSERT INTO Point (PointId, PointTemplateId) VALUES (@P, @T)", new SqlParam("P", point), new SqlParam("T", gate));

            var translations = MultiLanguageUtils.Translations;
            MultiLanguageUtils.Init(null, db.Session); // as a caller does; the process-wide translations are left as they were
            Assert.Equal(new[] { "Начало", "Конец" }, dao.GetActivityPhasesByEntity(project).Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
            Assert.Equal("Начало", dao.GetPointTemplateData(project).Rows.Cast<DataRow>().Single(r => (long)r["PointTemplateId"] == gate)["PhaseName"]);
            MultiLanguageUtils.Translations = translations;
            Assert.Equal(2, dao.GetActivityPhases(activity, "ru").Rows.Count);
            Assert.Equal(2, dao.GetActivityPhasesByPoint(point, "ru").Rows.Count);
            // Only the report template's id comes back, although both templates are linked to this
            // phase and entity.
            Assert.Equal(new[] { report }, dao.GetActivityPointTemplates(project, init, activity).Rows.Cast<DataRow>().Select(r => (long)r["PointTemplateId"]));
            Assert.Equal("Ворота", dao.GetPointTemplateName(gate));

            Assert.True(dao.CheckPointBeforeArchive(activity));
            Assert.True(dao.CheckUnclosedPoints(activity));
            // Passing the point itself as the third argument changes the count from 0 to 1.
            Assert.Equal(0, dao.CheckUnclosedPoints2(activity, gate, null));
            Assert.Equal(1, dao.CheckUnclosedPoints2(activity, gate, point));
            Assert.True(dao.CheckIsCurrentPhasePoint(point));

            var parent = dao.GetParentActivityData(point, project, null).Rows[0];
            Assert.Equal(project, (Guid)parent["EntityId"]);
            Assert.Equal(activity, (long)parent["ActivityId"]);

            // Moving the activity to the second phase means the gate point no longer belongs to
            // the current phase, since its template is linked only to the first.
            dao.SetActivityPhaseId(activity, (int)done);
            Assert.Equal(done, dao.GetCurrentActivityPhaseId(activity));
            Assert.False(dao.CheckIsCurrentPhasePoint(point));
            // Setting FactDate closes the point, and both checks that were true for the open point
            // turn false.
            db.Session.ExecuteNonQuery("UPDATE Point SET FactDate = GETDATE() WHERE PointId = @P", new SqlParam("P", point));
            Assert.False(dao.CheckPointBeforeArchive(activity));
            Assert.False(dao.CheckUnclosedPoints(activity));
        }

        [Fact]
        public void C20_DocumentsAndFileStorage()
        {
            var account = Account("doc.author");
            var entity = Guid.NewGuid();
            var document = Insert("INSERT INTO Document (EntityId, Name, Identifier, IsFile, IsLink, Position) VALUES (@E, N'Договор', 'contract', 1, 0, 1)", new SqlParam("E", entity));
            db.Session.ExecuteNonQuery("INSERT INTO FileExts VALUES ('docx', 'Word', 'word.png', 'application/msword', 0); INSERT INTO FileExts VALUES ('exe', 'Program', 'exe.png', 'application/octet-stream', 1)");

            // The 42 given here must match the 42 given to GetFilesInfo later for the file to be
            // listed.
            var file = dao.InsertDocumentFile(account, document, 42, "plan.docx", null);
            var storage = dao.InsertFileStorage(file, "plan", "docx", Text("first body"));
            Assert.NotEqual(Guid.Empty, storage);
            var tag = Insert("INSERT INTO Hashtag (Name) VALUES ('budget')");
            db.Session.ExecuteNonQuery("INSERT INTO HashtagDocumentFile VALUES (@H, @F)", new SqlParam("H", tag), new SqlParam("F", file));

            // The first body is copied into version 1 before the overwrite, so -1 returns "second
            // body" and version 1 returns "first body".
            dao.CopyFileStorageToVersion(account, storage);
            dao.UpdateFileStorage(storage, Text("second body"));
            Assert.Equal("second body", Encoding.UTF8.GetString((byte[])dao.GetFileStorageContentClassicMode(storage, -1).Rows[0]["Body"]));
            var version = dao.GetFileStorageContentClassicMode(storage, 1).Rows[0];
            Assert.Equal("first body", Encoding.UTF8.GetString((byte[])version["Body"]));
            Assert.Equal("docx", version["Ext"]);
            Assert.Equal("plan", dao.GetFileStorageContentFSMode(storage, -1).Rows[0]["Name"]);
            Assert.Equal("docx", dao.GetFileStorageContentFSMode(storage, 1).Rows[0]["Ext"]);

            var link = dao.InsertFileLink(account, document, 42, null, "site", "http://example.test/");
            // With true, both the file and the link are listed. The file row carries its MIME, its
            // hashtag names and the size of the current body, 11 bytes.
            var files = dao.GetFilesInfo(42, document, true).Rows.Cast<DataRow>().ToDictionary(r => (long)r["FileId"]);
            Assert.Equal(2, files.Count);
            Assert.Equal("application/msword", files[file]["MIME"]);
            Assert.Equal("budget", files[file]["Tags"]);
            Assert.Equal(11, Convert.ToInt32(files[file]["filesize"]));
            Assert.True((bool)files[link]["IsLink"]);

            var info = dao.GetFileInfo(file).Rows[0];
            Assert.Equal("Договор", info["DocumentName"]);
            Assert.Equal("Word", info["TypeName"]);
            Assert.Equal("application/msword", dao.GetDocumentAndExtInfo(document, "docx").Rows[0]["MIME"]);
            Assert.True(dao.IsDeprecatedExt("exe"));
            Assert.False(dao.IsDeprecatedExt("docx"));

            dao.DeleteDocumentFile(link);
            // After the link is deleted, the listing with false shows only the file.
            Assert.Equal(new[] { file }, dao.GetFilesInfo(42, document, false).Rows.Cast<DataRow>().Select(r => (long)r["FileId"]));

            // A second copy makes version 2 with "second body". After the storage-mode delete,
            // version 1 is gone, version 2 stays, the storage row is flagged IsDeleted and the
            // file leaves the listing.
            dao.CopyFileStorageToVersion(account, storage);
            dao.DeleteFileInStorageMode(file);
            Assert.Empty(dao.GetFileStorageContentClassicMode(storage, 1).Rows);
            Assert.Equal(1, dao.GetFileStorageContentClassicMode(storage, 2).Rows.Count);
            Assert.Equal(true, db.Session.ExecuteScalar("SELECT IsDeleted FROM synFileStorage WHERE FileStorageId = @S", new SqlParam("S", storage)));
            Assert.Empty(dao.GetFilesInfo(42, document, false).Rows);
        }

        [Fact]
        public void C20_Search()
        {
            var account = Account("search.author");
            var document = Insert("INSERT INTO Document (EntityId, Name, Identifier, IsFile) VALUES (NEWID(), N'Протокол', 'minutes', 1)");
            var first = dao.InsertDocumentFile(account, document, 7, "minutes-march.txt", null);
            dao.InsertFileStorage(first, "minutes-march", "txt", Text("budget approved by the board"));
            var second = dao.InsertDocumentFile(account, document, 8, "minutes-april.txt", null);
            dao.InsertFileStorage(second, "minutes-april", "txt", Text("nothing decided"));

            // Both file names contain "minutes". With -1 both rows come back, and with 1 only one.
            Assert.Equal(2, dao.FindDocumentByName("minutes", -1).Rows.Count);
            Assert.Equal(1, dao.FindDocumentByName("minutes", 1).Rows.Count);
            // Only the March file's body contains "approved", so its name and its parent document
            // id are expected.
            var found = dao.FindDocumentByContent("approved", 10);
            Assert.Equal("minutes-march.txt", Assert.Single(found.Rows.Cast<DataRow>())["Name"]);
            Assert.Equal(document, (long)found.Rows[0]["DocumentId"]);
            // Only the April file matches "april"; the search is given the author's login and the
            // language code.
            Assert.Equal(new[] { "minutes-april.txt" }, dao.FindAll("april", "", 10, "search.author", "ru").Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
        }

        [Fact]
        public void C20_SocialCommentsNotesBoardChat()
        {
            var author = Account("social.author");
            var reader = Account("social.reader");
            var entity = Guid.NewGuid();

            dao.InsertComment(entity, 5, author, "Первый", null);
            var comment = (long)dao.GetComments(entity, 5).Rows[0]["CommentId"];
            // The reply names the first comment as its parent. The count with null covers both
            // comments, and the count by parent covers only the reply.
            dao.InsertComment(entity, 5, reader, "Ответ", comment);
            Assert.Equal(2, Convert.ToInt32(dao.GetCommentsCount(entity, null, 5).Rows[0][0]));
            Assert.Equal(1, Convert.ToInt32(dao.GetCommentsCount(entity, comment, 5).Rows[0][0]));
            dao.DeleteComment(comment);
            // After the top-level comment is deleted, GetComments for the entity returns no rows.
            Assert.Equal(0, dao.GetComments(entity, 5).Rows.Count);

            dao.InsertNote(entity, author, 5, "Тема", "Текст", "Полный текст", 3, 2);
            Assert.Equal("Полный текст", db.Session.ExecuteScalar("SELECT BodyFull FROM Note WHERE EntityId = @E AND CreationAuthorId = @A", new SqlParam("E", entity), new SqlParam("A", author)));

            dao.InsertBoardRecord(author, "one");
            dao.InsertBoardRecord(author, "two");
            Assert.Equal(2, dao.GetBoardCount(reader));
            // Asking for one row gives the newest post, "two".
            var board = dao.GetBoard(0, 1, 0);
            Assert.Equal("two", Assert.Single(board.Rows.Cast<DataRow>())["Body"]);
            Assert.Equal("social.author Test", board.Rows[0]["UserName"]);
            // Reading up to the post before "two" leaves one unread, and reading up to the newest
            // id leaves none, so the test expects the two posts to have consecutive ids.
            dao.MergeBoardReads(reader, (long)board.Rows[0]["PostId"] - 1);
            Assert.Equal(1, dao.GetBoardCount(reader));
            dao.MergeBoardReads(reader, (long)board.Rows[0]["PostId"]);
            Assert.Equal(0, dao.GetBoardCount(reader));

            dao.InsertChatTemplate(author, "Привет");
            dao.InsertChatTemplate(author, "Привет");
            // Inserting the same template twice still leaves a single row.
            Assert.Equal("Привет", Assert.Single(dao.GetChatData(author).Rows.Cast<DataRow>())["Template"]);
            dao.DeleteChatUserTemplates(author);
            Assert.Equal(0, dao.GetChatData(author).Rows.Count);
        }

        [Fact]
        public void C20_ChangeRequestsAndReview()
        {
            var author = Account("cr.author");
            var reviewer = Account("cr.reviewer");
            var entity = Guid.NewGuid();
            var form = Guid.NewGuid();
            var element = Guid.NewGuid();
            var cycle = Insert("INSERT INTO ReviewCycle (EntityId, Name, IsSystem) VALUES (@E, N'Согласование', 1)", new SqlParam("E", entity));
            db.Session.ExecuteNonQuery("INSERT INTO Reviewer (ReviewCycleId, AccountId) VALUES (@C, @A)", new SqlParam("C", cycle), new SqlParam("A", reviewer));
            // The system review cycle is found both by GetReviewCycleInfo and by
            // GetReviewCycleMissprint for the entity.
            Assert.Equal(cycle, (long)dao.GetReviewCycleInfo(entity).Rows[0]["ReviewCycleId"]);
            Assert.Equal(cycle, (long)dao.GetReviewCycleMissprint(entity).Rows[0]["ReviewCycleId"]);
            Assert.Equal(reviewer, (long)dao.GetReviewerInfo(cycle).Rows[0]["AccountId"]);
            Assert.Equal(reviewer, (long)dao.GetReviewerList(entity, 9, cycle, author).Rows[0]["AccountId"]);

            var request = dao.InsertChangeRequest(author, entity, form, 9, cycle, "Изменить сумму", "c1", null, null, null);
            Assert.True(request > 0);
            Assert.Equal(form, dao.GetChangeRequestForm(request));
            dao.InsertChangeRequestValue(request, element, "10", "десять", "20", "двадцать", 1);
            var value = dao.GetChangeRequestValues(request).Rows[0];
            Assert.Equal(element, (Guid)value["FormElementId"]);
            Assert.Equal("двадцать", value["NewDisplayValue"]);

            dao.InsertChangeRequestReviewer(request, reviewer, false, 1);
            // The reviewer gets a review id, while the author, who is not a reviewer, gets 0.
            var review = dao.GetChangeRequestReviewId(reviewer, request);
            Assert.Equal(0, dao.GetChangeRequestReviewId(author, request));
            // The update returns 1 and stores the comment with state 2 on that review row.
            Assert.Equal(1, dao.UpdateChangeRequestReviewAndReturnState(request, review, 2, "Согласен"));
            Assert.Equal("Согласен", db.Session.ExecuteScalar("SELECT Comment FROM ChangeRequestReview WHERE ChangeRequestReviewId = @R AND State = 2", new SqlParam("R", review)));

            dao.UpdateChangeRequestExternalState(reviewer, request, 5, 3);
            // This second call passes null for the last argument, so the state stays 3 from the
            // first call while ExternalReviewState becomes 6.
            dao.UpdateChangeRequestExternalState(reviewer, request, 6, null);
            dao.UpdateChangeRequestIsSuper(request);
            Assert.Equal(3, dao.GetChangeRequestState(request));
            var row = db.Session.ExecuteDataTable("SELECT * FROM ChangeRequest WHERE ChangeRequestId = @R", new SqlParam("R", request)).Rows[0];
            Assert.Equal(6L, row["ExternalReviewState"]);
            Assert.True((bool)row["IsSuper"]);
        }

        [Fact]
        public void C20_GroupsAllowedViewsAndViewSamples()
        {
            var member = Account("group.member");
            var outsider = Account("group.outsider");
            var view = Guid.NewGuid();
            var entity = Guid.NewGuid();
            // The group uses the fixed id 9001 and the auto-view flag. Only the member is added to
            // it, so the outsider gets no views and no auto view.
            db.Session.ExecuteNonQuery(@"INSERT INTO [Group] (GroupId, IsAutoViewVisible) VALUES (9001, 1);
INSERT INTO GroupMember VALUES (9001, @A); INSERT INTO GroupAllowedView VALUES (9001, @V); INSERT INTO GroupModifiedEntity VALUES (9001, @E)",
                new SqlParam("A", member), new SqlParam("V", view), new SqlParam("E", entity));
            Assert.Equal(view, (Guid)dao.GetAllowedViews(member).Rows[0][0]);
            Assert.Equal(entity, (Guid)dao.GetModifiedEntities(member).Rows[0][0]);
            Assert.Equal(0, dao.GetAllowedViews(outsider).Rows.Count);
            Assert.True(dao.HasAllowAutoView(member));
            Assert.False(dao.HasAllowAutoView(outsider));

            dao.MergeViewSample(member, "Orders", null, "first", null);
            // Two merges with no name and no id keep one default sample per user and view, and it
            // holds the latest value.
            dao.MergeViewSample(member, "Orders", null, "second", null);
            Assert.Equal("second", Assert.Single(dao.GetViewSampleDefault(member, "Orders").Rows.Cast<DataRow>())["Sample"]);
            dao.MergeViewSample(member, "Orders", "Мой отбор", "named", null);
            // Only the named sample is listed for the user, not the default one, and its id is
            // what later merges and deletes use.
            var named = Assert.Single(dao.GetViewSamplesForUser(member, "Orders").Rows.Cast<DataRow>());
            Assert.Equal("Мой отбор", named["name"]);
            var id = (Guid)named["viewSampleId"];
            Assert.Equal(0, dao.GetViewSamplesForUser(outsider, "Orders").Rows.Count);
            // Merging with the id rewrites that sample in place.
            dao.MergeViewSample(member, "Orders", "Мой отбор", "renamed", id);
            Assert.Equal("renamed", dao.GetViewSampleById(id).Rows[0]["Sample"]);
            dao.DeleteViewSample(id);
            Assert.Equal(0, dao.GetViewSampleById(id).Rows.Count);
        }

        [Fact]
        public void C20_ReportFiles_CheckAfterSave_EntityQueries()
        {
            var account = Account("report.user");
            var document = Insert("INSERT INTO Document (EntityId, Name, Identifier, IsFile) VALUES (NEWID(), N'Отчёты', 'Sales', 1)");
            dao.InsertFileLink(account, document, 1, null, "sales.xlsx", "http://example.test/sales.xlsx");
            // Report files are found by the document Identifier "Sales" and are shown under their
            // given name.
            Assert.Equal("sales.xlsx", dao.GetReportFiles(account, "Sales", "ru").Rows[0]["Name"]);
            Assert.Equal(0, dao.CheckAfterSave(Guid.NewGuid(), "1", account, "ru").Rows.Count);

            // Builds a model entity with its own table. The model is saved before CreateTable, and
            // the table is then filled with ids 1 and 2.
            var model = new Model(db.Session);
            var customer = model.Entities.AddNew();
            customer.Name = "DaoCustomer";
            customer.Title = "Клиент";
            customer.EntityTableName = "DaoCustomer";
            customer.EntityIdFieldName = "DaoCustomerId";
            customer.EntityDisplayFieldName = "Name";
            ModelBuilder.AddColumn(customer, "DaoCustomerId", "bigint").IsPrimaryKey = true; // not an identity: the rows below name their ids
            ModelBuilder.AddColumn(customer, "Name", "nvarchar").Title = "Имя";
            customer.Save();
            customer.CreateTable();
            db.Session.ExecuteNonQuery("INSERT INTO DaoCustomer VALUES (1, N'Бета'); INSERT INTO DaoCustomer VALUES (2, N'Альфа')");

            Assert.Equal(2, dao.GetEntitySelectQuery(customer, false, false, false, false).Rows.Count);
            // The display query orders by name, so "Альфа" comes before "Бета" although "Бета" was
            // inserted first.
            Assert.Equal(new[] { "Альфа", "Бета" }, dao.GetEntityDisplayQuery(customer).Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
        }

        [Fact]
        public void W12_Areas_MakeAreaFromBackup_ConnectionStringForRequestAndLogin_ServerChecks()
        {
            var areaConnectionString = ConfigurationManager.ConnectionStrings["TaldeniaAreaConnectionString"].ConnectionString;
            var areas = new SqlConnectionStringBuilder(areaConnectionString);
            // The area registry database is made, with only the Utils feature, when no database of
            // that name exists.
            if (!DbUtility.DbToBoolean(db.Session.ExecuteScalar("SELECT count(*) FROM sys.databases WHERE name = @Name", new SqlParam("Name", areas.InitialCatalog))))
                new DbSession(areas.ConnectionString).CreateDatabase(new[] { DbSession.DbFeatures.Utils });
            // A temp folder for the backup, removed in the finally block whatever the test
            // outcome.
            var folder = Path.Combine(Path.GetTempPath(), "telnotia-area-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var source = "A" + Guid.NewGuid().ToString("N");
            // The source database is made under the login "creator". That is what GetSAState
            // reports before the area is made, against "sa" after.
            var creator = new SqlConnectionStringBuilder(SqlServer.ConnectionString(source)) { UserID = "creator" };
            new DbSession(creator.ConnectionString).CreateDatabase(DbSession.DbFeatures.All);
            // Backup and drop need a session on master, since the source itself cannot be
            // connected to while it is dropped.
            creator.InitialCatalog = "master";
            var master = new DbSession(creator.ConnectionString);
            master.Open();
            try
            {
                Assert.Equal("0", master.DAO.GetThrustworty(source));
                Assert.Equal("creator", master.DAO.GetSAState(source));
                master.DAO.BackupAndDeleteDB(source, folder);
                Assert.Equal(0, master.ExecuteDataTable("SELECT name FROM sys.databases WHERE name = @Name", new SqlParam("Name", source)).Rows.Count);
                // Exactly one backup file named after the source with an underscore suffix must be
                // in the folder.
                var backup = Assert.Single(Directory.GetFiles(folder, source + "_*.bak"));

                var area = "Area" + Guid.NewGuid().ToString("N");
                // The area gets its own database name and the host made from the lower-cased name
                // plus ".test", which the request below must match.
                master.DAO.MakeArea(backup, backup, folder, "fsuser", areaConnectionString, area, area.ToLower() + ".test");

                Assert.True(AreaManager.IsCloud);
                // Passing true reloads the list so the area just made is in it.
                AreaManager.RefreshAreaList(true);
                Assert.Contains(AreaManager.Areas, a => a.DBName == area && a.Host == area.ToLower() + ".test");
                var request = new HttpRequest("", "http://" + area.ToLower() + ".test/page.aspx", "");
                // The host of the request URL selects the area, and its connection string points
                // at the area's database.
                var connectionString = AreaManager.GetAreaConnectionString(request);
                Assert.Equal(area, new SqlConnectionStringBuilder(connectionString).InitialCatalog);
                var session = new DbSession(connectionString);
                session.Open();
                Assert.Equal(area, new Model(session).Title);
                Assert.Equal(0, session.ExecuteDataTable("SELECT * FROM synFileStorage").Rows.Count);
                Assert.True(File.Exists(session.DAO.GetSQLServerPath()));
                session.Close();
                // After MakeArea, the area reports "1" where the source reported "0", "sa" in
                // place of "creator", and CLR enabled on the server.
                Assert.Equal("1", master.DAO.GetThrustworty(area));
                Assert.Equal("sa", master.DAO.GetSAState(area));
                Assert.Equal("1", master.DAO.GetCLREnabled());

                // Unknown hosts raise ArgumentException, while an unknown connection name falls
                // back to another configured connection string.
                Assert.Throws<ArgumentException>(() => AreaManager.GetAreaConnectionString(new HttpRequest("", "http://unknown.test/", "")));
                Assert.Throws<ArgumentException>(() => AreaManager.GetMapString("unknown.test"));
                Assert.Equal(ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString, AreaManager.GetMappedConnectionString("nobody"));
                Assert.Equal(areaConnectionString, AreaManager.GetMappedConnectionString("TaldeniaAreaConnectionString"));
            }
            finally
            {
                // The master session is closed and the backup folder deleted even when an
                // assertion fails.
                master.Close();
                Directory.Delete(folder, true);
            }
        }
    }
}
