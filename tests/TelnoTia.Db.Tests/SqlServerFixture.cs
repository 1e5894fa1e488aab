using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using TelnoTia.Db.Meta;
using SqlServerStandIn;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// One SQL Server stand-in for the whole test run, on the port that App.config's PRIZConnectionString names;
    /// each test class gets a database of its own through <see cref="DatabaseFixture"/>.
    /// </summary>
    public static class SqlServer
    {
        /// <summary>
        /// Lazy with its default thread safety, so one server per process is started by the first
        /// Start, whichever thread calls it.
        /// </summary>
        private static readonly Lazy<TdsServer> server = new Lazy<TdsServer>(() =>
        {
            // Mono's System.Web, outside a hosted application, puts a config system under ConfigurationManager that does not
            // read this test assembly's config (AreaManager reads it with an HttpContext current): mark that step done (or, if
            // it ran already, put the application's config system back)
            var web = typeof(System.Web.Configuration.WebConfigurationManager).GetField("config", BindingFlags.NonPublic | BindingFlags.Static);
            if (web.GetValue(null) == null)
                web.SetValue(null, Activator.CreateInstance(web.FieldType, true));
            else
                typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null,
                    Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
            var folder = Path.Combine(Path.GetTempPath(), "telnotia-sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The port comes after the comma in Data Source, e.g. "localhost,14330" gives 14330. A
            // Data Source without a comma throws here.
            var result = new TdsServer(new SqlConnectionStringBuilder(ConnectionString("master")).DataSource.Split(',')[1].ToInt(), folder);
            result.Start();
            // Disposed when the AppDomain unloads, so the port is freed at the end of the run.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => result.Dispose();
            return result;
        });

        public static string ConnectionString(string database)
        {
            // Only the catalog changes; every other setting comes from App.config.
            return new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString) { InitialCatalog = database }.ConnectionString;
        }

        public static void Start()
        {
            // Reading Value forces the Lazy to create and start the server.
            _ = server.Value;
        }

        private static int ToInt(this string value)
        {
            return int.Parse(value);
        }
    }

    /// <summary>
    /// A new database made by DbSession.CreateDatabase, and an open session on it
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public DatabaseFixture() : this(DbSession.DbFeatures.All)
        {
        }

        protected DatabaseFixture(IEnumerable<DbSession.DbFeature> features)
        {
            SqlServer.Start();
            // A GUID name keeps each fixture's database apart from every other in the same server.
            Name = "T" + Guid.NewGuid().ToString("N");
            ConnectionString = SqlServer.ConnectionString(Name);
            // This session only creates the database; Session is opened separately below.
            new DbSession(ConnectionString).CreateDatabase(features);
            Session = OpenSession();
        }

        public string Name { get; private set; }

        public string ConnectionString { get; private set; }

        public DbSession Session { get; private set; }

        /// <summary>A new session on the database, open</summary>
        public DbSession OpenSession()
        {
            var session = new DbSession(ConnectionString);
            session.Open();
            return session;
        }

        /// <summary>The model as stored now, loaded on a new session</summary>
        public Model LoadModel()
        {
            return new Model(OpenSession());
        }

        public void Dispose()
        {
            if (Session.Active)
                Session.Close();
        }
    }
}
