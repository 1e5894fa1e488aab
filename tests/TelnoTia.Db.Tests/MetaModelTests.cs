using System;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Meta;
using Xunit;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// C4, C5, C10: meta model items saved, reloaded and deleted; entity tables that follow the model; meta item locks
    /// </summary>
    public class MetaModelTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture db;

        public MetaModelTests(DatabaseFixture db)
        {
            this.db = db;
        }

        private Model FreshModel()
        {
            var session = new DbSession(db.ConnectionString);
            session.Open();
            return new Model(session);
        }

        private static Column AddColumn(Entity entity, string name, string type, bool primaryKey = false)
        {
            var column = entity.Columns.AddNew();
            column.Name = name;
            column.DataTypeName = type;
            column.IsPrimaryKey = primaryKey;
            column.IsNullable = !primaryKey;
            if (primaryKey)
                column.Kind = FieldKind.EntityId;
            return column;
        }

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
            AddColumn(order, "OrderId", "bigint", true);
            AddColumn(order, "Amount", "decimal").Default = "0";
            var customerRef = AddColumn(order, "CustomerId", "uniqueidentifier");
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
            Assert.True(role.Id > 0);
            order.CustomProperties.Add("Color", 5);
            order.Save();
            var association = customer.Associations.AddNew();
            association.Name = "Orders";
            association.Child = order;
            association.ChildField = customerRef;
            customer.Save();

            var rule = model.RuleTypes["MailRules"].Rules.AddNew();
            rule.Name = "BigOrder";
            rule.Title = "Крупный заказ";
            rule.Script = "SELECT 1";
            var expression = rule.Expressions.AddNew();
            expression.Name = "Amount";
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

            var reloaded = FreshModel();
            var order2 = reloaded.Entities.Find("Order");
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
            Assert.True(handler2.IsEnabled);
            Assert.Equal("return;", handler2.Script);
            Assert.Equal(5, order2.CustomProperties["Color"].Value);
            var rule2 = reloaded.RuleTypes["MailRules"].Rules.Find("BigOrder");
            Assert.Equal("1000", rule2.Expressions.Find("Amount").Value);
            var mail2 = reloaded.MailSettings.Find("OrderMail");
            Assert.Same(order2, mail2.Entity);
            Assert.Equal(role.Id, mail2.RolesTo.Single().Id);
            Assert.Same(rule2, mail2.Rules.Single());
            Assert.Equal("SELECT * FROM [Order]", reloaded.DataSets["Orders"].Query);
            Assert.Equal("var x = 1;", reloaded.JSLibraries.Find("lib").Script);

            order.Delete();
            var after = FreshModel();
            Assert.Null(after.Entities.Find("Order"));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM MetaField WHERE EntityId = @Id", new SqlParam("Id", order.Id)));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM [Role]"));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM MailSettingsRole"));
            Assert.Equal(0, (int)after.Session.ExecuteScalar("SELECT COUNT(*) FROM MetaCustomProperty"));
            Assert.Null(after.MailSettings.Find("OrderMail"));
            Assert.Empty(after.RuleTypes["MailRules"].Rules.Find("BigOrder").Expressions);
        }

        [Fact]
        public void C10_MetaItemLocks_SeenByAnotherModel()
        {
            var model = new Model(db.Session);
            var item = model.JSLibraries.AddNew();
            item.Name = "locked";
            item.Save();
            var other = FreshModel();

            model.LockMetaItem(item);
            Assert.Empty(model.GetMetaItemLock(item));
            Assert.Equal(new[] { model.SessionLockComment }, other.GetMetaItemLock(item));

            model.UnlockMetaItem(item);
            Assert.Empty(other.GetMetaItemLock(item));

            model.LockMetaItem(item);
            other.LockMetaItem(item);
            model.UnlockAllSessionItems();
            Assert.Empty(other.GetMetaItemLock(item));
            Assert.Equal(new[] { other.SessionLockComment }, model.GetMetaItemLock(item));
        }
    }
}
