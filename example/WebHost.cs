// The example's in-process ASP.NET host (System.Web.Hosting under Mono) and the browser's side of
// it: requests with a session cookie and posted form values, and the client commands that came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Sitecore.Configuration;

namespace Example
{
  /// <summary>
  /// CreateApplicationHost builds this object inside the new ASP.NET application domain. Deriving
  /// from MarshalByRefObject means the caller holds a proxy, and every call runs in that domain.
  /// </summary>
  public class WebHost : MarshalByRefObject
  {
    /// <summary>
    /// This is the last name=value cookie any response set. It is sent with each request so the
    /// session, and the dialogs kept in it, survive between requests.
    /// </summary>
    private string _cookie;

    /// <summary>Starts the site: the module's pages, the example's assemblies in its bin folder, and the content file.</summary>
    public static WebHost Start(string contentFile)
    {
      var site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
      // The application domain loads assemblies from the site's bin folder. Copying with overwrite
      // keeps that folder in step with the build.
      Directory.CreateDirectory(Path.Combine(site, "bin"));
      foreach (var assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
        .Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe")))
      {
        File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)), true);
      }

      var host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", site);
      // The configuration factory's state is static in each application domain. The content file
      // must therefore be loaded again inside the host's domain, because Run loaded it only in the
      // caller's.
      host.Load(Path.GetFullPath(contentFile));
      return host;
    }

    public static IEnumerable<string> Commands(string response)
    {
      // The lazy match ends at the first closing script tag after the block ClientCommands.Render
      // writes. A response with no such block gives an empty sequence.
      var block = Regex.Match(response, "<script type=\"text/x-client-commands\">\n(.*?)</script>", RegexOptions.Singleline);
      return block.Groups[1].Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public static string Argument(string command, int index)
    {
      // This takes the quoted string at the given position and unescapes it. For
      // SetAttribute("Email", "value", "a\"b"), index 2 gives a"b. An index past the last string
      // throws.
      return Regex.Unescape(Regex.Matches(command, "\"((?:[^\"\\\\]|\\\\.)*)\"")[index].Groups[1].Value);
    }

    /// <summary>
    /// A null lease makes the proxy live as long as its application domain, so it does not expire
    /// between requests.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }

    public void Load(string contentFile) { Factory.Load(contentFile); }

    /// <summary>A GET where form is null, else a POST of the form's values.</summary>
    public string Request(string url, IDictionary<string, string> form)
    {
      var output = new StringWriter();
      var at = url.IndexOf('?');
      // Only the values are URL-encoded; the keys are sent as they are.
      var body = form == null ? null : Encoding.UTF8.GetBytes(string.Join("&", form.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value))));
      // The page is the path without its leading slash and without the query. "/x.aspx?id=1" gives
      // the page "x.aspx" and the query "id=1".
      var request = new Worker(at < 0 ? url.TrimStart('/') : url.Substring(1, at - 1), at < 0 ? string.Empty : url.Substring(at + 1), output, body, _cookie);
      HttpRuntime.ProcessRequest(request);
      // ProcessRequest can return before the request finishes. This waits for EndOfRequest to
      // signal, so the output is complete.
      request.Done.WaitOne();
      // A response that sets no cookie keeps the session cookie from before.
      _cookie = request.Cookie ?? _cookie;
      return output.ToString();
    }

    private class Worker : SimpleWorkerRequest
    {
      private readonly byte[] _body;
      private readonly string _cookie;
      private readonly string _page;

      public Worker(string page, string query, TextWriter output, byte[] body, string cookie) : base(page, query, output)
      {
        _page = page;
        _body = body;
        _cookie = cookie;
      }

      public ManualResetEvent Done { get; } = new ManualResetEvent(false);

      public string Cookie { get; private set; }

      public override string GetUriPath() { return "/" + _page; }

      public override string GetFilePath() { return GetUriPath(); }

      public override string GetPathInfo() { return string.Empty; }

      public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, _page); }

      public override string GetHttpVerbName() { return _body == null ? "GET" : "POST"; }

      public override string GetKnownRequestHeader(int index)
      {
        switch (index)
        {
          case HeaderCookie: return _cookie;
          case HeaderContentType: return _body == null ? null : "application/x-www-form-urlencoded";
          case HeaderContentLength: return _body?.Length.ToString();
          default: return base.GetKnownRequestHeader(index);
        }
      }

      public override byte[] GetPreloadedEntityBody() { return _body; }

      public override int GetPreloadedEntityBodyLength() { return _body?.Length ?? 0; }

      public override int GetTotalEntityBodyLength() { return _body?.Length ?? 0; }

      public override bool IsEntireEntityBodyIsPreloaded() { return true; }

      public override void SendKnownResponseHeader(int index, string value)
      {
        if (index == HeaderSetCookie)
        {
          // Only the name=value part is kept. Attributes such as the path are dropped, as they are
          // never sent back.
          Cookie = value.Split(';')[0];
        }
      }

      public override void SendUnknownResponseHeader(string name, string value)
      {
        if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
        {
          Cookie = value.Split(';')[0];
        }
      }

      public override void EndOfRequest()
      {
        base.EndOfRequest();
        Done.Set();
      }
    }
  }
}
