/*
 * Runs the save action that sends an email campaign message, end to end through Host.Run, and
 * checks the text it prints. Host.Run takes content, a command ("send" or "state"), encoded
 * parameters and Name=Value field pairs, and returns all printed lines as one string. Each test
 * compares that string exactly or by its start or end. Host.ChangedContent gives a copy of the
 * content with one XML part removed.
 */
using System.Linq;
using System.Xml.Linq;
using Sitecore.Configuration;
using Sitecore.Modules.EmailCampaign.Core;
using Sitecore.WFFM.Exm;
using Sitecore.WFFM.Exm.SaveAction;
using Xunit;

namespace BackEnd.Tests
{
  public class SaveActionTests
  {
    /// <summary>
    /// Each printed line ends in a newline, so the tests append "\n" to these errors.
    /// </summary>
    private const string ContactNotFound = "error: Send Email Campaign Message: The contact is not found.";
    private const string MessageNotSet = "error: Send Email Campaign Message: The message is not set or cannot be found.";

    [Fact]
    public void SubmitSendsTheMessageWithItsTokensFilled()
    {
      // The custom tokens map a token name to text with field placeholders, so [Name] and [City]
      // become Ann and Oslo in both subject and body.
      var output = Host.Run(Host.Content, "send", Host.Parameters(Host.Welcome, customTokens: "name=[Name]&city=[City]"),
        "Name=Ann", "City=Oslo", "Email=ann@example.com");

      Assert.Equal("to: ann@example.com\nsubject: Welcome, Ann\n"
        + "body: Hello Ann, thanks for signing up in Oslo. We write to ann@example.com.\nsent asynchronously\n", output);
    }

    [Fact]
    public void ActionIsOfferedOnlyWhereTheEmailModuleHasAManagerRoot()
    {
      Assert.Equal("Enabled\n", Host.Run(Host.Content, "state"));
      // Removing the emailCampaign element, or only its root children, must hide the action.
      Assert.Equal("Hidden\n", Host.Run(Host.ChangedContent(c => c.Element("emailCampaign").Remove()), "state"));
      Assert.Equal("Hidden\n", Host.Run(Host.ChangedContent(c => c.Element("emailCampaign").Elements("root").Remove()), "state"));
    }

    [Fact]
    public void FixedReceiverWinsOverTheFieldsAndNeedsAContact()
    {
      // The fixed receiver overrides the Email field, and an address that matches no contact stops
      // the send with an error.
      Assert.StartsWith("to: bob@example.com\n", Host.Run(Host.Content, "send", Host.Parameters(Host.Thanks, "bob@example.com"), "Email=ann@example.com"));
      Assert.Equal(ContactNotFound + "\n", Host.Run(Host.Content, "send", Host.Parameters(Host.Thanks, "nobody@example.com")));
    }

    [Fact]
    public void NewAddressInTheFieldsIsStoredOnTheTrackedVisitor()
    {
      var output = Host.Run(Host.Content, "send", Host.Parameters(Host.Welcome), "Name=not an address", "Email=new@example.com");

      // With no custom tokens the subject shows Val, a value that none of the posted fields
      // supplies.
      Assert.StartsWith("to: new@example.com\nsubject: Welcome, Val\n", output);
    }

    [Fact]
    public void WithNoAddressTheTrackedVisitorGetsTheMessage()
    {
      Assert.StartsWith("to: visitor@example.com\n", Host.Run(Host.Content, "send", Host.Parameters(Host.Welcome), "Name=Ann"));
    }

    [Fact]
    public void WithNoContactAtAllNothingIsSent()
    {
      // Without the tracked attribute there is no visitor contact, and an Email field alone does
      // not make one.
      var untracked = Host.ChangedContent(c => c.Element("contacts").Attribute("tracked").Remove());

      Assert.Equal(ContactNotFound + "\n", Host.Run(untracked, "send", Host.Parameters(Host.Welcome)));
      Assert.Equal(ContactNotFound + "\n", Host.Run(untracked, "send", Host.Parameters(Host.Welcome), "Email=new@example.com"));
    }

    [Fact]
    public void MessageMustBeSetAndKnown()
    {
      // An empty message id and both ids below all end in the same error.
      Assert.Equal(MessageNotSet + "\n", Host.Run(Host.Content, "send", Host.Parameters(string.Empty)));
      Assert.Equal(MessageNotSet + "\n", Host.Run(Host.Content, "send", Host.Parameters("{00000000-0000-4000-8000-00000000BEEF}")));
      Assert.Equal(MessageNotSet + "\n", Host.Run(Host.Content, "send", Host.Parameters("{B2E0C2D3-0002-4000-8000-000000000002}")));
    }

    [Fact]
    public void CustomTokensTakeFieldValuesAndKeepUnknownPlaceholders()
    {
      // Only the exact [Name] placeholder is filled, so [name] stays as typed, and city's empty
      // value gives empty text.
      var output = Host.Run(Host.Content, "send", Host.Parameters(Host.Welcome, customTokens: "name=[Name] [Name] [name]&city="), "Name=Ann");

      Assert.Contains("body: Hello Ann Ann [name], thanks for signing up in . We write", output);
    }

    [Fact]
    public void WaitingForConfirmationSendsSynchronously()
    {
      Assert.EndsWith("sent synchronously\n", Host.Run(Host.Content, "send", Host.Parameters(Host.Thanks, wait: true)));
      Assert.EndsWith("sent asynchronously\n", Host.Run(Host.Content, "send", Host.Parameters(Host.Thanks, wait: false)));

      var message = EcmClientApiWrapper.Instance.GetMessage(Host.Thanks);
      // GetSendingManager returns an AsyncSendingManager only when WaitForConfirmation is false.
      Assert.IsNotType<AsyncSendingManager>(new SendStandardMessage { WaitForConfirmation = true }.GetSendingManager(message));
      Assert.IsType<AsyncSendingManager>(new SendStandardMessage { WaitForConfirmation = false }.GetSendingManager(message));
    }

    [Fact]
    public void WrapperListsEachTokenOnceAndTheProfileTokensAmongThem()
    {
      // Loads the content directly, because this test calls the wrapper without going through
      // Host.Run.
      Factory.Load(Host.Content);
      var message = EcmClientApiWrapper.Instance.GetMessage(Host.Welcome);

      // Assert.Equal compares the sequences element by element, so both the order and the absence
      // of repeats are checked.
      Assert.Equal(new[] { "firstname", "name", "city", "email" }, EcmClientApiWrapper.Instance.GetMessageTokens(message));
      Assert.Equal(new[] { "firstname", "email" }, EcmClientApiWrapper.Instance.GetProfileTokens(message));
    }
  }
}
