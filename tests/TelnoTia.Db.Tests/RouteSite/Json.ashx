<%@ WebHandler Language="C#" Class="JsonEcho" %>
// W15: writes back what JsonHelper.DeserializeRequest reads of the request's body.
using System.Linq;
using System.Web;
using TelnoTia.Db.Web;

public class JsonEcho : IHttpHandler
{
    public bool IsReusable { get { return true; } }
    public void ProcessRequest(HttpContext context) { context.Response.Write(string.Join(",", JsonHelper.DeserializeRequest(context).Select(p => p.Key + "=" + p.Value))); }
}
