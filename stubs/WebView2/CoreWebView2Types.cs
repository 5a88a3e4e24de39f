// Stand-in for Microsoft.Web.WebView2 (needs the Edge WebView2 runtime on Windows): the settings,
// cookies, event arguments and enumerations that the program uses.
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Kept for the callers; nothing here reads them.</summary>
public class CoreWebView2Settings
{
  public bool AreDefaultContextMenusEnabled { get; set; } = true;
  public bool IsStatusBarEnabled { get; set; } = true;
  public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
  public bool IsPasswordAutosaveEnabled { get; set; }
  public bool AreHostObjectsAllowed { get; set; } = true;
}

/// <summary>Keeps cookies in memory and sends the matching ones with each http(s) GET.</summary>
public class CoreWebView2CookieManager
{
  readonly List<CoreWebView2Cookie> _cookies = new();

  internal CoreWebView2CookieManager()
  {
  }

  public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path) =>
    new(name, value, Domain, Path);

  public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
  {
    _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
    _cookies.Add(cookie);
  }

  internal string HeaderFor(Uri uri)
  {
    var sent = _cookies.Where(c =>
    {
      var domain = c.Domain.TrimStart('.');
      return (uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase)
          || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
        && uri.AbsolutePath.StartsWith(c.Path, StringComparison.Ordinal);
    });
    return string.Join("; ", sent.Select(c => c.Name + "=" + c.Value));
  }
}

public class CoreWebView2Cookie
{
  internal CoreWebView2Cookie(string name, string value, string domain, string path)
  {
    Name = name;
    Value = value;
    Domain = domain;
    Path = path;
  }

  public string Name { get; }
  public string Value { get; }
  public string Domain { get; }
  public string Path { get; }
  public bool IsHttpOnly { get; set; }
  public CoreWebView2CookieSameSiteKind SameSite { get; set; }
  public DateTime Expires { get; set; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
  internal CoreWebView2SourceChangedEventArgs()
  {
  }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
  internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

  public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
  internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
  {
    Source = source;
    WebMessageAsJson = webMessageAsJson;
  }

  public string Source { get; }
  public string WebMessageAsJson { get; }

  /// <summary>
  /// The message when it is a JSON string, else null (the callers then read WebMessageAsJson).
  /// Left without a nullable annotation, like the real API.
  /// </summary>
#nullable disable
  public string TryGetWebMessageAsString()
  {
    using var doc = JsonDocument.Parse(WebMessageAsJson);
    return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
  }
#nullable restore
}

/// <summary>Never raised by the stand-in.</summary>
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
  internal CoreWebView2NewWindowRequestedEventArgs()
  {
  }

  public bool Handled { get; set; }
  public string Uri { get; } = "";
}

/// <summary>Never raised by the stand-in.</summary>
public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
{
  internal CoreWebView2ServerCertificateErrorDetectedEventArgs()
  {
  }

  public CoreWebView2ServerCertificateErrorAction Action { get; set; }
  public string RequestUri { get; } = "";
}

public enum CoreWebView2HostResourceAccessKind
{
  Allow,
}

public enum CoreWebView2ServerCertificateErrorAction
{
  Cancel,
}

public enum CoreWebView2CookieSameSiteKind
{
  Lax,
}
