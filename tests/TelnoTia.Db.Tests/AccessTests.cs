/*
 * Integration tests for accounts and roles, per-entity access matrices, access rules, change
 * requests with review cycles, and password checks, all run against the database that
 * DatabaseFixture provides through db.Session. Each test sets up its data with Model, the
 * session's DAO and raw SQL. Many tests then read the data back through a second session from
 * db.OpenSession to prove it was stored. Each test uses its own suffixed entity and account names,
 * which keeps the tests apart in the shared database. Password validation runs in a separate
 * ASP.NET AppDomain that HostSite creates, and AccessSiteHost is the object called across that
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using TelnoTia.Db.Web;
using TelnoTia.Db.Web.Access;
using TelnoTia.Db.Web.Helpers;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>Lives in an ASP.NET application's AppDomain (ApplicationHost, its web.config names the database);
    /// validates within a request context there, as a web application calls Security.</summary>
    public sealed class AccessSiteHost : MarshalByRefObject
    {
        /// <summary>
        /// Each call installs a new HttpContext on this thread before ValidateUser runs. The
        /// context wraps a worker request for the page "login" and discards its output to
        /// TextWriter.Null.
        /// </summary>
        public bool Validate(string userName, string password, bool useHash)
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("login", "", TextWriter.Null));
            return Security.ValidateUser(userName, password, useHash);
        }

        /// <summary>
        /// Unloads the hosted application's AppDomain. The test calls this before it deletes the
        /// site folder.
        /// </summary>
        public void Stop() { HttpRuntime.UnloadAppDomain(); }
        /// <summary>
        /// Returning null gives the remote object an unlimited lease, so the proxy the test holds
        /// does not expire while the test runs.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }
    }

    /// <summary>
    /// C19, W10, W11, W13: users and roles, access rights, change requests, passwords
    /// </summary>
    [Collection("AspNetHost")]
    public class AccessTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// One instance is shared by every test of this class through the xUnit class fixture, so
        /// rows written by one test stay in the database the others see.
        /// </summary>
        private readonly DatabaseFixture db;

        public AccessTests(DatabaseFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// The new entity's Title equals its name. Each role name becomes both the role's Name and
        /// its Identifier, in the order given. The tests rely on Roles[0] being the first name
        /// passed.
        /// </summary>
        private static Model.Entity AddEntity(Model model, string name, params string[] roles)
        {
            var entity = model.Entities.AddNew();
            entity.Name = name;
            entity.Title = name;
            foreach (var roleName in roles)
            {
                var role = entity.Roles.AddNew();
                role.Name = roleName;
                role.Identifier = roleName;
            }
            entity.Save();
            return entity;
        }

        /// <summary>
        /// Creates the user through the session, then reads it back by account name, so the
        /// returned User carries its database id.
        /// </summary>
        private User AddUser(string account)
        {
            db.Session.CreateWebUser(account, account + "@example.test", account, "Test");
            return User.Get(db.Session, account);
        }

        private long AddAccount(string table, string name)
        {
            // Inserts an enabled Account row whose login and name both equal name, then reads back
            // its identity. SCOPE_IDENTITY is numeric in SQL Server, so the CAST to bigint is what
            // lets the result unbox to long.
            var id = (long)db.Session.ExecuteScalar("INSERT INTO Account (Account, Name, Enabled) VALUES (@Name, @Name, 1); SELECT CAST(SCOPE_IDENTITY() AS bigint)", new SqlParam("Name", name));
            // Adds the row of the subtype table that shares that id. The key column is the table
            // name plus Id, for example OrgUnitId for the table OrgUnit.
            db.Session.ExecuteNonQuery("INSERT INTO [" + table + "] (" + table + "Id) VALUES (@Id)", new SqlParam("Id", id));
            return id;
        }

        [Fact]
        public void C19_UsersAndRoles()
        {
            var model = new Model(db.Session);
            var project = AddEntity(model, "Project19", "Manager", "Member");
            var orgUnitEntity = AddEntity(model, "OrgUnit", "Head", "Deputy");
            var manager = project.Roles.Find("Manager", false);
            var member = project.Roles.Find("Member", false);

            var anna = AddUser("anna19");
            var boris = AddUser("boris19");
            var carl = AddUser("carl19");
            // Gives boris an alternate login; the test later expects User.Get to resolve that
            // login by account name to him.
            db.Session.ExecuteNonQuery("UPDATE Account SET AltAccount = 'DOMAIN\\boris' WHERE AccountId = @Id", new SqlParam("Id", boris.Id));
            var unit = AddAccount("OrgUnit", "Unit19");
            var group = AddAccount("Group", "Group19");
            // carl gets no role directly. He is a member of Group19, and the group receives the
            // Member role below.
            db.Session.ExecuteNonQuery("INSERT INTO GroupMember (GroupId, AccountId) VALUES (@G, @A)", new SqlParam("G", group), new SqlParam("A", carl.Id));
            // This impersonation row is not hierarchical. The asserts below expect boris, who
            // holds OrgUnit's first role in Unit19, to receive the Member role that Unit19 holds
            // on activity 1.
            db.Session.ExecuteNonQuery("INSERT INTO ImpersonateRole (EntityId, OrgUnitRoleId, IsHierarchical) VALUES (@E, @R, 0)", new SqlParam("E", project.Id), new SqlParam("R", orgUnitEntity.Roles[0].Id));
            db.Session.DAO.InsertRoleData(orgUnitEntity.Id, unit, boris.Id, orgUnitEntity.Roles[0].Id);
            // On activity 1 of Project19, Manager goes to anna and Member goes to both the unit
            // and the group. Nothing is granted on activity 2.
            db.Session.DAO.InsertRoleData(project.Id, 1L, anna.Id, manager.Id);
            db.Session.DAO.InsertRoleData(project.Id, 1L, unit, member.Id);
            db.Session.DAO.InsertRoleData(project.Id, 1L, group, member.Id);

            // A separate session reloads the model, so these asserts check what was stored rather
            // than the objects still in memory.
            var other = db.OpenSession();
            var reloaded = new Model(other);
            Assert.Equal(2, reloaded.Entities.Find("Project19").Roles.Count);
            Assert.Equal("Manager", Model.Role.Get(reloaded, other, manager.Id).Name);
            other.Close();
            // The alternate login resolves to the same user id. An unknown account gives null
            // instead of throwing.
            Assert.Equal(boris.Id, User.Get(db.Session, "DOMAIN\\boris").Id);
            Assert.Equal("carl19", User.Get(db.Session, carl.Id).Account);
            Assert.Null(User.Get(db.Session, "nobody"));
            Assert.Contains(User.GetAllUsers(db.Session, true), u => u.Account == "boris19");

            // anna holds her role directly, boris gets his through the unit he heads, and carl
            // gets his through group membership. Activity 2 yields nothing, so roles are granted
            // per data id.
            Assert.Equal(new[] { manager.Id }, anna.GetActivityRoles(db.Session, project, 1L).Select(r => r.Id));
            Assert.Equal(new[] { member.Id }, boris.GetActivityRoles(db.Session, project, 1L).Select(r => r.Id));
            Assert.Equal(new[] { member.Id }, carl.GetActivityRoles(db.Session, project, 1L).Select(r => r.Id));
            Assert.Empty(anna.GetActivityRoles(db.Session, project, 2L));
            Assert.Equal(new[] { "anna19" }, User.GetRoleAcivitysUser(db.Session, manager, project, 1L).Select(u => u.Account));
            // The result lists the role holders themselves as well: the group and unit accounts
            // appear next to the people who get the role through them. The list is sorted here so
            // the comparison is stable.
            Assert.Equal(new[] { "boris19", "carl19", "Group19", "Unit19" }, User.GetRoleAcivitysUser(db.Session, member, project, 1L).Select(u => u.Account).OrderBy(a => a));
            // on 3, the role goes to Unit19c, in which Sub19 is deputy; Sub19's parent Top19 is headed by dora, and Head impersonates hierarchically
            var dora = AddUser("dora19");
            var top = AddAccount("OrgUnit", "Top19");
            var sub = AddAccount("OrgUnit", "Sub19");
            var unit3 = AddAccount("OrgUnit", "Unit19c");
            db.Session.ExecuteNonQuery("UPDATE OrgUnit SET ParentId = @P WHERE OrgUnitId = @U", new SqlParam("P", top), new SqlParam("U", sub));
            // Unlike the first impersonation row, this one is hierarchical (IsHierarchical = 1).
            db.Session.ExecuteNonQuery("INSERT INTO ImpersonateRole (EntityId, OrgUnitRoleId, IsHierarchical) VALUES (@E, @R, 1)", new SqlParam("E", project.Id), new SqlParam("R", orgUnitEntity.Roles[0].Id));
            db.Session.DAO.InsertRoleData(orgUnitEntity.Id, unit3, sub, orgUnitEntity.Roles[1].Id);
            db.Session.DAO.InsertRoleData(orgUnitEntity.Id, top, dora.Id, orgUnitEntity.Roles[0].Id);
            db.Session.DAO.InsertRoleData(project.Id, 3L, unit3, member.Id);
            Assert.Equal(new[] { member.Id }, dora.GetActivityRoles(db.Session, project, 3L).Select(r => r.Id));
            // boris is absent from this list because Unit19 holds no role on activity 3; only the
            // unit, its deputy Sub19 and dora get the role.
            Assert.Equal(new[] { "dora19", "Sub19", "Unit19c" }, User.GetRoleAcivitysUser(db.Session, member, project, 3L).Select(u => u.Account).OrderBy(a => a));
        }

        [Fact]
        public void W10_EntityAccess_SaveLoadAndUserAccess()
        {
            // The entities are created through db.Session, then read back through a new session,
            // so program and project come from the stored model.
            var setup = new Model(db.Session);
            AddEntity(setup, "Program10", "Director");
            AddEntity(setup, "Project10", "Manager", "Member");
            var session = db.OpenSession();
            var model = new Model(session);
            var program = model.Entities.Find("Program10");
            var project = model.Entities.Find("Project10");
            var manager = project.Roles.Find("Manager", false);
            var anna = AddUser("anna10");
            var boris = AddUser("boris10");
            var dora = AddUser("dora10");
            db.Session.DAO.InsertRoleData(project.Id, 1L, anna.Id, manager.Id);
            db.Session.DAO.InsertRoleData(program.Id, 5L, dora.Id, program.Roles[0].Id);
            // Activity 5 of Program10 is made the parent of activity 1 of Project10. The asserts
            // expect dora's role on program 5 to reach project record 1 through this link.
            db.Session.ExecuteNonQuery("INSERT INTO Activity (ActivityId, EntityId, ParentId) VALUES (5, @P, NULL), (1, @E, 5)", new SqlParam("P", program.Id), new SqlParam("E", project.Id));

            var budget = Guid.NewGuid().ToString("N");
            var notes = Guid.NewGuid().ToString("N");
            var access = new EntityAccess(project, 0, 0);
            // The field is hidden by default, both for everyone and for role holders, so only its
            // two role rows grant access. Manager gets write access; the program's first role gets
            // read-only access through ParentEntityId.
            var field = new AccessItem(access, AccessItemType.Field, budget) { DefaultIsVisible = false, RoleDefaultIsVisible = false };
            field.Roles.Add(new AccessItemRole("field") { RoleId = manager.Id });
            field.Roles.Add(new AccessItemRole("field") { RoleId = program.Roles[0].Id, ParentEntityId = program.Id, IsReadonly = true });
            access.DefaultItems.Add(field);
            // The form element keeps the default visibility settings and is marked required.
            access.DefaultItems.Add(new AccessItem(access, AccessItemType.FormElement, notes) { IsRequired = true });
            access.Save();

            // A fresh EntityAccess reloads what Save stored, so the counts below come from the
            // database.
            access = new EntityAccess(project, 0, 0);
            Assert.Equal(2, access.DefaultItems.Count);
            Assert.Equal(2, access.DefaultItems.GetItem(AccessItemType.Field, budget).Roles.Count);
            Assert.True(access.DefaultItems.GetItem(AccessItemType.FormElement, notes).IsRequired);

            // Entries are keyed by the lower-case item type followed by the item name, for example
            // "field" + budget or "formelement" + notes.
            var byAnna = access.GetUserAccess(db.Session, anna, 1L);
            Assert.True(byAnna.HasRoles);
            Assert.True(byAnna["field" + budget].IsVisible);
            Assert.False(byAnna["field" + budget].IsReadonly);
            // boris holds no role, so the field stays hidden. The form element is still visible to
            // him, but read-only and required.
            var byBoris = access.GetUserAccess(db.Session, boris, 1L);
            Assert.False(byBoris.HasRoles);
            Assert.False(byBoris["field" + budget].IsVisible);
            Assert.True(byBoris["formelement" + notes].IsVisible);
            Assert.True(byBoris["formelement" + notes].IsReadonly);
            Assert.True(byBoris["formelement" + notes].IsRequired);
            // dora reaches the field only through the parent program's role, so she sees it
            // read-only, as that role row says.
            var byDora = access.GetUserAccess(db.Session, dora, 1L);
            Assert.True(byDora["field" + budget].IsVisible);
            Assert.True(byDora["field" + budget].IsReadonly);

            db.Session.DAO.InsertRoleData(program.Id, 5L, anna.Id, program.Roles[0].Id); // anna comes through two roles, once in the list
            // The result is keyed "read" and "write". anna appears in both lists because her
            // Manager role can write. She appears once in the read list even though two of her
            // roles grant it.
            var users = access.GetAccessItemUsers(db.Session, 1L, AccessItemType.Field, budget);
            Assert.Equal(new[] { "anna10", "dora10" }, users["read"].Select(u => u.Account).OrderBy(a => a));
            Assert.Equal(new[] { "anna10" }, users["write"].Select(u => u.Account));

            // A Hide local profile on data id 1 overrides even the Manager's visibility. Deleting
            // the profile brings back the result of the matrix.
            LocalProfile.SetLocalProfile(db.Session, project, 1, AccessItemType.Field, budget, LocalProfileValue.Hide);
            Assert.False(access.GetUserAccess(db.Session, anna, 1L)["field" + budget].IsVisible);
            LocalProfile.DeleteLocalProfile(db.Session, project, 1, AccessItemType.Field, budget);
            Assert.True(access.GetUserAccess(db.Session, anna, 1L)["field" + budget].IsVisible);

            // ApplyLocalProfile keeps an element's reviewers when the profile is Required and
            // drops them all when it is Hide.
            var reviewed = new ElementAccess("field") { ReviewCycleId = 3 };
            reviewed.Reviewers.Add(new ElementAccess.ReviewerInfo { Id = anna.Id, Name = "anna10", Type = "user" });
            Assert.Equal(new[] { anna.Id }, reviewed.ApplyLocalProfile(LocalProfileValue.Required).Reviewers.Select(r => r.Id));
            Assert.Empty(reviewed.ApplyLocalProfile(LocalProfileValue.Hide).Reviewers);
            session.Close();
        }

        [Fact]
        public void W10_AccessRule_FirstMatchingRuleSelectsItsMatrix()
        {
            var setup = new Model(db.Session);
            AddEntity(setup, "Project10r", "Manager");
            // The rule script returns 1 only when the Status parameter is 'closed'. Its parameters
            // come from the dictionary passed to EntityAccess below.
            var closed = setup.RuleTypes["AccessRules"].Rules.AddNew();
            closed.Name = "Closed10";
            closed.Script = "SELECT CASE WHEN @Status = N'closed' THEN 1 ELSE 0 END";
            closed.Save();
            var anna = AddUser("anna10r");
            var session = db.OpenSession();
            var model = new Model(session);
            var project = model.Entities.Find("Project10r");
            db.Session.DAO.InsertRoleData(project.Id, 1L, anna.Id, project.Roles[0].Id);
            var rule = new AccessRule(project, 0) { Name = "closed", Rule = model.RuleTypes["AccessRules"].Rules.Find("Closed10") };
            rule.Save();

            var item = Guid.NewGuid().ToString("N");
            var access = new EntityAccess(project, 0, 0);
            access.DefaultItems.Add(new AccessItem(access, AccessItemType.Field, item));
            access.Save();
            // Built with Status set to closed, the access resolves to the saved rule, shown by
            // RuleId. Items added to RuleItems and saved therefore form that rule's own matrix.
            access = new EntityAccess(project, 0, session, new Dictionary<string, object> { { "Status", "closed" } });
            Assert.Equal(rule.Id, access.RuleId);
            access.RuleItems.Add(new AccessItem(access, AccessItemType.Field, item) { RoleDefaultIsReadonly = true });
            access.Save();

            // With Status open the rule does not match, so the default matrix applies and anna can
            // write the field. With Status closed, the rule's matrix makes the field read-only.
            Assert.False(new EntityAccess(project, 0, session, new Dictionary<string, object> { { "Status", "open" } }).GetUserAccess(session, anna, 1L)["field" + item].IsReadonly);
            access = new EntityAccess(project, 0, session, new Dictionary<string, object> { { "Status", "closed" } });
            Assert.True(access.GetUserAccess(session, anna, 1L)["field" + item].IsReadonly);
            session.Close();
        }

        [Fact]
        public void W11_ChangeRequestAndReviewCycle()
        {
            AddEntity(new Model(db.Session), "Project11", "Reviewer");
            var author = AddUser("author11");
            var reviewer = AddUser("reviewer11");
            var session = db.OpenSession();
            var model = new Model(session);
            var project = model.Entities.Find("Project11");

            // The grouping review cycle for the project is saved first. It then gets one reviewer
            // by account and one by role.
            var cycle = new ReviewCycle(model, db.Session, author) { Name = "Budget", Entity = project, IsGrouping = true };
            cycle.Save();
            var byUser = cycle.Reviewers.AddNew();
            byUser.AccountId = reviewer.Id;
            byUser.Save();
            var byRole = cycle.Reviewers.AddNew();
            byRole.RoleId = project.Roles[0].Id;
            byRole.Save();

            // The change request targets data id 7 of the project and is put on review as soon as
            // it is saved.
            var request = new ChangeRequest(model, db.Session, author) { Entity = project, DataId = 7, ReviewCycle = cycle, Description = "raise", IsOnReview = true };
            request.Save();

            // The request is reloaded as reviewer11, a different user. CreationAuthorId must still
            // name the author who saved it.
            var loaded = new ChangeRequest(model, db.Session, reviewer, request.Id);
            Assert.Equal(project.Id, loaded.EntityId);
            Assert.Equal(7, loaded.DataId);
            Assert.True(loaded.IsOnReview);
            Assert.False(loaded.IsAgreed);
            Assert.Equal(author.Id, (long)loaded["CreationAuthorId"]);
            // CreationDate is compared with local time, with five minutes of slack.
            Assert.True((DateTime)loaded["CreationDate"] > DateTime.Now.AddMinutes(-5));
            Assert.Equal("Budget", loaded.ReviewCycle.Name);
            Assert.True(loaded.ReviewCycle.IsGrouping);
            var reviewers = loaded.ReviewCycle.Reviewers;
            Assert.Equal(2, reviewers.Count);
            // The two reviewers are told apart by which id is set: AccountId is non-zero for the
            // user entry, and RoleId is non-zero for the role entry.
            Assert.Equal("reviewer11", reviewers.Single(r => r.AccountId != 0).Account.Account);
            Assert.Equal("Reviewer", reviewers.Single(r => r.RoleId != 0).Role.Name);

            // Agreeing and saving as the reviewer must record the reviewer as ChangeAuthorId,
            // while the creation fields stay as they were.
            loaded.IsAgreed = true;
            loaded.Save();
            loaded = new ChangeRequest(model, db.Session, author, request.Id);
            Assert.True(loaded.IsAgreed);
            Assert.Equal(reviewer.Id, (long)loaded["ChangeAuthorId"]);
            session.Close();
        }

        /// <summary>
        /// Builds an ASP.NET site in the given folder: copies the three assemblies from the test's
        /// base directory into bin and writes a web.config whose PRIZConnectionString is the
        /// fixture's connection string. It then returns a proxy to an AccessSiteHost created in the
        /// new application domain. File.Copy throws when a target already exists, so the folder
        /// must be new.
        /// </summary>
        private AccessSiteHost HostSite(string site)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var dll in new[] { "TelnoTia.Db.dll", "TelnoTia.Db.Web.dll", "TelnoTia.Db.Tests.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(site, "bin", dll));
            File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><connectionStrings><add name=\"PRIZConnectionString\" connectionString=\"" +
                db.ConnectionString + "\" /></connectionStrings></configuration>");
            return (AccessSiteHost)ApplicationHost.CreateApplicationHost(typeof(AccessSiteHost), "/", site);
        }

        [Fact]
        public void W13_ValidateUser_PlainAndHashed_AndSystemUser()
        {
            var plain = AddUser("plain13");
            var hashed = AddUser("hashed13");
            // plain13 gets a stored password. hashed13 gets a hash of p@ss made with the salt
            // salt13, stored together with that salt.
            db.Session.DAO.UpdatePassword(plain.Id, "s3cret");
            db.Session.DAO.UpdateHashPassword(hashed.Id, CryptoUtility.GenerateHash("p@ss", "salt13"), "salt13");
            var folder = Path.Combine(Path.GetTempPath(), "accesssite-" + Guid.NewGuid().ToString("N"));
            var site = HostSite(folder);

            // The useHash flag selects the check. plain13 passes only with useHash false and the
            // exact letter case; hashed13 passes only with useHash true. An unknown account gives
            // false.
            Assert.True(site.Validate("plain13", "s3cret", false));
            Assert.False(site.Validate("plain13", "S3cret", false));
            Assert.True(site.Validate("hashed13", "p@ss", true));
            Assert.False(site.Validate("hashed13", "s3cret", true));
            Assert.False(site.Validate("plain13", "s3cret", true));
            Assert.False(site.Validate("nobody", "s3cret", false));
            // The hosted domain is unloaded before the temporary site folder is deleted
            // recursively.
            site.Stop();
            Directory.Delete(folder, true);

            // The system user context is read through the fixture's session. Its id, account, mail
            // flag and deputy name are compared with fixed values.
            var context = ContextHelper.GetSystemTelsarioUserContext(db.Session);
            Assert.Equal(100060, context.User.Id);
            Assert.Equal("system", context.User.Account);
            Assert.True(context.User.IsReceiveMail);
            Assert.Equal("System User", context.DeputyUser.FullName);
        }
    }
}
