/*
 * Builds one model and database that ModelFixture shares with every test in the class, then checks
 * picklists, auto views and forms, form handlers and rules against it. The fixture designs Dept,
 * Party and Person and saves them. It then reopens the session and reloads the model so that the
 * tables are created from the stored definitions, inserts sample rows and a web user, and
 * initializes the model's languages. The tests change this shared state: C8 sets person 1's status
 * to B, and C6 rewrites the Status picklist and ParentId's view. Results that must reflect stored
 * state are read from a model reloaded with LoadModel. Each test instance has its own context
 * dictionary that supplies parameters such as PartyId and UserLang.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Scripting;
using Xunit;
using static TelnoTia.Db.Meta.Model;
using static TelnoTia.Db.Tests.ModelBuilder;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C6..C9 on a small model: Dept (a tree), Party (MLString title, entity element) and Person : Party
    /// with a picklist Status, a Dept reference, a Mentor reference to Person and a Manager role
    /// </summary>
    public class ViewFormRuleTests : InRussianCulture, IClassFixture<ViewFormRuleTests.ModelFixture>
    {
        public class ModelFixture : DatabaseFixture
        {
            /// <summary>
            /// The model loaded after the session was reopened; the tables are created from it, and
            /// Dept and Person read from it.
            /// </summary>
            public Model Model;

            public ModelFixture()
            {
                var model = new Model(Session);
                // ParentId starts with a View picklist source; C6 later points it at a saved Dept
                // view.
                var dept = AddDesignerEntity(model, "Dept");
                AddDisplayColumn(dept, "Name", "nvarchar");
                AddDesignerColumn(dept, "ParentId", "bigint").PicklistSource = PicklistSource.View;
                dept.Save();
                var party = AddDesignerEntity(model, "Party");
                AddDisplayColumn(party, "Title", "MLString");
                // Party is marked as an entity element, and its EntityId rows hold the Person
                // entity's id, which C7 shows as the Entity column.
                party.IsEntityElement = true;
                AddDesignerColumn(party, "EntityId", "uniqueidentifier");
                party.Save();
                // Person derives from Party: the inserts below share the PartyId key with the
                // Party rows.
                var person = AddDesignerEntity(model, "Person", party);
                var status = AddDesignerColumn(person, "Status", "nvarchar", "Основное");
                status.PicklistSource = PicklistSource.Items;
                // Each Position is the list's count after AddNew, so the items keep the order B,
                // A, X that C6 reads back.
                foreach (var v in new[] { "B:Заблокирован", "A:Активен", "X:Удалить" })
                {
                    var item = status.Picklist.AddNew();
                    // Splitting on ':' gives the stored value and the shown name, e.g. "A:Активен"
                    // gives value A and name Активен.
                    item.Value = v.Split(':')[0];
                    item.Name = v.Split(':')[1];
                    item.Position = status.Picklist.Count;
                }
                var deptId = AddDesignerColumn(person, "DeptId", "bigint", "Основное");
                deptId.DataRef = dept;
                deptId.PicklistSource = PicklistSource.Query;
                // ParentId AS ParentKey supplies each row's parent; C6 expects the result in tree
                // order, indented by depth.
                deptId.PicklistQuery = "SELECT DeptId, Name, ParentId AS ParentKey FROM Dept ORDER BY DeptId";
                // A self-reference: a person's mentor is another person.
                AddDesignerColumn(person, "MentorId", "bigint").DataRef = person;
                // A Manager role that allows users; C6 and C8 find it on forms as an Account
                // input.
                var role = person.Roles.AddNew();
                role.Identifier = "Manager";
                role.Name = "Менеджер";
                role.AllowUsers = true;
                person.Save();

                // Reopening and building a fresh Model makes the tables come from the saved
                // definitions rather than from the objects built above.
                Session.Close();
                Session.Open();
                Model = new Model(Session);
                foreach (var name in new[] { "Dept", "Party", "Person" })
                    Model.Entities.Find(name).CreateTable();
                // The Dept ids 1-4 follow the insert order: Продажи and Склад are under Компания,
                // Розница is under Продажи. The Party titles hold ru and en values, both parties
                // are Person rows, and person 2 has mentor 1.
                Session.ExecuteNonQuery(@"INSERT INTO Dept (Name, ParentId) VALUES (N'Компания', NULL), (N'Продажи', 1), (N'Склад', 1), (N'Розница', 2);
INSERT INTO Party (Title, EntityId) VALUES (MLString::SetNewValue(MLString::SetNewValue(NULL, 'ru', N'Иванов'), 'en', N'Ivanov'), @EntityId),
  (MLString::SetNewValue(MLString::SetNewValue(NULL, 'ru', N'Петров'), 'en', N'Petrov'), @EntityId);
INSERT INTO Person (PartyId, Status, DeptId, MentorId) VALUES (1, 'A', 2, NULL), (2, 'B', 3, 1)", new SqlParam("EntityId", Model.Entities.Find("Person").Id));
                // A web user whose full name C6 finds among the Manager role's accounts.
                Session.CreateWebUser("jdoe", "jdoe@example.test", "John", "Doe");
                // Saved before Init, which replaces Translations, and restored after it.
                var translations = MultiLanguageUtils.Translations;
                MultiLanguageUtils.Init(null, Session); // the model's languages; the process-wide translations are left as they were
                MultiLanguageUtils.Translations = translations;
            }

            /// <summary>
            /// Looked up on each access, so they follow the fixture's current Model.
            /// </summary>
            public Entity Dept { get { return Model.Entities.Find("Dept"); } }
            public Entity Person { get { return Model.Entities.Find("Person"); } }
        }

        private readonly ModelFixture db;
        /// <summary>
        /// Parameters for picklists, views and rules; xUnit makes a new instance per test, so
        /// values set in one test do not reach another.
        /// </summary>
        private readonly Dictionary<string, object> context = new Dictionary<string, object>();

        public ViewFormRuleTests(ModelFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void C6_Picklists_EditItemsSavedWithOwner()
        {
            var status = db.Person.Columns.Find("Status");
            // The items come in the order B, A, X, with Key as the value and DisplayText as the
            // name, and each keeps its source Row.
            var items = status.GetPicklist(db.Session, db.Person, context);
            Assert.Equal(new[] { "B:Заблокирован", "A:Активен", "X:Удалить" }, items.Select(t => t.Key + ":" + t.DisplayText));
            Assert.Equal("Активен", items[1].Row["Name"]);

            // The edits go through the owning entity and are written by Person.Save: X is marked
            // deleted, A moves to position 0, and N is appended at 9.
            status.Picklist.First(v => v.Value == "X").MarkDeleted();
            status.Picklist.First(v => v.Value == "A").Position = 0;
            var added = status.Picklist.AddNew();
            added.Value = "N";
            added.Name = "Новый";
            added.Position = 9;
            db.Person.Save();

            var reloaded = db.LoadModel().Entities.Find("Person").Columns.Find("Status").Picklist;
            // After reloading, the order by Position is A (0), B (1), N (9), and X is gone.
            Assert.Equal(new[] { "A", "B", "N" }, reloaded.Select(v => v.Value));
        }

        [Fact]
        public void C6_PicklistSources_QueryTreeViewEntityReferenceAndAccounts()
        {
            // The indentation added once per tree level.
            var shift = "&nbsp;&nbsp;&#0183;&nbsp;&nbsp; ";
            var tree = db.Person.Columns.Find("DeptId").GetPicklist(db.Session, db.Person, context);
            // Depth-first order: Розница (4), the child of Продажи, comes before Склад (3),
            // although the query returns ids 1, 2, 3, 4.
            Assert.Equal(new[] { "1:Компания", "2:" + shift + "Продажи", "4:" + shift + shift + "Розница", "3:" + shift + "Склад" },
                tree.Select(t => t.Key + ":" + t.DisplayText));

            // The reference picklist lists each person's Title, inherited from Party; the titles
            // come back in Russian.
            var mentors = db.Person.Columns.Find("MentorId").GetPicklist(db.Session, db.Person, context);
            Assert.Equal(new[] { "1:Иванов", "2:Петров" }, mentors.Select(t => t.Key + ":" + t.DisplayText));
            Assert.Equal("Петров", db.Person.GetDisplayValue(db.Session, 2L));
            // With a Form as owner and empty parameters, the query still yields all 4 departments.
            Assert.Equal(4, db.Person.Columns.Find("DeptId").GetPicklist(db.Session, new Form(db.Model), new Dictionary<string, object>()).Count);

            // ParentId's picklist now points at a saved auto view of Dept; read back through a
            // reloaded model, its data source lists the departments in id order.
            var deptView = db.Dept.CreateAutoView();
            deptView.Save();
            var parent = db.Dept.Columns.Find("ParentId");
            parent.PicklistViewId = deptView.Id;
            parent.Save();
            var parents = db.LoadModel().Entities.Find("Dept").Columns.Find("ParentId").GetDataSource(db.Session, context);
            Assert.Equal(new[] { "Компания", "Продажи", "Склад", "Розница" }, parents.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));

            // The Manager role element is found by a recursive search; its data source lists web
            // users, including the fixture's user.
            var manager = db.Person.CreateAutoForm(false).Elements.Find("Manager", true);
            Assert.Equal(InputType.Account, manager.InputType);
            Assert.Contains("John Doe", manager.GetDataSource(db.Session, context).Rows.Cast<DataRow>().Select(r => (string)r["Name"]));

            // With no source set, GetDataSource returns null and GetPicklist an empty list, not an
            // exception.
            parent.PicklistSource = PicklistSource.None;
            Assert.Null(parent.GetDataSource(db.Session, context));
            Assert.Empty(parent.GetPicklist(db.Session, db.Dept, context));
        }

        [Fact]
        public void C7_AutoView_SelectWithAncestorsReferencesPicklistAndLanguage()
        {
            var view = db.Person.CreateAutoView();
            var filter = view.Filters.AddNew();
            filter.Name = "Active";
            view.Save();

            var reloaded = db.LoadModel().Views.Find(view.Name);
            // Columns: the key, Status, StatusName from the picklist, DeptName and MentorTitle
            // through references, Title inherited from Party, and Entity, which is also the only
            // group.
            Assert.Equal(new[] { "PartyId", "Status", "StatusName", "DeptName", "MentorTitle", "Title", "Entity" }, reloaded.Columns.Select(c => c.Name));
            Assert.Equal(new[] { "Entity" }, reloaded.Groups.Select(g => g.Name));
            Assert.Equal(new[] { "Active" }, reloaded.Filters.Select(f => f.Name));

            // UserLang picks the MLString language: with en, Title and MentorTitle are English,
            // while the picklist name and the Dept name stay as stored.
            context["UserLang"] = "en";
            var row = reloaded.Select(db.Session, context).Rows.Cast<DataRow>().Single(r => (long)r["PartyId"] == 2);
            Assert.Equal(new object[] { "B", "Заблокирован", "Склад", "Ivanov", "Petrov", "Person" },
                new[] { "Status", "StatusName", "DeptName", "MentorTitle", "Title", "Entity" }.Select(c => row[c]));
            // The stored Title is an MLString string; asking for en with ru as fallback gives the
            // English value.
            Assert.Equal("Petrov", new MLString((string)db.Session.ExecuteScalar("SELECT Title FROM Party WHERE PartyId = 2")).GetLangOrDefaultLang("en", "ru"));
            context["UserLang"] = "ru";
            // Switching to ru gives the Russian title for the same row.
            Assert.Equal("Петров", reloaded.Select(db.Session, context).Rows.Cast<DataRow>().Single(r => (long)r["PartyId"] == 2)["Title"]);
        }

        [Fact]
        public void C7_ViewDelete_RemovesFormElementsShowingIt()
        {
            // The form has one element showing the view and one plain element; deleting the view
            // must drop the first and keep Footer.
            var view = db.Dept.CreateAutoView();
            view.Save();
            var form = db.Model.Forms.AddNew();
            form.Name = "DeptList";
            form.Entity = db.Dept;
            form.Elements.AddNew().View = view;
            form.Elements.AddNew().Name = "Footer";
            form.Save();

            view.Delete();

            Assert.Null(db.LoadModel().Views.Find(view.Name));
            Assert.Equal(new[] { "Footer" }, db.LoadModel().Forms.Find("DeptList").Elements.Select(e => e.Name));
        }

        [Fact]
        public void C8_AutoForm_SaveLoadBindHandlersAndExecute()
        {
            // The rule, handler and action are built in memory on an auto form: IsActive counts
            // active persons, and when it is true the action runs the UPDATE at the Database tier.
            var model = db.Model;
            var form = db.Person.CreateAutoForm(false);
            var status = form.Elements.Find("Status", true);
            var rule = model.RuleTypes["FormsRules"].Rules.AddNew();
            rule.Name = "IsActive";
            rule.Script = "SELECT COUNT(*) FROM Person WHERE PartyId = @PartyId AND Status = 'A'";
            var handler = form.Handlers.AddNew();
            handler.Name = "Block";
            handler.Rule = rule;
            var action = handler.Actions.AddNew();
            action.Element = status;
            action.TrueAction = FormHandlerAction.FormAction.Script;
            action.TrueTier = Tier.Database;
            action.TrueScript = "UPDATE Person SET Status = 'B' WHERE PartyId = @PartyId";
            // Change is bound on Status, and save is bound and then re-parented to MentorId;
            // form.Events stays empty because neither binding is on the form itself.
            handler.Bind("change", status);
            handler.Bind("save").Parent = form.Elements.Find("MentorId", true);
            Assert.Empty(form.Events);
            form.Save();
            // After Save, the change binding sits on the Status element and refers to the same
            // handler object.
            Assert.Same(handler, status.Events.Single().Handler);
            form.Events.AddNew().Event = "open"; // no handler yet
            // The open event has no handler, so the handler still has only its 2 bindings.
            Assert.Equal(2, handler.GetBindings().Count);

            var loaded = db.LoadModel().Forms.Find(form.Name);
            Assert.Equal(new[] { "tabs" }, loaded.Elements.Select(e => e.Name));
            var tabs = loaded.Elements[0];
            // Under the single tabs root: tab1, tab2 and the Party and Person columns, with
            // PartyId appearing twice.
            Assert.Equal(new[] { "EntityId", "MentorId", "PartyId", "PartyId", "tab1", "tab2", "Title" }, tabs.Elements.Select(e => e.Name).OrderBy(n => n));
            // tab1 holds the two columns created with the Основное argument, in design order and
            // both as combo boxes; tab2 starts with the Manager account.
            Assert.Equal(new[] { "Status", "DeptId" }, tabs.Elements.Find("tab1", false).Elements.Select(e => e.Name));
            Assert.Equal(new[] { "ComboBox", "ComboBox" }, tabs.Elements.Find("tab1", false).Elements.Select(e => e.InputType.ToString()));
            Assert.Equal(InputType.Account, tabs.Elements.Find("tab2", false).Elements[0].InputType);
            Assert.Equal("change", loaded.Elements.Find("Status", true).Events.Single().Event);
            Assert.Equal("save", loaded.Elements.Find("MentorId", true).Events.Single().Event);
            var loadedAction = loaded.Handlers.Single().Actions.Single();
            Assert.Equal("Status", loadedAction.Element.Name);

            // Person 1 has status A, so the rule counts 1, Check returns true, and the true action
            // sets the status to B.
            context["PartyId"] = 1L;
            loadedAction.Execute(loaded.Handlers.Single().Rule.Check(loaded.Session, context), context);
            Assert.Equal("B", db.Session.ExecuteScalar("SELECT Status FROM Person WHERE PartyId = 1"));

            var session = loaded.Session;
            var count = session.GetFormElementsByParent(tabs).Rows.Count;
            // The element count under tabs is the same with the second argument true, and
            // ClearForm on the loaded form leaves it unchanged.
            Assert.Equal(count, session.GetFormElementsByParent(tabs, true).Rows.Count);
            session.ClearForm(loaded.Id);
            Assert.Equal(count, session.GetFormElementsByParent(tabs).Rows.Count);
        }

        [Fact]
        public void C8_AutoViewForm_LayoutTree()
        {
            // With true, CreateAutoForm builds the view form: a row container holding header, main
            // and sidebar, with tabs in main whose elements bind to display fields (the picklist
            // name, the referenced Dept's Name and the Manager's Name).
            var form = db.Person.CreateAutoForm(true);
            Assert.Equal("PersonViewForm", form.Name);
            Assert.Equal(new[] { "header", "main", "sidebar" }, form.Elements[0].Elements.Select(e => e.Name));
            Assert.Equal("row", form.Elements[0].Attributes.Attr["class"]);
            var main = form.Elements.Find("main", true).Elements.Single();
            Assert.Equal("tabs", main.Name);
            Assert.Equal("StatusName", main.Elements.Find("Status", true).FieldName);
            Assert.Equal("Dept.Name", main.Elements.Find("DeptId", true).FieldName);
            Assert.Equal("Manager.Name", main.Elements.Find("Manager", true).FieldName);
        }

        [Fact]
        public void C9_Rules_CheckAndConditionTree()
        {
            // An unsaved rule still checks against the database: person 2 has status B, so the
            // count is 1 and Check is true, while X gives 0 and false.
            var rule = db.Model.RuleTypes.Find("ViewsRules").Rules.AddNew();
            rule.Name = "HasStatus";
            rule.Script = "SELECT COUNT(*) FROM Person WHERE PartyId = @PartyId AND Status = @Status";
            context["PartyId"] = 2L;
            context["Status"] = "B";
            Assert.True(rule.Check(db.Session, context));
            context["Status"] = "X";
            Assert.False(rule.Check(db.Session, context));

            // Root OR over Status = A, a nested group with Title not empty, and MentorId.Status
            // empty; the tree is serialized into the rule and saved.
            var condition = rule.CreateCondition(db.Person);
            condition.Root.Operator = ConditionGroup.LogicalOperator.Or;
            condition.Root.Items.Add(new ConditionByItem { PropertyName = "Status", Comparison = Condition.Comparison.Equal, Value = "A" });
            var group = new ConditionGroup();
            group.Items.Add(new ConditionByItem { PropertyName = "Title", Comparison = Condition.Comparison.IsNotEmpty });
            condition.Root.Items.Add(group);
            condition.Root.Items.Add(new ConditionByItem { PropertyName = "MentorId.Status", Comparison = Condition.Comparison.IsEmpty });
            rule.ConditionXml = condition.Serialized;
            rule.Save();

            // After reloading, each item resolves to a column object of the new model: Title to
            // Party's column although the condition is on Person, and MentorId.Status to Person's
            // Status.
            var model = db.LoadModel();
            var person = model.Entities.Find("Person");
            var loaded = model.RuleTypes.Find("ViewsRules").Rules.Find("HasStatus").CreateCondition(person);
            Assert.Equal(ConditionGroup.LogicalOperator.Or, loaded.Root.Operator);
            var status = (ConditionByItem)loaded.Root.Items[0];
            Assert.Equal(new object[] { Condition.Comparison.Equal, "A", person.Columns.Find("Status") }, new object[] { status.Comparison, status.Value, status.Item });
            var title = (ConditionByItem)((ConditionGroup)loaded.Root.Items[1]).Items.Single();
            Assert.Same(model.Entities.Find("Party").Columns.Find("Title"), title.Item);
            Assert.Same(person.Columns.Find("Status"), ((ConditionByItem)loaded.Root.Items[2]).Item); // a path through a reference
        }
    }
}
