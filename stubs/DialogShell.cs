// Stand-in for the CMS's dialog shell, on real System.Web: the page being served and its client
// commands, Sheer dialogs (kept on the server between their events), the XAML wizard with its
// AJAX script manager and continuations, and the shell's HTML controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Unit = System.Web.UI.WebControls.Unit;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Sitecore
{
  public static class ShellContextExtensions
  {
    extension(HttpContext context)
    {
      /// <summary>The page that the shell is serving in this request.</summary>
      public ClientPage ClientPage => context.Items["ClientPage"] as ClientPage;
    }
  }
}

namespace Sitecore.Web.UI.Sheer
{
  public class ClientPage
  {
    public ClientPage(Page page, bool isEvent)
    {
      Page = page;
      IsEvent = isEvent;
      HttpContext.Current.Items["ClientPage"] = this;
    }

    public Page Page { get; }

    /// <summary>True while the shell handles an event on a page that it already served.</summary>
    public bool IsEvent { get; }

    public Control FindControl(string id) { return Page.FindControl(id); }
  }

  /// <summary>The client commands of the current response, one line each: Name("arg", ...).</summary>
  public static class ClientCommands
  {
    public static void Add(string name, params string[] args)
    {
      var commands = HttpContext.Current.Items["ClientCommands"] as List<string>;
      if (commands == null)
      {
        HttpContext.Current.Items["ClientCommands"] = commands = new List<string>();
      }

      commands.Add(name + "(" + string.Join(", ", args.Select(a => "\"" + HttpUtility.JavaScriptStringEncode(a) + "\"")) + ")");
    }

    /// <summary>The commands as the block that ends the response.</summary>
    public static string Render()
    {
      var commands = HttpContext.Current.Items["ClientCommands"] as List<string> ?? new List<string>();
      return "\n<script type=\"text/x-client-commands\">\n" + string.Join("\n", commands) + "\n</script>\n";
    }

    public static string RenderControl(Control control)
    {
      using (var writer = new StringWriter())
      {
        control.RenderControl(new HtmlTextWriter(writer));
        return writer.ToString();
      }
    }
  }

  public static class SheerResponse
  {
    public static void Alert(string text) { ClientCommands.Add("Alert", text); }

    public static void SetDialogValue(string value) { ClientCommands.Add("SetDialogValue", value); }

    public static void ShowModalDialog(string url, bool response) { ClientCommands.Add("ShowModalDialog", url); }

    public static void CloseWindow() { ClientCommands.Add("CloseWindow"); }
  }

  public class ClientPipelineArgs
  {
    public bool IsPostBack { get; internal set; }

    public string Result { get; internal set; }

    public bool HasResult => !string.IsNullOrEmpty(Result);

    internal bool Waiting { get; private set; }

    /// <summary>Suspends the pipeline until the client posts the result of what it was asked.</summary>
    public void WaitForPostBack() { Waiting = true; }
  }

  public class ContinuationManager
  {
    public static ContinuationManager Current => HttpContext.Current.Items["ContinuationManager"] as ContinuationManager;

    public object CurrentArgs { get; private set; }

    /// <summary>Runs a page method as a pipeline: it starts with no result, and is resumed once the client posts one.</summary>
    internal static void Run(Page page, string method, ClientPipelineArgs args)
    {
      HttpContext.Current.Items["ContinuationManager"] = new ContinuationManager { CurrentArgs = args };
      Invoke(page, method);
      page.Session["continuation"] = args.Waiting ? method : null;
    }

    /// <summary>Runs the page method that a client event names.</summary>
    internal static void Invoke(Page page, string method)
    {
      page.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
        .Invoke(page, null);
    }
  }
}

namespace Sitecore.Web.UI.Pages
{
  /// <summary>
  /// A Sheer dialog. Its first request is served as ASP.NET serves a page; the page then stays in
  /// session, and each later request is an event on it: the shell runs OnLoad again with IsEvent
  /// set, then the handler that the posted __EVENT names, and answers with the client commands.
  /// </summary>
  public class DialogForm : Page
  {
    /// <summary>The request being served, also for a page kept from an earlier one.</summary>
    protected override HttpContext Context => HttpContext.Current;

