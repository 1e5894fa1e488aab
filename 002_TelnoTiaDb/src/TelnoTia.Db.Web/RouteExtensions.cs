/*
 * Plugs plain IHttpHandler implementations into ASP.NET routing. Two route handlers supply the
 * handler for a matched request: HttpHandlerRoute returns a fixed instance or compiles one from a
 * virtual path, and ClassRoute creates one from a type. Both hand the route data to handlers that
 * implement IHttpHandlerRouted. RoutingExtensions adds RouteCollection methods that wrap these
 * handlers in Route objects and register them.
 */
using System;
using System.Web;
using System.Web.Routing;
using System.Web.UI;
using System.Web.Compilation;

namespace TelnoTia.Db.Web
{
    /// <summary>
    /// Обработчик маршрута, создающий HTTP-обработчик по виртуальному пути
    /// либо возвращающий заданный экземпляр обработчика.
    /// </summary>
    public class HttpHandlerRoute : IRouteHandler
    {
        string _virtualPath;
        IHttpHandler _handler;

        public HttpHandlerRoute(string virtualPath)
        {
            _virtualPath = virtualPath;
        }

        public HttpHandlerRoute(IHttpHandler handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// With no fixed handler, a new one is built from the virtual path through BuildManager on
        /// every request. A fixed handler is returned as is, so it is shared across requests and
        /// receives no route data.
        /// </summary>
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            if(_handler == null)
            {
                var handler = ((IHttpHandler)BuildManager.CreateInstanceFromVirtualPath(_virtualPath, typeof(IHttpHandler)));
                if (handler is IHttpHandlerRouted)
                {
                    ((IHttpHandlerRouted)handler).RouteData = requestContext.RouteData;
                }
                
                return handler;
            }
            return _handler;
        }
    }

    /// <summary>
    /// Creates a new instance of the given type for each request, so the type needs a public
    /// parameterless constructor.
    /// </summary>
    public class ClassRoute : IRouteHandler
    {
        IHttpHandler _handler;
        Type _type;

        public ClassRoute(Type type)
        {
            _type = type;
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            if (_handler == null)
            {
                var handler = ((IHttpHandler)Activator.CreateInstance(_type));
                if (handler is IHttpHandlerRouted)
                {
                    ((IHttpHandlerRouted)handler).RouteData = requestContext.RouteData;
                }

                return handler;
            }
            return _handler;
        }
    }
    

    public static class RoutingExtensions
    {
        public static void MapHttpHandlerRoute(this RouteCollection routes, string routeUrl, Type type)
        {
            // The route has no defaults or constraints and is added under an empty name.
            var route = new Route(routeUrl, null, null, new ClassRoute(type));

            routes.Add("", route);
        }

        public static void MapHttpHandlerRoute(this RouteCollection routes, string routeName, string routeUrl, string physicalFile, RouteValueDictionary defaults = null, RouteValueDictionary constraints = null)
        {
            var route = new Route(routeUrl, defaults, constraints, new HttpHandlerRoute(physicalFile));
            routes.Add(routeName, route);
        }

        public static void MapHttpHandlerRoute(this RouteCollection routes, string routeName, string routeUrl, IHttpHandler handler, RouteValueDictionary defaults = null, RouteValueDictionary constraints = null)
        {
            var route = new Route(routeUrl, defaults, constraints, new HttpHandlerRoute(handler));
            routes.Add(routeName, route);
        }

        /// <summary>
        /// Builds the same route as the matching MapHttpHandlerRoute overload.
        /// </summary>
        public static void MapPageRoute(this RouteCollection routes, string routeName, string routeUrl, string physicalFile, RouteValueDictionary defaults = null, RouteValueDictionary constraints = null)
        {
            var route = new Route(routeUrl, defaults, constraints, new HttpHandlerRoute(physicalFile));
            routes.Add(routeName, route);
        }

        /// <summary>
        /// Builds the same route as the matching MapHttpHandlerRoute overload, around a single
        /// shared handler instance.
        /// </summary>
        public static void MapPageRoute(this RouteCollection routes, string routeName, string routeUrl, IHttpHandler handler, RouteValueDictionary defaults = null, RouteValueDictionary constraints = null)
        {
            var route = new Route(routeUrl, defaults, constraints, new HttpHandlerRoute(handler));
            routes.Add(routeName, route);
        }
    }
}
