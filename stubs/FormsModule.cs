// Stand-in for the CMS's forms module: the save-action base and its contexts, the submitted
// field values, the host's resource texts, form and field items, and the action-parameter helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.WFFM.Abstractions.Actions;
using Sitecore.WFFM.Abstractions.Shared;

namespace Sitecore.WFFM.Abstractions.Actions
{
  public enum ActionState
  {
    Enabled,
    Hidden
  }

  public class ActionCallContext
  {
  }

  public class ActionQueryContext
  {
  }

  public class AdaptedControlResult
  {
    public AdaptedControlResult(string fieldName, string value)
    {
      FieldName = fieldName;
      Value = value;
    }

    public string FieldName { get; }

    public string Value { get; }
  }

  public class AdaptedResultList : IEnumerable<AdaptedControlResult>
  {
    private readonly List<AdaptedControlResult> _results;

    public AdaptedResultList(IEnumerable<AdaptedControlResult> results) { _results = results.ToList(); }

    public IEnumerator<AdaptedControlResult> GetEnumerator() { return _results.GetEnumerator(); }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }
}

namespace Sitecore.WFFM.Actions.Base
{
  public abstract class WffmSaveAction
  {
    public abstract void Execute(ID formId, AdaptedResultList adaptedFields, ActionCallContext actionCallContext = null, params object[] data);

    public virtual ActionState QueryState(ActionQueryContext queryContext) { return ActionState.Enabled; }
  }
}

namespace Sitecore.WFFM.Abstractions.Shared
{
  public interface IResourceManager
  {
    string GetString(string key);

    string Localize(string key);
  }
}

namespace Sitecore.WFFM.Abstractions.Dependencies
{
  public static class DependenciesManager
  {
    public static IResourceManager ResourceManager { get; } = new HostResources();

    /// <summary>The forms module's texts, in English.</summary>
    private class HostResources : IResourceManager
    {
      private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
      {
        { "SEND_MESSAGE_ACTION", "Send Email Campaign Message" },
        { "MESSAGE_IS_NOT_SET", "The message is not set or cannot be found." },
        { "CONTACT_IS_NOT_FOUND", "The contact is not found." },
        { "FINISH", "Finish" }
      };

      public string GetString(string key) { return Texts.TryGetValue(key, out var text) ? text : key; }

      public string Localize(string key) { return GetString(key); }
    }
  }
}

namespace Sitecore.Forms.Core.Data
{
  /// <summary>A form item: its child items are its fields.</summary>
  public class FormItem
  {
    private readonly Item _item;

    public FormItem(Item item) { _item = item; }

    public FieldItem[] Fields => _item.Children.Select(child => new FieldItem(child)).ToArray();
  }

  public class FieldItem
  {
    private readonly Item _item;

    public FieldItem(Item item) { _item = item; }

    public ID ID => _item.ID;

    public string Name => _item.Name;

    public string FieldDisplayName => _item["Title"].Length > 0 ? _item["Title"] : _item.Name;

    public ID TypeID => ID.TryParse(_item["Field Link"]);
  }
}

namespace Sitecore.Form.Core.Utility
{
  /// <summary>An action's parameters are kept as a run of elements, one for each parameter.</summary>
  public static class ParametersUtil
  {
    public static NameValueCollection XmlToNameValueCollection(string xml, bool urlCoding)
    {
      var result = new NameValueCollection();
      if (string.IsNullOrEmpty(xml))
      {
        return result;
      }

      foreach (var element in XElement.Parse("<parameters>" + xml + "</parameters>").Elements())
      {
        result[element.Name.LocalName] = urlCoding ? HttpUtility.UrlDecode(element.Value) : element.Value;
      }

      return result;
    }

    public static string NameValueCollectionToXml(NameValueCollection values, bool urlCoding)
    {
      return string.Concat(values.AllKeys.Select(key =>
        new XElement(key, urlCoding ? HttpUtility.UrlEncode(values[key]) : values[key] ?? string.Empty).ToString()));
    }
  }

  public static class SessionUtil
  {
    public static string GetSessionKey() { return Guid.NewGuid().ToString("N"); }
  }

  public static class Utils
  {
    /// <summary>Joins name=value pairs with the separator: the inverse of StringUtil.GetNameValues.</summary>
    public static string DictionaryToString(IDictionary<string, object> values, char separator)
    {
      return string.Join(separator.ToString(), values.Select(pair => pair.Key + "=" + pair.Value));
    }
  }
}