    public override void ProcessRequest(HttpContext context)
    {
      var key = "dialog:" + context.Request.Path;
      var served = context.Session[key] as DialogForm;
      var eventName = context.Request.Form["__EVENT"];
      if (served == null || eventName == null)
      {
        new ClientPage(this, false);
        base.ProcessRequest(context);
        context.Session[key] = this;
        return;
      }

      served.HandleEvent(context, eventName);
    }

    protected virtual void OnOK(object sender, EventArgs args) { SheerResponse.CloseWindow(); }

    protected override void Render(HtmlTextWriter writer)
    {
      base.Render(writer);
      writer.Write(ClientCommands.Render());
    }

    private void HandleEvent(HttpContext context, string eventName)
    {
      new ClientPage(this, true);
      var selected = context.Request.Form["__SELECTED"];
      var trees = Descendants(this).OfType<Treeview>().ToList();
      foreach (var node in trees.SelectMany(t => Descendants(t).OfType<TreeNode>()))
      {
        node.Selected = node.ID == selected;
      }

      OnLoad(EventArgs.Empty);
      if (eventName == "ok")
      {
        OnOK(this, EventArgs.Empty);
      }
      else if (eventName == "dblclick")
      {
        foreach (var tree in trees.Where(t => !string.IsNullOrEmpty(t.DblClick)))
        {
          ContinuationManager.Invoke(this, tree.DblClick);
        }
      }

      context.Response.Write(ClientCommands.Render());
    }

    internal static IEnumerable<Control> Descendants(Control control)
    {
      return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
  }
}

namespace Sitecore.Web.UI.XmlControls
{
  /// <summary>A dialog frame: its Header and Text show above its content.</summary>
  public class XmlControl : HtmlContainerControl
  {
    public XmlControl() : base("div") { }

    public string this[string name]
    {
      get { return (string)ViewState[name]; }
      set { ViewState[name] = value; }
    }

    protected override void RenderChildren(HtmlTextWriter writer)
    {
      writer.Write("<h1>{0}</h1><p>{1}</p>", HttpUtility.HtmlEncode(this["Header"]), HttpUtility.HtmlEncode(this["Text"]));
      base.RenderChildren(writer);
    }
  }
}

namespace Sitecore.Web.UI.WebControls
{
  public class ScriptFile
  {
    public string Src { get; set; }
  }

  /// <summary>A layout grid; extensible properties go onto the cell's control as attributes.</summary>
  public class GridPanel : HtmlContainerControl
  {
    public GridPanel() : base("div") { }

    public bool Enabled
    {
      get { return Attributes["disabled"] == null; }
      set { Attributes["disabled"] = value ? null : "disabled"; }
    }

    public void SetExtensibleProperty(Control control, string name, string value)
    {
      ((IAttributeAccessor)control).SetAttribute(name, value);
    }
  }
}

namespace Sitecore.Web.UI.HtmlControls
{
  public class GenericControl : HtmlContainerControl
  {
    public GenericControl(string tag) : base(tag) { }

    protected string GetState(string name) { return (string)ViewState[name] ?? string.Empty; }

    protected void SetState(string name, string value) { ViewState[name] = value; }
  }

  public class Border : GenericControl
  {
    public Border() : base("div") { }
  }

  public class Scrollbox : GenericControl
  {
    public Scrollbox() : base("div") { }
  }

  public class Groupbox : GenericControl
  {
    public Groupbox() : base("fieldset") { }

    public string Header { get { return GetState("Header"); } set { SetState("Header", value); } }

    protected override void RenderChildren(HtmlTextWriter writer)
    {
      writer.Write("<legend>{0}</legend>", HttpUtility.HtmlEncode(Header));
      base.RenderChildren(writer);
    }
  }

  /// <summary>Text written as it is.</summary>
  public class Literal : GenericControl
  {
    public Literal() : base("span") { }

    public string Text { get { return GetState("Text"); } set { SetState("Text", value); } }

    public string ToolTip { get { return Attributes["title"]; } set { Attributes["title"] = value; } }

