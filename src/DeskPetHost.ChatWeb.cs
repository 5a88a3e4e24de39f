/*
 * Hosts the chat popup's WebView2 page and bridges it to the host. InitWebAsync creates a WebView2
 * environment with its own profile folder, loads the HTML from BuildHtml, waits for the first
 * navigation, then flushes any "new chat" or seed text that was queued before the page was ready.
 * The page sends JSON messages to OnWebMessage, which switches on their "type" and either updates
 * shared fields (_mode, _model, _chatId, _pinTopMost, _pptTemplateId) or starts an async handler
 * without awaiting it. Replies go back to the page as script calls through EvalAsync.
 * FinalizeSidechatHtml edits page HTML and inlines two pet scripts that TryLoadPetJs reads from
 * disk or from embedded resources.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
    private sealed partial class ChatPopup : Form
    {
        /// <summary>
        /// Either path ends with _ready set to true: the normal path after the page loads, and the
        /// catch path after any failure replaces the whole popup with a plain WinForms fallback.
        /// </summary>
        private async Task InitWebAsync()
        {
            try
            {
                // Using a dedicated user-data folder keeps this popup's WebView2 profile (cookies,
                // storage, cache) apart from other WebView2 hosts.
                var userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CyreTra", "deskpet-wv2-chat-v194");
                Directory.CreateDirectory(userData);
                // The environment must exist before EnsureCoreWebView2Async, and CoreWebView2 is
                // null until that call completes, so every Settings line below depends on this
                // order.
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _web.EnsureCoreWebView2Async(env);
                _web.DefaultBackgroundColor = Color.FromArgb(255, 240, 249, 255);
                try { _web.ZoomFactor = 1.0; } catch { }
                TrySyncWebViewDpi();
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                try { _web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false; } catch { }
                _web.TabStop = true;
                // 让页面可以调 chrome.webview.hostObjects 来做带进度回调的上传
                try { _web.CoreWebView2.Settings.AreHostObjectsAllowed = true; } catch { }
                _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                // The first NavigationCompleted completes this source; later navigations call
                // TrySetResult again, which does nothing.
                var loaded = new TaskCompletionSource<bool>();
                _web.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    loaded.TrySetResult(e.IsSuccess);
                    // Focus is scheduled only on a successful load and only while the initial
                    // focus has not yet happened.
                    if (e.IsSuccess && !_didInitialFocus) ScheduleFocusOnce();
                };
                _web.CoreWebView2.NavigateToString(BuildHtml());
                // The page's functions exist only once it has loaded.
                await loaded.Task;
                // Requests that arrived before the page loaded were parked in the _pending fields;
                // they are replayed below now that the page functions can be called.
                _ready = true;
                // 在 Form 上恢复置顶状态
                try { ApplyPinState(show: true); } catch { }
                if (_pendingNew)
                {
                    // The flag is cleared before the script runs, so a second pass cannot replay
                    // the same request.
                    _pendingNew = false;
                    await EvalAsync("hostNotifyNew()");
                }
                if (!string.IsNullOrWhiteSpace(_pendingSeed))
                {
                    // The seed is copied and the field cleared first. JsonSerializer.Serialize
                    // turns the text into a JSON string literal, which is also valid JavaScript,
                    // so quotes and line breaks stay inside the argument.
                    var seed = _pendingSeed!;
                    _pendingSeed = null;
                    // _pendingAuto picks which page function receives the seed: hostQueue when
                    // set, hostSeed otherwise.
                    if (_pendingAuto)
                    {
                        await EvalAsync("hostQueue(" + JsonSerializer.Serialize(seed) + ")");
                    }
                    else
                    {
                        await EvalAsync("hostSeed(" + JsonSerializer.Serialize(seed) + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The fallback removes every control, the WebView included, and places its
                    // controls from the current width. For example, a width of 400 puts the close
                    // button at x=356 and makes the box 376 wide; Math.Max keeps the box at least
                    // 80 wide.
                    Controls.Clear();
                    var close = new Button { Text = "×", Width = 32, Height = 32, Location = new Point(Width - 44, 8), FlatStyle = FlatStyle.Flat };
                    close.Click += (_, _) => Hide();
                    var box = new TextBox { Multiline = true, Location = new Point(12, 80), Size = new Size(Math.Max(80, Width - 24), 80) };
                    var send = new Button { Text = "发送", Location = new Point(12, 168), Size = new Size(80, 36) };
                    // The fallback's send button always calls ChatAsync in "fast" mode and ignores
                    // _mode. It shows the answer in a message box.
                    send.Click += async (_, _) =>
                    {
                        var q = box.Text;
                        box.Text = "";
                        var ans = await ChatAsync(q, "fast");
                        MessageBox.Show(this, ans, "泡泡旁聊");
                    };
                    var lbl = new Label { Dock = DockStyle.Top, Height = 72, TextAlign = ContentAlignment.MiddleCenter, Text = "旁聊页面加载失败，已用备用输入：" + ex.Message, ForeColor = Color.FromArgb(12, 74, 110) };
                    Controls.Add(send);
                    Controls.Add(box);
                    Controls.Add(close);
                    Controls.Add(lbl);
                    _ready = true;
                }
                catch { /* ignore */ }
            }
        }

        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Every exception is swallowed, so a malformed message, a non-string "type", or an
            // unknown type is dropped silently.
            try
            {
                string? posted = null;
                // TryGetWebMessageAsString throws when the page posted something other than a string.
                try { posted = e.TryGetWebMessageAsString(); } catch (ArgumentException) { }
                // A string payload is parsed as JSON text; any other payload uses its JSON form.
                // This means the page may post either JSON.stringify(obj) or the object itself.
                using var doc = JsonDocument.Parse(posted ?? e.WebMessageAsJson);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : "";
                if (type == "close") { Hide(); return; }
                if (type == "pin")
                {
                    // JS 发 pin 两种消息（"on":boolean 或 "on":"1"/"0"），
                    // 这里解析两种形态，应用并持久化。
                    var on = _pinTopMost;
                    // The parse starts from the current value, so a missing or unsupported "on"
                    // keeps the state but still saves and reapplies it. Examples: " TRUE " and "1"
                    // give true, "yes" gives false, 2 gives true, and 1.5 gives false because
                    // TryGetInt32 fails.
                    if (root.TryGetProperty("on", out var onEl))
                    {
                        if (onEl.ValueKind == JsonValueKind.True) on = true;
                        else if (onEl.ValueKind == JsonValueKind.False) on = false;
                        else if (onEl.ValueKind == JsonValueKind.String)
                        {
                            var s = (onEl.GetString() ?? "").Trim();
                            on = s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (onEl.ValueKind == JsonValueKind.Number)
                        {
                            on = onEl.TryGetInt32(out var n) && n != 0;
                        }
                    }
                    _pinTopMost = on;
                    SavePinPref();
                    ApplyPinState(show: true);
                    return;
                }
                // The handlers started with `_ =` are not awaited, so any exception they raise is
                // never observed here.
                if (type == "pick_files") { _ = PickAndUploadAsync(); return; }
                if (type == "upload")
                {
                    // fallback: small files still go through base64
                    var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "file" : "file";
                    var mime = root.TryGetProperty("mime", out var m) ? m.GetString() ?? "" : "";
                    var data = root.TryGetProperty("data", out var d) ? d.GetString() ?? "" : "";
                    _ = UploadBase64Async(name, mime, data);
                    return;
                }
                if (type == "drag")
                {
                    // webview 上按住拖动：把拖动交给系统（WM_NCLBUTTONDOWN/HTCAPTION）
                    try { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } catch { }
                    return;
                }
                if (type == "mode")
                {
                    var m = root.TryGetProperty("mode", out var me) ? me.GetString() ?? "fast" : "fast";
                    // A missing, null or blank mode resets to "fast"; anything else is trimmed and
                    // lower-cased, so " Deep " becomes "deep".
                    _mode = string.IsNullOrWhiteSpace(m) ? "fast" : m.Trim().ToLowerInvariant();
                    return;
                }
                if (type == "new")
                {
                    // Clearing _chatId detaches the popup from its current session; the next send
                    // no longer carries the old id.
                    _chatId = null;
                    return;
                }
                if (type == "session")
                {
                    var id = root.TryGetProperty("chat_id", out var c) ? c.GetString() ?? "" : "";
                    _chatId = string.IsNullOrWhiteSpace(id) ? null : id.Trim();
                    return;
                }
                if (type == "focus")
                {
                    // Sidechat is already focused when this runs; avoid stealing focus back to the pet.
                    return;
                }
                if (type == "list_chats")
                {
                    _ = ListChatsAsync();
                    return;
                }
                if (type == "open_chat")
                {
                    var id = root.TryGetProperty("chat_id", out var g) ? g.GetString() ?? "" : "";
                    // "chat_id" is preferred and "id" is read only when it is blank. An id that is
                    // empty after both is still passed on.
                    if (string.IsNullOrWhiteSpace(id) && root.TryGetProperty("id", out var g2)) id = g2.GetString() ?? "";
                    _ = OpenStoredChatAsync(id);
                    return;
                }
                if (type == "new_chat") { _ = NewStoredChatAsync(); return; }
                if (type == "rename_chat")
                {
                    var id = root.TryGetProperty("chat_id", out var g) ? g.GetString() ?? "" : "";
                    var title = root.TryGetProperty("title", out var tt) ? tt.GetString() ?? "" : "";
                    _ = RenameChatAsync(id, title);
                    return;
                }
                if (type == "delete_chat")
                {
                    var id = root.TryGetProperty("chat_id", out var g) ? g.GetString() ?? "" : "";
                    _ = DeleteChatAsync(id);
                    return;
                }
                // Both types share one handler, and any field that is absent reaches
                // OpenSkillAsync as an empty string.
                if (type == "skill" || type == "open_site")
                {
                    var skillId = root.TryGetProperty("skill", out var si) ? si.GetString() ?? "" : "";
                    var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                    var app = root.TryGetProperty("app", out var ap) ? ap.GetString() ?? "" : "";
                    _ = OpenSkillAsync(skillId, url, app);
                    return;
                }
                if (type == "ui_reply")
                {
                    var preview = root.TryGetProperty("preview", out var pv) ? pv.GetString() ?? "" : "";
                    // When "len" is missing or is not an Int32, the preview's own length is logged
                    // instead.
                    var len = root.TryGetProperty("len", out var lv) && lv.TryGetInt32(out var n) ? n : preview.Length;
                    SideLog("UI_REPLY len=" + len + " preview=" + preview);
                    return;
                }
                if (type == "send")
                {
                    var text = root.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";
                    // Unlike the "mode" message, a blank mode here leaves _mode unchanged. A blank
                    // model clears _model to null, and the template id is stored untrimmed.
                    if (root.TryGetProperty("mode", out var sm))
                    {
                        var m = sm.GetString();
                        if (!string.IsNullOrWhiteSpace(m)) _mode = m.Trim().ToLowerInvariant();
                    }
                    if (root.TryGetProperty("model", out var sm2))
                    {
                        var mm = sm2.GetString();
                        _model = string.IsNullOrWhiteSpace(mm) ? null : mm.Trim();
                    }
                    if (root.TryGetProperty("ppt_template", out var sp))
                    {
                        var pt = sp.GetString();
                        _pptTemplateId = string.IsNullOrWhiteSpace(pt) ? null : pt;
                    }
                    var attachments = new List<string>();
                    // Attachments may be plain id strings or objects with an "id"; blanks and
                    // objects without an id are skipped. For example, ["a", {"id":"b"}, "",
                    // {"x":1}] yields ["a","b"].
                    if (root.TryGetProperty("attachments", out var at) && at.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var ae in at.EnumerateArray())
                        {
                            string? id = null;
                            if (ae.ValueKind == JsonValueKind.String) id = ae.GetString();
                            else if (ae.ValueKind == JsonValueKind.Object && ae.TryGetProperty("id", out var ia)) id = ia.GetString();
                            if (!string.IsNullOrWhiteSpace(id)) attachments.Add(id!);
                        }
                    }
                    _ = HandleSendAsync(text, attachments);
                }
            }
            catch { /* ignore */ }
        }

        private async Task HandleSendAsync(string text, List<string>? attachments = null)
        {
            text = (text ?? "").Trim();
            attachments ??= new List<string>();
            // A message that has only attachments is still sent; only empty text with no
            // attachments does nothing.
            if (text.Length == 0 && attachments.Count == 0) return;
            try
            {
                var reply = await ChatStreamAsync(text, attachments);
                if (string.IsNullOrWhiteSpace(reply)) reply = "没有收到回复，请再发一次。";
                // The log keeps at most the first 160 characters, so a 500-character reply logs
                // len=500 with a 160-character preview. The page then receives the reply after it
                // passes through FormatPetMath.
                SideLog("hostReply len=" + reply.Length + " preview=" + (reply.Length <= 160 ? reply : reply.Substring(0, 160)));
                await EvalAsync("hostReply(" + JsonSerializer.Serialize(FormatPetMath(reply)) + ")");
            }
            catch (Exception ex)
            {
                var msg = ex.Message ?? "";
                // An error containing the session-not-found phrase drops _chatId so the next send
                // does not reuse the stale id.
                if (msg.Contains("会话不存在")) _chatId = null;
                SideLog("hostReply ERROR " + msg);
                // Failures reach the page as a normal reply with an error prefix instead of
                // propagating to the caller.
                await EvalAsync("hostReply(" + JsonSerializer.Serialize("出错了：" + msg) + ")");
            }
        }

        // Scripts run on the WebView2's UI thread; calls from other threads
        // are marshalled there through BeginInvoke.
        private async Task EvalAsync(string script)
        {
            try
            {
                // Once the WebView is gone, the script is skipped without logging.
                if (_web == null || _web.IsDisposed) return;
                if (_web.InvokeRequired)
                {
                    // The caller resumes only after the marshalled script has finished. If
                    // BeginInvoke itself throws, the failure is logged and the method returns
                    // without waiting.
                    var tcs = new TaskCompletionSource<bool>();
                    try
                    {
                        _web.BeginInvoke(new Action(() => _ = InvokeEvalAsync(script, tcs)));
                    }
                    catch (Exception ex) { SideLog("eval-begininvoke " + ex.Message); return; }
                    await tcs.Task;
                    return;
                }
                // The script's result value is discarded; only completion matters.
                if (_web.CoreWebView2 != null) await _web.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex) { SideLog("eval-fail " + ex.Message); }
        }

        /// <summary>
        /// Runs on the UI thread and completes the source in both outcomes, true on success and
        /// false on error, so EvalAsync's await does not hang on a script failure. It also
        /// completes with true when the WebView is already gone.
        /// </summary>
        private async Task InvokeEvalAsync(string script, TaskCompletionSource<bool> tcs)
        {
            try
            {
                if (_web != null && !_web.IsDisposed && _web.CoreWebView2 != null)
                    await _web.CoreWebView2.ExecuteScriptAsync(script);
                tcs.TrySetResult(true);
            }
            catch (Exception ex) { SideLog("eval-fail " + ex.Message); tcs.TrySetResult(false); }
        }

        private static void SideLog(string line)
        {
            // Lines are appended with a local timestamp in sortable ISO form ("s"), and write
            // failures are ignored.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "popo-sidechat-api.log"),
                  DateTime.Now.ToString("s") + " " + line + "\n"); } catch { }
        }

        /// <summary>
        /// Loads a pet script from the local pet assets folder, falling back to the embedded resource.
        /// </summary>
        private static string TryLoadPetJs(string name)
        {
            // A file in the local pet assets folder takes precedence. Any I/O error falls through
            // to the embedded resource, and if both fail the result is an empty string.
            try
            {
                var p = Path.Combine(DeskPetHost.EnsureLocalPetAssets(), name);
                if (File.Exists(p))
                {
                    return File.ReadAllText(p, Encoding.UTF8);
                }
            }
            catch
            {
                // ignore
            }
            try
            {
                // Resources are looked up as "CyreTra.pets." plus the file name, for example
                // "CyreTra.pets.popo-math.js".
                using var st = typeof(DeskPetHost).Assembly.GetManifestResourceStream("CyreTra.pets." + name);
                if (st != null)
                {
                    using var sr = new StreamReader(st, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                // ignore
            }
            return "";
        }

        /// <summary>
        /// After <c>BuildHtml()</c>: adjust the answer styles and embed <c>popo-math.js</c> /
        /// <c>popo-sidechat-render.js</c> before the page's main script.
        /// </summary>
        private static string FinalizeSidechatHtml(string html)
        {
            // These edits are exact literal matches; if the HTML text differs even slightly, it is
            // left unchanged.
            html = html.Replace(".answer{white-space:pre-wrap}", ".answer{white-space:normal}");
            html = html.Replace("const PBP_BUILD = '20261117t878';", "const PBP_BUILD = '20261119t897';");
            // Closing script tags are rewritten case-insensitively, so inlined code cannot end its
            // script element early; every match becomes the lower-case "<\/script>".
            var mathJs = System.Text.RegularExpressions.Regex.Replace(TryLoadPetJs("popo-math.js"), "</script>", "<\\/script>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var renderJs = System.Text.RegularExpressions.Regex.Replace(TryLoadPetJs("popo-sidechat-render.js"), "</script>", "<\\/script>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Injection happens when at least one script loaded; the other one then becomes an
            // empty script block.
            if (!string.IsNullOrEmpty(mathJs) || !string.IsNullOrEmpty(renderJs))
            {
                var inject = "<script>\n" + mathJs + "\n</script>\n<script>\n" + renderJs + "\n</script>\n";
                // The marker is chosen to match the HTML's line endings (CRLF or LF), and the
                // injected block is converted to match. The blocks are inserted just before the
                // first occurrence, and if no marker is found the HTML is returned with only the
                // edits above.
                var marker = html.Contains("<script>\r\n(function(){") ? "<script>\r\n(function(){" : "<script>\n(function(){";
                if (html.Contains("<script>\r\n(function(){"))
                {
                    inject = inject.Replace("\n", "\r\n");
                }
                var idx = html.IndexOf(marker, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    html = html.Insert(idx, inject);
                }
            }
            return html;
        }
    }
}
