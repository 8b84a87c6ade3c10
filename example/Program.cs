// The example plays the host: the forms module that asks the save action's state and runs it on
// submit, and, for the dialogs, the shell and the browser. It prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Form.Core.Utility;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.WFFM.Abstractions.Actions;
using Sitecore.WFFM.Exm.SaveAction;

namespace Example
{
  public static class Program
  {
    /// <summary>
    /// Each line is one way to call the program. Words in square brackets are optional, and the
    /// wizard's steps may repeat in any order.
    /// </summary>
    public const string Usage = "usage: Example <content file> state\n"
      + "       Example <content file> send <parameters file> <Field>=<value>...\n"
      + "       Example <content file> select [<message id>] [ok <node id> | ok | dblclick <node id>]\n"
      + "       Example <content file> wizard <form id> <parameters file, or -> [browse <message id> | visitor | email <address>\n"
      + "         | wait on|off | token <name>=<value> | next | back | finish]...";

    public static int Main(string[] args)
    {
      return Run(args, Console.Out);
    }

    /// <summary>
    /// Returns 0 on success, 2 when the arguments fit no command (the usage text is printed), and 1
    /// when a command throws (the message is printed). Taking the writer as a parameter lets a
    /// caller capture the output instead of the console.
    /// </summary>
    public static int Run(string[] args, TextWriter output)
    {
      if (args.Length < 2)
      {
        output.WriteLine(Usage);
        return 2;
      }

      // The content file is loaded before any command runs, because every command reads databases
      // and e-mail settings from it. This call sits outside the try block, so a content file that
      // fails to load is not turned into an "error:" line.
      Factory.Load(args[0]);
      try
      {
        switch (args[1])
        {
          case "state":
            output.WriteLine(new SendStandardMessage().QueryState(new ActionQueryContext()));
            return 0;
          // The "send" and "wizard" commands need their extra arguments. With too few, the `when`
          // clause fails and the default case prints the usage text.
          case "send" when args.Length >= 3:
            Send(File.ReadAllText(args[2]), args.Skip(3).ToArray(), output);
            return 0;
          case "select":
            Select(args[0], args.Skip(2).ToArray(), output);
            return 0;
          case "wizard" when args.Length >= 4:
            Wizard(args[0], args[2], args[3], args.Skip(4).ToArray(), output);
            return 0;
          default:
            output.WriteLine(Usage);
            return 2;
        }
      }
      catch (Exception ex)
      {
        // Values and methods set through reflection wrap what they throw in an outer exception.
        // The inner message is the one that says what went wrong.
        output.WriteLine("error: " + (ex.InnerException ?? ex).Message);
        return 1;
      }
    }

    /// <summary>What the forms module does on submit: the action gets its parameters, then runs on the fields.</summary>
    private static void Send(string parameters, string[] fieldValues, TextWriter output)
    {
      var action = new SendStandardMessage();
      // Each name in the parameters XML must be a public property of the action. If it is not,
      // GetProperty gives null, SetValue throws, and Run prints an error. Each value is converted
      // to the property's type, so "true" becomes a bool.
      var values = ParametersUtil.XmlToNameValueCollection(parameters, false);
      foreach (var key in values.AllKeys)
      {
        var property = action.GetType().GetProperty(key);
        property.SetValue(action, Convert.ChangeType(values[key], property.PropertyType));
      }

      // Each argument is split at its first '=' only. "Email=a=b@c" gives the field Email with the
      // value "a=b@c", and "Name" with no '=' gives the field Name with an empty value.
      var fields = new AdaptedResultList(fieldValues.Select(f => f.Split(new[] { '=' }, 2))
        .Select(f => new AdaptedControlResult(f[0], f.Length > 1 ? f[1] : string.Empty)));
      // The command names no form, and the action reads only the fields.
      action.Execute(new ID(Guid.Empty), fields);
      // The outbox is read after Execute returns, so a message sent asynchronously is printed too,
      // marked as such.
      foreach (var sent in EcmModule.Outbox)
      {
        output.WriteLine("to: " + sent.To);
        output.WriteLine("subject: " + sent.Subject);
        output.WriteLine("body: " + sent.Body);
        output.WriteLine(sent.Async ? "sent asynchronously" : "sent synchronously");
      }
    }
  
