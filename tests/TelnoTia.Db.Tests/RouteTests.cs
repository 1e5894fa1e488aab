using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using TelnoTia.Db.Web;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>Routes registered through RoutingExtensions, served by a hosted ASP.NET application: the test site
    /// RouteSite (Global.asax registers one route of each form) runs in Mono's ASP.NET runtime (System.Web.Hosting
    /// ApplicationHost, the runtime xsp4 hosts; Debian's xsp4 4.2 itself does not start on Mono 6.8), and each
    /// routed URL goes through the whole pipeline (Application_Start, UrlRoutingModule, BuildManager, handler).</summary>
    [Collection("AspNetHost")]
    public class RouteTests
    {
        /// <summary>Lives in the site's AppDomain (loaded from its bin/); runs one request there.</summary>
        public sealed class SiteHost : MarshalByRefObject
        {
            sealed class Request : SimpleWorkerRequest
            {
                public int Status = 200;
                public Request(string page, TextWriter output) : base(page, "", output) { }
                public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            }

            public string Get(string page)
            {
                var output = new StringWriter();
                var request = new Request(page, output);
                HttpRuntime.ProcessRequest(request);
                return request.Status + " " + output.ToString().Trim();
            }

            public void Stop() { HttpRuntime.UnloadAppDomain(); }
            public override object InitializeLifetimeService() { return null; }
        }

        static T Within<T>(Func<T> call)
        {
            var task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "the hosted site did not answer in time");
            return task.Result;
        }

        [Fact]
        public void W14_Routes_EachFormReachesItsHandlerWithRouteData()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var site = Path.Combine(Path.GetTempPath(), "routesite-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(bin, "RouteSite"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(site, file.Substring(Path.Combine(bin, "RouteSite").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var dll in new[] { "TelnoTia.Db.dll", "TelnoTia.Db.Web.dll", "TelnoTia.Db.Tests.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(site, "bin", dll));
            var host = Within(() => (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site));
            try
            {
                Assert.Equal("200 type:t-1", Within(() => host.Get("type/t-1")));          // by type: ClassRoute
                Assert.Equal("200 type:t-2", Within(() => host.Get("type/t-2")));          // a new handler per request
                Assert.Equal("200 ashx:a-1", Within(() => host.Get("ashx/a-1")));          // by virtual path (.ashx)
                Assert.Equal("200 ashx:default", Within(() => host.Get("ashx")));          // the route's defaults
                Assert.Equal("200 instance:i-1", Within(() => host.Get("instance/i-1")));  // by handler instance
                Assert.Equal("200 page:p-1", Within(() => host.Get("page/p-1")));          // MapPageRoute (.aspx)
                Assert.StartsWith("404 ", Within(() => host.Get("nowhere/x")));
            }
            finally
            {
                try { host.Stop(); } catch (Exception) { }
                try { Directory.Delete(site, true); } catch (IOException) { }
            }
        }

        class Handler : IHttpHandler
        {
            public bool IsReusable { get { return true; } }
            public void ProcessRequest(HttpContext context) { }
        }

        [Fact]
        public void W14_Map_AddsToTheCollectionItIsCalledOn()
        {
            var routes = new RouteCollection();
            int global = RouteTable.Routes.Count;
            routes.MapHttpHandlerRoute("a/{x}", typeof(Handler));
            routes.MapHttpHandlerRoute("b", "b/{x}", "~/B.ashx");
            routes.MapHttpHandlerRoute("c", "c/{x}", new Handler());
            RoutingExtensions.MapPageRoute(routes, "d", "d/{x}", "~/D.aspx");
            routes.MapPageRoute("e", "e/{x}", new Handler(), new RouteValueDictionary { { "x", "1" } });
            Assert.Equal(5, routes.Count);
            Assert.Equal(global, RouteTable.Routes.Count);
            Assert.Equal("c/{x}", ((Route)routes["c"]).Url);
            Assert.IsType<ClassRoute>(((Route)routes[0]).RouteHandler);
            Assert.Equal("1", ((Route)routes["e"]).Defaults["x"]);
        }
    }
}
