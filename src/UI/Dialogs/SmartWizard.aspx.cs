namespace Sitecore.WFFM.Exm.UI.Dialogs
{
  using System;
  using System.Collections.Specialized;
  using System.Web;
  using Sitecore.Configuration;
  using Sitecore.Controls;
  using Sitecore.Data;
  using Sitecore.Diagnostics;
  using Sitecore.Form.Core.Utility;
  using Sitecore.Forms.Core.Data;
  using Sitecore.Globalization;
  using Sitecore.WFFM.Abstractions.Dependencies;
  using Sitecore.Web;
  using Sitecore.Web.UI.Sheer;
  using Sitecore.Web.UI.WebControls;
  using Sitecore.Web.UI.XamlSharp.Xaml;

  /// <summary>
  /// Represents the SmartWizard
  /// </summary>
  public class SmartWizard : Wizard
  {
    /// <summary>
    /// The name values
    /// </summary>
    private NameValueCollection _nameValues;

    /// <summary>
    /// Gets the current database based upon the 'db' querystring parameter.
    /// </summary>
    public virtual Database CurrentDatabase
    {
      get
      {
        // Database, item ID and language all come from the dialog's query string.
        return Sitecore.Configuration.Factory.GetDatabase(WebUtil.GetQueryString("db"));
      }
    }

    /// <summary>
    /// Gets the current ID based upon the 'id' querystring parameter
    /// </summary>
    public virtual string CurrentID
    {
      get
      {
        return WebUtil.GetQueryString("id");
      }
    }

    /// <summary>
    /// Gets the current language based upon the 'la' querystring parameter.
    /// </summary>
    public virtual Language CurrentLanguage
    {
      get
      {
        return Language.Parse(WebUtil.GetQueryString("la", "en"));
      }
    }

    /// <summary>
    /// Gets the parameters used to set the form control options.
    /// </summary>
    /// <value>The parameters.</value>
    public virtual string Params
    {
      get
      {
        // The query string holds only a session key; the parameter XML itself is kept in session.
        return HttpContext.Current.Session[WebUtil.GetQueryString("params")] as string;
      }
    }

    /// <summary>
    /// Gets a value indicating whether use URL coding.
    /// </summary>
    /// <value><c>true</c> if [use URL coding]; otherwise, <c>false</c>.</value>
    public virtual bool UseUrlCoding
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Gets the form item.
    /// </summary>
    /// <value>The form item.</value>
    protected FormItem FormItem
    {
      get
      {
        return new FormItem(this.CurrentDatabase.GetItem(this.CurrentID));
      }
    }

    /// <summary>
    /// Gets the value by key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>The value by key.</returns>
    public string GetValueByKey(string key)
    {
      return this.GetValueByKey(key, null);
    }

    /// <summary>
    /// Gets the value by key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The value by key.</returns>
    public string GetValueByKey(string key, string defaultValue)
    {
      if (this._nameValues == null)
      {
        // Parsed once and shared with SetValue, so reads and writes see the same collection.
        this._nameValues = ParametersUtil.XmlToNameValueCollection(this.Params, this.UseUrlCoding);
      }

      return this._nameValues[key] ?? defaultValue;
    }

    /// <summary>
    /// Sets the long value.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    public void SetLongValue(string key, string value)
    {
      // Long values go into session under a new key, and only that key is stored as the parameter.
      string name = SessionUtil.GetSessionKey();
      this.Page.Session[name] = value;
      this.SetValue(key, name);
    }

    /// <summary>
    /// Sets the value.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    public void SetValue(string key, string value)
    {
      if (this._nameValues == null)
      {
        this._nameValues = ParametersUtil.XmlToNameValueCollection(this.Params, this.UseUrlCoding);
      }

      this._nameValues[key] = value;
    }

    /// <summary>
    /// Finishes the wizard.
    /// </summary>
    protected virtual void FinishWizard()
    {
      this.SaveValues();

      var parameters = string.Empty;
      if (this._nameValues != null)
      {
        parameters = ParametersUtil.NameValueCollectionToXml(this._nameValues, this.UseUrlCoding);
        // A lone dash is returned in place of an empty string, so the caller receives a non-empty
        // dialog value.
        if (parameters.Length == 0)
        {
          parameters = "-";
        }
      }

      XamlControl.AjaxScriptManager.SetDialogValue(parameters);
      this.EndWizard();
    }

    /// <summary>
    /// Localizes this instance.
    /// </summary>
    protected virtual void Localize()
    {
    }

    /// <summary>
    /// Handles a page load.
    /// </summary>
    /// <param name="e">The <see cref="System.EventArgs"/> object that contains the event data.</param>
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      if (!this.Page.IsPostBack)
      {
        this.Localize();
      }
    }

    /// <summary>
    /// Saves the values.
    /// </summary>
    protected virtual void SaveValues()
    {
    }

    /// <summary>
    /// Runs actions in response to the Next button being clicked.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="formEventArgs">The <see cref="System.EventArgs"/> object that contains the event data.</param>
    protected override void OnNext(object sender, EventArgs formEventArgs)
    {
      Assert.ArgumentNotNull(sender, "sender");
      Assert.ArgumentNotNull(formEventArgs, "formEventArgs");

      // The Next button doubles as Finish; its localized header decides which action runs.
      if (this.NextButton.Header != DependenciesManager.ResourceManager.Localize("FINISH"))
      {
        this.Next();
      }
      else
      {
        this.FinishWizard();
      }
    }

    /// <summary>
    /// Called when [active page changed].
    /// </summary>
    /// <param name="page">The page.</param>
    /// <param name="oldPage">The old page.</param>
    protected override void ActivePageChanged(string page, string oldPage)
    {
      base.ActivePageChanged(page, oldPage);

      // On reaching the last page the button becomes Finish; the previous header is kept in an
      // attribute.
      if (this.Pages[this.Pages.Count - 1] == page)
      {
        this.NextButton.Disabled = false;
        this.NextButton.Attributes["nextName"] = this.NextButton.Header;
        this.NextButton.Header = DependenciesManager.ResourceManager.Localize("FINISH");
        XamlControl.AjaxScriptManager.SetOuterHtml(this.NextButton.ID, this.NextButton);
        XamlControl.AjaxScriptManager.Focus("NextButton");
      }

      // Leaving the last page restores the Next header.
      if (this.Pages[this.Pages.Count - 1] == oldPage)
      {
        this.NextButton.Header = Translate.Text("Next");
        XamlControl.AjaxScriptManager.SetOuterHtml(this.NextButton.ID, this.NextButton);
      }
    }
  }
}
