<%@ WebHandler Language="C#" Class="Designer" %>
// The forms designer's part: it keeps the action's parameters in session and answers the key.
public class Designer : System.Web.IHttpHandler, System.Web.SessionState.IRequiresSessionState
{
  public bool IsReusable { get { return false; } }

  public void ProcessRequest(System.Web.HttpContext context)
  {
    var key = Sitecore.Form.Core.Utility.SessionUtil.GetSessionKey();
    context.Session[key] = context.Request.Unvalidated.Form["params"];
    context.Response.Write(key);
  }
}
