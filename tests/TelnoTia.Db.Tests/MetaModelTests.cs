/*
 * Tests that the meta model survives a save and reload, that entity tables follow model changes,
 * and that meta item locks are visible across models. Each test builds a Model on the fixture's
 * session and adds items through AddNew, which stay in memory until Save. Then it checks the
 * stored state in one of two ways: a fresh model from db.LoadModel, or direct SQL through the
 * session. The AddColumn and Key helpers from ModelBuilder are imported statically, and every test
 * writes to the one database the fixture holds.
 */
using System;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using Xunit;
using static TelnoTia.Db.Meta.Model;
using static TelnoTia.Db.Tests.ModelBuilder;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C4, C5, C10: meta model items saved, reloaded and deleted; entity tables that follow the model; meta item locks
    /// </summary>
    public class MetaModelTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// xUnit creates the fixture once and shares it with every test in this class, so rows one
        /// test writes are present for the others.
        /// </summary>
        private readonly DatabaseFixture db;

        public MetaModelTests(DatabaseFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Saves one item of most meta kinds, reloads them into a second model to compare, and then
        /// checks that deleting an entity removes its dependent rows.
        /// </summary>
        [Fact]
        public void C4_SaveReloadDelete_ModelItems()
        {
            var model = new Model(db.Session);
            var customer = model.Entities.AddNew();
            customer.Name = "Customer";
            customer.Title = "Клиент";
            customer.EntityTableName = "Customer";
            customer.EntityIdFieldName = "CustomerId";
            customer.EntityDisplayFieldName = "Name";
            customer.Save();

            var order = model.Entities.AddNew();
            order.Name = "Order";
            order.Title = "Заказ";
            order.EntityTableName = "Order";
            order.EntityIdFieldName = "OrderId";
            order.EntityDisplayFieldName = "Number";
            // Key makes OrderId the EntityId kind, primary key and not nullable; the reload
            // asserts the last two.
            Key(AddColumn(order, "OrderId", "bigint"));
            AddColumn(order, "Amount", "decimal").Default = "0";
            var customerRef = AddColumn(order, "CustomerId", "uniqueidentifier");
            // DataRef holds the Customer object itself; after reload it must resolve to the
            // reloaded Customer instance, not to a copy.
            customerRef.DataRef = customer;
            var role = order.Roles.AddNew();
            role.Name = "Менеджер";
            role.Identifier = "Manager";
            var handler = order.DataHandlers.AddNew();
            handler.Name = "OnOrder";
            handler.Entity = order;
            handler.IsImmediate = true;
            handler.Script = "return;";
            order.Save();
            // The role gets a positive Id from order.Save, so roles are stored together with their
            // entity.
            Assert.True(role.Id > 0);
            // The custom properties are added after the first save, so the second Save has to
            // store items added to an already saved entity; the null value must come back as null.
            order.CustomProperties.Add("Color", 5);
            order.CustomProperties.Add("Note", null);
            order.Save();
            // The association points at the Order column object, and after reload it must be the
            // same instance that order2.Columns holds.
            var association = customer.Associations.AddNew();
            association.Name = "Orders";
            association.Child = order;
            association.ChildField = customerRef;
            customer.Save();

            var checks = model.RuleTypes.AddNew();
            checks.Name = "Checks";
            checks.AllowedTiers = Tier.Server;
            checks.Save();
            // MailRules is never added in this test, so the indexer finds a rule type that the
            // session's model already has.
            var rule = model.RuleTypes["MailRules"].Rules.AddNew();
            rule.Name = "BigOrder";
            rule.Title = "Крупный заказ";
            rule.Script = "SELECT 1";
            var expression = rule.Expressions.AddNew();
            expression.Name = "Amount";
            // The expression links the entity by number rather than by object, so order.Id must
            // already be set by the earlier Save.
            expression.EntityId = order.Id;
            expression.Value = "1000";
            rule.Save();

            var mail = model.MailSettings.AddNew();
            mail.Name = "OrderMail";
            mail.Entity = order;
            mail.Subject = "Новый заказ";
            mail.RolesTo.Add(role);
            mail.Rules.Add(rule);
            mail.Save();
            // Saving the mail settings must not replace the objects they link to.
            Assert.Same(order, mail.Entity);
            Assert.Same(customer, customerRef.DataRef);

            var dataSet = model.DataSets.AddNew();
            dataSet.Name = "Orders";
            dataSet.Query = "SELECT * FROM [Order]";
            dataSet.Save();
            var library = model.JSLibraries.AddNew();
            library.Name = "lib";
            library.Script = "var x = 1;";
            library.Save();

            // LoadModel builds a new model from the database, so each assertion below checks what
            // was stored rather than the in-memory objects.
            var reloaded = db.LoadModel();
            var order2 = reloaded.Entities.Find("Order");
            // Columns come back in the order they were added.
            Assert.Equal(new[] { "OrderId", "Amount", "CustomerId" }, order2.Columns.Select(c => c.Name));
            Assert.Equal("decimal", order2.Columns.Find("Amount").DataTypeName);
            Assert.Equal("0", order2.Columns.Find("Amount").Default);
            Assert.False(order2.Columns.Find("OrderId").IsNullable);
            Assert.Equal(FieldKind.EntityId, order2.Columns.Find("OrderId").Kind);
            Assert.Same(reloaded.Entities.Find("Customer"), order2.Columns.Find("CustomerId").DataRef);
            Assert.Same(order2.Columns.Find("CustomerId"), reloaded.Entities.Find("Customer").Associations.Find("Orders").ChildField);
            var role2 = order2.Roles.Single();
            Assert.Equal(role.Id, role2.Id);
            Assert.Equal("Manager", role2.Identifier);
            Assert.Equal(role.Id, Role.Get(reloaded, reloaded.Session, role.Id).Id);
            var handler2 = order2.DataHandlers.Single();
            Assert.True(handler2.IsImmediate);
            // IsEnabled is never set above, so it is stored as true by default.
            Assert.True(handler2.IsEnabled);
            Assert.Equal("return;", handler2.Script);
            Assert.Equal(5, order2.CustomProperties["Color"].Value);
            Assert.Null(order2.CustomProperties["Note"].Value);
            Assert.Equal(Tier.Server, reloaded.RuleTypes["Checks"].AllowedTiers);
            var rule2 = reloaded.RuleTypes["MailRules"].Rules.Find("BigOrder");
            Assert.Equal("1000", rule2.Expressions.Find("Amount").Value);
            var mail2 = reloaded.MailSettings.Find("OrderMail");
            mail2.Save(); // its role and rule links are kept though its lists were not read before
            Assert.Same(order2, mail2.Entity);
            Assert.Equal(role.Id, mail2.RolesTo.Single().Id);
            Assert.Same(rule2, mail2.Rules.Single());
            Assert.Equal("SELECT * FROM [Order]", reloaded.DataSets["Orders"].Query);
            Assert.Equal("var x = 1;", reloaded.JSLibraries.Find("lib").Script);
            // The delete runs in a second session's transaction that is rolled back, so the
            // library must still load afterwards.
            var other = db.OpenSession();
            other.BeginTransaction();
            library.Delete(other);
            other.Rollback();
            Assert.NotNull(db.LoadModel().JSLibraries.Find("lib"));

            // a view that a page element shows is deleted with that element
            var view = model.Views.AddNew();
            view.Name = "OrderList";
            view.Save();
            var start = model.Pages.AddNew();
            start.Name = "Start";
            // The first element shows the view; the second has only a name and a picklist field.
            start.Elements.AddNew().View = view;
            start.Elements.AddNew().Name = "Footer";
            // Last() is the Footer element added on the line above.
            start.Elements.Last().PicklistNameField = "Name";
            start.Save();
            // Deleting the view removes only the element that shows it; Footer and its
            // PicklistNameField must remain.
            view.Delete();
            Assert.Equal(new[] { "Footer" }, db.LoadModel().Pages.Find("Start").Elements.Select(e => e.Name));
            Assert.Equal("Name", db.LoadModel().Pages.Find("Start").Elements.Single().PicklistNameField);

            // a form without an entity is deleted
            var blank = model.Forms.AddNew();
            blank.Name = "Blank";
            blank.Save();
            blank.Delete();
            Assert.Null(db.LoadModel().Forms.Find("Blank"));

            // Two unsaved roles with nothing set must still compare unequal, so that marking one
            // deleted leaves the other in the list.
            var unsaved = order.Roles.AddNew();
            var dropped = order.Roles.AddNew();
            Assert.NotEqual(unsaved, dropped);
            dropped.MarkDeleted();
            // Once dropped is marked deleted, it no longer appears in the list, so unsaved is the
            // last role again.
            Assert.Same(unsaved, order.Roles.Last());
            order.Delete(); // the unsaved role goes with it
            var after = db.LoadModel();
            Assert.Null(after.Entities.Find("Order"));
            // The deletion cascades to the entity's fields, its role (the only one saved in this
            // test), the mail role links, its custom properties and the mail settings tied to it.
            // The BigOrder rule itself is kept, but its expression that named the order is
            // removed.
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM MetaField WHERE EntityId = @Id", new SqlParam("Id", order.Id)));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM [Role]"));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM MailSettingsRole"));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM MetaCustomProperty"));
            Assert.Null(after.MailSettings.Find("OrderMail"));
            Assert.Empty(after.RuleTypes["MailRules"].Rules.Find("BigOrder").Expressions);
        }

        /// <summary>
        /// Creates, changes and syncs real tables from entities, reverse-builds entities from
        /// existing tables, and queries a derived entity.
        /// </summary>
        [Fact]
        public void C5_EntityTablesFollowTheModel()
        {
            var model = new Model(db.Session);
            var party = model.Entities.AddNew();
            party.Name = party.EntityTableName = "Party";
            party.EntityIdFieldName = "PartyId";
            Key(AddColumn(party, "PartyId", "bigint"));
            AddColumn(party, "Name", "nvarchar");
            // Before any table exists, the pending changes hold a single Add, which UpdateTable
            // applies to create the Party table.
            Assert.Equal(Entity.ChangeType.Add, party.Changes.Single().Type);
            party.UpdateTable(party.Changes);
            party.Save();

            var person = model.Entities.AddNew();
            person.Name = person.EntityTableName = "Person";
            // Person gets Party as its base. Its PartyId key is given explicitly in the insert
            // below, and the table is given a foreign key to Party.
            person.Base = party;
            Key(AddColumn(person, "PartyId", "bigint"));
            // The Default text becomes the column default, so the insert that omits Rank reads
            // back 1.
            AddColumn(person, "Rank", "int").Default = "1";
            AddColumn(person, "Company", "bigint").DataRef = party;
            AddColumn(person, "Note", "nvarchar").Default = "''";
            person.CreateTable();
            person.Save();
            // The Party row is inserted first, so that Person's PartyId 1 and Company 1 both have
            // a row to refer to.
            db.Session.ExecuteNonQuery("INSERT INTO [Party] (Name) VALUES ('Acme'); INSERT INTO [Person] (PartyId, Company) VALUES (1, 1)");
            Assert.Equal(1, (int)db.Session.ExecuteScalar("SELECT Rank FROM [Person]"));
            Assert.Equal("Party", db.Session.GetColumnsInfo("Person")["PartyId"].ReferenceTableName);

            person.EntityTableName = "Employee";
            person.Columns.Find("Rank").Name = "Grade";
            AddColumn(person, "Hired", "datetime");
            Assert.Equal("Party", db.Session.GetColumnsInfo("Person")["Company"].ReferenceTableName);
            person.Columns.Find("Company").MarkDeleted(); // its foreign key is dropped first (SQL Server refuses to drop a column a constraint uses)
            person.Columns.Find("Note").MarkDeleted();
            var changes = person.Changes;
            // The five changes are the table rename, the Rank-to-Grade rename, adding Hired, and
            // dropping Company and Note.
            Assert.Equal(5, changes.Count);
            person.UpdateTable(changes);
            person.Save();
            // The rename moves the data rather than recreating it: the old row survives in
            // Employee, keeps its Rank value under Grade, and has null in the new Hired column.
            Assert.False(DbUtility.TableExists(db.Session, "dbo", "Person"));
            var row = db.Session.ExecuteDataTable("SELECT * FROM [Employee]").Rows[0];
            Assert.Equal(1, (int)row["Grade"]);
            Assert.Equal(DBNull.Value, row["Hired"]);
            Assert.False(row.Table.Columns.Contains("Company") || row.Table.Columns.Contains("Note"));

            AddColumn(person, "Level", "int");
            AddColumn(person, "Code", "nvarchar").Length = 20;
            // The sync list compares model columns with the table. An entry whose DbInfo is null
            // is a column the table lacks, here Level and Code in the order they were added.
            var sync = person.GetColumnSyncList();
            Assert.Equal(new[] { "Level", "Code" }, sync.Where(s => s.DbInfo == null).Select(s => s.ColumnName));
            person.Sync(sync);
            person.Save();
            Assert.True(db.Session.GetColumnsInfo("Employee").Contains("Level"));
            // After Sync, Code matches the database, so the column was created with Length 20.
            Assert.True(person.GetColumnSyncList().Single(s => s.ColumnName == "Code").AreEquals);

            // The table is made with plain SQL, and Reverse then reads its columns into the new
            // entity.
            db.Session.ExecuteNonQuery("CREATE TABLE [Legacy] ([LegacyId] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY, [Title] nvarchar(100) NULL, [PartyId] bigint NULL REFERENCES [Party], [Memo] varchar(max) NULL)");
            var legacy = model.Entities.AddNew();
            legacy.Name = legacy.EntityTableName = "Legacy";
            legacy.Reverse(false, false);
            legacy.Save();

            var reloaded = db.LoadModel();
            var legacy2 = reloaded.Entities.Find("Legacy");
            // From the reverse-built table, the identity key becomes the id field, Title becomes
            // the display field, the foreign key becomes a DataRef to Party, and the nvarchar
            // length is kept. varchar(max) is reported as varchar(MAX) by both the model and
            // GetColumnsInfo.
            Assert.Equal("LegacyId", legacy2.EntityIdFieldName);
            Assert.Equal("Title", legacy2.EntityDisplayFieldName);
            Assert.Same(reloaded.Entities.Find("Party"), legacy2.Columns.Find("PartyId").DataRef);
            Assert.Equal(100, legacy2.Columns.Find("Title").Length);
            Assert.Equal("varchar(MAX)", legacy2.Columns.Find("Memo").SqlTypeName);
            Assert.Equal("varchar(MAX)", db.Session.GetColumnsInfo("Legacy")["Memo"].SqlTypeName);
            var person2 = reloaded.Entities.Find("Person");
            Assert.Equal("Employee", person2.EntityTableName);
            // Column order after the earlier rename, drops and two syncs.
            Assert.Equal(new[] { "PartyId", "Grade", "Hired", "Level", "Code" }, person2.Columns.Select(c => c.Name));

            // With a two-column primary key, Reverse picks no single id column: EntityIdFieldName
            // stays empty and no column gets the EntityId kind.
            db.Session.ExecuteNonQuery("CREATE TABLE [PartyLink] ([PartyId] bigint NOT NULL, [LinkedId] bigint NOT NULL, PRIMARY KEY ([PartyId], [LinkedId]))");
            var link = model.Entities.AddNew();
            link.Name = link.EntityTableName = "PartyLink";
            link.Reverse(false, false);
            Assert.Equal("", link.EntityIdFieldName);
            Assert.DoesNotContain(link.Columns, c => c.Kind == FieldKind.EntityId);

            foreach (var column in party.Columns) // Member : Party, where Party shows no column of its own
                column.IsVisible = false;
            // The display query of a derived entity must still return its own Nick column when the
            // base contributes no visible column.
            var member = model.Entities.AddNew();
            member.Name = member.EntityTableName = "Member";
            member.Base = party;
            member.EntityIdFieldName = "PartyId";
            Key(AddColumn(member, "PartyId", "bigint"));
            AddColumn(member, "Nick", "nvarchar");
            member.CreateTable();
            // PartyId 1 is the Acme party inserted earlier.
            db.Session.ExecuteNonQuery("INSERT INTO [Member] (PartyId, Nick) VALUES (1, 'ace')");
            Assert.Equal("ace", db.Session.ExecuteDataTable(member.BuildDisplayQuery()).Rows[0]["Nick"]);
        }

        /// <summary>
        /// Locks one library item from two models and checks what each model sees.
        /// </summary>
        [Fact]
        public void C10_MetaItemLocks_SeenByAnotherModel()
        {
            var model = new Model(db.Session);
            var item = model.JSLibraries.AddNew();
            item.Name = "locked";
            item.Save();
            // The second model is loaded separately from the fixture, so it acts as another
            // session's view of the same item.
            var other = db.LoadModel();

            // A model does not report its own lock: GetMetaItemLock returns only other sessions'
            // lock comments, so model sees nothing and other sees model's SessionLockComment.
            model.LockMetaItem(item);
            Assert.Empty(model.GetMetaItemLock(item));
            Assert.Equal(new[] { model.SessionLockComment }, other.GetMetaItemLock(item));

            model.UnlockMetaItem(item);
            Assert.Empty(other.GetMetaItemLock(item));

            // Both models can hold a lock on the same item. UnlockAllSessionItems removes only the
            // calling model's locks, so other's lock is still there and model now sees its
            // comment.
            model.LockMetaItem(item);
            other.LockMetaItem(item);
            model.UnlockAllSessionItems();
            Assert.Empty(other.GetMetaItemLock(item));
            Assert.Equal(new[] { other.SessionLockComment }, model.GetMetaItemLock(item));
        }
    }
}
