// The README's example: creates the real classes of TelnoTia.Db and TelnoTia.Db.Web and runs the main flow against
// the SQL Server stand-in and the SMTP server that the README starts, printing what each step returns.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TelnoTia.Db;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The connection string comes from the first command-line argument when there is one,
            // otherwise from the PRIZConnectionString entry of the application configuration; only
            // its catalog is replaced below.
            var builder = new SqlConnectionStringBuilder(args.Length > 0 ? args[0] : ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString);
            // A timestamp to the second gives each run a new database name, 'Example' followed by
            // fourteen digits; two runs within the same second would get the same name.
            builder.InitialCatalog = "Example" + DateTime.Now.ToString("yyyyMMddHHmmss");
            new DbSession(builder.ConnectionString).CreateDatabase(DbSession.DbFeatures.All);
            Console.WriteLine("Database " + builder.InitialCatalog + " created with all features");

            // The database is created first, through a session of its own; this session, opened
            // afterwards, serves the users and the web side of the flow.
            var session = new DbSession(builder.ConnectionString);
            session.Open();
            MultiLanguageUtils.Init(null, session);
            session.CreateWebUser("demo", "demo@example.test", "Demo", "User");
            session.CreateWebUser("boss", "boss@example.test", "Big", "Boss");
            var user = User.Get(session, "demo");
            Console.WriteLine("User " + user.Account + " (" + user.FullName + "), boss " + User.Get(session, "boss").EMail);

            // the business model, defined in a designer session of its own
            var designer = new DbSession(builder.ConnectionString);
            designer.Open();
            var model = new Model(designer);
            Console.WriteLine("Model loaded: storage version " + model.Version + ", " + model.DataTypes.Count + " data types");
            var ticket = model.Entities.AddNew();
            ticket.Name = ticket.EntityTableName = "Ticket";
            ticket.Title = "Заявка";
            ticket.EntityIdFieldName = "TicketId";
            ticket.EntityDisplayFieldName = "Subject";
            // Each entry is "name:type"; "Priority:int", for instance, gives a column named and
            // titled Priority with data type int.
            foreach (var column in new[] { "TicketId:bigint", "Subject:nvarchar", "Priority:int" })
            {
                var c = ticket.Columns.AddNew();
                c.Name = c.Title = column.Split(':')[0];
                c.DataTypeName = column.Split(':')[1];
            }
            // The key column is set up before the entity is saved and its table is created, so
            // both see TicketId as a non-nullable primary key of kind EntityId.
            var key = ticket.Columns.Find("TicketId");
            key.IsPrimaryKey = true;
            key.Kind = FieldKind.EntityId;
            key.IsNullable = false;
            var watcher = ticket.Roles.AddNew();
            watcher.Name = watcher.Identifier = "Watcher";
            ticket.Save();
            ticket.CreateTable();
            // The auto view and the auto form are built from the saved entity, and each one is
            // saved separately.
            var view = ticket.CreateAutoView();
            view.Save();
            var form = ticket.CreateAutoForm(false);
            form.Save();
            var isNew = model.RuleTypes["MailRules"].Rules.AddNew();
            isNew.Name = "IsNew";
            isNew.Tier = Tier.Service;
            // The rule's script reads the @IsNew parameter, and the mail setting below lists this
            // rule among its Rules.
            isNew.Script = "select @IsNew";
            isNew.Save();
            var mail = model.MailSettings.AddNew();
            mail.Name = "NewTicket";
            mail.Entity = ticket;
            mail.Type = MailType.Email;
            // The braced names in the subject and body refer to the Ticket columns Subject and
            // Priority.
            mail.Subject = "Новая заявка {Subject}";
            mail.Body = "<p>{Subject}, приоритет {Priority}</p>";
            mail.RolesTo.Add(watcher);
            mail.Rules.Add(isNew);
            mail.Save();
            designer.Close();
            Console.WriteLine("Entity Ticket with its table, view " + view.Name + ", form " + form.Name + " and mail setting " + mail.Name);

            // the web application's side: a model loaded from the database
            model = new Model(session);
            ticket = model.Entities.Find("Ticket");
            var context = new TelsarioUserContext(user.Account, null, user, null);
            // Both ids start as null and are passed by ref; the print after the two saves shows
            // whatever the calls leave in them.
            object first = null, second = null;
            // WatcherId, the role identifier followed by Id, makes the boss the only watcher of
            // the first ticket; the second ticket has none.
            EntityHelper.SaveEntityData(session, ticket, ref first, new Dictionary<string, object> { { "Subject", "Принтер" }, { "Priority", 1 }, { "WatcherId", new List<object> { User.Get(session, "boss").Id } } }, true, context, null, true);
            EntityHelper.SaveEntityData(session, ticket, ref second, new Dictionary<string, object> { { "Subject", "Монитор" }, { "Priority", 2 } }, true, context, null, true);
            Console.WriteLine("Saved tickets " + first + " and " + second + "; change log rows: " + session.ExecuteScalar("select count(*) from ChangeLog"));

            foreach (DataRow row in model.Views.Find(view.Name).Select(session, new Dictionary<string, object>()).Rows)
                Console.WriteLine("View row: " + string.Join(", ", row.ItemArray));

            var html = new BootstrapFormBuilder(model.Forms.Find(form.Name), session, first, user).Render(false);
            // Splitting on "new Binding(" yields one more piece than there are matches, so three
            // bindings give four pieces and a count of 3.
            Console.WriteLine("Edit form of ticket " + first + ": " + html.Length + " characters of HTML, "
                + (html.Split(new[] { "new Binding(" }, StringSplitOptions.None).Length - 1) + " client bindings:");
            Console.WriteLine(html);

            MailSender.ProcessMail(model, "127.0.0.1", 25, "example@example.test", "");
            foreach (DataRow row in session.ExecuteDataTable("select [To], Subject, Status from MailQueue").Rows)
                Console.WriteLine("Mail to " + row["To"] + ": " + row["Subject"] + " - " + (MailQueueStatus)(int)row["Status"]);
            session.Close();
        }
    }
}
