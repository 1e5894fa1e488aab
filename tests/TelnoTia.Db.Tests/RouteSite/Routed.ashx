<%@ WebHandler Language="C#" Class="RoutedAshx" %>
// Registered by virtual path: HttpHandlerRoute builds it through BuildManager and gives it the RouteData.
using System.Web;
using System.Web.Routing;
using TelnoTia.Db.Web;

public class RoutedAshx : IHttpHandler, IHttpHandlerRouted
{
    public RouteData RouteData { get; set; }
    public bool IsReusable { get { return false; } }
    public void ProcessRequest(HttpContext context) { context.Response.Write("ashx:" + RouteData.Values["name"]); }
}
