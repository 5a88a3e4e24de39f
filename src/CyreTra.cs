/*
 * Backs the browser's fast AI chat and its file previews. BubbleSession keeps the server base URL
 * and the cookie behind one lock. On each read it reloads the URL from prefs.txt, and reloads the
 * cookie from a backup file only while the cookie is still empty. FastChatClient reads both to
 * build the /api/chat URL and the Cookie header, posts one user message, and passes each streamed
 * SSE payload through ExtractDelta to the caller's onDelta. OfficePreview is separate: HtmlFor
 * picks a reader by extension, extracts plain text from Office ZIP/XML parts or text files, and
 * wraps it in one shared HTML page via Shell.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CyreTra;

/// <summary>共享 cookie 与当前站点基址（主窗口登录后从这里读）。</summary>
internal static class BubbleSession
{
  /// <summary>
  /// Guards _url and _cookie; every read and write of either field happens inside a lock on this
  /// object, and LoadLocked expects the caller to hold it.
  /// </summary>
  static readonly object Gate = new();
  static string _url = "https://ai.example/ai-server/";
  static string _cookie = "";

  public static string ServerUrl
  {
    get
    {
      // LoadLocked runs on every read, so a non-empty prefs.txt sets _url again each time
      // ServerUrl or ApiChatUrl is used.
      lock (Gate) { LoadLocked(); return _url; }
    }
  }

  public static string Cookie
  {
    get
    {
      lock (Gate) { LoadLocked(); return _cookie; }
    }
  }

  /// <summary>
  /// Null or whitespace arguments leave the matching field as it is, so one value can be changed
  /// without clearing the other.
  /// </summary>
  public static void Update(string? url, string? cookie)
  {
    lock (Gate)
    {
      if (!string.IsNullOrWhiteSpace(url)) _url = EnsureSlash(url.Trim());
      if (!string.IsNullOrWhiteSpace(cookie)) _cookie = cookie.Trim();
    }
  }

  /// <summary>
  /// Any exception from the folder lookup or file reads is swallowed, so a missing or unreadable
  /// file just leaves the current values in place.
  /// </summary>
  static void LoadLocked()
  {
    try
    {
      var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra");
      var prefs = Path.Combine(dir, "prefs.txt");
      if (File.Exists(prefs))
      {
        var p = File.ReadAllText(prefs, Encoding.UTF8).Trim();
        if (p.Length > 0) _url = EnsureSlash(p);
      }

      if (string.IsNullOrWhiteSpace(_cookie))
      {
        var bakFile = Path.Combine(dir, "ai_session.bak");
        if (File.Exists(bakFile))
        {
          var t = File.ReadAllText(bakFile, Encoding.UTF8).Trim();
          // Only text longer than 20 characters is used; "k=v" is kept as written, while a bare
          // value like "abc…" becomes "ai_session=abc…".
          if (t.Length > 20) _cookie = t.Contains('=') ? t : "ai_session=" + t;
        }
      }
    }
    catch { }
  }

  public static string EnsureSlash(string url)
  {
    url = (url ?? "").Trim();
    if (url.Length > 0 && !url.EndsWith('/')) url += "/";
    return url;
  }

  public static string ApiChatUrl()
  {
    var b = ServerUrl;
    if (b.EndsWith("/ai-server/", StringComparison.OrdinalIgnoreCase))
      return b + "api/chat";
    return b.TrimEnd('/') + "/api/chat";
  }
}

/// <summary>不用 OOXML 内核：.docx / .xlsx / .pptx 用纯 XML 读文本 + 生成只读 HTML 预览（有页面感）。</summary>
static class OfficePreview
{
  public static bool IsOffice(string ext) => ext is ".docx" or ".xlsx" or ".pptx"
    or ".doc" or ".xls" or ".ppt" or ".odt" or ".ods" or ".odp";

  public static bool IsText(string ext) => ext is ".txt" or ".csv" or ".xml" or ".log" or ".ini" or ".yml" or ".htm" or ".svg" or ".md" or ".json" or ".yaml" or ".html";

  /// <summary>
  /// Any exception from a reader, such as a file that is not a ZIP, becomes an error page inside
  /// the same shell, so callers always get HTML back.
  /// </summary>
  public static string HtmlFor(string path)
  {
    var ext = Path.GetExtension(path).ToLowerInvariant();
    try
    {
      if (ext is ".docx" or ".doc") return DocxHtml(path);
      if (ext is ".xlsx" or ".xls") return XlsxHtml(path);
      if (ext is ".pptx" or ".ppt") return PptxHtml(path);
      if (ext is ".txt" or ".log" or ".ini" or ".yml" or ".csv" or ".xml" or ".md" or ".yaml" or ".json") return TextHtml(path, ext);
    }
    catch (Exception ex) { return Shell(Path.GetFileName(path), "<p>预览失败：" + Esc(ex.Message) + "</p><p>可用顶栏「系统打开」查看原文件。</p>"); }
    return Shell(Path.GetFileName(path), "<p>暂不支持该格式的内嵌预览，请用「系统打开」。</p>");
  }

  static string TextHtml(string path, string ext)
  {
    var s = File.ReadAllText(path, Encoding.UTF8);
    // Caps the text at 400,000 characters and marks the cut with an ellipsis, so very large files
    // stay light in the preview.
    if (s.Length > 400_000) s = s[..400_000] + "\n…";
    if (ext == ".csv")
    {
      var sb = new StringBuilder("<table>");
      // Shows at most 200 lines and splits each one on every comma, with no handling of quotes.
      foreach (var line in s.Split('\n').Take(200))
      {
        sb.Append("<tr>");
        foreach (var cell in line.TrimEnd('\r').Split(','))
          sb.Append("<td>").Append(Esc(cell)).Append("</td>");
        sb.Append("</tr>");
      }
      sb.Append("</table>");
      return Shell(Path.GetFileName(path), sb.ToString());
    }
    return Shell(Path.GetFileName(path), "<pre>" + Esc(s) + "</pre>");
  }

  /// <summary>
  /// Reads only word/document.xml and joins the w:t runs of each w:p paragraph, up to 800
  /// paragraphs; formatting, tables and images are not kept.
  /// </summary>
  static string DocxHtml(string path)
  {
    using var z = ZipFile.OpenRead(path);
    var e = z.GetEntry("word/document.xml");
    if (e == null) return Shell(Path.GetFileName(path), "<p>这不是有效的 Word 文档。</p>");
    using var ds = e.Open();
    var doc = XDocument.Load(ds);
    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    var sb = new StringBuilder();
    foreach (var p in doc.Descendants(w + "p").Take(800))
    {
      var t = string.Concat(p.Descendants(w + "t").Select(x => x.Value));
      // A paragraph with no text still produces a blank line, so vertical spacing in the document
      // is kept.
      if (string.IsNullOrWhiteSpace(t)) sb.Append("<p><br></p>");
      else sb.Append("<p>").Append(Esc(t)).Append("</p>");
    }
    return Shell(Path.GetFileName(path), sb.Length == 0 ? "<p>（空文档）</p>" : sb.ToString());
  }

  /// <summary>
  /// Resolves shared-string cells against xl/sharedStrings.xml, then renders the first worksheet
  /// entry in ZIP order.
  /// </summary>
  static string XlsxHtml(string path)
  {
    using var z = ZipFile.OpenRead(path);
    var shared = new List<string>();
    var ss = z.GetEntry("xl/sharedStrings.xml");
    if (ss != null)
    {
      using var sstr = ss.Open();
      var doc = XDocument.Load(sstr);
      XNamespace n = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
      foreach (var si in doc.Descendants(n + "si"))
        shared.Add(string.Concat(si.Descendants(n + "t").Select(x => x.Value)));
    }
    // This is the first matching entry in the archive's order, which need not be sheet1.xml.
    var sheet = z.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml"));
    if (sheet == null) return Shell(Path.GetFileName(path), "<p>没有找到工作表。</p>");
    using var ws = sheet.Open();
    var wsd = XDocument.Load(ws);
    XNamespace nx = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    var sb = new StringBuilder();
    sb.Append("<table>");
    int rows = 0;
    foreach (var row in wsd.Descendants(nx + "row"))
    {
      // The increment happens before the test, so row 81 triggers the break and 80 rows are
      // rendered; cells work the same way with 24.
      if (++rows > 80) break;
      sb.Append("<tr>");
      int cells = 0;
      foreach (var c in row.Elements(nx + "c"))
      {
        if (++cells > 24) break;
        var t = (string?)c.Attribute("t");
        // For t="s" the value is an index into shared, used only when it is in range; a bad index
        // shows the raw number, and inline strings show the joined text of their is element.
        var v = c.Element(nx + "v")?.Value ?? c.Element(nx + "is")?.Value ?? "";
        if (t == "s" && int.TryParse(v, out var si) && si >= 0 && si < shared.Count) v = shared[si];
        sb.Append("<td>").Append(Esc(v)).Append("</td>");
      }
      sb.Append("</tr>");
    }
    sb.Append("</table>");
    return Shell(Path.GetFileName(path), sb.ToString());
  }

  static string PptxHtml(string path)
  {
    using var z = ZipFile.OpenRead(path);
    // Slides sort by the number in their name, so slide2.xml comes before slide10.xml; the first
    // 30 are kept.
    var slides = z.Entries.Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$")).OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value)).Take(30).ToList();
    if (slides.Count == 0) return Shell(Path.GetFileName(path), "<p>没有找到幻灯片。</p>");
    var sb = new StringBuilder();
    int idx = 0;
    foreach (var se in slides)
    {
      idx++;
      using var s = se.Open();
      var doc = XDocument.Load(s);
      XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
      // Each non-blank a:t run becomes its own paragraph, so one sentence split across runs
      // appears on several lines.
      var texts = doc.Descendants(a + "t").Select(t => t.Value).Where(t => t.Trim().Length > 0);
      // The page number is the position in the sorted list.
      sb.Append("<div class=slide><div class=sn>第 ").Append(idx).Append(" 页</div>");
      foreach (var t in texts) sb.Append("<p>").Append(Esc(t)).Append("</p>");
      sb.Append("</div>");
    }
    return Shell(Path.GetFileName(path), sb.ToString());
  }

  /// <summary>
  /// The title is escaped for both the title element and the h1 heading; body must already be HTML
  /// with its text escaped by the caller.
  /// </summary>
  static string Shell(string title, string body) => @"<!DOCTYPE html><html><head><meta charset=utf-8><title>" + Esc(title) + @"</title>
<style>
html,body{margin:0;background:#f8fafc;color:#0f172a;font:15px/1.65 system-ui,Segoe UI,'Microsoft YaHei UI',sans-serif}
.wrap{max-width:920px;margin:0 auto;padding:28px 24px 80px}
h1{margin:0 0 16px;font:700 20px/1.3 system-ui;color:#0c4a6e}
p{margin:0 0 10px}
pre{white-space:pre-wrap;word-break:break-word;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:16px}
table{border-collapse:collapse;background:#fff}
td,th{border:1px solid #e2e8f0;padding:6px 10px;font-size:13px}
.slide{background:#fff;border:1px solid #bae6fd;border-radius:16px;padding:18px 20px;margin:0 0 16px;box-shadow:0 8px 24px rgba(14,165,233,.08)}
.sn{font:700 12px system-ui;color:#0284c7;margin-bottom:8px}
</style></head><body><div class=wrap><h1>" + Esc(title) + "</h1>" + body + "</div></body></html>";

  /// <summary>
  /// Replaces &amp; first, so the entities added afterwards are not escaped a second time; null
  /// becomes "".
  /// </summary>
  public static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}

/// <summary>泡泡浏览器的「快速通道」——与 AI 服务 /api/chat SSE 同形。</summary>
internal static class FastChatClient
{
  /// <summary>
  /// One shared client for all requests, created once when the class is first used.
  /// </summary>
  static readonly HttpClient Http = Create();

  static HttpClient Create()
  {
    var h = new HttpClient(new HttpClientHandler
    {
      AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
      AllowAutoRedirect = true,
    });
    // No overall timeout, because an SSE response stays open while tokens arrive; only ct ends a
    // long stream.
    h.Timeout = Timeout.InfiniteTimeSpan;
    return h;
  }

  /// <summary>
  /// Sends one user message with model "fast" and stream true, then calls onDelta once per text
  /// piece in arrival order; 401 and other non-success codes throw InvalidOperationException with a
  /// message meant for the user.
  /// </summary>
  public static async Task StreamAsync(string userText, string? pageContext, Action<string> onDelta, CancellationToken ct)
  {
    var url = BubbleSession.ApiChatUrl();
    var content = BuildUserContent(userText, pageContext);
    var payload = new
    {
      messages = new[] { new { role = "user", content } },
      model = "fast",
      stream = true,
      source = "popo-browser",
    };
    var json = JsonSerializer.Serialize(payload);

    using var req = new HttpRequestMessage(HttpMethod.Post, url);
    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
    var cookie = BubbleSession.Cookie;
    if (!string.IsNullOrWhiteSpace(cookie))
      req.Headers.TryAddWithoutValidation("Cookie", cookie);
    req.Headers.TryAddWithoutValidation("Accept", "text/event-stream");

    // ResponseHeadersRead returns once the headers arrive, so the body can be read line by line as
    // the server sends it.
    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    if (resp.StatusCode == HttpStatusCode.Unauthorized)
      throw new InvalidOperationException("还没有登录泡泡AI，请先在主窗口登录后再问。");
    if (!resp.IsSuccessStatusCode)
    {
      var err = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      throw new InvalidOperationException("通道暂时不可用（" + (int)resp.StatusCode + "）" + TrimErr(err));
    }

    using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
    using var reader = new StreamReader(stream, Encoding.UTF8);
    var buf = new StringBuilder();
    while (!ct.IsCancellationRequested)
    {
      var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
      if (line == null) break;
      // A blank line ends an SSE event, so the lines gathered so far are handled as one block.
      if (line.Length == 0)
      {
        HandleSseBlock(buf.ToString(), onDelta);
        buf.Clear();
        continue;
      }
      // AppendLine may add "\r\n"; HandleSseBlock splits on '\n' and trims '\r', so both line
      // endings work.
      buf.AppendLine(line);
    }
    // Handles a final event that was not followed by a blank line before the stream ended.
    if (buf.Length > 0) HandleSseBlock(buf.ToString(), onDelta);
  }

  /// <summary>
  /// Collapses whitespace and keeps at most 160 characters plus an ellipsis, so the error body fits
  /// in one message line.
  /// </summary>
  static string TrimErr(string err)
  {
    err = Regex.Replace(err ?? "", @"\s+", " ").Trim();
    if (err.Length > 160) err = err.Substring(0, 160) + "…";
    return err.Length > 0 ? "：" + err : "";
  }

  /// <summary>
  /// Puts the instructions, the optional page context and the user's text into one message. It asks
  /// the model to reply with a popo-browse fenced block of JSON actions when it should act on the
  /// page.
  /// </summary>
  static string BuildUserContent(string userText, string? pageContext)
  {
    var sb = new StringBuilder();
    sb.AppendLine("你在「泡泡浏览器」里协助用户。请用简体中文，直接、迅速。");
    sb.AppendLine("你可以阅读当前页/图/文档，也可以操作页面：点击、滚动、导航、填写表单、后退刷新。");
    sb.AppendLine("若要操作，请在回复中单独给出一个 fenced 代码块，语言标记为 popo-browse，内容是 JSON 或 JSON 数组。");
    sb.AppendLine("字段：action 为 click|scroll|fill|navigate|back|forward|reload|select，可选 selector、text、value、url、dy、x、y。");
    sb.AppendLine("不要编造看不到的内容。不要提及内部模型名称。你当前是快速通道。");
    if (!string.IsNullOrWhiteSpace(pageContext))
    {
      sb.AppendLine();
      sb.AppendLine("【当前页】");
      sb.AppendLine(pageContext.Trim());
    }
    sb.AppendLine();
    sb.AppendLine("【用户】");
    sb.Append(userText.Trim());
    return sb.ToString();
  }

  static void HandleSseBlock(string block, Action<string> onDelta)
  {
    foreach (var raw in block.Split('\n'))
    {
      var line = raw.TrimEnd('\r');
      if (!line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
      // Drops the "data:" prefix and trims, so "data: {..}" and "data:{..}" read the same;
      // "[DONE]" markers are skipped.
      var data = line[5..].Trim();
      if (data.Length == 0 || data == "[DONE]") continue;
      try
      {
        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        var delta = ExtractDelta(root);
        if (!string.IsNullOrEmpty(delta))
          onDelta(delta);
      }
      catch (JsonException)
      {
        // Non-JSON payloads pass through as plain text; text starting with '{' that fails to parse
        // is dropped. A failing onDelta is not caught here, so the caller sees it.
        if (data.Length > 0 && data[0] != '{')
          onDelta(data);
      }
    }
  }

  /// <summary>
  /// Checks known event shapes in order and returns the first string found.
  /// {"type":"delta","content":"Hi"} gives "Hi", {"choices":[{"delta":{"content":"x"}}]} gives "x",
  /// and an error event gives its detail or message wrapped as a new line.
  /// </summary>
  static string? ExtractDelta(JsonElement root)
  {
    if (root.ValueKind != JsonValueKind.Object) return null;
    var type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
    if (type == "error")
    {
      var msg = root.TryGetProperty("detail", out var d) ? d.ToString() : root.TryGetProperty("message", out var m) ? m.ToString() : "出错了";
      return "\n（" + msg + "）";
    }
    // For these types, content is tried first, then text, then delta.
    if (type is "delta" or "token" or "text" or "content" or "message")
    {
      if (root.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
        return c.GetString();
      if (root.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String)
        return tx.GetString();
      if (root.TryGetProperty("delta", out var dl) && dl.ValueKind == JsonValueKind.String)
        return dl.GetString();
    }
    if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
    {
      var ch = choices[0];
      if (ch.TryGetProperty("delta", out var del) && del.TryGetProperty("content", out var dc) && dc.ValueKind == JsonValueKind.String)
        return dc.GetString();
      if (ch.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
        return txt.GetString();
    }
    // A bare string content counts only when there is no type, so events with other types yield
    // nothing.
    if (root.TryGetProperty("content", out var cont) && cont.ValueKind == JsonValueKind.String && type == null)
      return cont.GetString();
    return null;
  }
}
