using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
    /// <summary>OpenPetChatPanel 在没有桌宠窗口时使用的居中旁聊窗，创建一次后复用。</summary>
    private ChatPopup? _chat;

    /// <summary>
    /// Mono's WinForms has neither Control.DeviceDpi nor DpiChanged, and a method that names
    /// either fails as a whole there; the ball and the side chat read this screen DPI instead.
    /// </summary>
    private static int ScreenDpi()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return (int)g.DpiX;
    }

    private sealed partial class ChatPopup : Form
    {
        private new int DeviceDpi => ScreenDpi();

        /// <summary>Stands for Control.DpiChanged, which Mono lacks; the DPI does not change there.</summary>
        private new event EventHandler? DpiChanged { add { } remove { } }

        /// <summary>Set by the main window's chat panel; nothing in the popup reads it yet.</summary>
        public bool QuietAvatar { get; set; }

        /// <summary>发送一条提问：页面就绪时直接发，否则存起来等 InitWebAsync 补发。</summary>
        public void QueuePrompt(string? text) => Seed(text, true);

        /// <summary>只把文字放进输入框，不发送。</summary>
        public void SeedInput(string? text) => Seed(text, false);

        private void Seed(string? text, bool autoSend)
        {
            if (!_ready)
            {
                _pendingSeed = text;
                _pendingAuto = autoSend;
                return;
            }
            _ = EvalAsync((autoSend ? "hostQueue(" : "hostSeed(") + JsonSerializer.Serialize(text ?? "") + ")");
        }

        /// <summary>开新对话：清掉当前会话，让页面清空消息。</summary>
        public void NotifyNewChat()
        {
            // The next send starts a new chat on the server, the same as the page's "new" message.
            _chatId = null;
            if (!_ready)
            {
                _pendingNew = true;
                return;
            }
            _ = EvalAsync("hostNotifyNew()");
        }

        /// <summary>贴在锚点窗口旁边（在它所在屏幕的工作区内）并显示。</summary>
        public void ShowNear(Form anchor)
        {
            var a = anchor.Bounds;
            var wa = Screen.FromRectangle(a).WorkingArea;
            const int gap = 12;
            // An anchor in the right half of its screen gets the popup on its left, otherwise on
            // its right; vertically the popup is centred on the anchor.
            int x = a.Left + a.Width / 2 >= wa.Left + wa.Width / 2 ? a.Left - Width - gap : a.Right + gap;
            int y = a.Top + a.Height / 2 - Height / 2;
            // Left/top clamps run last, so they win when the popup is larger than the work area.
            if (x + Width > wa.Right) x = wa.Right - Width;
            if (y + Height > wa.Bottom) y = wa.Bottom - Height;
            if (x < wa.Left) x = wa.Left;
            if (y < wa.Top) y = wa.Top;
            Location = new Point(x, y);
            if (!Visible) Show();
            ForceForeground();
        }

        /// <summary>在主屏工作区居中显示，再填入或发送 seed。</summary>
        public void OpenCenter(string? seed, bool autoSend)
        {
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            Location = new Point(
                wa.Left + Math.Max(0, (wa.Width - Width) / 2),
                wa.Top + Math.Max(0, (wa.Height - Height) / 2));
            if (!Visible) Show();
            ForceForeground();
            if (!string.IsNullOrWhiteSpace(seed))
            {
                if (autoSend) QueuePrompt(seed!);
                else SeedInput(seed!);
            }
        }

        /// <summary>按 _pinTopMost 置顶或取消，并同步页面上的图钉按钮。</summary>
        private void ApplyPinState(bool show)
        {
            TopMost = _pinTopMost;
            if (show && !IsDisposed && !Visible) Show();
            _ = EvalAsync("hostPinState(" + (_pinTopMost ? "true" : "false") + ")");
        }

        private static bool LoadPinPref()
        {
            try
            {
                var file = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CyreTra", "sidechat-pin.txt");
                // No file, or one that cannot be read, means pinned.
                if (File.Exists(file))
                    return File.ReadAllText(file).Trim() != "0";
            }
            catch { }
            return true;
        }

        private void SavePinPref()
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CyreTra");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "sidechat-pin.txt"), _pinTopMost ? "1" : "0");
            }
            catch { }
        }

        /// <summary>稍后把焦点交给页面输入框（只触发一次）。</summary>
        private void ScheduleFocusOnce()
        {
            _focusOnce?.Stop();
            if (_focusOnce is null)
            {
                _focusOnce = new System.Windows.Forms.Timer { Interval = 150 };
                _focusOnce.Tick += (_, _) =>
                {
                    _focusOnce?.Stop();
                    if (IsDisposed) return;
                    _didInitialFocus = true;
                    try { _web.Focus(); } catch { }
                    _ = EvalAsync("try{var i=document.getElementById('inp');if(i)i.focus();}catch(e){}");
                };
            }
            _focusOnce.Start();
        }

        /// <summary>把旁聊窗提到前台；系统调用不可用时只 Activate。</summary>
        private void ForceForeground()
        {
            try
            {
                if (IsHandleCreated)
                {
                    var fg = GetForegroundWindow();
                    var fgThread = fg == IntPtr.Zero ? 0u : GetWindowThreadProcessId(fg, out _);
                    // The thread that owns this window is the current UI thread.
                    var self = GetWindowThreadProcessId(Handle, out _);
                    // Sharing input with the foreground thread lets SetForegroundWindow work while
                    // another program has focus.
                    var attached = fgThread != 0 && fgThread != self && AttachThreadInput(self, fgThread, true);
                    try
                    {
                        BringWindowToTop(Handle);
                        SetForegroundWindow(Handle);
                    }
                    finally
                    {
                        if (attached) AttachThreadInput(self, fgThread, false);
                    }
                }
            }
            catch { }
            try { Activate(); } catch { }
        }

        /// <summary>Windows 11 用 DWM 圆角；否则用圆角 Region（与页面 20px 圆角一致）。</summary>
        private void ApplyRoundedCorners()
        {
            try
            {
                if (IsHandleCreated)
                {
                    const int DwmwaWindowCornerPreference = 33;
                    int round = 2; // DWMWCP_ROUND
                    if (DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref round, sizeof(int)) == 0)
                    {
                        // An earlier Region may have been cut for another size.
                        if (Region is not null) Region = null;
                        return;
                    }
                }
            }
            catch { }
            try
            {
                float scale = Math.Max(1f, DeviceDpi / 96f);
                int w = Math.Max(1, Width), h = Math.Max(1, Height);
                int d = Math.Min((int)Math.Round(40f * scale), Math.Min(w, h));
                using var path = new GraphicsPath();
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(w - d, 0, d, d, 270, 90);
                path.AddArc(w - d, h - d, d, d, 0, 90);
                path.AddArc(0, h - d, d, d, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
            catch { }
        }

        /// <summary>把 \( \) 和 \[ \] 写法的公式换成页面认得的 $ $ 和 $$ $$。</summary>
        private static string FormatPetMath(string text)
        {
            text ??= "";
            text = Regex.Replace(text, @"\\\[([\s\S]+?)\\\]", m => "$$" + m.Groups[1].Value + "$$");
            return Regex.Replace(text, @"\\\(([\s\S]+?)\\\)", m => "$" + m.Groups[1].Value.Trim() + "$");
        }

        /// <summary>A client carrying the session cookie, and the server root; the same checks as ApiAsync.</summary>
        private HttpClient SessionClient(TimeSpan timeout, out string root)
        {
            root = (_apiRoot() ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(root))
                throw new Exception("未配置服务器地址");
            string cookie = _cookie() ?? "";
            if (string.IsNullOrWhiteSpace(cookie))
                throw new Exception("请先在泡泡AI主窗口登录");
            var http = new HttpClient { Timeout = timeout };
            http.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", cookie);
            return http;
        }

        /// <summary>POST api/chat 并读 SSE：边读边推 hostThink/hostDelta，返回完整回答。</summary>
        private async Task<string> ChatStreamAsync(string text, List<string>? attachments)
        {
            using var http = SessionClient(TimeSpan.FromMinutes(10), out var root);
            var body = new Dictionary<string, object?> { ["content"] = text ?? "", ["mode"] = _mode };
            if (!string.IsNullOrWhiteSpace(_chatId)) body["chat_id"] = _chatId;
            if (!string.IsNullOrWhiteSpace(_model)) body["model"] = _model;
            if (attachments is { Count: > 0 }) body["attachments"] = attachments;
            if (!string.IsNullOrWhiteSpace(_pptTemplateId)) body["ppt_template"] = _pptTemplateId;

            using var req = new HttpRequestMessage(HttpMethod.Post, root + "/api/chat")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            req.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                var raw = await resp.Content.ReadAsStringAsync();
                throw new Exception(ErrorDetail(raw) ?? ("HTTP " + (int)resp.StatusCode));
            }

            var run = new SseRun();
            var answer = new StringBuilder();
            await EvalAsync("hostThink(\"\")");
            using var stream = await resp.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                line = line.Trim();
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                var payload = line.Substring(5).Trim();
                if (payload.Length == 0) continue;
                if (payload == "[DONE]") { run.SawDone = true; break; }
                SseEv ev;
                try
                {
                    using var doc = JsonDocument.Parse(payload);
                    var r = doc.RootElement;
                    ev = new SseEv
                    {
                        Kind = r.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "",
                        Text = r.TryGetProperty("delta", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "",
                        ChatId = r.TryGetProperty("chat_id", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "",
                    };
                    // Error events carry their text in "detail" (or "error").
                    if (ev.Kind == "error") ev.Text = ErrorDetail(payload) ?? "";
                }
                catch { continue; }
                run.Events.Add(ev);
                run.EventCount++;

                if (ev.Kind == "chat")
                {
                    if (!string.IsNullOrWhiteSpace(ev.ChatId)) _chatId = ev.ChatId.Trim();
                }
                else if (ev.Kind == "delta")
                {
                    if (ev.Text.Length == 0) continue;
                    answer.Append(ev.Text);
                    await EvalAsync("hostDelta(" + JsonSerializer.Serialize(FormatPetMath(answer.ToString())) + ")");
                }
                else if (ev.Kind == "error")
                {
                    SideLog("stream ERROR " + ev.Text);
                    // The caller shows this text, and clears _chatId when it says 会话不存在.
                    throw new Exception(string.IsNullOrWhiteSpace(ev.Text) ? "服务出错，请稍后再试" : ev.Text);
                }
                else if (ev.Kind == "done")
                {
                    run.SawDone = true;
                    break;
                }
            }
            run.Answer = answer.ToString();
            SideLog("stream events=" + run.EventCount + " done=" + run.SawDone + " len=" + run.Answer.Length + " chat=" + _chatId);
            return run.Answer;
        }

        /// <summary>选文件（可多选）逐个上传。</summary>
        private async Task PickAndUploadAsync()
        {
            string[] files;
            using (var dlg = new OpenFileDialog { Multiselect = true, Title = "上传文件/图片" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                files = dlg.FileNames;
            }
            foreach (var f in files)
            {
                try
                {
                    var fi = new FileInfo(f);
                    // Checked before reading so a huge file is never loaded.
                    if (fi.Length > UploadMaxBytes)
                    {
                        await EvalAsync("hostAttached(" + JsonSerializer.Serialize(new { error = fi.Name + " 超过 25MB，无法上传" }) + ")");
                        continue;
                    }
                    await UploadBase64Async(fi.Name, "", Convert.ToBase64String(File.ReadAllBytes(f)));
                }
                catch (Exception ex)
                {
                    await EvalAsync("hostAttached(" + JsonSerializer.Serialize(new { error = ex.Message }) + ")");
                }
            }
        }

        /// <summary>上传一个文件（base64 数据）到 api/upload，结果交给页面的 hostAttached。</summary>
        private async Task UploadBase64Async(string name, string mime, string data)
        {
            try
            {
                var bytes = Convert.FromBase64String(data ?? "");
                if (bytes.Length > UploadMaxBytes)
                    throw new Exception(name + " 超过 25MB，无法上传");
                using var http = SessionClient(TimeSpan.FromSeconds(120), out var root);
                using var form = new MultipartFormDataContent();
                var part = new ByteArrayContent(bytes);
                part.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(mime) ? "application/octet-stream" : mime);
                form.Add(part, "file", name);
                using var resp = await http.PostAsync(root + "/api/upload", form);
                var raw = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception(ErrorDetail(raw) ?? ("HTTP " + (int)resp.StatusCode));

                using var doc = JsonDocument.Parse(raw);
                var r = doc.RootElement;
                var id = r.TryGetProperty("id", out var i) ? (i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : i.ToString()) : "";
                if (string.IsNullOrWhiteSpace(id))
                    throw new Exception("服务器没有返回文件编号");
                long size = r.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : bytes.Length;
                // The page matches its "uploading" chip by name, so the local name goes back.
                await EvalAsync("hostAttached(" + JsonSerializer.Serialize(new { id, name, size }) + ")");
            }
            catch (Exception ex)
            {
                SideLog("upload ERROR " + ex.Message);
                await EvalAsync("hostAttached(" + JsonSerializer.Serialize(new { error = ex.Message, name }) + ")");
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            IsAnyOpen = Visible || Application.OpenForms.OfType<ChatPopup>().Any(p => p != this && !p.IsDisposed && p.Visible);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            IsAnyOpen = Application.OpenForms.OfType<ChatPopup>().Any(p => p != this && !p.IsDisposed && p.Visible);
        }
    }

    private sealed partial class DeskPetWebForm : Form
    {
        /// <summary>初始化 WebView2（失败时换新控件重试一次），并只挂一次页面事件。</summary>
        private async Task EnsureWebAsync()
        {
            await _ensureWebLock.WaitAsync();
            try
            {
                if (_web.CoreWebView2 is null)
                {
                    var env = await CoreWebView2Environment.CreateAsync(null, DeskPetUserDataDir());
                    try
                    {
                        await _web.EnsureCoreWebView2Async(env);
                    }
                    catch
                    {
                        // A control whose initialization failed cannot be initialized again, so a
                        // fresh one takes its place for the single retry.
                        ResetWebView2Control();
                        ReplaceWebView2(new WebView2
                        {
                            Dock = DockStyle.Fill,
                            DefaultBackgroundColor = Color.FromArgb(255, 0, 254, 1)
                        });
                        await _web.EnsureCoreWebView2Async(env);
                    }
                }
                if (_webHandlersHooked) return;
                _webHandlersHooked = true;
                const string bridge = "window.PopoDeskPet=window.PopoDeskPet||{};window.PopoDeskPet.chat=function(){try{chrome.webview.postMessage(JSON.stringify({action:'petChat'}));}catch(e){}};";
                _web.CoreWebView2!.WebMessageReceived += OnWebMessage;
                _web.CoreWebView2.NavigationCompleted += async (_, e) => await OnPetNavigationCompletedAsync(bridge, e);
                _web.CoreWebView2.ServerCertificateErrorDetected += OnPetServerCertError;
                Shown += OnDesktopShown;
                VisibleChanged += OnSelfVisibleChanged;
            }
            finally
            {
                _ensureWebLock.Release();
            }
        }
    }
}