    protected override void RenderChildren(HtmlTextWriter writer) { writer.Write(Text); }
  }

  public class Label : GenericControl
  {
    public Label() : base("label") { }

    public string For { get { return Attributes["for"]; } set { Attributes["for"] = value; } }

    public string Header { get { return GetState("Header"); } set { SetState("Header", value); } }

    protected override void RenderChildren(HtmlTextWriter writer) { writer.Write(HttpUtility.HtmlEncode(Header)); }
  }

  public class Button : GenericControl
  {
    public Button() : base("button") { }

    public string Header { get { return GetState("Header"); } set { SetState("Header", value); } }

    protected override void RenderChildren(HtmlTextWriter writer) { writer.Write(HttpUtility.HtmlEncode(Header)); }
  }

  public class Image : HtmlImage
  {
    public Image() { }

    public Image(string src) { Src = src; }

    public new string Border { get { return Attributes["border"]; } set { Attributes["border"] = value; } }
  }

  public class Edit : HtmlInputText
  {
    public Unit Width { get { return Unit.Parse(Style["width"] ?? string.Empty); } set { Style["width"] = value.ToString(); } }
  }

  public class Radiobutton : HtmlInputRadioButton
  {
    public string Header { get { return (string)ViewState["Header"] ?? string.Empty; } set { ViewState["Header"] = value; } }

    protected override void Render(HtmlTextWriter writer)
    {
      base.Render(writer);
      writer.Write("<label for=\"{0}\">{1}</label>", ClientID, HttpUtility.HtmlEncode(Header));
    }
  }

  public class Checkbox : HtmlInputCheckBox
  {
    public string Header { get { return (string)ViewState["Header"] ?? string.Empty; } set { ViewState["Header"] = value; } }

    protected override void Render(HtmlTextWriter writer)
    {
      base.Render(writer);
      writer.Write("<label for=\"{0}\">{1}</label>", ClientID, HttpUtility.HtmlEncode(Header));
    }
  }

  public class ContextMenu : GenericControl
  {
    public ContextMenu() : base("div") { }

    public GenericControl Add(string header, string icon, string click)
    {
      var item = new GenericControl("div") { InnerText = header };
      item.Attributes["onclick"] = click;
      Controls.Add(item);
      return item;
    }
  }

  public class Frame : GenericControl
  {
    public Frame() : base("iframe") { }

    public string RenderAsText() { return ClientCommands.RenderControl(this); }
  }

  /// <summary>A tree whose nodes the client selects; it names the page method that a double-click runs.</summary>
  public class Treeview : GenericControl, INamingContainer
  {
    private int _lastId;

    public Treeview() : base("div") { }

    public string DblClick { get; set; }

    public TreeNode[] Selected => Pages.DialogForm.Descendants(this).OfType<TreeNode>().Where(n => n.Selected).ToArray();

    public string GetUniqueID(string prefix) { return prefix + ++_lastId; }
  }

  public class TreeNode : GenericControl
  {
    public TreeNode() : base("div") { }

    public string Header { get; set; }

    public string Icon { get; set; }

    public bool Expandable { get; set; }

    public bool Expanded { get; set; }

    public bool ChildrenOnly { get; set; }

    public bool Selected { get; set; }

    public Hashtable ServerProperties { get; } = new Hashtable();

    /// <summary>One line a node, marked where it is expandable, expanded or selected.</summary>
    protected override void Render(HtmlTextWriter writer)
    {
      if (!ChildrenOnly)
      {
        writer.Write("<div class=\"node{0}{1}{2}\" id=\"{3}\" data-depth=\"{4}\">{5}</div>\n", Expandable ? " expandable" : string.Empty,
          Expanded ? " expanded" : string.Empty, Selected ? " selected" : string.Empty, ID, Depth, HttpUtility.HtmlEncode(Header));
      }

      RenderChildren(writer);
    }

    private int Depth
    {
      get
      {
        var depth = 0;
        for (var parent = Parent as TreeNode; parent != null; parent = parent.Parent as TreeNode)
        {
          depth += parent.ChildrenOnly ? 0 : 1;
        }

        return depth;
      }
    }
  }
}
