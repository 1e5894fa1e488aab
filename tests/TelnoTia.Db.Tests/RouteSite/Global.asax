<%@ Application Language="C#" %>
<%@ Import Namespace="System.Web.Routing" %>
<%@ Import Namespace="TelnoTia.Db.Web" %>
<script runat="server">
    // The caller's registration: one route of each form of RoutingExtensions.
    void Application_Start(object sender, EventArgs e)
    {
        var routes = RouteTable.Routes;
        routes.MapHttpHandlerRoute("type/{name}", typeof(TypeHandler));
        routes.MapHttpHandlerRoute("ashx", "ashx/{name}", "~/Routed.ashx", new RouteValueDictionary { { "name", "default" } });
        routes.MapHttpHandlerRoute("instance", "instance/{name}", new InstanceHandler());
        // called by its class name: routes.MapPageRoute(name, url, file) would bind to RouteCollection's own method
        RoutingExtensions.MapPageRoute(routes, "page", "page/{name}", "~/Routed.aspx");
    }
</script>
