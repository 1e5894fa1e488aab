/*
 * Hosts a copy of the RouteSite test site in its own ASP.NET application domain, drives routed
 * requests through it, and checks that the mapping extensions add only to the collection they are
 * called on. StartSite copies the site and the needed assemblies into a fresh temp folder and
 * creates a SiteHost inside that domain. Each request goes through Within, which limits every
 * cross-domain call to 60 seconds. StopSite unloads the domain and deletes the folder. A result
 * reads as the status, a space and the trimmed body, e.g. "200 type:t-1".
 */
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
            /// <summary>
            /// Worker request that records the status the runtime sends instead of writing it out,
            /// and turns a non-null body into a form POST.
            /// </summary>
            sealed class Request : SimpleWorkerRequest
            {
                /// <summary>
                /// Starts at 200 because SendStatus only overwrites it, so a request that never
                /// sets a status reads as 200.
                /// </summary>
                public int Status = 200;
                readonly byte[] body;
                public Request(string page, TextWriter output, byte[] body) : base(page, "", output) { this.body = body; }
                public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
                /// <summary>
                /// A null body means GET; any body, even an empty one, makes the request a POST.
                /// </summary>
                public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
                public override byte[] GetPreloadedEntityBody() { return body; }
                public override bool IsEntireEntityBodyIsPreloaded() { return true; }
                public override string GetKnownRequestHeader(int index)
                {
                    // The form content type lets the runtime parse the body into Request.Form; the
                    // length is in UTF-8 bytes, e.g. "a=й" is 4 bytes for 3 characters.
                    if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded; charset=UTF-8";
                    if (body != null && index == HeaderContentLength) return body.Length.ToString();
                    return base.GetKnownRequestHeader(index);
                }
            }

            /// <summary>
            /// Runs one request synchronously in this domain; the post body is encoded as UTF-8 to
            /// match the Content-Length reported above.
            /// </summary>
            public string Get(string page, string postBody = null)
            {
                var output = new StringWriter();
                var request = new Request(page, output, postBody == null ? null : System.Text.Encoding.UTF8.GetBytes(postBody));
                HttpRuntime.ProcessRequest(request);
                return request.Status + " " + output.ToString().Trim();
            }

            public void Stop() { HttpRuntime.UnloadAppDomain(); }
            /// <summary>
            /// A null lease makes the remoted host live indefinitely, so the proxy held by the test
            /// domain does not expire between requests.
            /// </summary>
            public override object InitializeLifetimeService() { return null; }
        }

        /// <summary>
        /// Runs the call on a pool thread so that a hung site fails the test after 60 seconds
        /// instead of blocking the run; an exception from the call comes out of the wait wrapped in
        /// an AggregateException.
        /// </summary>
        internal static T Within<T>(Func<T> call)
        {
            var task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "the hosted site did not answer in time");
            return task.Result;
        }

        /// <summary>The site copied to a new folder, with the project's assemblies in its bin/, and hosted there</summary>
        internal static SiteHost StartSite(out string site)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            site = Path.Combine(Path.GetTempPath(), "routesite-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(bin, "RouteSite"), "*", SearchOption.AllDirectories))
            {
                // Strips the source root and its separator to get the relative path, e.g.
                // RouteSite/App_Code/RouteHandlers.cs becomes App_Code/RouteHandlers.cs under the
                // site folder.
                var target = Path.Combine(site, file.Substring(Path.Combine(bin, "RouteSite").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            // ASP.NET loads the site's code from its bin folder, so these assemblies, including
            // the test assembly that holds SiteHost, must be there.
            foreach (var dll in new[] { "TelnoTia.Db.dll", "TelnoTia.Db.Web.dll", "TelnoTia.Db.Tests.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(site, "bin", dll));
            // Copied into a local because a lambda cannot capture an out parameter.
            var path = site;
            return Within(() => (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", path));
        }

        internal static void StopSite(SiteHost host, string site)
        {
            // Each step swallows its own failure, so a failed unload still lets the folder be
            // deleted; the delete ignores only IOException.
            try { host.Stop(); } catch (Exception) { }
            try { Directory.Delete(site, true); } catch (IOException) { }
        }

        [Fact]
        public void W14_Routes_EachFormReachesItsHandlerWithRouteData()
        {
            var host = StartSite(out var site);
            try
            {
                Assert.Equal("200 type:t-1", Within(() => host.Get("type/t-1")));          // by type: ClassRoute
                Assert.Equal("200 type:t-2", Within(() => host.Get("type/t-2")));          // a new handler per request
                Assert.Equal("200 ashx:a-1", Within(() => host.Get("ashx/a-1")));          // by virtual path (.ashx)
                // With no segment after ashx, the name comes from the route's defaults.
                Assert.Equal("200 ashx:default", Within(() => host.Get("ashx")));          // the route's defaults
                Assert.Equal("200 instance:i-1", Within(() => host.Get("instance/i-1")));  // by handler instance
                Assert.Equal("200 page:p-1", Within(() => host.Get("page/p-1")));          // MapPageRoute (.aspx)
                // No route matches, so only the 404 status prefix is checked.
                Assert.StartsWith("404 ", Within(() => host.Get("nowhere/x")));
            }
            finally
            {
                StopSite(host, site);
            }
        }

        /// <summary>
        /// Registered as a type and as an instance only; it never runs.
        /// </summary>
        class Handler : IHttpHandler
        {
            public bool IsReusable { get { return true; } }
            public void ProcessRequest(HttpContext context) { }
        }

        [Fact]
        public void W14_Map_AddsToTheCollectionItIsCalledOn()
        {
            var routes = new RouteCollection();
            // The size of the process-wide table before mapping, to show that none of the calls
            // below touched it.
            int global = RouteTable.Routes.Count;
            routes.MapHttpHandlerRoute("a/{x}", typeof(Handler));
            routes.MapHttpHandlerRoute("b", "b/{x}", "~/B.ashx");
            routes.MapHttpHandlerRoute("c", "c/{x}", new Handler());
            // RouteCollection has its own instance MapPageRoute with this signature, and instance
            // methods win over extensions, so the extension is called statically.
            RoutingExtensions.MapPageRoute(routes, "d", "d/{x}", "~/D.aspx");
            routes.MapPageRoute("e", "e/{x}", new Handler(), new RouteValueDictionary { { "x", "1" } });
            Assert.Equal(5, routes.Count);
            Assert.Equal(global, RouteTable.Routes.Count);
            Assert.Equal("c/{x}", ((Route)routes["c"]).Url);
            // The route mapped by type comes first, and its handler is a ClassRoute.
            Assert.IsType<ClassRoute>(((Route)routes[0]).RouteHandler);
            Assert.Equal("1", ((Route)routes["e"]).Defaults["x"]);
        }
    }
}
