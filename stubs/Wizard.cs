// Stand-in for the CMS's XAML dialog shell, on real System.Web: the wizard page with its pages and
// buttons, and the AJAX script manager that records the response's client commands. Each click is
// a postback: __EVENT names next or back, or a page method that runs as a pipeline; __RESULT
// resumes the pipeline that waits for a dialog's value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;

namespace Sitecore.Web.UI.XamlSharp.Xaml
{
  public class PageScriptManager
  {
    public List<ScriptFile> ScriptFiles { get; } = new List<ScriptFile>();
  }

  public class AjaxScriptManager
  {
    public static AjaxScriptManager Current => System.Web.HttpContext.Current?.Handler is Page ? Instance : null;

    private static readonly AjaxScriptManager Instance = new AjaxScriptManager();

    public PageScriptManager PageScriptManager { get; } = new PageScriptManager();

    public void Alert(string text) { ClientCommands.Add("Alert", text); }

    public void SetOuterHtml(string id, Control control) { SetOuterHtml(id, ClientCommands.RenderControl(control)); }

    public void SetOuterHtml(string id, string html) { ClientCommands.Add("SetOuterHtml", id, html); }

    public void SetAttribute(string id, string name, string value) { ClientCommands.Add("SetAttribute", id, name, value); }

    public void SetDialogValue(string value) { ClientCommands.Add("SetDialogValue", value); }

    public void Focus(string id) { ClientCommands.Add("Focus", id); }

    public void Eval(string script) { ClientCommands.Add("Eval", script); }
  }

  public static class XamlControl
  {
    public static AjaxScriptManager AjaxScriptManager => AjaxScriptManager.Current;
  }
}

namespace Sitecore.Controls
{
  /// <summary>One page of a wizard; only the active one shows.</summary>
  public class WizardPage : GenericControl
  {
    public WizardPage() : base("div") { }

    protected override void Render(HtmlTextWriter writer)
    {
      Attributes["data-wizard-page"] = ((Wizard)Page).Active == ID ? "active" : "hidden";
      base.Render(writer);
    }
  }

  public class Wizard : Page
  {
    protected Button NextButton;
    protected Button BackButton;

    /// <summary>The IDs of the wizard's pages, in order.</summary>
    public List<string> Pages { get; private set; }

    public string Active
    {
      get { return (string)ViewState["Active"] ?? Pages[0]; }
      private set { ViewState["Active"] = value; }
    }

    public void Next() { Go(1); }

    public void Back() { Go(-1); }

    protected override void OnInit(EventArgs e)
    {
      Pages = Sitecore.Web.UI.Pages.DialogForm.Descendants(this).OfType<WizardPage>().Select(p => p.ID).ToList();
      base.OnInit(e);
    }

    protected virtual void OnNext(object sender, EventArgs formEventArgs) { Next(); }

    protected virtual void OnBack(object sender, EventArgs formEventArgs) { Back(); }

    protected virtual bool ActivePageChanging(string page, ref string newpage) { return true; }

    protected virtual void ActivePageChanged(string page, string oldPage)
    {
      BackButton.Disabled = page == Pages[0];
    }

    protected void EndWizard() { ClientCommands.Add("CloseWindow"); }

    protected override void OnLoadComplete(EventArgs e)
    {
      base.OnLoadComplete(e);
      var eventName = Request.Form["__EVENT"];
      var waiting = Session["continuation"] as string;
      if (waiting != null && Request.Form["__RESULT"] != null)
      {
        ContinuationManager.Run(this, waiting, new ClientPipelineArgs { IsPostBack = true, Result = Request.Form["__RESULT"] });
      }
      else if (eventName == "next")
      {
        OnNext(NextButton, EventArgs.Empty);
      }
      else if (eventName == "back")
      {
        OnBack(BackButton, EventArgs.Empty);
      }
      else if (!string.IsNullOrEmpty(eventName))
      {
        ContinuationManager.Run(this, eventName, new ClientPipelineArgs());
      }
    }

    protected override void Render(HtmlTextWriter writer)
    {
      base.Render(writer);
      // The client commands are written as text after the page markup in this stub, whereas the
      // real shell returns them to the browser in the AJAX response.
      writer.Write(ClientCommands.Render());
    }

    private void Go(int step)
    {
      var page = Active;
      var newpage = Pages[Pages.IndexOf(page) + step];
      if (ActivePageChanging(page, ref newpage))
      {
        Active = newpage;
        ActivePageChanged(newpage, page);
      }
    }
  }
}
