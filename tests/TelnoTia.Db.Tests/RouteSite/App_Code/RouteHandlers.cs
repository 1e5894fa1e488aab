// Handlers of the route test site (the caller's classes), compiled by ASP.NET from App_Code.
using System.Web;
using System.Web.Routing;
using TelnoTia.Db.Web;

// Registered by type: ClassRoute creates one per request and gives it the RouteData.
public class TypeHandler : IHttpHandler, IHttpHandlerRouted
{
    public RouteData RouteData { get; set; }
    /// <summary>
    /// False because RouteData is set on the instance itself, so one instance must not serve a
    /// second request with another request's values.
    /// </summary>
    public bool IsReusable { get { return false; } }
    public void ProcessRequest(HttpContext context) { context.Response.Write("type:" + RouteData.Values["name"]); }
}

// Registered as an instance: HttpHandlerRoute returns it as is; the route values come with the request.
public class InstanceHandler : IHttpHandler
{
    /// <summary>
    /// True here because the handler keeps no state; each request's route values are read from that
    /// request's RequestContext.
    /// </summary>
    public bool IsReusable { get { return true; } }
    public void ProcessRequest(HttpContext context)
    {
        context.Response.Write("instance:" + context.Request.RequestContext.RouteData.Values["name"]);
    }
}
