/*
 * Renders forms and pages, and resolves languages, the way the web application does. ModelFixture
 * builds one model (entities, a form with a client-side rule, users, translations and master,
 * typical and content pages). It then starts an ASP.NET application host in a temporary site
 * folder. Each test passes a job to ModelFixture.Run, which calls WebHost.Run in the hosted
 * AppDomain. There a HttpContext is built from the given headers and a new DbSession is opened.
 * MultiLanguageUtils.Init then sets the language before the job runs, and the job's string result
 * is asserted on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;
using Xunit;
using static TelnoTia.Db.Meta.Model;
using static TelnoTia.Db.Tests.ModelBuilder;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// W1, W2, C16 as the web application runs them: the model is built here through Model, and each request runs in a
    /// hosted ASP.NET AppDomain (System.Web.Hosting.ApplicationHost) on a real HttpContext, where
    /// MultiLanguageUtils.Init picks the language and a fresh Model renders the form or page. Runs alone, as every
    /// class that hosts an ASP.NET AppDomain: creating one while another is unloaded was seen to end the whole xunit
    /// run early.
    /// </summary>
    [CollectionDefinition("AspNetHost", DisableParallelization = true)]
    [Collection("AspNetHost")]
    public class RenderTests : IClassFixture<RenderTests.ModelFixture>
    {
        /// <summary>Lives in the hosted AppDomain: one request with the given headers, then the job.</summary>
        public sealed class WebHost : MarshalByRefObject
        {
            /// <summary>
            /// A minimal worker request for one page. It supplies only the Accept-Language and
            /// Cookie headers and one extra MAPLangOverride header.
            /// </summary>
            sealed class Request : SimpleWorkerRequest
            {
                private readonly string[] headers;
                /// <summary>
                /// Two nulls are appended, so indexes 1 and 2 always exist even when fewer headers
                /// were passed.
                /// </summary>
                public Request(string[] headers) : base("page", "", new StringWriter()) { this.headers = headers.Concat(new string[2]).ToArray(); }
                public override string GetKnownRequestHeader(int index)
                {
                    // Indexes 0 and 2 hold Accept-Language and Cookie. Every other known header is
                    // reported as absent.
                    return index == HeaderAcceptLanguage ? headers[0] : index == HeaderCookie ? headers[2] : null;
                }
                public override string[][] GetUnknownRequestHeaders()
                {
                    // A null override gives an empty list, so the request has no unknown headers
                    // at all.
                    return headers[1] == null ? new string[0][] : new[] { new[] { "MAPLangOverride", headers[1] } };
                }
            }

            /// <param name="headers">Accept-Language, MAPLangOverride, Cookie (each may be null); none: a bare HttpRequest</param>
            public string Run(string connectionString, Func<DbSession, HttpContext, string> job, params string[] headers)
            {
                // With no headers at all, a bare HttpRequest with an empty query string is used
                // instead of the worker request.
                var context = headers.Length == 0
                    ? new HttpContext(new HttpRequest("", "http://localhost/page", ""), new HttpResponse(new StringWriter()))
                    : new HttpContext(new Request(headers));
                // HttpContext.Current is set before Init, and Init is given the context as well.
                HttpContext.Current = context;
                // Init changes the thread cultures, so the culture is saved here and restored for
                // both cultures in the finally block.
                var culture = Thread.CurrentThread.CurrentCulture;
                var session = new DbSession(connectionString);
                session.Open();
                try
                {
                    MultiLanguageUtils.Init(context, session);
                    return job(session, context);
                }
                finally
                {
                    session.Close();
                    Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
                }
            }

            /// <summary>
            /// Returning null gives the remoting object an unlimited lease, so the proxy held by
            /// the fixture stays valid for the whole test run.
            /// </summary>
            public override object InitializeLifetimeService() { return null; }
        }

        /// <summary>
        /// Builds the model and data in the fixture's database once for all RenderTests, then
        /// starts the web host.
        /// </summary>
        public class ModelFixture : DatabaseFixture, IDisposable
        {
            public readonly WebHost Host;
            /// <summary>
            /// A unique temporary folder per fixture; the hosted application runs from it.
            /// </summary>
            private readonly string site = Path.Combine(Path.GetTempPath(), "rendersite-" + Guid.NewGuid().ToString("N"));

            public ModelFixture()
            {
                var model = new Model(Session);
                var client = AddDesignerEntity(model, "Client");
                AddDisplayColumn(client, "Name", "nvarchar").IsNullable = false;
                client.Save();
                var project = AddDesignerEntity(model, "Project");
                AddDisplayColumn(project, "Name", "nvarchar").IsNullable = false;
                AddDesignerColumn(project, "Budget", "decimal", "Main");
                AddDesignerColumn(project, "StartDate", "datetime", "Main");
                AddDesignerColumn(project, "Done", "bit", "Main");
                var status = AddDesignerColumn(project, "Status", "nvarchar", "Main");
                // An Items picklist stores the part before the colon as the value and the part
                // after it as the name, so "A" means Active.
                status.PicklistSource = PicklistSource.Items;
                foreach (var v in new[] { "N:New", "A:Active" })
                {
                    var item = status.Picklist.AddNew();
                    item.Value = v.Split(':')[0];
                    item.Name = v.Split(':')[1];
                }
                var clientId = AddDesignerColumn(project, "ClientId", "bigint", "Main");
                clientId.DataRef = client;
                // The ClientId choices come from a query on the Client table.
                clientId.PicklistSource = PicklistSource.Query;
                clientId.PicklistQuery = "SELECT ClientId, Name FROM Client";
                AddDesignerColumn(project, "Title", "MLString", "Main");
                // AllowUsers lets the Manager role hold users; the form tests expect a Manager
                // field bound to ManagerId.
                var role = project.Roles.AddNew();
                role.Identifier = "Manager";
                role.Name = "Manager";
                role.AllowUsers = true;
                project.Save();
                client.CreateTable();
                project.CreateTable();
                // This is the only Project row, so it gets Id 1, which the form tests open.
                Session.ExecuteNonQuery("INSERT INTO Project (Name, Budget, Status) VALUES (N'Alpha', 10, 'A')");

                // CreateAutoForm builds a form named ProjectEditForm with tabs tab1 and tab2.
                // Elements are then found by name in the whole tree, since Find is passed true.
                var form = project.CreateAutoForm(false);
                // HideIsNew keeps Done off the form while the record is new.
                form.Elements.Find("Done", true).HideIsNew = true;
                // The ##…## title is a translation key, resolved from MetaTranslation when the
                // form is rendered.
                form.Elements.Find("Manager", true).Title = "##Manager##";
                var tags = form.Elements.Find("tab1", true).Elements.AddNew();
                tags.Type = FormElementType.Input;
                tags.InputType = InputType.ComboBox;
                tags.Name = tags.FieldName = "Tags";
                tags.IsMultiple = true;
                // A client-tier rule is rendered into the page as JavaScript, not run on the
                // server.
                var rule = model.RuleTypes.Find("FormsRules").Rules.AddNew();
                rule.Name = "HasBudget";
                rule.Tier = Tier.Client;
                rule.Script = "return data.Budget > 0;";
                var handler = form.Handlers.AddNew();
                handler.Name = "CheckBudget";
                handler.Rule = rule;
                var action = handler.Actions.AddNew();
                action.Element = form.Elements.Find("Budget", true);
                // When the rule returns false, the Budget element gets a validation error, with a
                // translated message.
                action.FalseAction = FormHandlerAction.FormAction.ValidationError;
                action.FalseMessage = "##NoBudget##";
                // The handler runs on a change of Budget and on save, and each binding is rendered
                // as its own EventHandler.
                handler.Bind("change", action.Element);
                handler.Bind("save");
                form.Save();

                Session.CreateWebUser("jdoe", "jdoe@example.test", "John", "Doe");
                Session.CreateWebUser("chief", "chief@example.test", "Big", "Chief");
                // Only the chief account is marked as a boss; the page test expects it to see
                // access-managed elements.
                Session.ExecuteNonQuery("UPDATE [User] SET IsBoss = 1 WHERE FullName = N'Big Chief'");
                // Each key has a Russian and an English text and no other language, so the German
                // test falls back to Russian.
                Session.ExecuteNonQuery(@"INSERT INTO MetaTranslation (Name, ruName, enName) VALUES
  (N'##Manager##', N'Руководитель', N'Manager'), (N'##NoBudget##', N'Нет бюджета', N'No budget'),
  (N'##Reports##', N'Отчёты', N'Reports'), (N'##Hello##', N'Привет', N'Hello'), (N'##Required##', N'Обязательно', N'Required')");


                var widgets = model.Pages.AddNew();
                widgets.Name = "Widgets";
                // The clock element is typical, so other pages can reuse it through a TypicalTag
                // element.
                var clock = AddPageElement(widgets, null, FormElementType.Inline, "<i>clock</i>");
                clock.IsTypical = true;
                widgets.Save();
                var master = model.Pages.AddNew();
                master.Name = "Master";
                master.IsMaster = true;
                AddPageElement(master, null, FormElementType.Inline, "<title>Master</title>");
                // The master's main tag holds the body placeholder. A page that sets
                // PlaceholderName to body renders its content there.
                var layout = AddPageElement(master, null, FormElementType.Tag, null);
                layout.Tag = "main";
                AddPageElement(master, layout, FormElementType.Inline, "<taldenia:Content ContentPlaceHolderId='body'>master</taldenia:Content>");
                master.Save();
                var page = model.Pages.AddNew();
                page.Name = "Reports";
                page.Title = "Reports";
                page.MasterPage = master;
                page.PlaceholderName = "body";
                var section = AddPageElement(page, null, FormElementType.Tag, null);
                section.Tag = "section";
                AddPageElement(page, section, FormElementType.Inline, "<h1>##Hello##</h1>");
                // This element is placed for one user through UserPageElement below, so its order
                // differs for that user.
                var mine = AddPageElement(page, null, FormElementType.Inline, "<p>mine</p>");
                // IsAccessManaged keeps this element from the ordinary user; the boss is expected
                // to see it.
                AddPageElement(page, null, FormElementType.Inline, "<p>secret</p>").IsAccessManaged = true;
                AddPageElement(page, null, FormElementType.Inline, "<p>hidden</p>").IsVisible = false;
                // A template element is rendered as a div with its name as id. Its translated
                // content is also emitted as page.templates['card'] in the script.
                var card = AddPageElement(page, null, FormElementType.Inline, "<b>##Hello##</b>");
                card.Name = "card";
                card.IsTemplate = true;
                AddPageElement(page, null, FormElementType.TypicalTag, null).TypicalElement = clock;
                page.Save();
                // Sort 0 puts this element first for the one user, ahead of the section.
                Session.ExecuteNonQuery("INSERT INTO UserPageElement (UserId, PageElementId, Sort) SELECT AccountId, @Id, 0 FROM Account WHERE Account = 'jdoe'", new SqlParam("Id", mine.Id));

                // The host is started last, so the hosted application sees the finished model and
                // data.
                Host = StartHost();
            }

            private static PageElement AddPageElement(Page page, PageElement parent, FormElementType type, string content)
            {
                var element = page.Elements.AddNew();
                element.Parent = parent;
                element.Type = type;
                element.Content = content;
                return element;
            }

            private WebHost StartHost()
            {
                // ApplicationHost.CreateApplicationHost loads the WebHost type from the site's bin
                // folder, so every assembly of the test run is copied there first.
                Directory.CreateDirectory(Path.Combine(site, "bin"));
                foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
                return (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", site);
            }

            public string Run(Func<DbSession, HttpContext, string> job, params string[] headers)
            {
                // Runs the job in the hosted AppDomain on this fixture's database.
                return Host.Run(ConnectionString, job, headers);
            }

            public new void Dispose()
            {
                // An IOException while deleting the site folder is ignored, and the database
                // cleanup still runs.
                try { Directory.Delete(site, true); } catch (IOException) { }
                base.Dispose();
            }
        }

        private readonly ModelFixture db;

        public RenderTests(ModelFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void C16_MultiLanguage_LanguageFromHeaderAcceptLanguageOrCookie_AndTranslations()
        {
            // Each run gives the language, the MAPLang and MAPDefLang response cookies, the system
            // languages and ##Hello## translated into the current language.
            Func<DbSession, HttpContext, string> language = (s, c) => string.Join(" ", MultiLanguageUtils.CurrentLanguage, c.Response.Cookies["MAPLang"].Value,
                c.Response.Cookies["MAPDefLang"].Value, MultiLanguageUtils.SystemLanguages, MultiLanguageUtils.ThreadCultureString("##Hello##"));
            // With no headers the default Russian is used. With a MAPLang cookie alone the cookie
            // decides.
            Assert.Equal("ru ru-RU ru ru,en Привет", db.Run(language));
            Assert.Equal("en en-US ru ru,en Hello", db.Run(language, null, null, "MAPLang=en-US"));
            // Accept-Language wins over the cookie, and MAPLangOverride wins over Accept-Language.
            Assert.Equal("en en-GB ru ru,en Hello", db.Run(language, "en-GB,ru;q=0.5", null, "MAPLang=ru-RU"));
            Assert.Equal("en en-US ru ru,en Hello", db.Run(language, "ru-RU", "en-US"));
            // German becomes the current language, but there is no German text, so the translation
            // falls back to Russian.
            Assert.Equal("de de-DE ru ru,en Привет", db.Run(language, "de-DE"));

            // TryThreadCultureString resolves the bare word Reports through the ##Reports## entry
            // and returns an unknown word unchanged. ReplaceSubstring replaces only known keys. A
            // resource with no entry comes back as its key.
            var texts = db.Run((s, c) => string.Join("|", MultiLanguageUtils.TryThreadCultureString("Reports"), MultiLanguageUtils.TryThreadCultureString("Unknown"),
                MultiLanguageUtils.ReplaceSubstring("<b>##Hello##</b>, ##Unknown##!"), MultiLanguageUtils.Resources.Required, MultiLanguageUtils.Resources.Send), "en-US");
            Assert.Equal("Reports|Unknown|<b>Hello</b>, ##Unknown##!|Required|##Send##", texts);
            Assert.StartsWith("Отчёты|", db.Run((s, c) => MultiLanguageUtils.TryThreadCultureString("Reports") + "|", "ru"));
        }

        [Fact]
        public void W1_Forms_RenderNewAndExistingRecord()
        {
            // The three renderings are joined with a form feed, which does not occur in the HTML,
            // and split again outside the host.
            var html = db.Run((s, c) =>
            {
                var form = new Model(s).Forms.Find("ProjectEditForm");
                var user = User.Get(s, "jdoe");
                // The first is a new record (no Id) with InitValues as defaults. The next two show
                // record 1 with the Bootstrap builder and the plain FormBuilder.
                return string.Join("\f", new BootstrapFormBuilder(form, s, null, user) { InitValues = "{\"Status\":\"N\"}" }.Render(false),
                    new BootstrapFormBuilder(form, s, 1L, user).Render(false), new FormBuilder(form, s, 1L, user).Render(false));
            }, "ru-RU").Split('\f');

            var created = html[0];
            // A new record has an empty entity Id, and Done is absent because of HideIsNew.
            Assert.Contains("<input type=\"hidden\" id=\"ProjectEditFormEntityId\" value=\"\">", created);
            Assert.Contains("ProjectEditForm.isNew = true;", created);
            Assert.DoesNotContain("id='Done'", created);
            // Carriage returns are removed so the multi-line expected markup matches whatever line
            // endings are used.
            Assert.Contains("<label class=\"control-label\" for=\"Budget\">Budget</label>\n<div class=\"controls\">\n<input type=\"text\" id=\"Budget\" name=\"Budget\"", created.Replace("\r", ""));
            Assert.Contains("<input type=\"text\" id=\"StartDate\" name=\"StartDate\" data-datepicker=\"datepicker\"", created);
            Assert.Contains("<select name=\"Status\" id=\"Status\"", created);
            Assert.Matches("<select name=\"Tags\" id=\"Tags\"[^>]*multiple", created);
            Assert.DoesNotMatch("<select name=\"Status\" id=\"Status\"[^>]*multiple", created);
            Assert.Contains("for=\"Manager\">Руководитель</label>", created);
            // Name is not nullable, so it is marked required, with the translated tooltip.
            Assert.Contains("<input type=\"text\" id=\"Name\" name=\"Name\" class=\"span8\" /><span class=\"required-input\" rel=\"tooltip\" title=\"Обязательно\">", created);
            Assert.True(created.IndexOf("id=\"tab1\"") < created.IndexOf("id=\"tab2\""));
            // The rendered form is expected to contain eight data bindings; the Manager role field
            // binds to ManagerId.
            Assert.Equal(8, created.Split(new[] { "new Binding(ProjectEditForm, JSON.parse(" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("\\\"path\\\":\\\"ManagerId\\\",\\\"block\\\":\\\"#control-group-Manager\\\"", created);
            Assert.Contains("new Rule(ProjectEditForm, 'HasBudget', 'return data.Budget \\u003e 0;');", created);
            Assert.Contains("new FormHandler(ProjectEditForm, 'CheckBudget', 'HasBudget', [new FormAction('", created);
            // The handler's false action is rendered with the translated validation message.
            Assert.Contains("', 'Budget', 'none', '', 'validationerror', 'Нет бюджета', '', '')], 0);", created);
            Assert.Contains("new EventHandler(ProjectEditForm, 'Budget', 'change', 'CheckBudget');", created);
            Assert.Contains("new EventHandler(ProjectEditForm, '', 'save', 'CheckBudget');", created);
            Assert.Contains("ProjectEditForm.defaults = JSON.parse('{\\\"Status\\\":\\\"N\\\"}');", created);

            var existing = html[1];
            Assert.Contains("id=\"ProjectEditFormEntityId\" value=\"1\">", existing);
            Assert.Contains("ProjectEditForm.isNew = false;", existing);
            Assert.Contains("<input type='checkbox' id='Done' name='Done'> Done", existing);
            // Defaults are emitted only for a new record.
            Assert.DoesNotContain(".defaults", existing);

            // The plain FormBuilder gives simpler markup: a hidden Id and native date and checkbox
            // inputs.
            Assert.StartsWith("<container><input type=\"hidden\" id=\"ProjectId\" name=\"ProjectId\" />", html[2]);
            Assert.Contains("<section><input type=\"text\" id=\"Budget\" name=\"Budget\" />", html[2]);
            Assert.Contains("<input type=\"date\" id=\"StartDate\" name=\"StartDate\" />", html[2]);
            Assert.Contains("<input type=\"checkbox\" id=\"Done\" name=\"Done\" />", html[2]);
        }

        [Fact]
        public void W2_Pages_RenderIntoMasterWithRightsOrderAndTemplates()
        {
            // The same page is rendered for the ordinary user and for the boss, and the two
            // results are split on the form feed.
            var html = db.Run((s, c) =>
            {
                var page = new Model(s).Pages.Find("Reports");
                return new PageBuilder(page, s, User.Get(s, "jdoe")).Render() + "\f" + new PageBuilder(page, s, User.Get(s, "chief")).Render();
            }, "ru-RU").Split('\f');

            var user = html[0];
            // The page title, translated, replaces the master's title, and the master's own
            // placeholder content is dropped.
            Assert.StartsWith("<title>Отчёты</title>", user.Trim());
            Assert.DoesNotContain("master", user);
            Assert.DoesNotContain("secret", user);
            Assert.DoesNotContain("hidden", user);
            var parts = new[] { "<main>", "<p>mine</p>", "<section>", "<h1>Привет</h1>", "</section>", "<div id=\"card\">", "<i>clock</i>", "<script>",
                "page.templates['card'] = {content:'\\u003cb\\u003eПривет\\u003c/b\\u003e'};", "page.Load();", "</script>", "</main>" };
            // Ordering the parts by position and keeping the ones present gives back the whole
            // list only if every part appears, in this order.
            Assert.Equal(parts, parts.OrderBy(p => user.IndexOf(p)).Where(p => user.Contains(p)));
            Assert.Matches("Taldenia.Workspace.initUser\\(\\{\"Id\":\\d+,\"Account\":\"jdoe\"", user);

            var boss = html[1];
            // The boss has no UserPageElement rows, so mine follows the section in its default
            // order, and the access-managed element is shown.
            Assert.True(boss.IndexOf("<section>") < boss.IndexOf("<p>mine</p>"));
            Assert.Contains("<p>secret</p>", boss);
            Assert.DoesNotContain("hidden", boss);

            var side = db.Run((s, c) => // a second placeholder before the one the page fills stays
            {
                var page = new Model(s).Pages.Find("Reports");
                // A second placeholder is added to the master's title element before body. Its
                // content must stay in the output, and the main element must still render.
                page.MasterPage.Elements.First(e => e.Content == "<title>Master</title>").Content += "<taldenia:Content ContentPlaceHolderId='side'>side</taldenia:Content>";
                return new PageBuilder(page, s, User.Get(s, "jdoe")).Render();
            }, "ru-RU");
            Assert.Contains("ContentPlaceHolderId='side'>side</taldenia:Content>", side);
            Assert.Contains("<main>", side);
        }
    }
}
