/*
 * Gives an HTTP handler a settable slot for ASP.NET routing data.
 */
using System.Web.Routing;

namespace TelnoTia.Db.Web
{
    public interface IHttpHandlerRouted
    {
        RouteData RouteData { get; set; }
    }
}
