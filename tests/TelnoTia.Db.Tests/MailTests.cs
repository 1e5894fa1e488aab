/*
 * Follows changes from a saved Meeting through RuleChecker into MailQueue rows, and on through
 * MailSender to a local aiosmtpd server and to an EWS mailbox kept in a folder. SmtpServer owns
 * the SMTP process and its maildir. MailFixture builds users, entities, rules and mail settings in
 * a designer session, reloads the model, and hands the application settings MailSender reads to
 * Settings.Default. The tests share that fixture and a collection that keeps them from running
 * beside other classes, and each test starts from an empty queue and an empty maildir.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using Aspose.Email.Clients.Exchange.WebService;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;
using Xunit;
using static TelnoTia.Db.Meta.Model;
using static TelnoTia.Db.Tests.ModelBuilder;
using Rule = TelnoTia.Db.Meta.Model.Rule;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// Debian's aiosmtpd (Mailbox handler) on 127.0.0.1:25 — MailSender turns SSL on for any other port — storing
    /// each message in a maildir; a server that an earlier run left behind (its id in the pid file) is stopped first.
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        /// <summary>
        /// One fixed path across runs, so a server left by an interrupted run can be found and
        /// stopped.
        /// </summary>
        static readonly string PidFile = Path.Combine(Path.GetTempPath(), "telnotia-aiosmtpd.pid");
        readonly Process process;

        public SmtpServer()
        {
            Maildir = Path.Combine(Path.GetTempPath(), "telnotia-mail-" + Guid.NewGuid().ToString("N"));
            // The pid is killed only if /proc shows it still exists and its command line names
            // aiosmtpd, so a reused pid of another program is left alone.
            if (File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile), out var pid) && File.Exists("/proc/" + pid + "/cmdline")
                && File.ReadAllText("/proc/" + pid + "/cmdline").Contains("aiosmtpd"))
            {
                Process.GetProcessById(pid).Kill();
                Wait(() => !Listening(), "the leftover SMTP server to stop");
            }
            if (Listening())
                throw new InvalidOperationException("127.0.0.1:25 is taken by a program these tests did not start");
            // -l sets the listen address, and -c picks the Mailbox handler, which writes each
            // message into the maildir.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + Maildir) { UseShellExecute = false });
            // The pid is recorded before waiting, so a start that times out can still be cleaned
            // up on the next run.
            File.WriteAllText(PidFile, process.Id.ToString());
            Wait(Listening, "aiosmtpd to listen on 127.0.0.1:25");
        }

        public string Maildir { get; }

        /// <summary>The messages received since the last call (taken from the maildir): headers (X-RcptTo holds the
        /// envelope recipients) and the decoded body</summary>
        public List<Dictionary<string, string>> Take()
        {
            // No "new" folder yet means no messages.
            var files = Directory.Exists(Path.Combine(Maildir, "new")) ? Directory.GetFiles(Path.Combine(Maildir, "new")) : new string[0];
            var result = files.Select(f => Parse(File.ReadAllText(f))).ToList();
            // Read files are deleted, so the next call returns only later messages.
            Array.ForEach(files, File.Delete);
            return result;
        }

        static Dictionary<string, string> Parse(string text)
        {
            // Splits at the first blank line into the header block and the body.
            var parts = text.Replace("\r\n", "\n").Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Continuation lines that start with a space or tab are joined to the header before
            // them; a repeated header keeps its last value, and names compare case-insensitively.
            foreach (var line in parts[0].Replace("\n ", " ").Replace("\n\t", " ").Split('\n'))
                headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            // A base64 body is decoded as UTF-8; any other body is trimmed.
            headers["Body"] = headers["Content-Transfer-Encoding"] == "base64" ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : parts[1].Trim();
            return headers;
        }

        static bool Listening()
        {
            // A completed connect means something listens; a refused one throws SocketException.
            using (var client = new TcpClient())
                try { client.Connect("127.0.0.1", 25); return true; } catch (SocketException) { return false; }
        }

        static void Wait(Func<bool> done, string what)
        {
            // Polls every 100 ms and gives up after 15 s with a TimeoutException naming what it
            // waited for.
            for (var sw = Stopwatch.StartNew(); !done(); System.Threading.Thread.Sleep(100))
                if (sw.Elapsed.TotalSeconds > 15) throw new TimeoutException("Timed out waiting for " + what);
        }

        public void Dispose()
        {
            // Kill waits at most 5 s; the pid file and the maildir go with the server.
            if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); }
            File.Delete(PidFile);
            if (Directory.Exists(Maildir))
                Directory.Delete(Maildir, true);
        }
    }

    /// <summary>
    /// A database with users (carl refuses mail, dave is bob's deputy through a Substitution), a Meeting entity with a
    /// Participant role and mail settings of each type with their rules, an Agenda entity listed in the mail body;
    /// and the SMTP server.
    /// </summary>
    public sealed class MailFixture : DatabaseFixture, IDisposable
    {
        public MailFixture()
        {
            foreach (var name in new[] { "ann", "bob", "carl", "dave" })
                Session.CreateWebUser(name, name + "@example.test", name, "");
            // With IsReceiveMail 0, carl is skipped both when rules queue mail by role and when a
            // queued row addressed to carl is sent.
            Session.ExecuteNonQuery("update [User] set IsReceiveMail = 0 where UserId = @Id", new SqlParam("Id", User("carl").Id));

            // the model is made as a designer would, in a session of its own; the mail jobs run on a fresh Model
            var designer = OpenSession();
            var model = new Model(designer);
            // Each column spec is "Name:type"; the first column becomes the display field.
            var meeting = AddEntity(model, "Meeting", "Name:nvarchar", "DateAndTime:datetime", "Duration:bigint", "MeetingGUID:uniqueidentifier");
            var participant = meeting.Roles.AddNew(); participant.Name = "Participant"; participant.Identifier = "Participant";
            meeting.Save();
            meeting.CreateTable();
            AddEntity(model, "Agenda", "MeetingName:nvarchar", "Topic:nvarchar").CreateTable();
            // A Substitution record naming bob as ReplacedUser and dave as DeputyUser makes dave
            // receive bob's mail as well.
            var substitution = AddEntity(model, "Substitution", "BeginDate:datetime", "EndDate:datetime");
            foreach (var role in new[] { "ReplacedUser", "DeputyUser" })
            {
                var r = substitution.Roles.AddNew(); r.Name = role; r.Identifier = role;
            }
            substitution.Save();

            var rules = model.RuleTypes["MailRules"].Rules;
            // A rule with one expression on a Meeting column, which holds when that column
            // changed.
            Rule FieldRule(string field)
            {
                var rule = rules.AddNew(); rule.Name = field + "Changed"; rule.AndOr = Rule.AndOrConsistency.And; rule.Save();
                var expression = rule.Expressions.AddNew(); expression.Entity = meeting; expression.FieldId = meeting.Columns.First(c => c.Name == field).Id;
                rule.Save();
                return rule;
            }
            var nameRule = FieldRule("Name");
            var dateRule = FieldRule("DateAndTime");
            // A service-tier rule whose script returns @IsNew, so it holds only for new records.
            var newRule = rules.AddNew(); newRule.Name = "IsNew"; newRule.Tier = Tier.Service; newRule.Script = "select @IsNew"; newRule.Save();

            // One setting per mail type, each sent to Participant and gated by one rule; emails
            // adds a fixed address, while place and begin fill the meeting and task fields from
            // templates.
            void AddSetting(MailType type, Rule rule, string subject, string body, string emails = null, string place = null, string begin = null)
            {
                var setting = model.MailSettings.AddNew();
                setting.Name = type.ToString(); setting.Entity = meeting; setting.Type = type; setting.Subject = subject; setting.Body = body;
                setting.Emails = emails; setting.Place = place; setting.Begin = begin;
                setting.RolesTo.Add(participant); setting.Rules.Add(rule);
                setting.Save();
            }
            // {Name} and {AuthorName} are filled from the record; the htmlrow repeats its <li> for
            // each Agenda row whose MeetingName equals the meeting's Name, giving Budget and Staff
            // for "Plan".
            AddSetting(MailType.Email, nameRule, "Meeting {Name}", "<p>{Name} by {AuthorName}</p><ul><htmlrow entity=\"Agenda\" field=\"MeetingName\" filter=\"Name\"><li>{Topic}</li></htmlrow></ul>", "boss@example.test");
            AddSetting(MailType.Meeting, dateRule, "{Name}", "<p>{Name}</p>", place: "Room 1");
            // begin takes the meeting's DateAndTime, which W7 finds as the task's EndDate.
            AddSetting(MailType.Task, newRule, "Prepare {Name}", "<p>Agenda of {Name}</p>", begin: "{DateAndTime}");

            designer.Close();
            Model = new Model(Session);
            // Begins yesterday with no end date, so the deputy is in effect while the tests run.
            Save("Substitution", null, new Dictionary<string, object> { { "BeginDate", DateTime.Today.AddDays(-1) }, { "ReplacedUserId", User("bob").Id }, { "DeputyUserId", User("dave").Id } });
            foreach (var topic in new[] { "Budget", "Staff" })
                Save("Agenda", null, new Dictionary<string, object> { { "MeetingName", "Plan" }, { "Topic", topic } });
            // Mono's settings provider reads <entry assembly>.config, and a test host has no entry assembly: App.config's
            // applicationSettings are handed to Settings.Default here
            var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/TelnoTia.Db.Web.Properties.Settings");
            var target = (ApplicationSettingsBase)typeof(MailSender).Assembly.GetType("TelnoTia.Db.Web.Properties.Settings").GetProperty("Default").GetValue(null);
            foreach (SettingElement setting in settings.Settings)
                target[setting.Name] = setting.Value.ValueXml.InnerText;
            // The MsExchangeServiceURL setting is a folder path here; the folder is emptied so
            // appointments from earlier runs do not remain.
            Mailbox = Path.GetFullPath(settings.Settings.Get("MsExchangeServiceURL").Value.ValueXml.InnerText);
            if (Directory.Exists(Mailbox))
                Directory.Delete(Mailbox, true);
            // Started last, so a failure in the model setup leaves Smtp null, which Dispose allows
            // for.
            Smtp = new SmtpServer();
        }

        /// <summary>The folder of the Exchange mailbox (the MsExchangeServiceURL setting of App.config)</summary>
        public string Mailbox { get; private set; }

        public Model Model { get; private set; }

        public SmtpServer Smtp { get; private set; }

        public User User(string name) => Data.User.Get(Session, name);

        /// <summary>Saves a record through EntityHelper as ann would; returns its id</summary>
        public object Save(string entity, object id, Dictionary<string, object> data)
        {
            var ann = User("ann");
            EntityHelper.SaveEntityData(Session, Model.Entities.Find(entity), ref id, data, id == null, new TelsarioUserContext("ann", "ann", ann, ann), null, true);
            return id;
        }

        static Entity AddEntity(Model model, string name, params string[] columns)
        {
            var entity = model.Entities.AddNew();
            entity.Name = name; entity.Title = name; entity.EntityTableName = name; entity.EntityIdFieldName = name + "Id";
            entity.EntityDisplayFieldName = columns[0].Split(':')[0];
            Key(AddColumn(entity, name + "Id", "bigint")).Title = "Id";
            foreach (var column in columns)
                AddColumn(entity, column.Split(':')[0], column.Split(':')[1]).Title = column.Split(':')[0];
            entity.Save();
            return entity;
        }

        /// <summary>
        /// Hides the base Dispose so that the SMTP server is stopped before the base cleanup runs.
        /// </summary>
        public new void Dispose()
        {
            Smtp?.Dispose();
            base.Dispose();
        }
    }

    /// <summary>User.GetAllUsers keeps one user list for the whole process: the mail tests run alone, not beside other
    /// classes' databases</summary>
    [CollectionDefinition("Mail", DisableParallelization = true)]
    public class MailCollection
    {
    }

    /// <summary>W7, W8, W9: mail rules fill the MailQueue; MailSender sends it over SMTP and to the Exchange stand-in</summary>
    [Collection("Mail")]
    public class MailTests : IClassFixture<MailFixture>
    {
        private readonly MailFixture db;

        public MailTests(MailFixture db)
        {
            this.db = db;
            // Clears the queue and drains the maildir so each test sees only its own mail.
            db.Session.ExecuteNonQuery("delete from MailQueue");
            db.Smtp.Take();
        }

        List<MailQueue> Queue() => db.Session.ExecuteDataTable("select * from MailQueue").Rows.Cast<DataRow>().Select(r => new MailQueue(r)).ToList();

        [Fact]
        public void W7_ProcessChanges_QueuesMailMeetingAndTasks()
        {
            var start = new DateTime(2024, 5, 6, 10, 0, 0);
            // A new Meeting with Name and DateAndTime set, so all three rules hold.
            var id = db.Save("Meeting", null, new Dictionary<string, object> { { "Name", "Plan" }, { "DateAndTime", start }, { "Duration", 2L },
                { "ParticipantId", new List<object> { db.User("ann").Id, db.User("bob").Id, db.User("carl").Id } } });

            // by role (carl refuses mail), bob's deputy dave and the setting's own address; a mail skips its author ann
            var rows = Queue().ToLookup(r => r.Type);
            // Type 1 is the Email setting.
            Assert.Equal(new[] { "bob@example.test", "boss@example.test", "dave@example.test" }, rows[1].Select(m => m.To).OrderBy(t => t));
            Assert.All(rows[1], m => Assert.Equal("Meeting Plan|<p>Plan by ann</p><ul> <li>Budget</li> <li>Staff</li></ul>|" + id + "|Create|Pending",
                string.Join("|", m.Subject, m.Body, m.DataId, m.Action, m.Status)));
            // Type 2, the meeting: a single row for all recipients, ann included.
            var meeting = Assert.Single(rows[2]);
            Assert.Equal("ann@example.test,bob@example.test,dave@example.test|Plan|<p>Plan</p>|Room 1|exchange.robot@mail.example",
                string.Join("|", meeting.To, meeting.Subject, meeting.Body, meeting.Place, meeting.From));
            Assert.Equal(start, meeting.BeginDate);
            // EndDate is the begin time plus Duration in hours: 10:00 plus 2 gives 12:00.
            Assert.Equal(start.AddHours(2), meeting.EndDate);
            // Type 3, the tasks: one row per recipient.
            Assert.Equal(new[] { "ann@example.test", "bob@example.test", "dave@example.test" }, rows[3].Select(t => t.To).OrderBy(t => t));
            Assert.All(rows[3], t => Assert.Equal("Prepare Plan|<p>Agenda of Plan</p>|" + start, string.Join("|", t.Subject, t.Body, t.EndDate)));

            // no rule holds: neither Name nor DateAndTime changed, and the record is not new
            db.Session.ExecuteNonQuery("delete from MailQueue");
            // Only Duration changes, so none of the three rules holds.
            db.Save("Meeting", id, new Dictionary<string, object> { { "Duration", 3L } });
            Assert.Empty(Queue());

            // a caller with no data at hand: the rules still see IsNew, and no subject or place is taken from the data
            var entity = db.Model.Entities.Find("Meeting");
            var changes = new EntityHelper.ChangeInfoList();
            foreach (var field in new[] { "Name", "DateAndTime" })
                changes.AddField(entity.Columns.First(c => c.Name == field)).NewValue = "new";
            RuleChecker.ProcessChanges(db.Session, entity, id, changes, new TelsarioUserContext("ann", "ann", db.User("ann"), db.User("ann")), null, false);
            // Both field rules hold and IsNew is false: three Email rows and one Meeting row, no
            // tasks.
            Assert.Equal(new[] { 1, 1, 1, 2 }, Queue().Select(r => r.Type).OrderBy(t => t));
        }

        /// <summary>
        /// Queues a Type 1 row as Pending; aggregate rows are left for SendDigest.
        /// </summary>
        void Enqueue(string to, string subject, string body, bool aggregate = false, string note = "")
        {
            new MailQueue { Type = 1, Status = MailQueueStatus.Pending, To = to, Subject = subject, Body = body, Aggregate = aggregate, Note = note, DataId = "" }.InsertToDB(db.Session);
        }

        [Fact]
        public void W8_ProcessMailAndSendDigest_OverSmtp()
        {
            Enqueue("ann@example.test", "Hello", "<p>Привет, Ann</p>");
            Enqueue("carl@example.test", "Hello", "<p>Carl refuses mail</p>");
            Enqueue("not an address", "Hello", "<p>Nobody</p>");
            Enqueue("bob@example.test", "Again", "<p>Tried twice</p>", note: "\r\n01.01.2024 Try1:x\r\n02.01.2024 Try2:x");
            Enqueue("bob@example.test", "one", "<li>1</li>", true);
            Enqueue("bob@example.test", "two", "<li>2</li>", true);
            Enqueue("dave@example.test", "three", "<li>3</li>", true);
            // Set on the loaded model that SendDigest reads.
            db.Model.DigestBegin = "<ul>"; db.Model.DigestEnd = "</ul>"; db.Model.DigestSubject = "Digest";

            // The last argument is the retry limit.
            MailSender.ProcessMail(db.Model, "127.0.0.1", 25, "robot@example.test", "secret", 2);
            // Aggregate rows are gathered per recipient into one message, wrapped in DigestBegin
            // and DigestEnd, under DigestSubject: bob's two rows give
            // "<ul><li>1</li><li>2</li></ul>".
            MailSender.SendDigest(db.Model, "127.0.0.1", 25, "robot@example.test", "secret");

            var messages = db.Smtp.Take();
            // Three messages reach the server: ann's plain mail and one digest each for bob and
            // dave.
            Assert.Equal(new[] { "ann@example.test|Hello|<p>Привет, Ann</p>", "bob@example.test|Digest|<ul><li>1</li><li>2</li></ul>", "dave@example.test|Digest|<ul><li>3</li></ul>" },
                messages.Select(m => m["X-RcptTo"] + "|" + m["Subject"] + "|" + m["Body"]).OrderBy(m => m));
            var rows = Queue().ToDictionary(r => r.Body);
            // Carl's row is marked Sent without being delivered and gets "skip" in its note.
            Assert.All(new[] { "<p>Привет, Ann</p>", "<p>Carl refuses mail</p>", "<li>1</li>", "<li>2</li>", "<li>3</li>" }, b => Assert.Equal(MailQueueStatus.Sent, rows[b].Status));
            Assert.Contains("skip", rows["<p>Carl refuses mail</p>"].Note);
            // An unusable address ends in Error, with a Try1 entry added to the note.
            Assert.Equal(MailQueueStatus.Error, rows["<p>Nobody</p>"].Status);
            Assert.Contains(" Try1:", rows["<p>Nobody</p>"].Note);
            Assert.Equal(MailQueueStatus.Pending, rows["<p>Tried twice</p>"].Status);   // over the retry limit of 2
        }

        [Fact]
        public void W9_MeetingsAndTasks_ToExchange()
        {
            var start = new DateTime(2024, 6, 3, 9, 0, 0);
            var id = db.Save("Meeting", null, new Dictionary<string, object> { { "Name", "Review" }, { "DateAndTime", start }, { "Duration", 1L },
                { "ParticipantId", new List<object> { db.User("ann").Id, db.User("bob").Id } } });
            // Sends the new Meeting's Email, Meeting and Task rows; the meeting becomes an
            // appointment in the mailbox folder.
            MailSender.ProcessMail(db.Model, "127.0.0.1", 25, "robot@example.test", "secret");

            Assert.All(Queue(), r => Assert.Equal(MailQueueStatus.Sent, r.Status));
            // the Exchange manager lets its own server's certificate through, not every other one of the process
            Assert.False(System.Net.ServicePointManager.ServerCertificateValidationCallback(null, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors));
            // MeetingGUID is written back to the record and serves as the appointment's id.
            var guid = db.Session.ExecuteScalar("select MeetingGUID from Meeting where MeetingId = @Id", new SqlParam("Id", id)).ToString();
            var mailbox = EWSClient.GetEWSClient(db.Mailbox, "", "", "");
            var appointment = mailbox.FetchAppointment(guid);
            Assert.Equal("Review", appointment.Summary);
            Assert.Equal("Room 1", appointment.Location);
            Assert.Equal(start, appointment.StartDate);
            Assert.Equal(start.AddHours(1), appointment.EndDate);
            Assert.Equal("exchange.robot@mail.example", appointment.Organizer.Address);
            Assert.Equal(new[] { "ann@example.test", "bob@example.test", "dave@example.test" }, appointment.Attendees.Select(a => a.Address).OrderBy(a => a));
            Assert.Equal(100060L, db.Session.ExecuteScalar("select UserId from ChangeLog where DataId = @Id and ElementIdentifier = 'MeetingGUID' and IsNew = 0", new SqlParam("Id", id)));
            // Tasks appear as DataContract-serialized MailMessage files in the Sent folder.
            var tasks = Directory.GetFiles(Path.Combine(db.Mailbox, "Sent")).Select(f =>
            {
                using (var stream = File.OpenRead(f))
                    return (Aspose.Email.MailMessage)new DataContractSerializer(typeof(Aspose.Email.MailMessage)).ReadObject(stream);
            }).ToList();
            Assert.Equal(new[] { "ann@example.test", "bob@example.test", "dave@example.test" }, tasks.Select(t => t.To.Single().Address).OrderBy(a => a));
            Assert.All(tasks, t => Assert.Equal("Prepare Review", t.Subject));
            Assert.All(tasks, t => Assert.Equal("<p>Agenda of Review</p>", t.HtmlBody));

            // Moving DateAndTime by a day makes the date rule hold again, and the appointment
            // under the same guid is updated.
            db.Save("Meeting", id, new Dictionary<string, object> { { "Name", "Review" }, { "DateAndTime", start.AddDays(1) }, { "Duration", 1L } });
            MailSender.ProcessMail(db.Model, "127.0.0.1", 25, "robot@example.test", "secret");
            Assert.Equal(start.AddDays(1), mailbox.FetchAppointment(guid).StartDate);

            // a meeting queued with no dates is dated now
            new MailQueue { Type = 2, Action = MailAction.Update, EntityId = db.Model.Entities.Find("Meeting").Id, DataId = id.ToString(), Subject = "Review", From = "exchange.robot@mail.example", Status = MailQueueStatus.Pending, To = "ann@example.test", Note = "" }.InsertToDB(db.Session);
            MailSender.ProcessMail(db.Model, "127.0.0.1", 25, "robot@example.test", "secret");
            Assert.InRange(mailbox.FetchAppointment(guid).StartDate, DateTime.Now.AddMinutes(-5), DateTime.Now);

            // A Delete row for the appointment's id marks it cancelled instead of removing it.
            new MailQueue { Type = 2, Action = MailAction.Delete, ExternalId = guid, Status = MailQueueStatus.Pending, To = "ann@example.test", DataId = id.ToString(), Note = "" }.InsertToDB(db.Session);
            MailSender.ProcessMail(db.Model, "127.0.0.1", 25, "robot@example.test", "secret");
            Assert.True(mailbox.FetchAppointment(guid).IsCancelled);
            Assert.All(Queue(), r => Assert.Equal(MailQueueStatus.Sent, r.Status));
        }
    }
}
