using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sitecore.Analytics;
using Sitecore.Configuration;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Modules.EmailCampaign.Messages;

namespace Sitecore.WFFM.Exm
{
  /// <summary>
  /// The module's one way into the e-mail campaign module: its roots, its messages and the
  /// tokens that a message uses.
  /// </summary>
  public class EcmClientApiWrapper
  {
    private static readonly Regex TokenPattern = new Regex(@"\$(\w+)\$");

    public static bool IsEcmInstalled => EcmModule.Installed;

    public static EcmClientApiWrapper Instance { get; } = new EcmClientApiWrapper();

    public List<ManagerRoot> GetAllManagerRoots()
    {
      return EcmModule.ManagerRoots;
    }

    /// <summary>The message that the item ID names, or null for an unknown ID or an item that is no message.</summary>
    public MessageItem GetMessage(string id)
    {
      return EcmModule.GetMessage(Factory.GetDatabase("master").GetItem(id));
    }

    /// <summary>The names of the $token$ placeholders in the message's subject and body, each once.</summary>
    public List<string> GetMessageTokens(MessageItem message)
    {
      return TokenPattern.Matches(message.Subject + "\n" + message.Body).Cast<Match>()
        .Select(match => match.Groups[1].Value).Distinct().ToList();
    }

    /// <summary>The tokens that the e-mail module fills by itself from the recipient contact's profile.</summary>
    public List<string> GetProfileTokens(MessageItem message)
    {
      return GetMessageTokens(message).Where(EcmModule.ProfileTokens.Contains).ToList();
    }

    /// <summary>Gives the message the contact whose profile fills its profile tokens in a preview: the tracked visitor's.</summary>
    public void SetPersonalizationContact(MessageItem message)
    {
      message.PersonalizationContact = Tracker.Current?.Contact;
    }
  }
}