    /// <summary>The shell opens the message picker, shows its tree, then clicks on the same page as asked.</summary>
    private static void Select(string contentFile, string[] steps, TextWriter output)
    {
      var url = new UrlString(UIUtil.GetUri("control:Forms.SelectStandardMessage"));
      // A first step that is neither "ok" nor "dblclick" is a message ID, which the picker
      // receives as its "message" query value. The remaining steps then start with the event.
      if (steps.Length > 0 && steps[0] != "ok" && steps[0] != "dblclick")
      {
        url.Append("message", steps[0]);
        steps = steps.Skip(1).ToArray();
      }

      // This first GET serves the picker page, and DialogForm keeps that page in the session. The
      // host keeps the session cookie, so the later post is handled as an event on this same page.
      var host = WebHost.Start(contentFile);
      var page = host.Request(url.ToString(), null);
      var selected = string.Empty;
      // Group 1 is the node's class suffix, group 2 its ID, group 3 its depth and group 4 its
      // encoded header, all as TreeNode renders them.
      foreach (Match node in Regex.Matches(page, "<div class=\"node([^\"]*)\" id=\"([^\"]*)\" data-depth=\"(\\d+)\">([^<]*)</div>"))
      {
        // Each level of depth indents by two spaces. A class suffix of " expandable selected" is
        // printed as " *expandable *selected".
        output.WriteLine("{0}{1} {2}{3}", new string(' ', 2 * int.Parse(node.Groups[3].Value)), node.Groups[2].Value,
          HttpUtility.HtmlDecode(node.Groups[4].Value), node.Groups[1].Value.Replace(" ", " *"));
        // If several nodes are marked selected, the last one wins.
        selected = node.Groups[1].Value.Contains("selected") ? node.Groups[2].Value : selected;
      }

      if (steps.Length > 0)
      {
        // DialogForm selects only the tree node whose ID equals __SELECTED. A node ID given after
        // the event overrides the one the page showed as selected.
        var response = host.Request(url.ToString(), new Dictionary<string, string>
        {
          ["__EVENT"] = steps[0],
          ["__SELECTED"] = steps.Length > 1 ? steps[1] : selected
        });
        foreach (var command in WebHost.Commands(response))
        {
          output.WriteLine(command);
        }
      }
    }
  
    /// <summary>
    /// The forms designer opens the action's wizard with its parameters, and the browser clicks
    /// through it: it keeps its page and posts its inputs, as the client commands change them.
    /// </summary>
    private static void Wizard(string contentFile, string formId, string parametersFile, string[] steps, TextWriter output)
    {
      var host = WebHost.Start(contentFile);
      // A parameters file of "-" posts empty parameters. The response body is used as the params
      // key in the wizard's URL.
      var key = host.Request("/designer.ashx", new Dictionary<string, string> { ["params"] = parametersFile == "-" ? string.Empty : File.ReadAllText(parametersFile) });
      var url = "/UI/Dialogs/SendStandardMessagePage.aspx?id=" + HttpUtility.UrlEncode(formId) + "&db=master&la=en&params=" + key;
      var browser = new WizardBrowser(host, url);
      browser.Show(output);
      for (var i = 0; i < steps.Length; i++)
      {
        switch (steps[i])
        {
          case "browse":
            // Single requires the browse event to answer with exactly one ShowModalDialog command;
            // any other count throws. Its first argument is the picker's URL.
            var picker = WebHost.Argument(browser.Post("__EVENT", "OnBrowsePage").Single(c => c.StartsWith("ShowModalDialog")), 0);
            // This GET puts the picker page into the session, so the post that follows is handled
            // as an event on it.
            host.Request(picker, null);
            var picked = WebHost.Commands(host.Request(picker, new Dictionary<string, string>
            {
              ["__EVENT"] = "ok",
              ["__SELECTED"] = ID.Parse(steps[++i]).ToShortID().ToString()
            })).FirstOrDefault(c => c.StartsWith("SetDialogValue"));
            // The wizard receives the picked value, or an empty result when the picker sent no
            // SetDialogValue.
            browser.Post("__RESULT", picked == null ? string.Empty : WebHost.Argument(picked, 0));
            break;
          case "visitor":
            // These steps only change the inputs the browser will post. Nothing reaches the server
            // until the next step that posts.
            browser.Form["UseVisitor"] = "UseCurrentVisitor";
            break;
          case "email":
            browser.Form["UseVisitor"] = "UseVisitor";
            browser.Form["EmailField"] = steps[++i];
            break;
          case "wait":
            // The removal comes first, so "off" leaves the box out of the post, as a browser does
            // with an unchecked checkbox.
            browser.Form.Remove("WaitForConfirmationCheckbox");
            if (steps[++i] == "on")
            {
              browser.Form["WaitForConfirmationCheckbox"] = "on";
            }

            break;
          case "token":
            var token = steps[++i].Split(new[] { '=' }, 2);
            browser.Form["it_" + token[0]] = token[1];
            break;
          case "back":
            browser.Post("__EVENT", "back");
            break;
          // "next", "finish" and any unknown step word all post the "next" event.
          default:
            browser.Post("__EVENT", "next");
            break;
        }

        browser.Show(output);
      }
    }
  }
}
