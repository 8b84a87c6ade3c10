// Stand-in for the CMS's e-mail campaign module: its manager roots, messages, rendering with
// $token$ values, sending to an outbox, contacts by address, and its settings. Whether the module
// is installed, and its roots, come from the content file's <emailCampaign> element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Sitecore.Analytics;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.EmailCampaign.Model.Message;
using Sitecore.EmailCampaign.Model.Settings;
using Sitecore.Modules.EmailCampaign.Messages;
using Sitecore.Modules.EmailCampaign.Recipients;
using Sitecore.Modules.EmailCampaign.Xdb;

namespace Sitecore.EmailCampaign.Model.Message
{
  public enum MessageType
  {
    Regular,
    Triggered
  }

  public enum MessageState
  {
    Draft,
    Active
  }
}

namespace Sitecore.EmailCampaign.Model.Settings
{
  public static class GlobalSettings
  {
    public static bool HasAccess { get; set; } = true;
  }
}

namespace Sitecore.Modules.EmailCampaign
{
  public class ManagerRoot
  {
    public ManagerRoot(Item innerItem) { InnerItem = innerItem; }

    public Item InnerItem { get; }
  }

  public class SentMessage
  {
    public string To { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public bool Async { get; set; }
  }

  /// <summary>The module as the host has it: installed or not, its roots, its profile tokens and its outbox.</summary>
  public static class EcmModule
  {
    public static bool Installed { get; private set; }

    public static List<ManagerRoot> ManagerRoots { get; } = new List<ManagerRoot>();

    /// <summary>The tokens that the module fills from the recipient contact's profile.</summary>
    public static List<string> ProfileTokens { get; } = new List<string>();

    public static List<SentMessage> Outbox { get; } = new List<SentMessage>();

    /// <summary>An item is a message when it has a message type.</summary>
    public static MessageItem GetMessage(Item item)
    {
      return item != null && Enum.TryParse(item["Message Type"], out MessageType _) ? new MessageItem(item) : null;
    }

    public static string Render(string text, IDictionary<string, object> customTokens, Contact contact)
    {
      return Regex.Replace(text ?? string.Empty, @"\$(\w+)\$", match =>
      {
        var name = match.Groups[1].Value;
        if (customTokens != null && customTokens.TryGetValue(name, out var value))
        {
          return Convert.ToString(value);
        }

        if (ProfileTokens.Contains(name))
        {
          return contact != null && contact.Facets.TryGetValue(name, out var facet) ? facet : string.Empty;
        }

        return match.Value;
      });
    }

    internal static void Load(XElement module)
    {
      Installed = module != null;
      ManagerRoots.Clear();
      ProfileTokens.Clear();
      Outbox.Clear();
      if (module == null)
      {
        return;
      }

      var master = Factory.GetDatabase("master");
      ManagerRoots.AddRange(module.Elements("root").Select(r => new ManagerRoot(master.GetItem((string)r.Attribute("item")))));
      ProfileTokens.AddRange(((string)module.Attribute("profileTokens") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
      GlobalSettings.HasAccess = (bool?)module.Attribute("globalSettingsAccess") ?? true;
    }
  }

  public static class ClientApi
  {
    /// <summary>
    /// Unlike the module's own send, which delivers the message, this stub only renders the subject
    /// and body and appends them to Outbox, where the async flag is merely recorded.
    /// </summary>
    public static void SendStandardMessage(Guid messageId, RecipientId recipientId, bool async, IDictionary<string, object> customTokens)
    {
      var message = EcmModule.GetMessage(Factory.GetDatabase("master").GetItem(new Sitecore.Data.ID(messageId)));
      if (message == null)
      {
        throw new ArgumentException("No message has the ID " + messageId);
      }

      var contact = RecipientRepository.FindContact(recipientId);
      if (!contact.Facets.TryGetValue("email", out var address) || string.IsNullOrEmpty(address))
      {
        throw new InvalidOperationException("The contact has no e-mail address");
      }

      EcmModule.Outbox.Add(new SentMessage
      {
        To = address,
        Subject = EcmModule.Render(message.Subject, customTokens, contact),
        Body = EcmModule.Render(message.Body, customTokens, contact),
        Async = async
      });
    }

    public static Guid? GetAnonymousIdFromEmail(string email)
    {
      return Tracker.Contacts.FirstOrDefault(c => c.Facets.TryGetValue("email", out var address)
        && string.Equals(address, email, StringComparison.OrdinalIgnoreCase))?.ContactId;
    }
  }
}

namespace Sitecore.Modules.EmailCampaign.Messages
{
  public class MessageItem
  {
    public MessageItem(Item innerItem) { InnerItem = innerItem; }

