// Stand-in for the CMS's visitor tracking: the contacts that the content file lists and the
// visitor being tracked, whom the content file names (or none).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Sitecore.Analytics
{
  public class Contact
  {
    public Contact(Guid contactId, Dictionary<string, string> facets)
    {
      ContactId = contactId;
      Facets = facets;
    }

    public Guid ContactId { get; }

    /// <summary>The contact's profile values by name, its "email" among them.</summary>
    public Dictionary<string, string> Facets { get; }
  }

  public class Tracker
  {
    public Contact Contact { get; private set; }

    public static Tracker Current { get; private set; }

    public static List<Contact> Contacts { get; } = new List<Contact>();

    public static Contact FindContact(Guid contactId)
    {
      return Contacts.FirstOrDefault(c => c.ContactId == contactId);
    }

    internal static void Load(XElement contacts)
    {
      Contacts.Clear();
      Current = null;
      if (contacts == null)
      {
        return;
      }

      Contacts.AddRange(contacts.Elements("contact").Select(c => new Contact(
        Guid.Parse((string)c.Attribute("id")),
        c.Attributes().Where(a => a.Name != "id").ToDictionary(a => a.Name.LocalName, a => a.Value))));
      var tracked = (string)contacts.Attribute("tracked");
      if (!string.IsNullOrEmpty(tracked))
      {
        Current = new Tracker { Contact = FindContact(Guid.Parse(tracked)) };
      }
    }
  }
}
