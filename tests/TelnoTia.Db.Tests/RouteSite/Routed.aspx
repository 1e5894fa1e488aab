<%@ Page Language="C#" %>
<%@ Implements Interface="TelnoTia.Db.Web.IHttpHandlerRouted" %>
<script runat="server">
    // Registered with MapPageRoute: HttpHandlerRoute builds the page through BuildManager and gives it the RouteData.
    System.Web.Routing.RouteData routed;
    System.Web.Routing.RouteData TelnoTia.Db.Web.IHttpHandlerRouted.RouteData { get { return routed; } set { routed = value; } }
</script>page:<%= routed.Values["name"] %>
