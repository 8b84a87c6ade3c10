// The browser's side of the wizard: the page it keeps, the inputs it posts, and what it shows.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Example
{
  internal class WizardBrowser
  {
    private readonly WebHost _host;
    private readonly string _url;
    /// <summary>
    /// Post collects lines here; Show prints them once and clears them.
    /// </summary>
    private readonly List<string> _shown = new List<string>();
    private string _page;
    private string _response;
    private string _nextButton;

    public WizardBrowser(WebHost host, string url)
    {
      _host = host;
      _url = url;
      // The first page is a whole page, so all of its named inputs are taken, not only its state
      // fields.
      _response = host.Request(url, null);
      Take(_response, true);
    }

    /// <summary>
    /// These are the values the next post sends. Wizard steps edit them directly, the same way
    /// commands from the server do.
    /// </summary>
    public Dictionary<string, string> Form { get; } = new Dictionary<string, string>();

    /// <summary>Posts the inputs: the page answers with its new state, which page shows, and the client commands.</summary>
    public List<string> Post(string name, string value)
    {
      // The event is posted from a copy, so __EVENT or __RESULT stays out of Form and out of later
      // posts.
      _response = _host.Request(_url, new Dictionary<string, string>(Form) { [name] = value });
      Take(_response, false);
      var commands = WebHost.Commands(_response).ToList();
      foreach (var command in commands)
      {
        if (command.StartsWith("SetOuterHtml"))
        {
          // The second argument of SetOuterHtml is the new markup for a part of the page. All of
          // its inputs replace the browser's values.
          Take(WebHost.Argument(command, 1), true);
        }
        else if (command.StartsWith("SetAttribute") && WebHost.Argument(command, 1) == "value")
        {
          // Only SetAttribute commands that set "value" change an input. The first argument names
          // the input.
          Form[WebHost.Argument(command, 0)] = WebHost.Argument(command, 2);
        }
        else if (command.StartsWith("Alert"))
        {
          _shown.Add("alert: " + WebHost.Argument(command, 0));
        }
        else if (command.StartsWith("SetDialogValue"))
        {
          _shown.Add("parameters: " + WebHost.Argument(command, 0));
        }
      }

      return commands;
    }

    public void Show(TextWriter output)
    {
      output.WriteLine("page: {0} ({1})", _page, _nextButton);
      // The preview values are read from the last whole response, not from fragments applied
      // afterwards.
      if (_page == "PreviewMessagePage")
      {
        output.WriteLine("subject: " + Text("Subject"));
        output.WriteLine("from: " + Text("From"));
        output.WriteLine("body: " + Text("HtmlBody"));
      }

      _shown.ForEach(output.WriteLine);
      _shown.Clear();
    }

    private string Text(string id)
    {
      // This reads the first span with that ID. A missing span gives an empty string.
      return HttpUtility.HtmlDecode(Regex.Match(_response, "<span id=\"" + id + "\"[^>]*>(.*?)</span>", RegexOptions.Singleline).Groups[1].Value);
    }

    /// <summary>Takes the inputs of the HTML, or, from a whole page after a postback, only its state fields.</summary>
    private void Take(string html, bool inputs)
    {
      var page = Regex.Match(html, "<div id=\"(\\w+)\"[^>]*data-wizard-page=\"active\"");
      // Markup that shows no active page or Next button keeps the ones shown before.
      _page = page.Success ? page.Groups[1].Value : _page;
      var button = Regex.Match(html, "<button id=\"NextButton\"[^>]*>([^<]*)</button>");
      _nextButton = button.Success ? button.Groups[1].Value : _nextButton;
      foreach (Match input in Regex.Matches(html, "<input\\b([^>]*)>"))
      {
        var attributes = Regex.Matches(input.Groups[1].Value, "([\\w-]+)=\"([^\"]*)\"").Cast<Match>()
          .ToDictionary(a => a.Groups[1].Value, a => HttpUtility.HtmlDecode(a.Groups[2].Value));
        // Inputs without a name are never posted. From a whole page after a postback, only names
        // starting with "__" are taken.
        if (!attributes.TryGetValue("name", out var name) || !(inputs || name.StartsWith("__")))
        {
          continue;
        }

        attributes.TryGetValue("type", out var type);
        attributes.TryGetValue("value", out var value);
        // A checked radio button sets its group's value. An unchecked one leaves that value alone,
        // so the checked button of the group decides.
        if (type == "checkbox" || type == "radio")
        {
          if (attributes.ContainsKey("checked"))
          {
            Form[name] = value ?? "on";
          }
          else if (type == "checkbox")
          {
            // An unchecked checkbox is left out of the post, as a browser leaves it out.
            Form.Remove(name);
          }
        }
        else if (type != "button")
        {
          Form[name] = value ?? string.Empty;
        }
      }
    }
  }
}
