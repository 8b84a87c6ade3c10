/*
 * Runs Example.Program.Run in-process and captures its output in a StringWriter, stripping
 * carriage returns so that tests compare against "\n" line ends only. ChangedContent and
 * Parameters write temporary files whose paths the tests pass to the program as arguments.
 * Parallel test runs are turned off for the whole assembly because the stubs keep their module and
 * tracking state in static members.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
  /// <summary>Runs the example as the host, on example/content.xml or on a changed copy of it.</summary>
  internal static class Host
  {
    public const string Welcome = "{A1F0C2D3-0003-4000-8000-000000000003}";
    public const string Thanks = "{A1F0C2D3-0006-4000-8000-000000000006}";

    public static string Content => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content.xml");

    public static string Run(System.Collections.Generic.IEnumerable<string> args) { return Run(args.ToArray()); }

    public static string Run(params string[] args)
    {
      var output = new StringWriter();
      Example.Program.Run(args, output);
      return output.ToString().Replace("\r", string.Empty);
    }

    public static string ChangedContent(Action<XElement> change)
    {
      var content = XDocument.Load(Content);
      change(content.Root);
      var path = Path.GetTempFileName();
      content.Save(path);
      return path;
    }

    public static string Parameters(string messageId, string receiver = "", string customTokens = "", bool wait = false)
    {
      var path = Path.GetTempFileName();
      // The elements are concatenated with no root element, which matches
      // ParametersUtil.XmlToNameValueCollection: it wraps the text in a parameters element before
      // reading it. A bool wait is written as "true" or "false".
      File.WriteAllText(path, string.Concat(new XElement("MessageId", messageId), new XElement("Receiver", receiver),
        new XElement("CustomTokens", customTokens), new XElement("WaitForConfirmation", wait)));
      return path;
    }
  }
}
