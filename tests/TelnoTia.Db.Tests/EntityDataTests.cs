/*
 * Builds a small inheritance model in a designer session, reloads it from the database, and drives
 * EntityHelper's read, create, update and delete paths against it. In that model Doc is the base
 * of Task, Category is a lookup, and a many-to-many link sits behind a form editor. All tests
 * share the one fixture, so each adds its own records and checks them through raw SQL on the
 * entity tables and on ChangeLog, MLChangeLog, RoleAssignment, EventLog and DataHandlerCall. The
 * fixture's data handlers and deletion rule are what the delete and handler tests exercise. The
 * last test covers DbLog's event, statistics and speed-test writers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;
using Xunit;
using static TelnoTia.Db.Meta.Model;
using static TelnoTia.Db.Tests.ModelBuilder;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// A model built through the model API: Doc (MLString Title, role Owner defaulting to the current user),
    /// Task inheriting Doc (Priority with a default, Category reference), the many-to-many TaskCategory behind a
    /// multiple editor of the Task form, and data handlers on Task
    /// </summary>
    public class EntityDataFixture : DatabaseFixture
    {
        public EntityDataFixture()
        {
            // Keep the process-wide translations so they can be put back once Init has loaded the
            // model's languages.
            var translations = MultiLanguageUtils.Translations;
            MultiLanguageUtils.Init(null, Session); // the model's languages; the process-wide translations are left as they were
            MultiLanguageUtils.Translations = translations;
            // jdoe is the acting user of every test; asmith becomes the new owner in W4.
            Session.CreateWebUser("jdoe", "jdoe@example.test", "John", "Doe");
            Session.CreateWebUser("asmith", "asmith@example.test", "Anna", "Smith");
            // The model is designed in a separate session, which is closed once every entity, form
            // and rule is saved.
            var editor = OpenSession();
            Model = new Model(editor);
            // Account is saved into the model but gets no table of its own.
            NewEntity("Account", null, e => AddColumn(e, "Name", "nvarchar"), false);
            // With Name as display field, GetDisplayValue and the change-log display values show a
            // CategoryId by its name, such as "Альфа" in W4.
            Category = NewEntity("Category", null, e => AddColumn(e, "Name", "nvarchar").Entity.EntityDisplayFieldName = "Name");
            Doc = NewEntity("Doc", null, e =>
            {
                // This inheritance-link column stores the concrete entity's id in each Doc row, so
                // GetEntityData on Doc reports classname Task and NewEntityData prefills EntityId
                // with Task's id.
                var kind = AddColumn(e, "EntityId", "uniqueidentifier");
                kind.IsEntityId = kind.IsInheritanceLink = true;
                AddColumn(e, "Title", "MLString");
                var owner = e.Roles.AddNew();
                owner.Name = owner.Identifier = "Owner";
                // The @AccountId default makes a new record's OwnerId the acting user, which
                // NewEntityData gives back as a one-item list.
                owner.Default = "@AccountId";
                var deleted = e.DataHandlers.AddNew();
                deleted.Name = "LogDeletion";
                deleted.Entity = e;
                // Immediate, so it runs inside the delete; it writes only when AfterEntity is
                // null, and W5 reads that back as an EventLog row holding the deleted title.
                deleted.IsEnabled = deleted.IsImmediate = true;
                deleted.Script = @"if (context.AfterEntity.IsNull) DbLog.WriteInformation(context.Session, ""handler"", ""LogDeletion"", (string)context.BeforeEntity.Title);";
            });
            // Task's base is Doc, so one Task record spans the Doc and Task tables under one id.
            Task = NewEntity("Task", Doc, e =>
            {
                // The default is filled in on insert and is the "2" that W4's Priority change-log
                // row starts from.
                AddColumn(e, "Priority", "int").Default = "2";
                AddColumn(e, "CategoryId", "bigint").DataRef = Category;
                AddColumn(e, "Note", "nvarchar");
                // Runs when a Task is deleted and clears its link rows.
                e.DeletionQuery = "DELETE FROM TaskCategory WHERE TaskId = @TaskId";
                var immediate = e.DataHandlers.AddNew();
                immediate.Name = "NotePriority";
                immediate.Entity = e;
                immediate.IsEnabled = immediate.IsImmediate = true;
                // Acts only when Priority is among the changed names and writes Note as "old ->
                // new", or just the new value on insert: an insert with default 2 gives "2", then
                // a change to 9 gives "2 -> 9". A title of "сбой" makes it throw, and W6 expects
                // that to be logged with Note left null.
                immediate.Script = @"if (context.AfterEntity.IsNull || !context.DeltaNames.Contains(""Priority"")) return;
if ((string)context.AfterEntity.Title == ""сбой"") throw new InvalidOperationException(""сбой"");
context.Session.ExecuteNonQuery(""UPDATE Task SET Note = @Note WHERE TaskId = @Id"", new SqlParam(""Id"", context.AfterEntity.TaskId),
    new SqlParam(""Note"", (context.BeforeEntity.IsNull ? """" : context.BeforeEntity.Priority + "" -> "") + context.AfterEntity.Priority));";
                // IsImmediate is not set, so calls are queued in DataHandlerCall and run only by
                // ExecuteDefferedHandlers; the "сбой" title throws here too and leaves its call
                // unfinished.
                var deferred = e.DataHandlers.AddNew();
                deferred.Name = "LogTitle";
                deferred.Entity = e;
                deferred.Script = @"if ((string)context.AfterEntity.Title == ""сбой"") throw new InvalidOperationException(""сбой"");
DbLog.WriteInformation(context.Session, ""handler"", ""LogTitle"", (string)context.AfterEntity.Title);";
            });
            var taskCategory = NewEntity("TaskCategory", null, e =>
            {
                e.Kind = EntityKind.ManyToMany;
                AddColumn(e, "TaskId", "bigint").DataRef = Task;
                AddColumn(e, "CategoryId", "bigint").DataRef = Category;
            });
            // Categories has no column of its own: SaveFormData writes one TaskCategory row per
            // listed category (TaskId as key, CategoryId as value), and GetFormData reads them
            // back as a list of CategoryId values.
            Form = new Form(Model) { Name = "TaskForm", Entity = Task };
            var tags = Form.Elements.AddNew();
            tags.Name = "Categories";
            tags.Type = FormElementType.Editor;
            tags.InputType = InputType.Text;
            tags.IsMultiple = true;
            tags.MultiEntity = taskCategory;
            tags.MultiEntityKey = taskCategory.Columns.Single(c => c.Name == "TaskId");
            tags.MultiEntityValue = taskCategory.Columns.Single(c => c.Name == "CategoryId");
            Form.Save();
            var rule = Model.RuleTypes[RuleType.DeletionRules].Rules.AddNew();
            rule.Name = "NotLocked";
            // Yields 0 for a Doc titled "Закрыто", which makes DeleteEntity refuse and return
            // false.
            rule.Script = "SELECT CASE WHEN @Title = N'Закрыто' THEN 0 ELSE 1 END";
            rule.Save();
            Doc.DeletionRule = rule;
            // Doc was already saved in NewEntity before the rule existed, so it is saved again to
            // store the rule link.
            Doc.Save();
            editor.Close();
            // the web application works on a model loaded from the database, in a session of its own
            Model = new Model(Session);
            // Looked up again so the tests use objects from the loaded model, not the designer's.
            Category = Model.Entities.Find("Category");
            Doc = Model.Entities.Find("Doc");
            Task = Model.Entities.Find("Task");
            Form = Model.Forms.Find("TaskForm");
            User = new TelsarioUserContext("jdoe", null, Data.User.Get(Session, "jdoe"), null);
        }

        public Model Model { get; private set; }

        public Entity Category, Doc, Task;

        public Form Form { get; private set; }

        public TelsarioUserContext User { get; private set; }

        /// <summary>
        /// Creates an entity with a bigint key named after it (Task gets TaskId). It lets build add
        /// columns, roles and handlers, saves the entity and, unless createTable is false (only
        /// Account), creates its table.
        /// </summary>
        private Entity NewEntity(string name, Entity baseEntity, Action<Entity> build, bool createTable = true)
        {
            var entity = new Entity(Model) { Name = name, Title = name, EntityTableName = name, EntityIdFieldName = name + "Id", Base = baseEntity };
            Key(AddColumn(entity, entity.EntityIdFieldName, "bigint"));
            build(entity);
            entity.Save();
            if (createTable)
                entity.CreateTable();
            return entity;
        }
    }

    /// <summary>
    /// W3..W6, C17: entity data read, saved with change log, deleted; data handlers; event log
    /// </summary>
    public class EntityDataTests : InRussianCulture, IClassFixture<EntityDataFixture>
    {
        /// <summary>
        /// Shared across tests; records made by one test stay for the others, so every check
        /// filters on its own ids.
        /// </summary>
        private readonly EntityDataFixture db;

        public EntityDataTests(EntityDataFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Creates a Task as a new record with the given title and optional category, letting
        /// defaults and the Owner role fill the rest; returns the key SaveEntityData set through
        /// ref.
        /// </summary>
        private object NewTask(string title, long? category = null)
        {
            object id = null;
            EntityHelper.SaveEntityData(db.Session, db.Task, ref id, new Dictionary<string, object> { { "Title", title }, { "CategoryId", category } }, true, db.User, null, false);
            return id;
        }

        private DataTable Rows(string sql, object id)
        {
            return db.Session.ExecuteDataTable(sql, new SqlParam("Id", id));
        }

        [Fact]
        public void W3_GetEntityData_NewEntityData_FormData_DisplayValue()
        {
            // Gives a blank Task with defaults applied: Priority 2, OwnerId from @AccountId,
            // EntityId from the inheritance link.
            var fresh = EntityHelper.NewEntityData(db.Session, db.Task, false, db.User);
            Assert.Equal(2, Convert.ToInt32(fresh["Priority"]));
            Assert.Equal(new List<object> { db.User.User.Id }, fresh["OwnerId"]);
            Assert.Equal(db.Task.Id, fresh["EntityId"]);

            object category = null;
            EntityHelper.SaveEntityData(db.Session, db.Category, ref category, new Dictionary<string, object> { { "Name", "Срочно" } }, true, db.User, null, false);
            var id = NewTask("Отчёт", Convert.ToInt64(category));

            // Read through the base entity Doc, yet the result carries Task's classname and
            // fields, with Category and Owner expanded into dictionaries holding their names.
            var data = EntityHelper.GetEntityData(db.Session, db.Doc, id, true);
            Assert.Equal("Task", data["classname"]);
            Assert.Equal("Отчёт", data["Title"]);
            Assert.Equal("Срочно", ((IDictionary<string, object>)data["Category"])["Name"]);
            Assert.Equal("John Doe", ((IDictionary<string, object>)((List<object>)data["Owner"])[0])["Name"]);
            Assert.Equal("Срочно", EntityHelper.GetDisplayValue(db.Session, db.Task.FindField("CategoryId", false), category));

            // The link row is inserted directly, so GetFormData is checked apart from
            // SaveFormData.
            db.Session.ExecuteNonQuery("INSERT INTO TaskCategory (TaskId, CategoryId) VALUES (@Id, @C)", new SqlParam("Id", id), new SqlParam("C", category));
            var form = EntityHelper.GetFormData(db.Session, db.Form, id);
            Assert.Equal(new List<object> { Convert.ToInt64(category) }, form["Categories"]);
            // A key with no row gives null.
            Assert.Null(EntityHelper.GetEntityData(db.Session, db.Task, -1L, false));
        }

        [Fact]
        public void W4_SaveEntityAndFormData_ChangeLogRolesLinks()
        {
            var asmith = User.Get(db.Session, "asmith").Id;
            object c1 = null, c2 = null;
            EntityHelper.SaveEntityData(db.Session, db.Category, ref c1, new Dictionary<string, object> { { "Name", "Альфа" } }, true, db.User, null, false);
            EntityHelper.SaveEntityData(db.Session, db.Category, ref c2, new Dictionary<string, object> { { "Name", "Бета" } }, true, db.User, null, false);
            object id = null;
            EntityHelper.SaveEntityData(db.Session, db.Task, ref id, new Dictionary<string, object> { { "Title", "План" } }, true, db.User, null, false);
            // The Doc row records Task's entity id, and the Task row the default priority.
            Assert.Equal(db.Task.Id, Rows("SELECT EntityId FROM Doc WHERE DocId = @Id", id).Rows[0][0]);
            Assert.Equal(2, Rows("SELECT Priority FROM Task WHERE TaskId = @Id", id).Rows[0][0]);
            var inserted = Rows("SELECT ElementIdentifier, NewValue, IsNew, UserAccount FROM ChangeLog WHERE DataId = @Id", id).Select();
            // An insert is logged field by field with IsNew set and the acting account name.
            Assert.Contains(inserted, r => (string)r[0] == "Title" && (string)r[1] == "План" && (bool)r[2] && (string)r[3] == "jdoe");

            // One save mixes plain fields, a role (OwnerId as a list of account ids) and the
            // form's multiple editor (Categories).
            var data = new Dictionary<string, object> { { "Title", "План Б" }, { "Priority", 7 }, { "CategoryId", c1 }, { "OwnerId", new List<object> { asmith } }, { "Categories", new List<object> { c1, c2 } } };
            EntityHelper.SaveFormData(db.Session, db.Form, ref id, data, false, db.User, null, false);
            Assert.Equal(asmith, Rows("SELECT AccountId FROM RoleAssignment WHERE DataId = @Id", id).Rows[0][0]);
            Assert.Equal(2, Rows("SELECT * FROM TaskCategory WHERE TaskId = @Id", id).Rows.Count);
            // Rows are keyed by element name; after Skip(1) each array is OldValue, NewValue,
            // OldDisplayValue, NewDisplayValue, ChangeLogId, and the assertions expect null to
            // read as "".
            var log = Rows("SELECT ElementIdentifier, OldValue, NewValue, OldDisplayValue, NewDisplayValue, ChangeLogId FROM ChangeLog WHERE DataId = @Id AND IsNew = 0", id).Select()
                .ToDictionary(r => (string)r[0], r => r.ItemArray.Skip(1).Select(DbUtility.DbToString).ToArray());
            Assert.Equal(new[] { "2", "7", "2", "7" }, log["Priority"].Take(4));
            // CategoryId went from null to c1, shown by its Name.
            Assert.Equal(new[] { "", c1.ToString(), "", "Альфа" }, log["CategoryId"].Take(4));
            // Roles are logged under the role name Owner, with account ids as values and account
            // names as display values.
            Assert.Equal(new[] { db.User.User.Id.ToString(), asmith.ToString(), "John Doe", "Anna Smith" }, log["Owner"].Take(4));
            // The multiple editor logs its ids and its names, each joined with ", ".
            Assert.Equal(new[] { "", c1 + ", " + c2, "", "Альфа, Бета" }, log["Categories"].Take(4));
            // Index 4 is the ChangeLogId; the MLString Title gets one MLChangeLog row per model
            // language, en and ru, each holding the new text.
            var ml = Rows("SELECT Lang, LangValue FROM MLChangeLog WHERE ChangeLogId = @Id ORDER BY Lang", log["Title"][4]).Select();
            Assert.Equal(new[] { "en", "ru" }, ml.Select(r => (string)r[0]));
            Assert.All(ml, r => Assert.Equal("План Б", r[1]));
            Assert.Equal("План Б", EntityHelper.GetEntityData(db.Session, db.Task, id, false)["Title"]);

            // the same values again: nothing to log
            EntityHelper.SaveFormData(db.Session, db.Form, ref id, data, false, db.User, null, false);
            Assert.Equal(log.Count, Rows("SELECT * FROM ChangeLog WHERE DataId = @Id AND IsNew = 0", id).Rows.Count);
        }

        [Fact]
        public void W4_SaveEntityData_FailureRollsBackEveryLevel()
        {
            object id = null;
            // "x" cannot be read as an account id for OwnerId, so the save throws.
            Assert.Throws<FormatException>(() => EntityHelper.SaveEntityData(db.Session, db.Task, ref id, new Dictionary<string, object> { { "Title", "Откат" }, { "OwnerId", "x" } }, true, db.User, null, false));
            // The key was already assigned when the failure struck, yet neither the Doc row nor
            // the Task row remains, and the session leaves its transaction.
            Assert.NotNull(id);
            Assert.Empty(Rows("SELECT * FROM Doc WHERE DocId = @Id", id).Rows);
            Assert.Empty(Rows("SELECT * FROM Task WHERE TaskId = @Id", id).Rows);
            Assert.False(db.Session.IsInTransaction);
        }

        [Fact]
        public void W5_DeleteEntity_RuleChangeLogAllLevels()
        {
            // The deletion rule blocks this title, so the call returns false and the Doc row
            // stays.
            var locked = NewTask("Закрыто");
            Assert.False(EntityHelper.DeleteEntity(db.Session, db.Task, locked, db.User));
            Assert.Equal(1, Rows("SELECT * FROM Doc WHERE DocId = @Id", locked).Rows.Count);

            var id = NewTask("Черновик");
            // A link row with a null category, which Task's DeletionQuery must remove.
            db.Session.ExecuteNonQuery("INSERT INTO TaskCategory (TaskId, CategoryId) VALUES (@Id, NULL)", new SqlParam("Id", id));
            Assert.True(EntityHelper.DeleteEntity(db.Session, db.Task, id, db.User));
            foreach (var table in new[] { "Task", "Doc" })
                Assert.Empty(Rows("SELECT * FROM " + table + " WHERE " + table + "Id = @Id", id).Rows);
            Assert.NotEmpty(Rows("SELECT * FROM EventLog WHERE Source = 'LogDeletion' AND Description = N'Черновик'", null).Rows);
            Assert.Empty(Rows("SELECT * FROM TaskCategory WHERE TaskId = @Id", id).Rows);
            Assert.Empty(Rows("SELECT * FROM RoleAssignment WHERE DataId = @Id", id).Rows);
            // The logged old values include the title and the Owner role's account id.
            var log = Rows("SELECT ElementIdentifier, OldValue FROM ChangeLog WHERE DataId = @Id AND IsDeleted = 1", id).Select();
            Assert.Contains(log, r => (string)r[0] == "Title" && (string)r[1] == "Черновик");
            Assert.Contains(log, r => (string)r[0] == "Owner" && (string)r[1] == db.User.User.Id.ToString());
        }

        [Fact]
        public void W6_DataHandlers_ImmediateCompiledAndDeferredQueued()
        {
            var id = NewTask("Срочное");
            Assert.Equal("2", Rows("SELECT Note FROM Task WHERE TaskId = @Id", id).Rows[0][0]);
            // An update (the flag is false) that changes only Priority, so the immediate handler
            // turns Note into "2 -> 9".
            EntityHelper.SaveEntityData(db.Session, db.Task, ref id, new Dictionary<string, object> { { "Priority", 9 } }, false, db.User, null, false);
            Assert.Equal("2 -> 9", Rows("SELECT Note FROM Task WHERE TaskId = @Id", id).Rows[0][0]);

            var failed = NewTask("сбой");
            // The handler threw for this title, so Note stays null; the record is still saved, and
            // the error goes to EventLog under DataHandlerExecutor.Execute.
            Assert.Equal(DBNull.Value, Rows("SELECT Note FROM Task WHERE TaskId = @Id", failed).Rows[0][0]);
            Assert.NotEmpty(Rows("SELECT * FROM EventLog WHERE Source = 'DataHandlerExecutor.Execute' AND Description LIKE '%сбой%'", null).Rows);

            // Finds the DataHandlerCall rows whose AfterState contains the quoted title.
            Func<string, DataTable> calls = title => Rows("SELECT State FROM DataHandlerCall WHERE AfterState LIKE @Id", "%\"" + title + "\"%");
            // Before the deferred run, the queued LogTitle call has State 1.
            Assert.Equal(1, calls("Срочное").Rows[0][0]);
            db.Session.DAO.InsertDataHandlerCall(Guid.NewGuid(), "{}", "{}"); // a call whose handler was deleted is left to do
            DataHandlerExecutor.ExecuteDefferedHandlers(db.ConnectionString);
            // After the run every call for "Срочное" reaches State 2, while the call for "сбой"
            // stays at 1 because LogTitle threw for it.
            Assert.All(calls("Срочное").Select(), r => Assert.Equal(2, r[0]));
            Assert.Equal(1, calls("сбой").Rows[0][0]);
            Assert.NotEmpty(Rows("SELECT * FROM EventLog WHERE Source = 'LogTitle' AND Description = N'Срочное'", null).Rows);
            // Equal before and after values give no delta.
            Assert.Empty(DataHandlerExecutor.DeltaData(new Dictionary<string, object> { { "Cost", 1.5m } }, new Dictionary<string, object> { { "Cost", 1.5m } }));
        }

        [Fact]
        public void C17_DbLog_EventStatsSpeedtestRows()
        {
            // Each writer stores its level in the Type column; the connection-string overload
            // writes the same way without a session.
            DbLog.WriteError(db.Session, "jdoe", "C17", "error");
            DbLog.WriteWarning(db.Session, "jdoe", "C17", "warning");
            DbLog.WriteDebug(db.Session, "jdoe", "C17", "debug");
            DbLog.WriteInformation(db.Session, "jdoe", "C17", "information");
            DbLog.WriteError(db.ConnectionString, "jdoe", "C17", "by connection string");
            var events = Rows("SELECT Type, Description FROM EventLog WHERE Source = 'C17' AND UserName = 'jdoe'", null).Select();
            Assert.Equal(new[] { "Error:error", "Warning:warning", "Debug:debug", "Information:information", "Error:by connection string" },
                events.Select(r => r[0] + ":" + r[1]));
            // The exception overload takes Source from the exception and its message as
            // Description, and leaves UserName null.
            DbLog.WriteError(db.ConnectionString, new InvalidOperationException("failure") { Source = "C17" });
            Assert.Equal("failure", Rows("SELECT Description FROM EventLog WHERE Source = 'C17' AND UserName IS NULL", null).Rows[0][0]);

            DbLog.WriteStats(db.Session, "jdoe", "/task", "Задача", "127.0.0.1", "page", "open", db.Task.Id, 5);
            var stats = Rows("SELECT Account, PageTitle, EntityId, DataId, Date FROM UserStats", null).Rows[0];
            Assert.Equal(new object[] { "jdoe", "Задача", db.Task.Id, 5 }, stats.ItemArray.Take(4));
            // Date is filled in by the writer.
            Assert.NotEqual(DBNull.Value, stats[4]);

            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            DbLog.WriteSpeedtestInfo(db.Session, new SpeedtestInfo { EntityId = db.Task.Id, StartDateTime = start, FinishDateTime = start.AddSeconds(2), Account = "jdoe", AccountId = 1, Ip = "127.0.0.1", ElementType = "View", ElementName = "Tasks", Value = "2000" });
            var speed = Rows("SELECT EntityId, FinishDateTime, ElementName, Value FROM Speedtest", null).Rows[0];
            // Read back: EntityId, the finish time (start plus 2 s), the element name and the
            // value, all as given.
            Assert.Equal(new object[] { db.Task.Id, start.AddSeconds(2), "Tasks", "2000" }, speed.ItemArray);
        }
    }
}
