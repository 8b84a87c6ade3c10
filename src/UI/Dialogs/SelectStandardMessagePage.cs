/*
 * A Sheer dialog lets the user pick a message from a tree and returns the chosen message's ID as
 * the dialog value. On first load it builds the tree, adds it to the scrollbox, then preselects
 * the message named by the "message" query string and expands its ancestors. On postbacks it finds
 * the same tree again by its control ID. Double-click and OK both resolve the first selected node
 * to a message; OK shows an alert instead of closing when nothing resolves.
 */
using System;
using System.Web.UI;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Modules.EmailCampaign.Messages;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Pages;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.XmlControls;
using Sitecore.WFFM.Exm.UI.Controls;

namespace Sitecore.WFFM.Exm.UI.Dialogs
{
  public class SelectStandardMessagePage : DialogForm
  {
    protected XmlControl Dialog;
    /// <summary>
    /// Set in OnLoad on every request, so OnOK and GetMessageItem rely on OnLoad having run first.
    /// </summary>
    private EcmTree _messagesTree;

    public string MessageId
    {
      get
      {
        return WebUtil.GetQueryString("message", string.Empty);
      }
    }

    public string LeafTemplateId
    {
      get
      {
        return WebUtil.GetQueryString("tid");
      }
    }

    protected Scrollbox MessageBox
    {
      get;
      set;
    }

    /// <summary>
    /// Bound to the tree's DblClick; if the selection maps to no message it returns without any
    /// alert.
    /// </summary>
    protected void OnDbClickMessage()
    {
      if (GetMessageItem() == null)
        return;
      
      OnOK(this, EventArgs.Empty);
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      if (!Context.ClientPage.IsEvent)
      {
        Localize();

        _messagesTree = new EcmTree();
        _messagesTree.DblClick = "OnDbClickMessage";
        // The postback lookup in OnLoad depends on this exact ID.
        _messagesTree.ID = "MessagesTree";
        _messagesTree.LeafTemplate = LeafTemplateId;
        _messagesTree.InitTree();
        MessageBox.Controls.Add(_messagesTree);

        RestoreMessageValue();
      }
      else
      {
        _messagesTree = (EcmTree)Context.ClientPage.FindControl("MessagesTree");
      }
    }

    protected virtual void Localize()
    {
      Dialog["Header"] = Translate.Text("Automated Message");
      Dialog["Text"] = Translate.Text("Select the automated message that you want to use.");
    }

    protected override void OnOK(object sender, EventArgs args)
    {
      if (_messagesTree.Selected.Length == 0)
      {
        SheerResponse.Alert(Translate.Text("Select the automated message that you want to use."));
        return;
      }
      var messageItem = GetMessageItem();

      if (messageItem == null)
      {
        SheerResponse.Alert(Translate.Text("Select the automated message that you want to use."));
        return;
      }
      
      SheerResponse.SetDialogValue(messageItem.ID);
      base.OnOK(sender, args);
    }

    /// <summary>
    /// Only the first selected node counts; returns null when nothing is selected or no message
    /// matches its ID.
    /// </summary>
    private MessageItem GetMessageItem()
    {
      if (_messagesTree.Selected.Length == 0)
        return null;

      var messageId = _messagesTree.Selected[0].ServerProperties["ID"] as string;
      return EcmClientApiWrapper.Instance.GetMessage(messageId);
    }

    private void RestoreMessageValue()
    {
      if (string.IsNullOrEmpty(MessageId))
        return;

      var message = EcmClientApiWrapper.Instance.GetMessage(MessageId);
      if (message == null)
        return;
      // Node controls are looked up by the item's short ID; no match leaves nothing preselected.
      var node = _messagesTree.FindControl(message.InnerItem.ID.ToShortID().ToString()) as TreeNode;
      if (node == null)
        return;

      node.Selected = true;
      TreeNode parent = node.Parent as TreeNode;
      // Stops at the root or at the first ancestor already expanded, leaving any higher ancestors
      // as they were.
      while ((parent != null) && (!parent.Expanded))
      {
        parent.Expanded = true;
        parent = parent.Parent as TreeNode;
      }
    }
  }
}
