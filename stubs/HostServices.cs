// Stand-in for the CMS's host services: annotations, assertions, the log, translation,
// string and query-string helpers, URL building.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace Sitecore.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
  }
}

namespace Sitecore.Diagnostics
{
  public static class Assert
  {
    public static void IsNotNull(object value, string message)
    {
      if (value == null)
      {
        throw new InvalidOperationException(message);
      }
    }

    public static void ArgumentNotNull(object argument, string argumentName)
    {
      if (argument == null)
      {
        throw new ArgumentNullException(argumentName);
      }
    }
  }

  /// <summary>The host's log, written to standard error.</summary>
  public static class Log
  {
    public static void Warn(string message, Exception exception, object owner)
    {
      Console.Error.WriteLine("WARN {0} ({1}): {2}", message, owner?.GetType().Name, exception?.Message);
    }
  }
}

namespace Sitecore.Globalization
{
  /// <summary>The host runs in English, so a text is its own translation.</summary>
  public static class Translate
  {
    public static string Text(string key) { return key; }
  }

  public class Language
  {
    private Language(string name) { Name = name; }

    public string Name { get; }

    public static Language Parse(string name) { return new Language(name); }
  }
}

namespace Sitecore
{
  public static class StringUtil
  {
    /// <summary>Splits "a=1&amp;b=2" into its names and values.</summary>
    public static NameValueCollection GetNameValues(string text, char nameValueSeparator, char pairSeparator)
    {
      var result = new NameValueCollection();
      foreach (var pair in (text ?? string.Empty).Split(new[] { pairSeparator }, StringSplitOptions.RemoveEmptyEntries))
      {
        var at = pair.IndexOf(nameValueSeparator);
        result[at < 0 ? pair : pair.Substring(0, at)] = at < 0 ? string.Empty : pair.Substring(at + 1);
      }

      return result;
    }
  }

  public static class MainUtil
  {
    public static bool GetBool(string value, bool defaultValue)
    {
      return bool.TryParse(value, out var result) ? result : defaultValue;
    }
  }
}

namespace Sitecore.Web
{
  public static class WebUtil
  {
    public static string GetQueryString(string name) { return GetQueryString(name, string.Empty); }

    public static string GetQueryString(string name, string defaultValue)
    {
      return HttpContext.Current?.Request.QueryString[name] ?? defaultValue;
    }
  }

  public static class UIUtil
  {
    /// <summary>Maps "control:Name" to the page that the host's configuration names for it.</summary>
    public static string GetUri(string uri)
    {
      var node = Sitecore.Configuration.Factory.GetConfigNode("control", uri.Substring(uri.IndexOf(':') + 1));
      if (node == null)
      {
        throw new InvalidOperationException("Unknown control: " + uri);
      }

      return (string)node.Attribute("page");
    }
  }
}

namespace Sitecore.Text
{
  public class UrlString
  {
    private readonly string _path;
    private readonly List<string> _parameters = new List<string>();

    public UrlString(string url)
    {
      var at = url.IndexOf('?');
      _path = at < 0 ? url : url.Substring(0, at);
      if (at >= 0)
      {
        _parameters.AddRange(url.Substring(at + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
      }
    }

    /// <summary>
    /// A name that is already present gains a second pair here, whereas the library's UrlString
    /// sets the parameter, so appending the same name replaces its value.
    /// </summary>
    public void Append(string name, string value)
    {
      _parameters.Add(name + "=" + HttpUtility.UrlEncode(value));
    }

    public override string ToString()
    {
      return _parameters.Count == 0 ? _path : _path + "?" + string.Join("&", _parameters);
    }
  }
}

namespace Sitecore.StringExtensions
{
  public static class StringExtensions
  {
    public static string FormatWith(this string format, params object[] args)
    {
      return string.Format(format, args);
    }
  }
}
