/*
 * Drives the message selection wizard through Host.Run with "wizard", a form id, a parameters file
 * or "-", and a script of steps. The steps "browse", "email", "wait" and "token" each take the
 * item that follows as their value. The output echoes each page with its button label, along with
 * alerts, previews and finally the saved parameters XML.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
  public class WizardTests
  {
    private const string Form = "{B2E0C2D3-0001-4000-8000-000000000001}";

    /// <summary>
    /// Prepends the content, the command and the form to the steps, so every test runs against the
    /// same form.
    /// </summary>
    private static string Wizard(string parameters, params string[] steps)
    {
      return Host.Run(new[] { Host.Content, "wizard", Form, parameters }.Concat(steps));
    }

    [Fact]
    public void WizardReturnsTheChosenParametersAndTheSendUsesThem()
    {
      var output = Wizard("-", "browse", Host.Welcome, "email", "bob@example.com", "wait", "off", "next",
        "token", "name=[Name]", "token", "city=[City]", "next", "finish");

      // The tokens are saved with city before name, the reverse of the order they were entered,
      // and the & is escaped as &amp; in the XML.
      const string Parameters = "<MessageId>{A1F0C2D3-0003-4000-8000-000000000003}</MessageId><Receiver>bob@example.com</Receiver>"
        + "<CustomTokens>city=[City]&amp;name=[Name]</CustomTokens><WaitForConfirmation>False</WaitForConfirmation>";
      Assert.EndsWith("parameters: " + Parameters + "\n", output);
      // Writes the saved parameters to a temp file, so the send command reads them the way it
      // reads stored action parameters.
      var file = Path.GetTempFileName();
      File.WriteAllText(file, Parameters);
      Assert.Equal("to: bob@example.com\nsubject: Welcome, Bob\nbody: Hello Ann, thanks for signing up in Oslo. We write to bob@example.com.\n"
        + "sent asynchronously\n", Host.Run(Host.Content, "send", file, "Name=Ann", "City=Oslo"));
    }

    [Fact]
    public void NextNeedsAMessageAndAnAddressWhereOneIsChosen()
    {
      // Each step echoes the current page, so Next without a message stays on the selection page
      // and raises an alert, and an empty email does the same.
      Assert.Equal("page: SelectMessagePage (Next)\npage: SelectMessagePage (Next)\nalert: Select the automated message that you want to use.\n"
        + "page: SelectMessagePage (Next)\npage: SelectMessagePage (Next)\npage: SelectMessagePage (Next)\nalert: The email address is required.\n",
        Wizard("-", "next", "browse", Host.Welcome, "email", "", "next"));
    }

    [Fact]
    public void MessageWithNoTokensToFillSkipsTheTokenPageBothWaysAndNextTurnsIntoFinishOnTheLastPage()
    {
      // Thanks has no tokens to fill, so Next goes straight to the preview, where the button reads
      // Finish, and Back skips the token page.
      Assert.Equal("page: SelectMessagePage (Next)\npage: SelectMessagePage (Next)\npage: PreviewMessagePage (Finish)\n"
        + "subject: Thank you\nfrom: news@example.com\nbody: Thank you, Val Moe.\npage: SelectMessagePage (Next)\n",
        Wizard("-", "browse", Host.Thanks, "next", "back"));
    }

    [Fact]
    public void TokenValuesSurviveLeavingTheTokenPageAndReachThePreviewAndTheParameters()
    {
      // Moving back and forth between pages must keep the entered token values.
      var output = Wizard("-", "browse", Host.Welcome, "next", "token", "name=Ann", "token", "city=Oslo", "back", "next", "next", "back", "next", "finish");

      Assert.Contains("body: Hello Ann, thanks for signing up in Oslo. We write to visitor@example.com.\n", output);
      Assert.Contains("<CustomTokens>city=Oslo&amp;name=Ann</CustomTokens>", output);
    }

    [Fact]
    public void SavedParametersLoadBackAsTheyWereSaved()
    {
      Assert.EndsWith("parameters: <MessageId>{A1F0C2D3-0006-4000-8000-000000000006}</MessageId><Receiver>bob@example.com</Receiver>"
        + "<CustomTokens>a=[Name]</CustomTokens><WaitForConfirmation>False</WaitForConfirmation>\n",
        Wizard(Host.Parameters(Host.Thanks, "bob@example.com", "a=[Name]"), "next", "finish"));

      var visitorAndNoWait = Path.GetTempFileName();
      // A file holding only the message id loads an empty receiver and empty tokens, and
      // confirmation defaults to True.
      File.WriteAllText(visitorAndNoWait, "<MessageId>" + Host.Thanks + "</MessageId>");
      Assert.EndsWith("<Receiver></Receiver><CustomTokens></CustomTokens><WaitForConfirmation>True</WaitForConfirmation>\n",
        Wizard(visitorAndNoWait, "next", "finish"));
    }
  }
}