    public Item InnerItem { get; }

    public string ID => InnerItem.ID.ToString();

    public Guid MessageId => InnerItem.ID.Guid;

    public MessageType MessageType => (MessageType)Enum.Parse(typeof(MessageType), InnerItem["Message Type"]);

    public MessageState State => Enum.TryParse(InnerItem["State"], out MessageState state) ? state : MessageState.Draft;

    public string FromAddress => InnerItem["From"];

    public string Subject => InnerItem["Subject"];

    public string Body => InnerItem["Body"];

    public Dictionary<string, object> CustomPersonTokens { get; } = new Dictionary<string, object>();

    /// <summary>The contact whose profile fills the profile tokens in a preview.</summary>
    public Contact PersonalizationContact { get; set; }
  }
}

namespace Sitecore.Modules.EmailCampaign.Core
{
  public class SendingManager
  {
    public SendingManager(MessageItem message) { Message = message; }

    public MessageItem Message { get; }
  }

  public class AsyncSendingManager : SendingManager
  {
    public AsyncSendingManager(MessageItem message) : base(message) { }
  }

  public class CoreFactory
  {
    public static CoreFactory Instance { get; } = new CoreFactory();

    public MessageInfo GetMessageInfo(MessageItem message) { return new MessageInfo(message); }
  }

  /// <summary>A message's subject and body as a send renders them.</summary>
  public class MessageInfo
  {
    private readonly MessageItem _message;

    public MessageInfo(MessageItem message) { _message = message; }

    public string Subject { get; private set; }

    public string Body { get; private set; }

    public void FillContentEditorInfo()
    {
      Subject = EcmModule.Render(_message.Subject, _message.CustomPersonTokens, _message.PersonalizationContact);
      Body = EcmModule.Render(_message.Body, _message.CustomPersonTokens, _message.PersonalizationContact);
    }

    /// <summary>
    /// Only the message text is used in this stub; title, details, link and isError are ignored,
    /// while the module's own method builds its warning from them.
    /// </summary>
    public static string RenderBodyWarningMessage(string message, string title, string details, string link, bool isError)
    {
      return "<div class=\"warning\">" + System.Web.HttpUtility.HtmlEncode(message) + "</div>";
    }
  }
}

namespace Sitecore.Modules.EmailCampaign.Recipients
{
  public abstract class RecipientId
  {
  }

  public class RecipientRepository
  {
    private static readonly RecipientRepository Default = new RecipientRepository();

    public static RecipientRepository GetDefaultInstance() { return Default; }

    public void UpdateRecipientEmail(RecipientId recipientId, string email)
    {
      FindContact(recipientId).Facets["email"] = email;
    }

    internal static Contact FindContact(RecipientId recipientId)
    {
      Sitecore.Diagnostics.Assert.ArgumentNotNull(recipientId, "recipientId");
      var contact = Tracker.FindContact(((XdbContactId)recipientId).ContactId);
      if (contact == null)
      {
        throw new ArgumentException("No contact has the ID " + ((XdbContactId)recipientId).ContactId);
      }

      return contact;
    }
  }
}

namespace Sitecore.Modules.EmailCampaign.Xdb
{
  public class XdbContactId : RecipientId
  {
    public XdbContactId(Guid contactId) { ContactId = contactId; }

    public Guid ContactId { get; }
  }
}

namespace Sitecore.Modules.EmailCampaign.Validators
{
  public class RegexValidator
  {
    private readonly Regex _regex;

    public RegexValidator(string pattern) { _regex = new Regex(pattern); }

    public bool IsValid(string value) { return value != null && _regex.IsMatch(value); }
  }
}
