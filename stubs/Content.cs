// Stand-in for the CMS's content: item IDs, databases, items, templates and the host's
// configuration factory, all loaded from one XML content file (see example/content.xml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore
{
  public static class TemplateIDs
  {
    public static readonly ID Folder = ID.Parse("{4C1A52A3-9E4B-4A57-A3C8-0B4C6F2D7E10}");
  }
}

namespace Sitecore.Data
{
  public class ID
  {
    public ID(Guid guid) { Guid = guid; }

    public Guid Guid { get; }

    public static ID Parse(string value) { return new ID(System.Guid.Parse(value)); }

    public static ID TryParse(string value)
    {
      return System.Guid.TryParse(value, out var guid) ? new ID(guid) : null;
    }

    public ShortID ToShortID() { return new ShortID(Guid); }

    public override string ToString() { return Guid.ToString("B").ToUpperInvariant(); }

    public override bool Equals(object obj) { return obj is ID other && other.Guid == Guid; }

    public override int GetHashCode() { return Guid.GetHashCode(); }
  }

  public class ShortID
  {
    private readonly Guid _guid;

    public ShortID(Guid guid) { _guid = guid; }

    public override string ToString() { return _guid.ToString("N").ToUpperInvariant(); }
  }

  public class Database
  {
    private readonly Dictionary<ID, Item> _items = new Dictionary<ID, Item>();
    private readonly Dictionary<ID, TemplateItem> _templates = new Dictionary<ID, TemplateItem>();

    public Database(XElement source)
    {
      Name = (string)source.Attribute("name");
      foreach (var template in source.Elements("template"))
      {
        var id = ID.Parse((string)template.Attribute("id"));
        _templates[id] = new TemplateItem(id, ((string)template.Attribute("base") ?? string.Empty)
          .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(ID.Parse).ToArray(), this);
      }

      foreach (var item in source.Elements("item"))
      {
        Add(item, null);
      }
    }

    public string Name { get; }

    /// <summary>
    /// In this stub, a string that does not parse as an ID gives null. The CMS's GetItem also
    /// accepts an item path here.
    /// </summary>
    public Item GetItem(string id)
    {
      var parsed = string.IsNullOrEmpty(id) ? null : ID.TryParse(id);
      return parsed == null ? null : GetItem(parsed);
    }

    public Item GetItem(ID id)
    {
      return _items.TryGetValue(id, out var item) ? item : null;
    }

    internal TemplateItem GetTemplate(ID id)
    {
      // In this stub, an unknown template ID gives a template with no base templates. In the CMS,
      // Item.Template gives null for a template that does not exist.
      return _templates.TryGetValue(id, out var template) ? template : new TemplateItem(id, new ID[0], this);
    }

    private void Add(XElement source, Item parent)
    {
      var item = new Item(this, source);
      _items[item.ID] = item;
      parent?.Children.Add(item);
      foreach (var child in source.Elements("item"))
      {
        Add(child, item);
      }
    }
  }
}

namespace Sitecore.Data.Items
{
  public class Item
  {
    private readonly Dictionary<string, string> _fields;

    public Item(Database database, XElement source)
    {
      Database = database;
      ID = ID.Parse((string)source.Attribute("id"));
      Name = (string)source.Attribute("name");
      DisplayName = (string)source.Attribute("displayName") ?? Name;
      TemplateID = ID.Parse((string)source.Attribute("template"));
      Appearance = new ItemAppearance { Icon = (string)source.Attribute("icon") ?? string.Empty };
      _fields = source.Elements("field").ToDictionary(f => (string)f.Attribute("name"), f => f.Value);
    }

    public Database Database { get; }

    public ID ID { get; }

    public string Name { get; }

    public string DisplayName { get; }

    public ID TemplateID { get; }

    public TemplateItem Template => Database.GetTemplate(TemplateID);

    public List<Item> Children { get; } = new List<Item>();

    public ItemAppearance Appearance { get; }

    public string this[string fieldName] => _fields.TryGetValue(fieldName, out var value) ? value : string.Empty;
  }

  public class ItemAppearance
  {
    public string Icon { get; set; }
  }

  public class TemplateItem
  {
    private readonly ID[] _baseIds;
    private readonly Database _database;

    public TemplateItem(ID id, ID[] baseIds, Database database)
    {
      ID = id;
      _baseIds = baseIds;
      _database = database;
    }

    public ID ID { get; }

    public TemplateItem[] BaseTemplates => _baseIds.Select(_database.GetTemplate).ToArray();
  }
}

namespace Sitecore.Configuration
{
  public static class Factory
  {
    private static Dictionary<string, Database> _databases = new Dictionary<string, Database>();
    private static XElement _configuration = new XElement("configuration");

    /// <summary>Loads the host's content file: configuration, databases, the e-mail module and the contacts.</summary>
    public static void Load(string contentFile)
    {
      var content = XDocument.Load(contentFile).Root;
      _configuration = content.Element("configuration") ?? new XElement("configuration");
      _databases = content.Elements("database").Select(d => new Database(d)).ToDictionary(d => d.Name);
      Sitecore.Analytics.Tracker.Load(content.Element("contacts"));
      Sitecore.Modules.EmailCampaign.EcmModule.Load(content.Element("emailCampaign"));
    }

    public static Database GetDatabase(string name)
    {
      if (name != null && _databases.TryGetValue(name, out var database))
      {
        return database;
      }

      throw new InvalidOperationException("Could not find database: " + name);
    }

    internal static XElement GetConfigNode(string element, string name)
    {
      return _configuration.Elements(element).FirstOrDefault(e => (string)e.Attribute("name") == name);
    }

    public static object CreateObject(string name, bool assert)
    {
      var node = GetConfigNode("object", name);
      if (node == null)
      {
        if (assert)
        {
          throw new InvalidOperationException("Could not create object from config: " + name);
        }

        return null;
      }

      var type = typeof(Factory).Assembly.GetType((string)node.Attribute("type"), true);
      return Activator.CreateInstance(type, node.Elements("param").Select(p => (object)p.Value).ToArray());
    }
  }
}
