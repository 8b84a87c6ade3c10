<%@ Page Language="C#" EnableEventValidation="false" Inherits="Sitecore.WFFM.Exm.UI.Dialogs.SendStandardMessagePage" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.HtmlControls" Assembly="HostStubs" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Web.UI.WebControls" Assembly="HostStubs" %>
<%@ Register TagPrefix="sc" Namespace="Sitecore.Controls" Assembly="HostStubs" %>
<html>
<body>
  <form runat="server">
    <sc:WizardPage ID="SelectMessagePage" runat="server"><sc:Border runat="server">
        <sc:Literal runat="server" />
        <sc:Literal runat="server" />
      </sc:Border>
      <sc:Groupbox ID="MessageGroupbox" runat="server">
        <sc:Literal ID="StandardMessageLabel" runat="server" />
        <sc:Edit ID="MessageLink" runat="server" ReadOnly="true" />
        <input ID="StandardMessageButton" type="button" runat="server" />
      </sc:Groupbox>
      <sc:Groupbox ID="RecipientGroupbox" runat="server">
        <sc:Literal ID="SendToLiteral" runat="server" />
        <sc:Radiobutton ID="UseCurrentVisitor" Name="UseVisitor" Value="UseCurrentVisitor" runat="server" />
        <sc:Radiobutton ID="UseVisitor" Name="UseVisitor" Value="UseVisitor" runat="server" />
        <sc:GridPanel ID="UserProperties" runat="server">
          <sc:Literal ID="EmailLiteral" runat="server" />
          <asp:TextBox ID="EmailField" runat="server" />
          <sc:Literal ID="EmailRequired" Text="*" runat="server" />
        </sc:GridPanel>
      </sc:Groupbox>
      <sc:Checkbox ID="WaitForConfirmationCheckbox" runat="server" />
    </sc:WizardPage>
    <sc:WizardPage ID="PersonalizeMessagePage" runat="server"><sc:Border runat="server">
        <sc:Literal runat="server" />
        <sc:Literal runat="server" />
      </sc:Border>
      <sc:Literal ID="TokensLiteral" runat="server" />
      <sc:Border ID="TokensPanel" runat="server">
        <sc:GridPanel ID="Tokens" runat="server" />
      </sc:Border>
      <input ID="TokensValue" type="hidden" runat="server" />
    </sc:WizardPage>
    <sc:WizardPage ID="PreviewMessagePage" runat="server"><sc:Border runat="server">
        <sc:Literal runat="server" />
        <sc:Literal runat="server" />
      </sc:Border>
      <sc:Literal ID="FromLiteral" runat="server" /> <sc:Literal ID="From" runat="server" />
      <sc:Literal ID="SubjectLiteral" runat="server" /> <sc:Literal ID="Subject" runat="server" />
      <sc:Border ID="MessageBody" runat="server" />
      <sc:Literal ID="HtmlBody" runat="server" />
    </sc:WizardPage>
    <sc:Button ID="BackButton" Header="Back" runat="server" />
    <sc:Button ID="NextButton" Header="Next" runat="server" />
  </form>
</body>
</html>
