// Stand-in for Microsoft.Web.WebView2 (needs the Edge WebView2 runtime on Windows): the browser
// core. It loads pages (virtual-host folders, files, http(s) by a GET, given HTML), keeps their
// address, title and text and the history, and raises the page events on the UI thread. It runs
// no script: ExecuteScriptAsync records the script and answers "null".
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
  static readonly HttpClient Http = new();
  static readonly string[] MarkupExtensions = { ".html", ".htm", ".xhtml", ".svg" };

  readonly WebView2Control _view;
  readonly Dictionary<string, string> _hostFolders = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>Each entry is an address and, for NavigateToString, the HTML it was given.</summary>
  readonly List<(string Url, string? Html)> _history = new();
  int _current = -1;
  int _loads;

  internal CoreWebView2(WebView2Control view) => _view = view;

  public CoreWebView2Settings Settings { get; } = new();
  public CoreWebView2CookieManager CookieManager { get; } = new();
  public string Source { get; private set; } = "about:blank";
  public string DocumentTitle { get; private set; } = "";
  public bool CanGoBack => _current > 0;
  public bool CanGoForward => _current < _history.Count - 1;

  internal string Text { get; private set; } = "";
  internal List<string> Scripts { get; } = new();

  public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
  public event EventHandler<object>? DocumentTitleChanged;
  public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
  public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

  // Never raised here: no page script opens a window and no certificate is checked.
  public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
  public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected { add { } remove { } }

  public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
  {
    _hostFolders[hostName] = folderPath;
  }

  // These two take their text without a nullable annotation, like the real API.
#nullable disable
  public void Navigate(string uri)
  {
    if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
      throw new ArgumentException("Not an absolute URI: " + uri, nameof(uri));
    Open(parsed.AbsoluteUri, null);
  }

  public void NavigateToString(string htmlContent) => Open("about:blank", htmlContent);
#nullable restore

  public void GoBack()
  {
    if (CanGoBack) Load(_history[--_current]);
  }

  public void GoForward()
  {
    if (CanGoForward) Load(_history[++_current]);
  }

  public void Reload()
  {
    if (_current >= 0) Load(_history[_current]);
  }

  public Task<string> ExecuteScriptAsync(string javaScript)
  {
    Scripts.Add(javaScript);
    _view.ShowPage();
    return Task.FromResult("null");
  }

  internal void PostFromPage(string typed)
  {
    string json;
    try
    {
      using var doc = JsonDocument.Parse(typed);
      json = doc.RootElement.GetRawText();
    }
    catch (JsonException)
    {
      json = JsonSerializer.Serialize(typed);
    }
    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
  }

  void Open(string url, string? html)
  {
    _history.RemoveRange(_current + 1, _history.Count - _current - 1);
    _history.Add((url, html));
    _current = _history.Count - 1;
    Load(_history[_current]);
  }

  /// <summary>
  /// Loads in the background and shows the page on the UI thread after the caller has returned;
  /// a newer load makes an older one's result be dropped.
  /// </summary>
  async void Load((string Url, string? Html) entry)
  {
    var load = ++_loads;
    var page = entry.Html is null ? await FetchAsync(entry.Url) : Page.FromHtml(entry.Html, true);
    _view.Post(() =>
    {
      if (load == _loads) Show(entry.Url, page);
    });
  }

  void Show(string url, Page page)
  {
    var title = page.Title ?? url;
    var sourceChanged = url != Source;
    var titleChanged = title != DocumentTitle;
    Source = url;
    DocumentTitle = title;
    Text = page.Text;
    Scripts.Clear();
    _view.ShowPage();
    if (sourceChanged) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
    if (titleChanged) DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(page.IsSuccess));
  }

  async Task<Page> FetchAsync(string url)
  {
    try
    {
      var uri = new Uri(url);
      if (uri.Scheme == "about") return Page.FromHtml("", true);
      if (uri.IsFile) return Page.FromFile(uri.LocalPath);
      if (_hostFolders.TryGetValue(uri.Host, out var folder))
      {
        var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Page.FromFile(Path.Combine(folder, relative));
      }
      using var request = new HttpRequestMessage(HttpMethod.Get, uri);
      var cookies = CookieManager.HeaderFor(uri);
      if (cookies.Length > 0) request.Headers.Add("Cookie", cookies);
      using var response = await Http.SendAsync(request);
      var data = await response.Content.ReadAsByteArrayAsync();
      var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
      return Page.FromBytes(data, mediaType.Contains("html"), response.IsSuccessStatusCode);
    }
    catch (Exception ex)
    {
      return new Page(false, null, "Could not load " + url + ": " + ex.Message);
    }
  }

  sealed class Page
  {
    public Page(bool isSuccess, string? title, string text)
    {
      IsSuccess = isSuccess;
      Title = title;
      Text = text;
    }

    public bool IsSuccess { get; }
    /// <summary>The page's &lt;title&gt;; null when it has none (the address is shown instead).</summary>
    public string? Title { get; }
    public string Text { get; }

    public static Page FromFile(string path) =>
      FromBytes(File.ReadAllBytes(path), MarkupExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()), true);

    public static Page FromBytes(byte[] data, bool isHtml, bool isSuccess)
    {
      if (!isHtml && Array.IndexOf(data, (byte)0, 0, Math.Min(data.Length, 8000)) >= 0)
        return new Page(isSuccess, null, $"(binary content, {data.Length} bytes)");
      var text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
      return isHtml ? FromHtml(text, isSuccess) : new Page(isSuccess, null, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
    }

    public static Page FromHtml(string html, bool isSuccess)
    {
      const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
      var match = Regex.Match(html, @"<title\b[^>]*>(.*?)</title\s*>", Options);
      string? title = match.Success ? Collapse(WebUtility.HtmlDecode(match.Groups[1].Value)) : null;
      var body = Regex.Replace(html, @"<!--.*?-->|<(script|style|title)\b[^>]*>.*?</\1\s*>", " ", Options);
      body = Regex.Replace(body, @"<(br|/?(p|div|li|tr|h[1-6]|pre|ul|ol|table|section|article|header|footer))\b[^>]*>", "\n", Options);
      body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", " "));
      var lines = body.Split('\n').Select(Collapse).Where(line => line.Length > 0);
      return new Page(isSuccess, title, string.Join("\r\n", lines));
    }

    static string Collapse(string text) => Regex.Replace(text, @"\s+", " ").Trim();
  }
}

public class CoreWebView2Environment
{
  CoreWebView2Environment()
  {
  }

  /// <summary>Completes after the call returns, as the real environment is made asynchronously.</summary>
  public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
  {
    await Task.Yield();
    return new CoreWebView2Environment();
  }
}
