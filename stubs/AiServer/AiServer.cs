// Stand-in for the AI service (DESIGN §6): chat streaming, stored chats and uploads on HttpListener,
// served under any base path (the program uses /ai-server/). State lives in memory behind one lock.
// Replies are computed from the request (the last user text, its length, the mode, the attachments).

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreTra.Stubs;

/// <summary>The AI service stand-in. Start() listens on Prefix (e.g. "http://127.0.0.1:18411/").</summary>
public sealed class AiServer : IDisposable
{
  sealed class Chat
  {
    public string Id = "", Title = "新对话";
    public bool Renamed;
    public DateTime Updated;
    public long Seq;
    public List<(string Role, string Content)> Messages = new();
  }

  sealed class Upload
  {
    public string Id = "", Name = "", Mime = "";
    public long Size;
  }

  static readonly JsonSerializerOptions JsonOpts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
  // The tail of the path decides the route, whatever base path comes before "api/".
  static readonly Regex Route = new(@"(?:^|/)api/(?:(?<chat>chat)|(?<chats>chats)(?:/(?<id>[^/]+)(?<meta>/meta)?)?|(?<upload>upload))/?$",
    RegexOptions.CultureInvariant);
  const long MaxBody = 64L * 1024 * 1024;

  readonly HttpListener _listener = new();
  readonly object _gate = new();
  readonly Dictionary<string, Chat> _chats = new();
  readonly Dictionary<string, Upload> _uploads = new();
  long _seq;

  public string Prefix { get; }
  public string Token { get; }

  public AiServer(string prefix, string token)
  {
    Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
    Token = token;
    _listener.Prefixes.Add(Prefix);
  }

  public void Start()
  {
    _listener.Start();
    _ = Task.Run(AcceptLoop);
  }

  public void Dispose()
  {
    try { _listener.Close(); } catch { }
  }

  async Task AcceptLoop()
  {
    while (_listener.IsListening)
    {
      HttpListenerContext ctx;
      try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
      catch { if (_listener.IsListening) continue; return; }
      _ = Task.Run(() => Handle(ctx));
    }
  }

  void Handle(HttpListenerContext ctx)
  {
    var res = ctx.Response;
    try
    {
      var req = ctx.Request;
      var m = Route.Match(req.Url.AbsolutePath);
      if (!m.Success) { Json(res, 404, new { detail = "未找到：" + req.Url.AbsolutePath }); return; }
      if (!Authorized(req)) { Json(res, 401, new { detail = "未登录" }); return; }

      var method = req.HttpMethod.ToUpperInvariant();
      if (m.Groups["chat"].Success)
      {
        if (method != "POST") { NotAllowed(res, "POST"); return; }
        if (ReadJson(req, res, false) is { } body) PostChat(res, body);
      }
      else if (m.Groups["upload"].Success)
      {
        if (method != "POST") { NotAllowed(res, "POST"); return; }
        PostUpload(req, res);
      }
      else if (!m.Groups["id"].Success)
      {
        if (method == "GET") ListChats(res);
        else if (method == "POST") { if (ReadJson(req, res, true) is { } body) NewChat(res, body); }
        else NotAllowed(res, "GET, POST");
      }
      else
      {
        var id = Uri.UnescapeDataString(m.Groups["id"].Value);
        if (m.Groups["meta"].Success)
        {
          if (method != "POST") { NotAllowed(res, "POST"); return; }
          if (ReadJson(req, res, false) is { } body) Rename(res, id, body);
        }
        else if (method == "GET") OpenChat(res, id);
        else if (method == "DELETE") DeleteChat(res, id);
        else NotAllowed(res, "GET, DELETE");
      }
    }
    catch (Exception ex)
    {
      try { Json(res, 500, new { detail = "服务器内部错误：" + ex.Message }); } catch { }
    }
    finally
    {
      try { res.Close(); } catch { }
    }
  }

