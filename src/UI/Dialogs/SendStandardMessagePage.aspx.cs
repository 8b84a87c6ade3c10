namespace Sitecore.WFFM.Exm.UI.Dialogs
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Web;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;
  using System.Web.UI.WebControls;
  using Sitecore;
  using Sitecore.Configuration;
  using Sitecore.Controls;
  using Sitecore.Data.Items;
  using Sitecore.Diagnostics;
  using Sitecore.EmailCampaign.Model.Settings;
  using Sitecore.Form.Core.Utility;
  using Sitecore.Forms.Core.Data;
  using Sitecore.Globalization;
  using Sitecore.Modules.EmailCampaign.Core;
  using Sitecore.Modules.EmailCampaign.Messages;
  using Sitecore.StringExtensions;
  using Sitecore.Text;
  using Sitecore.WFFM.Abstractions.Dependencies;
  using Sitecore.Web;
  using Sitecore.Web.UI.HtmlControls;
  using Sitecore.Web.UI.Sheer;
  using Sitecore.Web.UI.WebControls;
  using Sitecore.Web.UI.XamlSharp.Xaml;
  using Sitecore.Web.UI.XmlControls;
  using Control = System.Web.UI.Control;
  using Image = Sitecore.Web.UI.HtmlControls.Image;
  using Label = Sitecore.Web.UI.HtmlControls.Label;
  using ListItem = System.Web.UI.WebControls.ListItem;
  using Literal = Sitecore.Web.UI.HtmlControls.Literal;

  /// <summary>
  /// Send standard message form page
  /// </summary>
  public class SendStandardMessagePage : SmartWizard
  {
    /// <summary>
    /// The message link
    /// </summary>
    protected Edit MessageLink;

    /// <summary>
    /// The email field
    /// </summary>
    protected System.Web.UI.WebControls.TextBox EmailField;

    /// <summary>
    /// The message body
    /// </summary>
    protected Border MessageBody;

    /// <summary>
    /// The name menu img
    /// </summary>
    protected Image NameMenuImg;

    /// <summary>
    /// The email required
    /// </summary>
    protected Literal EmailRequired;

    /// <summary>
    /// The from
    /// </summary>
    protected Literal From;

    /// <summary>
    /// The html body
    /// </summary>
    protected Literal HtmlBody;

    /// <summary>
    /// The subject
    /// </summary>
    protected Literal Subject;

    /// <summary>
    /// The summary
    /// </summary>
    protected Border Summary;

    /// <summary>
    /// The tokens
    /// </summary>
    protected GridPanel Tokens;

    /// <summary>
    /// The tokens panel
    /// </summary>
    protected Border TokensPanel;

    /// <summary>
    /// The tokens value
    /// </summary>
    protected HtmlInputHidden TokensValue;

    /// <summary>
    /// The use current visitor
    /// </summary>
    protected Radiobutton UseCurrentVisitor;

    /// <summary>
    /// The username
    /// </summary>
    protected Edit Username;

    /// <summary>
    /// The username context menu
    /// </summary>
    protected ContextMenu UsernameContextMenu;

    /// <summary>
    /// The email literal
    /// </summary>
    protected Literal EmailLiteral;

    /// <summary>
    /// The username container
    /// </summary>
    protected Border UsernamePanel;

    /// <summary>
    /// The user properties
    /// </summary>
    protected GridPanel UserProperties;

    /// <summary>
    /// The use visitor
    /// </summary>
    protected Radiobutton UseVisitor;

    /// <summary>
    /// The wait for confirmation checkbox
    /// </summary>
    protected Checkbox WaitForConfirmationCheckbox;

    /// <summary>
    /// The message groupbox
    /// </summary>
    protected Groupbox MessageGroupbox;

    /// <summary>
    /// The recipient groupbox
    /// </summary>
    protected Groupbox RecipientGroupbox;

    /// <summary>
    /// The standard message button
    /// </summary>
    protected HtmlInputButton StandardMessageButton;

    /// <summary>
    /// The standard message label
    /// </summary>
    protected Literal StandardMessageLabel;

    /// <summary>
    /// The FROM label
    /// </summary>
    protected Literal FromLiteral;

    /// <summary>
    /// The send to label
    /// </summary>
    protected Literal SendToLiteral;

    /// <summary>
    /// The subject label
    /// </summary>
    protected Literal SubjectLiteral;

    /// <summary>
    /// The message tokens label
    /// </summary>
    protected Literal TokensLiteral;

    /// <summary>
    /// The personalize message page
    /// </summary>
    protected WizardPage PersonalizeMessagePage;

    /// <summary>
    /// The preview message page
    /// </summary>
    protected WizardPage PreviewMessagePage;

    /// <summary>
    /// The select message page
    /// </summary>
    protected WizardPage SelectMessagePage;

    /// <summary>
    /// The message
    /// </summary>
    private MessageItem _message;

    /// <summary>
    /// The loaded scripts
    /// </summary>
    private IEnumerable<ScriptFile> _scripts;

    /// <summary>
    /// The message tokens
    /// </summary>
    private List<string> _tokensList;

    /// <summary>
    /// Gets the user name allowed types.
    /// </summary>
    /// <value>The user name allowed types.</value>
    public string UserNameAllowedTypes
    {
      get
      {
        // The query string can override the default list of allowed field type IDs; the default is
        // a pipe-separated set of GUIDs.
        return WebUtil.GetQueryString(
          "UserNameAllowedTypes",
          "{84ABDA34-F9B1-4D3A-A69B-E28F39697069}|{6353E864-D3AE-4FF9-88DD-60B0F779A44A}|{F3A4D32A-0DD1-4613-8B0F-AC4C40E5D583}|{5A45591E-2FDC-444F-AB2C-AD814788928F}");
      }
    }

    /// <summary>
    /// Gets or sets the message.
    /// </summary>
    /// <value>The message.</value>
    protected MessageItem Message
    {
      get
      {
        // Lazily loads the message from the ID stored in the "message" attribute, so a value set
        // by SetMessage is picked up on first access; stays null while no ID is stored.
        if (this._message == null && !string.IsNullOrEmpty(this.MessageLink.Attributes["message"]))
        {
          this._message = EcmClientApiWrapper.Instance.GetMessage(this.MessageLink.Attributes["message"]);
        }

        return this._message;
      }

      set
      {
        // Storing the ID in the attribute keeps the selection across postbacks, since the cached
        // field only lives for one request; value must not be null.
        this.MessageLink.Attributes["message"] = value.ID;
        this._message = value;
      }
    }

    /// <summary>
    /// Localizes this instance.
    /// </summary>
    protected override void Localize()
    {
      base.Localize();

      // Page header and text are found by fixed control positions, so any error from a changed
      // page layout is swallowed and only these labels stay untranslated.
      try
      {
        var label = GetPageHeader(this.SelectMessagePage);
        if (label != null)
        {
          label.Text = Translate.Text("Message & Recipient");
        }

        label = GetPageText(this.SelectMessagePage);
        if (label != null)
        {
          label.Text = Translate.Text(
            "Select the automated message that you want to send and the user that you want to send the message to.");
        }

        label = GetPageHeader(this.PersonalizeMessagePage);
        if (label != null)
        {
          label.Text = Translate.Text("Personalize Message");
        }

        label = GetPageText(this.PersonalizeMessagePage);
        if (label != null)
        {
          label.Text = Translate.Text(
            "You can personalize the automated message with information stored in form fields. To create a token in the automated message, use the $token_name$ format and select a form field. To preview the message, click 'Next'.");
        }

        label = GetPageHeader(this.PreviewMessagePage);
        if (label != null)
        {
          label.Text = Translate.Text("Preview Message");
        }

        label = GetPageText(this.PreviewMessagePage);
        if (label != null)
        {
          label.Text = Translate.Text(
            "This page displays the message you have selected. Click 'Back' if you want to modify the message. Click 'Finish' to close the page.");
        }
      }
      catch (Exception)
      {
      }

      this.EmailLiteral.Text = Translate.Text("Email");
      this.EmailRequired.ToolTip = Translate.Text("The email address is required.");

      this.MessageGroupbox.Header = Translate.Text("Message");
      this.StandardMessageLabel.Text = Translate.Text("Automated Message") + ":";
      this.RecipientGroupbox.Header = Translate.Text("Recipient");
      this.SendToLiteral.Text = Translate.Text("Send the message to");
      this.UseCurrentVisitor.Header = Translate.Text("Email address of the current visitor");
      this.UseVisitor.Header = Translate.Text("Email address of an existing contact");
      this.StandardMessageButton.Value = Translate.Text("Browse");
      this.TokensLiteral.Text = Translate.Text("Select the form field whose values will be displayed in place of the token.");
      this.FromLiteral.Text = Translate.Text("FROM") + ":";
      this.SubjectLiteral.Text = Translate.Text("SUBJECT") + ":";
      this.WaitForConfirmationCheckbox.Header = Translate.Text("Wait for the send confirmation receipt");
    }

    /// <summary>
    /// Activates the page changing.
    /// </summary>
    /// <param name="page">The page.</param>
    /// <param name="newpage">The newpage.</param>
    /// <returns>The active page changing.</returns>
    protected override bool ActivePageChanging(string page, ref string newpage)
    {
      // Leaving the first page requires a selected message and, when an explicit recipient is
      // chosen, a non-empty address; returning false keeps the wizard on the current page.
      if (page == "SelectMessagePage" && newpage == "PersonalizeMessagePage")
      {
        if (this.MessageLink.Value.Length == 0)
        {
          XamlControl.AjaxScriptManager.Alert(Translate.Text("Select the automated message that you want to use."));
          return false;
        }

        // The radio button state is read from the raw posted form, because the server-side control
        // may not reflect the client's choice.
        if (this.Page.Request.Form["UseVisitor"] == "UseVisitor" && string.IsNullOrEmpty(this.EmailField.Text))
        {
          XamlControl.AjaxScriptManager.Alert(Translate.Text("The email address is required."));
          return false;
        }

        var messageTokens = this.GetMessageTokens();
        // The token grid is built only when the message has tokens; otherwise the personalization
        // page is skipped and the wizard goes straight to the preview.
        if (messageTokens.Any())
        {
          this.GenerateTokens();
          XamlControl.AjaxScriptManager.SetOuterHtml(this.TokensPanel.ID, this.TokensPanel);
        }
        else
        {
          newpage = "PreviewMessagePage";
        }
      }

      // Going back from the preview skips the personalization page too when there are no tokens,
      // mirroring the forward skip.
      if (page == "PreviewMessagePage" && newpage == "PersonalizeMessagePage" && !this.GetMessageTokens().Any())
      {
        newpage = "SelectMessagePage";
      }

      // Whenever the personalization page is left, in either direction, the posted token values
      // are captured into the hidden field, so they survive to SaveValues and to the next rebuild
      // of the grid.
      if (page == "PersonalizeMessagePage")
      {
        this.AddCustomPersonTokens();
        this.TokensValue.Value = Utils.DictionaryToString(this.Message.CustomPersonTokens, '&');
        XamlControl.AjaxScriptManager.SetAttribute(this.TokensValue.ClientID, "value", this.TokensValue.Value);
      }

      // The preview is regenerated on every entry, so it always reflects the current token values.
      if (newpage == "PreviewMessagePage")
      {
        this.GeneratePreview();
      }

      return base.ActivePageChanging(page, ref newpage);
    }

    /// <summary>
    /// Fills the context menu.
    /// </summary>
    /// <param name="menu">The menu.</param>
    /// <param name="insertValueTo">The insert value to.</param>
    /// <param name="link">The link.</param>
    /// <param name="img">The img.</param>
    protected void FillContextMenu(ContextMenu menu, Edit insertValueTo, GenericControl link, Image img)
    {
      foreach (FieldItem fieldItem in this.FormItem.Fields)
      {
        menu.Add(fieldItem.Name, string.Empty, "AddValue(\"{0}\", \"{1}\")".FormatWith(fieldItem.Name, insertValueTo.ID));
      }

      // With no form fields, the link and its image are hidden so an empty menu cannot be opened.
      if (menu.Controls.Count == 0)
      {
        link.Attributes.Remove("href");
        link.Attributes.Remove("onclick");
        img.Style.Add("display", "none");
      }
    }

    /// <summary>
    /// Fills the fields.
    /// </summary>
    /// <param name="fieldList">The field list.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <param name="allowedTypes">The allowed types.</param>
    protected void FillFields(DropDownList fieldList, string defaultValue, string allowedTypes)
    {
      fieldList.Items.Clear();

      foreach (FieldItem fieldItem in this.FormItem.Fields)
      {
        // An empty allowedTypes admits every field; otherwise the match is a substring test on the
        // type ID text.
        if (!string.IsNullOrEmpty(allowedTypes) && !allowedTypes.Contains(fieldItem.TypeID.ToString()))
        {
          continue;
        }

        var listItem = new ListItem(fieldItem.FieldDisplayName, fieldItem.ID.ToString());

        if (listItem.Value == defaultValue)
        {
          listItem.Selected = true;
        }

        fieldList.Items.Add(listItem);
      }
    }

    /// <summary>
    /// Generates the preview.
    /// </summary>
    protected void GeneratePreview()
    {
      // Without access to the global settings, a warning is shown in place of the preview and no
      // message is rendered.
      if (!GlobalSettings.HasAccess)
      {
        this.MessageBody.InnerHtml = MessageInfo.RenderBodyWarningMessage(Translate.Text("The Global Settings item is missing or you do not have the appropriate security rights."), string.Empty, string.Empty, string.Empty, false);
        return;
      }

      // Token values must be applied to the message before the message info is built, or the
      // preview shows unfilled tokens.
      this.AddCustomPersonTokens();        
      EcmClientApiWrapper.Instance.SetPersonalizationContact(this.Message);
      var messageInfo = CoreFactory.Instance.GetMessageInfo(this.Message);
      messageInfo.FillContentEditorInfo();
      this.Subject.Text = messageInfo.Subject;
      this.From.Text = this.Message.FromAddress;

      // Checked before the body is overwritten: an empty literal means this is the first preview,
      // which renders the frame inline; later previews replace it through the AJAX response.
      var isEmpty = string.IsNullOrEmpty(this.HtmlBody.Text);

      this.HtmlBody.Text = HttpUtility.HtmlEncode(messageInfo.Body);
      if (isEmpty)
      {
        this.MessageBody.InnerHtml = this.CorrectBody("Sitecore.Wfm.MessagePreview.Initialize()");
        return;
      }

      var body = "<div id=\"{0}\" class=\"{1}\">{2}</div>".FormatWith(this.MessageBody.ClientID, this.MessageBody.Attributes["class"], this.CorrectBody("Sitecore.Wfm.MessagePreview.AddBody()"));
      XamlControl.AjaxScriptManager.SetOuterHtml(this.MessageBody.ClientID, body);
      // The short delay lets the replaced frame exist in the page before the body is written into
      // it.
      XamlControl.AjaxScriptManager.Eval("setTimeout(Sitecore.Wfm.MessagePreview.AddBody, 5);");
    }

    /// <summary>
    /// Generates the tokens.
    /// </summary>
    protected void GenerateTokens()
    {
      // The hidden field holds pairs like "name=FieldA&email=FieldB"; a token with no stored pair
      // gets an empty value.
      var tokenValues = StringUtil.GetNameValues(this.TokensValue.Value, '=', '&');
      var messageTokens = this.GetMessageTokens();
      // Numbering starts at 1 and gives each token's panel, label, edit and menu unique control
      // IDs.
      int num = 1;
      foreach (var token in messageTokens)
      {
        this.AddLinkedTokenToForm(num++, token, tokenValues[token] ?? string.Empty);
      }
    }

    /// <summary>
    /// Called when [browse page].
    /// </summary>
    protected void OnBrowsePage()
    {
      var clientPipelineArgs = ContinuationManager.Current.CurrentArgs as ClientPipelineArgs;
      Assert.IsNotNull(clientPipelineArgs, "currentArgs");

      // Two-phase Sheer pipeline: the first call opens the selection dialog and waits; the
      // postback call applies the result, if any, and ends.
      if (clientPipelineArgs.IsPostBack)
      {
        if (clientPipelineArgs.HasResult)
        {
          this.SetMessage(clientPipelineArgs.Result);
          XamlControl.AjaxScriptManager.SetOuterHtml(this.MessageLink.ID, this.MessageLink);
        }

        return;
      }

      var urlString = new UrlString(UIUtil.GetUri("control:Forms.SelectStandardMessage"));
      // Passing the current message ID lets the dialog preselect it.
      if (!string.IsNullOrEmpty(this.MessageLink.Attributes["message"]))
      {
        urlString.Append("message", this.MessageLink.Attributes["message"]);
      }

      SheerResponse.ShowModalDialog(urlString.ToString(), true);
      clientPipelineArgs.WaitForPostBack();
    }

    /// <summary>
    /// Raises the Init event.
    /// </summary>
    /// <param name="e">The <see cref="System.EventArgs"/> object that contains the event data.</param>
    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);

      var ajaxScriptManager = AjaxScriptManager.Current;
      if (ajaxScriptManager != null)
      {
        // Snapshot of the scripts present at init, later used to tell newly added script files
        // from these.
        this._scripts = ajaxScriptManager.PageScriptManager.ScriptFiles.ToArray();
      }

      // Restores earlier choices from the saved parameters; a non-empty receiver means an explicit
      // address was chosen, otherwise the current visitor is used.
      this.SetMessage(this.GetValueByKey("MessageId"));
      var receiver = this.GetValueByKey("Receiver");
      if (!string.IsNullOrEmpty(receiver))
      {
        this.UseVisitor.Checked = true;
        this.UseCurrentVisitor.Checked = false;
        this.UserProperties.Enabled = true;
        this.EmailField.Text = receiver;
      }
      else
      {
        this.UseCurrentVisitor.Checked = true;
        this.UseVisitor.Checked = false;
        this.UserProperties.Enabled = false;
      }

      this.TokensValue.Value = this.GetValueByKey("CustomTokens");
      // Waiting for confirmation defaults to true when the parameter is absent or unparsable.
      this.WaitForConfirmationCheckbox.Checked = MainUtil.GetBool(this.GetValueByKey("WaitForConfirmation"), true);
    }


    /// <summary>
    /// Saves the values.
    /// </summary>
    protected override void SaveValues()
    {
      this.SetValue("MessageId", this.Message.ID);

      // An empty receiver is saved when the current visitor is chosen, which OnInit reads back as
      // that choice.
      string receiver = this.Page.Request.Form["UseVisitor"] == "UseVisitor" ? this.EmailField.Text : string.Empty;
      this.SetValue("Receiver", receiver);
      this.SetValue("CustomTokens", this.TokensValue.Value);
      // Invariant culture writes "True"/"False", which OnInit parses back regardless of UI
      // language.
      this.SetValue("WaitForConfirmation", this.WaitForConfirmationCheckbox.Checked.ToString(CultureInfo.InvariantCulture));
      base.SaveValues();
    }

    /// <summary>
    /// Corrects the body.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <returns>The corrected body.</returns>
    private string CorrectBody(string handler)
    {
      var frame = new Frame
      {
        ID = "BodyFrame",
        Attributes =
        {
          ["onload"] = handler
        }
      };

      return frame.RenderAsText().Trim();
    }

    /// <summary>
    /// Gets the page header.
    /// </summary>
    /// <param name="page">The page.</param>
    /// <returns>The page header.</returns>
    private Literal GetPageHeader(Control page)
    {
      // Relies on the wizard page layout: the header is the second child of the page's first
      // control.
      return (Literal)page.Controls[0].Controls[1];
    }

    /// <summary>
    /// Gets the page text.
    /// </summary>
    /// <param name="page">The page.</param>
    /// <returns>The page text.</returns>
    private Literal GetPageText(WizardPage page)
    {
      // The descriptive text is the fourth child of the page's first control.
      return (Literal)page.Controls[0].Controls[3];
    }

    /// <summary>
    /// Determines whether the script file is not inline javascript: none of the scripts present at init has its source.
    /// </summary>
    /// <param name="scriptFile">The script file.</param>
    /// <returns>
    ///   <c>true</c> if no script present at init has the script file's source; otherwise, <c>false</c>.
    /// </returns>
    private bool IsNotInlineJavascript(ScriptFile scriptFile)
    {
      return this._scripts.FirstOrDefault(s => s.Src == scriptFile.Src) == null;
    }

    /// <summary>
    /// Adds the custom person tokens.
    /// </summary>
    private void AddCustomPersonTokens()
    {
      foreach (var token in this.GetMessageTokens())
      {
        // Token edits are named "it_" plus the token; a token not posted yields null.
        var value = this.Page.Request.Form["it_" + token];
        if (this.Message.CustomPersonTokens.ContainsKey(token))
        {
          this.Message.CustomPersonTokens[token] = value;
        }
        else
        {
          this.Message.CustomPersonTokens.Add(token, value);
        }
      }
    }

    /// <summary>
    /// Adds the linked token to form.
    /// </summary>
    /// <param name="num">The number.</param>
    /// <param name="token">The token.</param>
    /// <param name="value">The value.</param>
    private void AddLinkedTokenToForm(int num, string token, string value)
    {
      var menuID = "TokenContextMenu" + num;
      var tokenEditID = "TokenEdit" + num;
      var tokenPanel = new Border
      {
        ID = "TokenPanel" + num
      };

      this.Tokens.Controls.Add(tokenPanel);
      this.Tokens.SetExtensibleProperty(tokenPanel, "style", "text-align:right");

      var tokenLabel = new Label
      {
        ID = "TokenLabel" + num,
        For = tokenEditID,
        Header = token
      };

      // The clickable label and field menu are added only when the form has fields.
      if (this.FormItem.Fields.Length != 0)
      {
        var tokenLink = new GenericControl("a")
        {
          ID = "TokenLink" + num
        };

        tokenLink.Style["white-space"] = "nowrap";
        tokenLink.Attributes["href"] = "#";
        tokenLink.Attributes["onclick"] = "Sitecore.Wfm.PopupMenu.show(event,'{0}')".FormatWith(menuID);
        tokenPanel.Controls.Add(tokenLink);
        tokenLink.Controls.Add(tokenLabel);

        var image = new Image("/sitecore/shell/themes/standard/Images/ribbondropdown.gif")
        {
          ID = "TokenImage" + num,
          Border = "0"
        };

        image.Style["margin-left"] = "5px";

        tokenLink.Controls.Add(image);
      }
      else
      {
        tokenPanel.Controls.Add(tokenLabel);
      }

      // The "it_" prefix must match the name AddCustomPersonTokens reads back.
      var tokenEdit = this.CreateTokenEdit("it_" + token, value);
      this.Tokens.SetExtensibleProperty(tokenEdit, "width", "100%");
      this.Tokens.Controls.Add(tokenEdit);

      if (this.FormItem.Fields.Length == 0)
      {
        return;
      }

      var contextMenu = this.CreateTokenContextMenu(menuID, tokenEdit);
      tokenPanel.Controls.Add(contextMenu);
    }

    /// <summary>
    /// Creates the token context menu.
    /// </summary>
    /// <param name="menuID">The menu ID.</param>
    /// <param name="tokenEdit">The token edit.</param>
    /// <returns>The token context menu.</returns>
    private ContextMenu CreateTokenContextMenu(string menuID, Edit tokenEdit)
    {
      var menu = new ContextMenu
      {
        ID = menuID
      };

      foreach (FieldItem fieldItem in this.FormItem.Fields)
      {
        var menuItem = menu.Add(fieldItem.Name, string.Empty, string.Empty);
        menuItem.Attributes["onclick"] = "javascript:return scForm.OnContextMenuClick(this, event, '{0}', '{1}')".FormatWith(fieldItem.Name, tokenEdit.ID);
      }

      return menu;
    }

    /// <summary>
    /// Creates the token edit.
    /// </summary>
    /// <param name="controlID">The control ID.</param>
    /// <param name="value">The value.</param>
    /// <returns>The token edit.</returns>
    private Edit CreateTokenEdit(string controlID, string value)
    {
      var tokenEdit = new Edit
      {
        ID = controlID,
        Width = new Unit(100, UnitType.Percentage)
      };

      tokenEdit.Value = value;
      return tokenEdit;
    }

    /// <summary>
    /// Gets the message tokens.
    /// </summary>
    /// <returns>The message tokens.</returns>
    private IEnumerable<string> GetMessageTokens()
    {
      // Cached for the request, since the page-change logic asks for tokens several times.
      if (this._tokensList != null)
      {
        return this._tokensList;
      }

      this._tokensList = new List<string>();
      if (this.Message == null)
      {
        return this._tokensList;
      }

      var profileTokens = EcmClientApiWrapper.Instance.GetProfileTokens(this.Message);
      var tokens = EcmClientApiWrapper.Instance.GetMessageTokens(this.Message);
      // Profile tokens are filled from the contact, so only the rest are offered for mapping to
      // form fields; sorted for a stable order.
      this._tokensList = tokens.Where(token => !profileTokens.Contains(token)).ToList();
      this._tokensList.Sort();

      return this._tokensList;
    }

    /// <summary>
    /// Sets the message.
    /// </summary>
    /// <param name="messageID">The message ID.</param>
    private void SetMessage(string messageID)
    {
      // An unknown or empty ID leaves the link text empty, which blocks leaving the first page.
      Item message = string.IsNullOrEmpty(messageID) ? null : this.CurrentDatabase.GetItem(messageID);
      this.MessageLink.Attributes["message"] = messageID;
      this.MessageLink.Value = message != null ? message.Name : string.Empty;
    }
  }
}
