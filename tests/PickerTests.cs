/*
 * Each test runs the host with "select", which opens the message picker, followed by optional
 * clicks and node IDs. The test then compares the printed tree, where each level adds two spaces
 * of indent. Each line shows the item's ID in 32-digit form, its name and the markers *expandable,
 * *expanded and *selected, and any client commands the dialog emitted follow the tree.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests
{
  public class PickerTests
  {
    /// <summary>
    /// This is the alert that OK gives when the selection is not a message, whether nothing is
    /// selected or a folder is selected.
    /// </summary>
    private const string Alert = "Alert(\"Select the automated message that you want to use.\")\n";
    /// <summary>
    /// A chosen message comes back as its braced ID, followed by the window closing.
    /// </summary>
    private const string ThanksValue = "SetDialogValue(\"{A1F0C2D3-0006-4000-8000-000000000006}\")\nCloseWindow()\n";
    private const string WelcomeNode = "A1F0C2D3000340008000000000000003";
    private const string NoticesNode = "A1F0C2D3000540008000000000000005";
    private const string ThanksNode = "A1F0C2D3000640008000000000000006";

    [Fact]
    public void PickingAMessageReturnsItsId()
    {
      Assert.EndsWith(ThanksValue, Host.Run(Host.Content, "select", "ok", ThanksNode));
    }

    [Fact]
    public void TreeWalksMessageFoldersOfTheRootsAndShowsFoldersMessagesAndActiveTriggeredItems()
    {
      var output = Host.Run(Host.Content, "select");

      // Only the top root starts out expanded; Messages and Notices are offered for expansion but
      // stay closed.
      Assert.Equal("A1F0C2D3000140008000000000000001 Email *expandable *expanded\n"
        + "  A1F0C2D3000240008000000000000002 Messages *expandable\n"
        + "    A1F0C2D3000340008000000000000003 Welcome message\n"
        + "    A1F0C2D3000540008000000000000005 Notices *expandable\n"
        + "      A1F0C2D3000640008000000000000006 Thanks\n", output);
    }

    [Fact]
    public void MessageTemplatesPassAsTheyAreOtherItemsOnlyAsActiveTriggeredMessagesAndNodesExpandOnceTheyHaveAChild()
    {
      // Welcome in Draft still shows, but Thanks as a Regular message is dropped. That leaves
      // Notices with no child, so its *expandable marker goes away too.
      var content = Host.ChangedContent(c =>
      {
        SetField(c, "Welcome", "State", "Draft");
        SetField(c, "Thanks", "Message Type", "Regular");
      });

      Assert.EndsWith("    A1F0C2D3000340008000000000000003 Welcome message\n    A1F0C2D3000540008000000000000005 Notices\n",
        Host.Run(content, "select"));
    }

    [Fact]
    public void SubtreeOfAnItemThatFailsIsSkipped()
    {
      // Giving Notices another template makes its handling fail, so Notices and Thanks under it
      // vanish and the tree ends at Welcome message.
      var content = Host.ChangedContent(c => Item(c, "Notices").SetAttributeValue("template", "{5E0B6D2A-1C4F-4E8B-9A71-3D2F8C6B4A02}"));

      Assert.EndsWith("Welcome message\n", Host.Run(content, "select"));
    }

    [Fact]
    public void QueriedMessageIsPreselectedWithTheNodesAboveItOpened()
    {
      // Passing the message ID as an argument selects Thanks and expands every node above it, so a
      // bare "ok" returns that message.
      Assert.Equal("A1F0C2D3000140008000000000000001 Email *expandable *expanded\n"
        + "  A1F0C2D3000240008000000000000002 Messages *expandable *expanded\n"
        + "    A1F0C2D3000340008000000000000003 Welcome message\n"
        + "    A1F0C2D3000540008000000000000005 Notices *expandable *expanded\n"
        + "      A1F0C2D3000640008000000000000006 Thanks *selected\n" + ThanksValue,
        Host.Run(Host.Content, "select", "{A1F0C2D3-0006-4000-8000-000000000006}", "ok"));
    }

    [Fact]
    public void OkNeedsASelectedMessageAndDoubleClickActsOnMessagesOnly()
    {
      // OK with nothing selected and OK on a folder both alert. A double click returns a message
      // but does nothing on a folder.
      Assert.EndsWith("Thanks\n" + Alert, Host.Run(Host.Content, "select", "ok"));
      Assert.EndsWith("Thanks\n" + Alert, Host.Run(Host.Content, "select", "ok", NoticesNode));
      Assert.EndsWith("Thanks\nSetDialogValue(\"{A1F0C2D3-0003-4000-8000-000000000003}\")\nCloseWindow()\n",
        Host.Run(Host.Content, "select", "dblclick", WelcomeNode));
      Assert.EndsWith("Thanks\n", Host.Run(Host.Content, "select", "dblclick", NoticesNode));
    }

    /// <summary>
    /// Single throws unless exactly one item has that name, so a bad name fails the test at once
    /// rather than changing nothing.
    /// </summary>
    private static XElement Item(XElement content, string name)
    {
      return content.Descendants("item").Single(i => (string)i.Attribute("name") == name);
    }

    /// <summary>
    /// The item must already carry that field; the value is replaced in place.
    /// </summary>
    private static void SetField(XElement content, string item, string field, string value)
    {
      Item(content, item).Elements("field").Single(f => (string)f.Attribute("name") == field).Value = value;
    }
  }
}