  bool Authorized(HttpListenerRequest req)
  {
    foreach (var part in (req.Headers["Cookie"] ?? "").Split(';'))
    {
      var eq = part.IndexOf('=');
      if (eq > 0 && part.Substring(0, eq).Trim() == "ai_session"
        && string.Equals(part.Substring(eq + 1).Trim().Trim('"'), Token, StringComparison.Ordinal))
        return true;
    }
    return false;
  }

  // ---- api/chat ----

  void PostChat(HttpListenerResponse res, JsonElement body)
  {
    string? content = null;
    if (body.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
    {
      foreach (var msg in msgs.EnumerateArray())
        if (msg.ValueKind == JsonValueKind.Object && string.Equals(Str(msg, "role"), "user", StringComparison.OrdinalIgnoreCase))
          content = PartText(msg.TryGetProperty("content", out var c) ? c : default);
      if (content == null) { Json(res, 400, new { detail = "messages 里没有 user 消息" }); return; }
    }
    else if (body.TryGetProperty("content", out var c)) content = PartText(c);
    if (content == null) { Json(res, 400, new { detail = "缺少 content 或 messages" }); return; }

    var mode = Blank(Str(body, "mode")) ?? Blank(Str(body, "model")) ?? "fast";
    var model = Blank(Str(body, "model"));
    var template = Blank(Str(body, "ppt_template"));
    var chatId = Blank(Str(body, "chat_id"))?.Trim();
    var attIds = new List<string>();
    if (body.TryGetProperty("attachments", out var atts) && atts.ValueKind == JsonValueKind.Array)
      foreach (var a in atts.EnumerateArray())
        if (Blank(a.ValueKind == JsonValueKind.String ? a.GetString() : a.ValueKind == JsonValueKind.Object ? Str(a, "id") : null) is { } aid)
          attIds.Add(aid.Trim());

    string? reply = null;
    lock (_gate)
    {
      Chat? chat = null;
      if (chatId == null) _chats[(chat = new Chat { Id = NewId("c") }).Id] = chat;
      else _chats.TryGetValue(chatId, out chat);
      if (chat != null)
      {
        var sb = new StringBuilder();
        sb.Append("收到你的消息（").Append(content.Length).Append(" 个字符）：\n「").Append(content).Append("」\n");
        sb.Append("模式：").Append(mode);
        if (model != null && model != mode) sb.Append("，模型：").Append(model);
        if (template != null) sb.Append("，PPT 模板：").Append(template);
        sb.Append('\n');
        if (attIds.Count == 0) sb.Append("附件：无");
        else
        {
          sb.Append("附件 ").Append(attIds.Count).Append(" 个：");
          foreach (var aid in attIds)
            sb.Append("\n- ").Append(_uploads.TryGetValue(aid, out var up) ? up.Name + "（" + up.Size + " 字节，" + up.Mime + "）" : aid + "（未找到这个文件）");
        }
        reply = sb.ToString();

        if (chat.Messages.Count == 0 && !chat.Renamed)
          chat.Title = TitleFrom(content, attIds.Select(i => _uploads.TryGetValue(i, out var u) ? u.Name : null).FirstOrDefault(n => n != null));
        chat.Messages.Add(("user", content));
        chat.Messages.Add(("assistant", reply));
        Touch(chat);
        chatId = chat.Id;
      }
    }

    StartSse(res);
    if (reply == null)
    {
      Sse(res, new { type = "error", detail = "会话不存在" });
      SseRaw(res, "[DONE]");
      return;
    }
    Sse(res, new { type = "chat", chat_id = chatId });
    foreach (var piece in Pieces(reply, Math.Max(3, Math.Min(12, reply.Length / 16))))
    {
      Thread.Sleep(15);
      Sse(res, new { type = "delta", delta = piece });
    }
    Sse(res, new { type = "done" });
    SseRaw(res, "[DONE]");
  }

  /// <summary>A message content: a string, or an array of parts whose "text" fields are joined.</summary>
  static string? PartText(JsonElement c)
  {
    if (c.ValueKind == JsonValueKind.String) return c.GetString() ?? "";
    if (c.ValueKind != JsonValueKind.Array) return null;
    var sb = new StringBuilder();
    foreach (var p in c.EnumerateArray())
      if (p.ValueKind == JsonValueKind.String) sb.Append(p.GetString());
      else if (p.ValueKind == JsonValueKind.Object && Str(p, "text") is { } t) sb.Append(t);
    return sb.ToString();
  }

  static string TitleFrom(string text, string? firstAttachment)
  {
    var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
    if (line == null) return firstAttachment ?? "新对话";
    return line.Length <= 24 ? line : line.Substring(0, 24) + "…";
  }

  /// <summary>Splits into up to n pieces without cutting a surrogate pair.</summary>
  static IEnumerable<string> Pieces(string s, int n)
  {
    var size = Math.Max(1, (s.Length + n - 1) / n);
    for (int i = 0; i < s.Length;)
    {
      var end = Math.Min(s.Length, i + size);
      if (end < s.Length && char.IsHighSurrogate(s[end - 1])) end++;
      yield return s.Substring(i, end - i);
      i = end;
    }
  }

  static void StartSse(HttpListenerResponse res)
  {
    res.StatusCode = 200;
    res.ContentType = "text/event-stream; charset=utf-8";
    res.Headers["Cache-Control"] = "no-cache";
    res.SendChunked = true;
  }

  static void Sse(HttpListenerResponse res, object ev) => SseRaw(res, JsonSerializer.Serialize(ev, JsonOpts));

  static void SseRaw(HttpListenerResponse res, string data)
  {
    var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
    res.OutputStream.Write(bytes, 0, bytes.Length);
    res.OutputStream.Flush();
  }

  // ---- api/chats ----

  void ListChats(HttpListenerResponse res)
  {
    object[] list;
    lock (_gate)
      list = _chats.Values.OrderByDescending(c => c.Seq)
        .Select(c => (object)new { id = c.Id, title = c.Title, updated = Stamp(c.Updated) }).ToArray();
    Json(res, 200, new { chats = list });
  }

  void NewChat(HttpListenerResponse res, JsonElement body)
  {
    var chat = new Chat { Id = NewId("c") };
    if (body.ValueKind == JsonValueKind.Object && Blank(Str(body, "title")) is { } t) { chat.Title = t.Trim(); chat.Renamed = true; }
    lock (_gate) { _chats[chat.Id] = chat; Touch(chat); }
    Json(res, 200, new { id = chat.Id, chat = new { id = chat.Id, title = chat.Title } });
  }

  void OpenChat(HttpListenerResponse res, string id)
  {
    object? found = null;
    lock (_gate)
      if (_chats.TryGetValue(id, out var c))
        found = new { chat = new { id = c.Id, title = c.Title, messages = c.Messages.Select(x => new { role = x.Role, content = x.Content }).ToArray() } };
    if (found == null) Json(res, 404, new { detail = "会话不存在" });
    else Json(res, 200, found);
  }

  void Rename(HttpListenerResponse res, string id, JsonElement body)
  {
    var title = body.ValueKind == JsonValueKind.Object ? Blank(Str(body, "title"))?.Trim() : null;
    if (title == null) { Json(res, 400, new { detail = "标题不能为空" }); return; }
    lock (_gate)
    {
      if (!_chats.TryGetValue(id, out var c)) { Json(res, 404, new { detail = "会话不存在" }); return; }
      c.Title = title; c.Renamed = true; Touch(c);
    }
    Json(res, 200, new { ok = true, chat = new { id, title } });
  }

  void DeleteChat(HttpListenerResponse res, string id)
  {
    bool removed;
    lock (_gate) removed = _chats.Remove(id);
    if (removed) Json(res, 200, new { ok = true, id });
    else Json(res, 404, new { detail = "会话不存在" });
  }

  void Touch(Chat c) { c.Updated = DateTime.UtcNow; c.Seq = ++_seq; }

  static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

  static string NewId(string kind) => kind + Guid.NewGuid().ToString("N").Substring(0, 12);

  // ---- api/upload: multipart/form-data, field "file" ----

  void PostUpload(HttpListenerRequest req, HttpListenerResponse res)
  {
    var boundary = Param(req.ContentType ?? "", "boundary");
    if (!(req.ContentType ?? "").TrimStart().StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(boundary))
    { Json(res, 400, new { detail = "需要 multipart/form-data 上传" }); return; }
    var bytes = ReadBody(req, res);
    if (bytes == null) return;

    foreach (var (headers, _, length) in Multipart(bytes, boundary!))
    {
      var disp = headers.TryGetValue("content-disposition", out var d) ? d : "";
      if (Param(disp, "name") != "file") continue;
      var name = FileName(disp);
      var mime = headers.TryGetValue("content-type", out var ct) && ct.Trim().Length > 0 ? ct.Trim() : "application/octet-stream";
      var up = new Upload { Id = NewId("f"), Name = name, Size = length, Mime = mime };
      lock (_gate) _uploads[up.Id] = up;
      Json(res, 200, new { id = up.Id, name = up.Name, size = up.Size, mime = up.Mime });
      return;
    }
    Json(res, 400, new { detail = "缺少 file 字段" });
  }

  /// <summary>Yields each part's headers (lower-case names) and the offset and length of its body.</summary>
  static IEnumerable<(Dictionary<string, string> Headers, int Start, int Length)> Multipart(byte[] body, string boundary)
  {
    var delim = Encoding.ASCII.GetBytes("--" + boundary);
    var next = Encoding.ASCII.GetBytes("\r\n--" + boundary);
    var headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
    var pos = IndexOf(body, delim, 0);
    while (pos >= 0)
    {
      pos += delim.Length;
      // "--" after the boundary closes the body.
      if (pos + 1 < body.Length && body[pos] == '-' && body[pos + 1] == '-') yield break;
      var lineEnd = IndexOf(body, new[] { (byte)'\r', (byte)'\n' }, pos);
      if (lineEnd < 0) yield break;
      // The headers run from after the boundary line to the first blank line (none: it follows at once).
      var hdrEnd = IndexOf(body, headEnd, lineEnd);
      if (hdrEnd < 0) yield break;
      var headers = new Dictionary<string, string>();
      if (hdrEnd > lineEnd)
        foreach (var line in Encoding.UTF8.GetString(body, lineEnd + 2, hdrEnd - lineEnd - 2).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
          var colon = line.IndexOf(':');
          if (colon > 0) headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
        }
      var dataStart = hdrEnd + 4;
      var dataEnd = IndexOf(body, next, dataStart);
      if (dataEnd < 0) yield break;
      yield return (headers, dataStart, dataEnd - dataStart);
      pos = dataEnd + 2;
    }
  }

  static int IndexOf(byte[] hay, byte[] needle, int from)
  {
    for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
    {
      if (hay[i] != needle[0]) continue;
      int j = 1;
      while (j < needle.Length && hay[i + j] == needle[j]) j++;
      if (j == needle.Length) return i;
    }
    return -1;
  }

  /// <summary>
  /// The part's file name: filename* (RFC 5987, e.g. utf-8''%E6%8A%A5.txt) first, then filename, which may
  /// be raw UTF-8 or a MIME encoded word (=?utf-8?B?…?=). Any folder part is dropped.
  /// </summary>
  static string FileName(string disposition)
  {
    string? name = null;
    if (Param(disposition, "filename*") is { } star)
    {
      var q = star.Split(new[] { '\'' }, 3);
      try
      {
        var enc = q.Length == 3 && q[0].Length > 0 ? Encoding.GetEncoding(q[0]) : Encoding.UTF8;
        name = enc.GetString(PercentBytes(q.Length == 3 ? q[2] : star));
      }
      catch { name = null; }
    }
    if (string.IsNullOrEmpty(name) && Param(disposition, "filename") is { } plain)
    {
      var w = Regex.Match(plain, @"^=\?([^?]+)\?([BbQq])\?([^?]*)\?=$");
      try
      {
        name = !w.Success ? plain
          : Encoding.GetEncoding(w.Groups[1].Value).GetString(w.Groups[2].Value is "B" or "b"
            ? Convert.FromBase64String(w.Groups[3].Value)
            : PercentBytes(w.Groups[3].Value.Replace('_', ' ').Replace('=', '%')));
      }
      catch { name = plain; }
    }
    name = (name ?? "").Replace('\\', '/');
    name = name.Substring(name.LastIndexOf('/') + 1).Trim();
    return name.Length > 0 ? name : "file";
  }

  static byte[] PercentBytes(string s)
  {
    var list = new List<byte>();
    for (int i = 0; i < s.Length; i++)
    {
      if (s[i] == '%' && i + 2 < s.Length
        && byte.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) { list.Add(b); i += 2; }
      else list.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
    }
    return list.ToArray();
  }

  /// <summary>A parameter of a header value such as <c>form-data; name="file"; filename="a.txt"</c>.</summary>
  static string? Param(string header, string name)
  {
    int i = 0;
    while (i < header.Length)
    {
      // Parameters follow ';'; a quoted value may itself hold ';'.
      while (i < header.Length && header[i] != ';') i++;
      i++;
      var eq = header.IndexOf('=', Math.Min(i, header.Length));
      if (eq < 0) return null;
      var key = header.Substring(i, eq - i).Trim();
      i = eq + 1;
      while (i < header.Length && header[i] == ' ') i++;
      var val = new StringBuilder();
      if (i < header.Length && header[i] == '"')
      {
        for (i++; i < header.Length && header[i] != '"'; i++)
        {
          if (header[i] == '\\' && i + 1 < header.Length) i++;
          val.Append(header[i]);
        }
        i++;
      }
      else
        for (; i < header.Length && header[i] != ';'; i++) val.Append(header[i]);
      if (key.Equals(name, StringComparison.OrdinalIgnoreCase)) return val.ToString().Trim();
    }
    return null;
  }

  // ---- plumbing ----

  static byte[]? ReadBody(HttpListenerRequest req, HttpListenerResponse res)
  {
    if (req.ContentLength64 > MaxBody) { Json(res, 413, new { detail = "请求体过大" }); return null; }
    using var ms = new MemoryStream();
    var buf = new byte[81920];
    int n;
    while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
    {
      ms.Write(buf, 0, n);
      if (ms.Length > MaxBody) { Json(res, 413, new { detail = "请求体过大" }); return null; }
    }
    return ms.ToArray();
  }

  /// <summary>The body as a JSON object; null after answering 400. An empty body counts as {} when allowed.</summary>
  static JsonElement? ReadJson(HttpListenerRequest req, HttpListenerResponse res, bool emptyIsObject)
  {
    var bytes = ReadBody(req, res);
    if (bytes == null) return null;
    var text = Encoding.UTF8.GetString(bytes).Trim().TrimStart('\uFEFF');
    if (text.Length == 0 && emptyIsObject) text = "{}";
    try
    {
      using var doc = JsonDocument.Parse(text);
      if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc.RootElement.Clone();
      Json(res, 400, new { detail = "请求体必须是 JSON 对象" });
    }
    catch (JsonException) { Json(res, 400, new { detail = "请求体不是有效的 JSON" }); }
    return null;
  }

  static void NotAllowed(HttpListenerResponse res, string allow)
  {
    res.Headers["Allow"] = allow;
    Json(res, 405, new { detail = "不支持的方法，可用：" + allow });
  }

  static void Json(HttpListenerResponse res, int status, object body)
  {
    var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOpts);
    res.StatusCode = status;
    res.ContentType = "application/json; charset=utf-8";
    res.ContentLength64 = bytes.Length;
    res.OutputStream.Write(bytes, 0, bytes.Length);
  }

  static string? Str(JsonElement o, string name) =>
    o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
