<%@ Page Language="C#" Inherits="Sitecore.WFFM.Exm.UI.Dialogs.SelectStandardMessagePage" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="HostStubs" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.XmlControls" Assembly="HostStubs" %>
<html>
<body>
  <form runat="server">
    <sc:XmlControl ID="Dialog" runat="server">
      <sc:Scrollbox ID="MessageBox" runat="server" />
    </sc:XmlControl>
  </form>
</body>
</html>
