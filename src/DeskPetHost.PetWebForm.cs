using System.Diagnostics;
using System.Text.Json;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
    /// <summary>独立置顶窗 + WebView2 桌宠。</summary>
    private sealed partial class DeskPetWebForm : Form
    {
        /// <summary>
        /// Each tick moves one step along the snap path. t runs from 0 to 1 and is eased with a
        /// cubic ease-out, so motion is fast at first and slows near the target; at t=0.5 the eased
        /// fraction is 1-0.125=0.875. A sine arc is added to y that peaks halfway: 18 px up for the
        /// top edge, 14 px down for the bottom edge and 8 px up otherwise.
        /// </summary>
        private void OnSnapTick(object? sender, EventArgs e)
        {
            _snapStep++;
            var t = Math.Min(1.0, _snapStep / (double)SnapSteps);
            var eased = 1 - Math.Pow(1 - t, 3);
            var x = (int)Math.Round(_snapFrom.X + (_snapTo.X - _snapFrom.X) * eased);
            var y = (int)Math.Round(_snapFrom.Y + (_snapTo.Y - _snapFrom.Y) * eased);
            if (_lastEdge == "top")
                y -= (int)(18 * Math.Sin(Math.PI * t));
            else if (_lastEdge == "bottom")
                y += (int)(14 * Math.Sin(Math.PI * t));
            else
                y -= (int)(8 * Math.Sin(Math.PI * t));
            Location = new Point(x, y);
            // On the last step the timer stops and the window is pinned to the exact target, so no
            // rounding or arc offset is left.
            if (_snapStep >= SnapSteps)
            {
                _snapTimer?.Stop();
                Location = _snapTo;
            }
        }

        /// <summary>
        /// Tells the page which edge the pet now sits on. Both the edge and the animation name are
        /// narrowed to fixed words before they are spliced into the script text. An unknown edge
        /// becomes "right" with "slide", top maps to "fly" and bottom to "fall". The script is
        /// fired without awaiting, and errors in the page are swallowed by its own try/catch.
        /// </summary>
        private void TryNotifyWebSnap(string edge)
        {
            try
            {
                if (_web.CoreWebView2 is null) return;
                var anim = edge == "top" ? "fly" : edge == "bottom" ? "fall" : "slide";
                var e = edge is "left" or "right" or "top" or "bottom" ? edge : "right";
                anim = anim is "fly" or "fall" or "slide" ? anim : "slide";
                _web.CoreWebView2.ExecuteScriptAsync(
                    "try{window.__POPO_DESK_EDGE__='" + e + "';" +
                    "window.__popoSnapAnim&&window.__popoSnapAnim('" + e + "','" + anim + "');" +
                    "if(window.PopoBubblePet&&PopoBubblePet.cfg){var c=PopoBubblePet.cfg();c.edge='" + e + "';if(PopoBubblePet.place)PopoBubblePet.place(c);}" +
                    "}catch(e){}");
            }
            catch { }
        }

        /// <summary>
        /// Perching beside a nearby control wins over edge snapping. Otherwise the window centre's
        /// distance to each working-area edge is compared, and ties go in the order right, left,
        /// top, bottom. Example: with a 1920x1040 area and the centre at (1800,500), the distances
        /// are left 1800, right 120, top 500 and bottom 540, so the pet snaps right.
        /// </summary>
        private void SnapNearest()
        {
            if (TrySnapBesideNearbyButton()) return;

            // With no primary screen the window's own bounds stand in for the area.
            var scr = Screen.PrimaryScreen?.WorkingArea ?? Bounds;
            var cx = Left + Width / 2;
            var cy = Top + Height / 2;
            var dl = Math.Abs(cx - scr.Left);
            var dr = Math.Abs(scr.Right - cx);
            var dt = Math.Abs(cy - scr.Top);
            var db = Math.Abs(scr.Bottom - cy);
            var m = Math.Min(Math.Min(dl, dr), Math.Min(dt, db));
            if (m == dr) SnapEdge("right", true);
            else if (m == dl) SnapEdge("left", true);
            else if (m == dt) SnapEdge("top", true);
            else SnapEdge("bottom", true);
        }
        /// <summary>吸附到附近的按键旁：按钮、标签页、列表项、菜单项、树节点。</summary>
        public bool TrySnapBesideNearbyButton()
        {
            // Every failure, including creating the automation object, is turned into false, so
            // the caller falls back to edge snapping.
            try
            {
                var cx = Left + Width / 2;
                var cy = Top + Height / 2;
                Rectangle bestRect = Rectangle.Empty;
                // Only candidates closer than 80 px in Manhattan distance from the window centre
                // can be kept.
                double bestDist = 80;
                using var automation = new UIA3Automation();
                // Ten probe points sit just outside the window: four at 12 px on each side, four
                // at 36 px, and two at the lower corners.
                var probes = new (int X, int Y)[]
                {
                    (Left - 12, cy), (Left + Width + 12, cy), (cx, Top - 12), (cx, Top + Height + 12),
                    (Left - 36, cy), (Left + Width + 36, cy), (cx, Top + Height + 36), (cx, Top - 36),
                    (Left - 12, Top + Height + 12), (Left + Width + 12, Top + Height + 12)
                };
                foreach (var (px, py) in probes)
                {
                    try
                    {
                        var el = automation.FromPoint(new Point(px, py));
                        if (el is null) continue;
                        var cur = el;
                        // The walk goes from the element under the probe up to five ancestors and
                        // stops at the first one whose type counts as a perch target.
                        for (int up = 0; up < 5 && cur is not null; up++)
                        {
                            var ct = cur.ControlType;
                            if (ct is ControlType.Button or ControlType.TabItem or ControlType.ListItem
                                or ControlType.MenuItem or ControlType.TreeItem)
                            {
                                var br = cur.BoundingRectangle;
                                // Size limits skip tiny glyphs and large containers. The break
                                // below still ends the walk when a matching element fails these
                                // limits, so its ancestors are never considered.
                                if (br.Width > 8 && br.Height > 8 && br.Width < 480 && br.Height < 140)
                                {
                                    var bcx = br.Left + br.Width / 2.0;
                                    var bcy = br.Top + br.Height / 2.0;
                                    // The score is the Manhattan distance between centres.
                                    // Example: a control centre 50 px right of and 20 px below the
                                    // window centre scores 70.
                                    var dist = Math.Abs(bcx - cx) + Math.Abs(bcy - cy);
                                    if (dist < bestDist)
                                    {
                                        bestDist = dist;
                                        bestRect = br;
                                    }
                                }
                                break;
                            }
                            try { cur = cur.Parent; } catch { break; }
                        }
                    }
                    catch { }
                }
                // On top of the 80 px start, anything above 78 is rejected, so the accepted range
                // is under 78 or exactly 78.
                if (bestRect.IsEmpty || bestDist > 78) return false;
                // The rectangle is stored so the follow timer can keep the pet beside it.
                _perchRect = bestRect;
                var dest = PlaceBesideRect(bestRect, cx, cy);
                AnimateMoveTo(dest, GuessEdgeForPerch(bestRect, dest));
                StartPerchFollow();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>泡泡站在按键侧面，不遮挡按键本身。</summary>
        private Point PlaceBesideRect(Rectangle br, int fromX, int fromY)
        {
            var gap = 6;
            var candidates = new[]
            {
                new Point(br.Right + gap, br.Top + Math.Max(0, (br.Height - Height) / 2)),
                new Point(br.Left - Width - gap, br.Top + Math.Max(0, (br.Height - Height) / 2)),
                new Point(br.Left + Math.Max(0, (br.Width - Width) / 2), br.Bottom + gap),
                new Point(br.Left + Math.Max(0, (br.Width - Width) / 2), br.Top - Height - gap),
            };
            var dest = candidates[0];
            double best = double.MaxValue;
            var scr = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            foreach (var c in candidates)
            {
                // A spot may overhang the working area by up to 20 px on the left or top and 40 px
                // on the right or bottom before it is discarded.
                if (c.X < scr.Left - 20 || c.Y < scr.Top - 20 ||
                    c.X + Width > scr.Right + 40 || c.Y + Height > scr.Bottom + 40)
                    continue;
                var d = Math.Abs(c.X - fromX) + Math.Abs(c.Y - fromY);
                if (d < best) { best = d; dest = c; }
            }
            return dest;
        }

        /// <summary>
        /// Gives the side of the pet that faces the control. A pet to the right of the control
        /// reports "left", and a pet below it reports "top". The 10 px slack lets a pet overlapping
        /// the control's left edge slightly still count as being on its left.
        /// </summary>
        private static string GuessEdgeForPerch(Rectangle br, Point dest)
        {
            if (dest.X >= br.Right) return "left";
            if (dest.X + 10 <= br.Left) return "right";
            if (dest.Y >= br.Bottom) return "top";
            return "bottom";
        }

        /// <summary>
        /// A single timer is reused. Removing the handler before adding it keeps exactly one
        /// subscription however often perching restarts.
        /// </summary>
        private void StartPerchFollow()
        {
            _perchFollow?.Stop();
            _perchFollow ??= new System.Windows.Forms.Timer { Interval = 500 };
            _perchFollow.Tick -= OnPerchFollow;
            _perchFollow.Tick += OnPerchFollow;
            _perchFollow.Start();
        }

        /// <summary>
        /// Every 500 ms the placement beside the stored rectangle is recomputed from the current
        /// centre. The window only animates when it has drifted more than 24 px, which avoids
        /// jitter. An empty or missing rectangle stops the timer, and BeginPerchPickMode relies on
        /// that.
        /// </summary>
        private void OnPerchFollow(object? sender, EventArgs e)
        {
            if (_perchRect is not { } br || br.IsEmpty) { _perchFollow?.Stop(); return; }
            var dest = PlaceBesideRect(br, Left + Width / 2, Top + Height / 2);
            if (Math.Abs(dest.X - Left) + Math.Abs(dest.Y - Top) > 24)
                AnimateMoveTo(dest, _lastEdge);
            // While a chat popup is open the pet does not re-assert itself as topmost, so it stays
            // from covering the chat.
            if (ChatPopup.IsAnyOpen) return;
            try
            {
                EnsureIndependentTopLevel();
                TopMost = true;
            }
            catch { }
        }

        /// <summary>提示用户把泡泡拖到目标按键旁。</summary>
        public void BeginPerchPickMode()
        {
            // Shows the hint in the page's tip or toast element if either exists.
            try
            {
                var tip = "请把泡泡拖到目标按键旁再松手～";
                _web.CoreWebView2?.ExecuteScriptAsync(
                    "try{var t=document.getElementById('tip')||document.getElementById('toast');if(t){t.textContent='"
                    + tip + "';t.classList.add('on')}}catch(e){}");
            }
            catch { }
            // Clearing the rectangle makes the follow timer stop on its next tick until a new
            // perch is found.
            _perchRect = Rectangle.Empty;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Adds two extended window style bits and clears the parent handle, so the form is
                // created as a parentless top-level window.
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08 | 0x80;
                cp.Parent = IntPtr.Zero;
                return cp;
            }
        }
        /// <summary>
        /// Attached to the web control's MouseDown. Only a left press starts a drag. The press
        /// position becomes the grab offset, and the move and up handlers are attached here and
        /// removed again in OnDragUp, so each drag holds one pair.
        /// </summary>
        private void BeginDrag(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _dragOffset = e.Location;
            Capture = true;
            MouseMove += OnDragMove;
            MouseUp += OnDragUp;
        }
        /// <summary>
        /// Keeps the grab point under the cursor. Example: an offset of (30,40) with the cursor at
        /// screen (500,300) places the window at (470,260).
        /// </summary>
        private void OnDragMove(object? sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var p = PointToScreen(e.Location);
            Location = new Point(p.X - _dragOffset.X, p.Y - _dragOffset.Y);
        }
        /// <summary>
        /// Ending the drag always triggers a snap, either beside a control or to an edge.
        /// </summary>
        private void OnDragUp(object? sender, MouseEventArgs e)
        {
            _dragging = false;
            Capture = false;
            MouseMove -= OnDragMove;
            MouseUp -= OnDragUp;
            SnapNearest();
        }
        /// <summary>
        /// The WebView2 profile folder lives under the user's local application data and is created
        /// if missing; creating a folder that exists does nothing.
        /// </summary>
        private string DeskPetUserDataDir()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyreTra", "deskpet-wv2-v3");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Each step of detaching, removing and disposing is guarded on its own, so one failure
        /// does not skip the rest. The _web field still points to the disposed control until
        /// ReplaceWebView2 sets a new one.
        /// </summary>
        private void ResetWebView2Control()
        {
            try
            {
                if (_web is not null)
                {
                    try { _web.MouseDown -= BeginDrag; } catch { }
                    try { Controls.Remove(_web); } catch { }
                    try { _web.Dispose(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>换用新的 WebView2 控件。</summary>
        private void ReplaceWebView2(WebView2 fresh)
        {
            // The fresh control has none of the old control's handlers, so the drag hook is added
            // again and the hooked flag is cleared.
            _web = fresh;
            Controls.Add(_web);
            try { _web.MouseDown += BeginDrag; } catch { }
            _webHandlersHooked = false;
        }

        /// <summary>把本地宠物页目录映射到虚拟域名。</summary>
        private bool ApplyPetVirtualHostMapping()
        {
            // Returns true only when the core exists, the asset folder exists, the mapping call
            // succeeds and the host page file is in that folder. Any false makes LoadUrlAsync load
            // the file directly.
            try
            {
                if (_web.CoreWebView2 is null) return false;
                var folder = EnsureLocalPetAssets();
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
                _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    LocalPetHostName,
                    folder,
                    CoreWebView2HostResourceAccessKind.Allow);
                return File.Exists(Path.Combine(folder, "popo-desk-host.html"));
            }
            catch { return false; }
        }

        /// <summary>虚拟域出现证书错误时取消请求，改用本机文件加载宠物页。</summary>
        private void OnPetServerCertError(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            try
            {
                // The request is always cancelled, whatever host it was for.
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            }
            catch { }
            var probe = "";
            try { probe = e.RequestUri ?? ""; } catch { }
            // The fallback only applies when the failing request or the current URL belongs to the
            // pet host. BeginInvoke runs it after this handler returns.
            if (probe.Contains(LocalPetHostName, StringComparison.OrdinalIgnoreCase)
                || (_lastUrl ?? "").Contains(LocalPetHostName, StringComparison.OrdinalIgnoreCase))
            {
                try { BeginInvoke(new Action(FallbackPetToFile)); } catch { }
            }
        }

        /// <summary>虚拟域失败时改用 file:// 加载宠物页。</summary>
        private void FallbackPetToFile()
        {
            // The flag is set before any check, so at most one attempt is made per load, even a
            // failed one. LoadUrlAsync resets it.
            if (_petFileFallbackTried) return;
            _petFileFallbackTried = true;
            try
            {
                if (_web.CoreWebView2 is null) return;
                var folder = EnsureLocalPetAssets();
                var path = Path.Combine(folder, "popo-desk-host.html");
                if (!File.Exists(path)) return;
                var query = "";
                // Keeps the query of the current URL. Example: a URL ending in
                // popo-desk-host.html?x=1 becomes the file URI of the local page with ?x=1
                // appended.
                if (Uri.TryCreate(_lastUrl, UriKind.Absolute, out var srcUri) && !string.IsNullOrEmpty(srcUri.Query))
                    query = srcUri.Query;
                var fileUri = new Uri(path).AbsoluteUri + query;
                _lastUrl = fileUri;
                _web.CoreWebView2.Navigate(fileUri);
            }
            catch { }
        }

        /// <summary>加载页面，并注入会话 Cookie。</summary>
        public async Task LoadUrlAsync(string url)
        {
            // Resetting the HTML and path fields makes petReload choose this URL. Clearing the
            // fallback flag allows one fallback for this load.
            _lastUrl = (url ?? "").Trim();
            _lastHtml = "";
            _lastPath = "";
            _petFileFallbackTried = false;
            try
            {
                await EnsureWebAsync();
                if (_web.CoreWebView2 is null)
                    return;

                // Either spelling of the pet host is rewritten to the canonical https address with
                // the original query kept, because that address is what the folder mapping serves.
                if (_lastUrl.Contains("://popo-deskpet.appassets", StringComparison.OrdinalIgnoreCase)
                    || _lastUrl.Contains("://popo-deskpet.localhost", StringComparison.OrdinalIgnoreCase))
                {
                    string query = "";
                    if (Uri.TryCreate(_lastUrl, UriKind.Absolute, out var src) && !string.IsNullOrEmpty(src.Query))
                        query = src.Query;
                    _lastUrl = "https://popo-deskpet.appassets/popo-desk-host.html" + query;
                    // When mapping fails, the file fallback replaces navigation and the cookie
                    // step is skipped. The window is still shown.
                    if (!ApplyPetVirtualHostMapping())
                    {
                        FallbackPetToFile();
                        EnsureIndependentTopLevel();
                        AllowAutoReshow = true;
                        Show();
                        EnsureIndependentTopLevel();
                        TopMost = true;
                        BringToFront();
                        return;
                    }
                }

                // Cookies are set before Navigate, so the first request already carries them.
                await InjectSessionCookiesAsync(_lastUrl);
                _web.CoreWebView2.Navigate(_lastUrl);
                // EnsureIndependentTopLevel runs both before and after Show, and TopMost is set
                // once the window is visible. AllowAutoReshow is switched on so later hides
                // trigger a re-show.
                EnsureIndependentTopLevel();
                AllowAutoReshow = true;
                Show();
                EnsureIndependentTopLevel();
                TopMost = true;
                BringToFront();
            }
            catch (Exception ex)
            {
                MessageBox.Show("桌宠启动失败：" + ex.Message, "泡泡AI");
            }
        }

        /// <summary>把父进程的登录 Cookie 注入 WebView2，避免「未登录」。</summary>
        private async Task InjectSessionCookiesAsync(string pageUrl)
        {
            // Takes a Cookie-header style string such as "a=1; b=2" and adds each pair for the
            // page's host.
            try
            {
                if (_web.CoreWebView2 is null) return;
                var cookie = (_cookie() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(cookie) || string.IsNullOrWhiteSpace(pageUrl)) return;
                if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri)) return;
                var host = uri.Host;
                var cm = _web.CoreWebView2.CookieManager;
                foreach (var raw in cookie.Split(';'))
                {
                    var pair = raw.Trim();
                    if (pair.Length == 0) continue;
                    var eq = pair.IndexOf('=');
                    // A pair with no '=' or an empty name is skipped. The value keeps everything
                    // after the first '=', so "ai_session=abc=" gives the value "abc=".
                    if (eq <= 0) continue;
                    var name = pair[..eq].Trim();
                    var val = pair[(eq + 1)..].Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Each cookie is written for three paths, so two pairs produce six entries.
                    // Each add fails on its own without stopping the others.
                    foreach (var path in new[] { "/", "/ai-server", "/ai-server/" })
                    {
                        try
                        {
                            var cc = cm.CreateCookie(name, val, host, path);
                            // Only ai_session gets HttpOnly, SameSite Lax and an expiry 30 days
                            // ahead. Other cookies keep what CreateCookie gives them.
                            if (name.Equals("ai_session", StringComparison.OrdinalIgnoreCase))
                            {
                                cc.IsHttpOnly = true;
                                cc.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                                cc.Expires = DateTime.Now.AddDays(30);
                            }
                            cm.AddOrUpdateCookie(cc);
                        }
                        catch { }
                    }
                }
                await Task.CompletedTask;
            }
            catch { }
        }

        /// <summary>加载 HTML 文件或内嵌 HTML 字符串。</summary>
        public async Task LoadHtmlAsync(string html, string path)
        {
            // Clearing the URL makes petReload use the path or the HTML instead.
            _lastHtml = html ?? "";
            _lastPath = path ?? "";
            _lastUrl = "";
            try
            {
                await EnsureWebAsync();
                if (_web.CoreWebView2 is null)
                    return;

                // An existing file is preferred. Otherwise the HTML string is shown and the path
                // is ignored.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    _web.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
                else
                    _web.CoreWebView2.NavigateToString(html);

                EnsureIndependentTopLevel();
                AllowAutoReshow = true;
                Show();
                EnsureIndependentTopLevel();
                TopMost = true;
                BringToFront();
            }
            catch (Exception ex)
            {
                MessageBox.Show("桌宠启动失败：" + ex.Message, "泡泡AI");
            }
        }

        /// <summary>WebView2.PostWebMessageAsString 常把坐标传成 JSON 浮点数，TryGetInt32 会失败。</summary>
        private static int ReadCoord(JsonElement root, string name, int fallback = 0)
        {
            // Tries, in order, an exact integer, a double rounded to the nearest int (12.6 gives
            // 13, and 12.5 gives 12 because Math.Round rounds to even), and a numeric string such
            // as "42". A missing or unusable value gives the fallback.
            if (!root.TryGetProperty(name, out var el)) return fallback;
            try
            {
                if (el.ValueKind == JsonValueKind.Number)
                {
                    if (el.TryGetInt32(out var i)) return i;
                    if (el.TryGetDouble(out var d)) return (int)Math.Round(d);
                }
                if (el.ValueKind == JsonValueKind.String
                    && int.TryParse(el.GetString(), out var si))
                    return si;
            }
            catch { }
            return fallback;
        }

        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // A non-string message, invalid JSON or a non-string action throws here and lands
                // in the outer catch, so the message is ignored.
                var json = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(json)) return;
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var action = root.TryGetProperty("action", out var a) ? a.GetString() : "";

                if (action == "petChat")
                {
                    OpenChat();
                    // A fortune prompt saved earlier without autoAi is sent the next time chat
                    // opens, and then cleared.
                    if (!string.IsNullOrWhiteSpace(_pendingFortune))
                    {
                        var q = _pendingFortune;
                        _pendingFortune = null;
                        _chat?.QueuePrompt(q!);
                    }
                }
                else if (action == "petNewChat")
                {
                    OpenChat();
                    _chat?.NotifyNewChat();
                }
                else if (action == "petHide")
                {
                    // The flag is turned off before Hide, so OnSelfVisibleChanged does not bring
                    // the window straight back.
                    AllowAutoReshow = false;
                    UserHideRequested?.Invoke();
                    Hide();
                }
                else if (action == "petClose")
                {
                    AllowAutoReshow = false;
                    KillLegacyPopoDesk();
                    UserCloseRequested?.Invoke();
                    Close();
                }
                else if (action == "petPerch")
                {
                    BeginPerchPickMode();
                    TrySnapBesideNearbyButton();
                }
                else if (action == "petFortune")
                {
                    // The prompt is always stored. It is sent now only when autoAi is the JSON
                    // literal true; otherwise it waits for the next petChat.
                    _pendingFortune = root.TryGetProperty("prompt", out var p) ? p.GetString() : null;
                    if (root.TryGetProperty("autoAi", out var auto)
                        && auto.ValueKind == JsonValueKind.True
                        && !string.IsNullOrWhiteSpace(_pendingFortune))
                    {
                        OpenChat();
                        var q = _pendingFortune;
                        _pendingFortune = null;
                        _chat?.QueuePrompt(q!);
                    }
                }
                else if (action == "petDragStart")
                {
                    // Records the cursor and the window position at the start. Later moves apply
                    // the cursor's delta to that origin.
                    _dragFromWeb = true;
                    int cx = ReadCoord(root, "x"), cy = ReadCoord(root, "y");
                    _webDragOriginCursor = new Point(cx, cy);
                    _webDragOriginLoc = Location;
                }
                else if (action == "petDragMove" && _dragFromWeb)
                {
                    // Missing coordinates fall back to the origin, which means no movement.
                    // Example: origin cursor (100,100), window (500,400), cursor now (130,90)
                    // gives a window at (530,390).
                    int cx = ReadCoord(root, "x", _webDragOriginCursor.X);
                    int cy = ReadCoord(root, "y", _webDragOriginCursor.Y);
                    Location = new Point(
                        _webDragOriginLoc.X + (cx - _webDragOriginCursor.X),
                        _webDragOriginLoc.Y + (cy - _webDragOriginCursor.Y));
                }
                else if (action == "petLayout")
                {
                    try
                    {
                        int nw = ReadCoord(root, "w");
                        int nh = ReadCoord(root, "h");
                        // Sizes below the minimum fall back to the defaults 176x208 rather than to
                        // the minimum; sizes above the maximum are capped at 900x1000.
                        if (nw < 120) nw = 176;
                        if (nh < 140) nh = 208;
                        if (nw > 900) nw = 900;
                        if (nh > 1000) nh = 1000;
                        var scrLayout = Screen.PrimaryScreen?.WorkingArea ?? Bounds;
                        // A window in the right half of the area grows leftward, keeping its right
                        // edge. Example: Left 1700 and Width 176 on a 1920 px area is right of
                        // centre, so a new width of 300 moves Left to 1576.
                        bool wasRightEdge = Left + Width / 2 >= scrLayout.Left + scrLayout.Width / 2;
                        int oldW = Width;
                        Size = new Size(nw, nh);
                        var loc = Location;
                        if (wasRightEdge) loc.X = Left - (nw - oldW);
                        if (loc.X + nw > scrLayout.Right) loc.X = scrLayout.Right - nw;
                        if (loc.Y + nh > scrLayout.Bottom) loc.Y = scrLayout.Bottom - nh;
                        // Left and top are clamped last, so when the window is larger than the
                        // area its top-left corner stays visible.
                        if (loc.X < scrLayout.Left) loc.X = scrLayout.Left;
                        if (loc.Y < scrLayout.Top) loc.Y = scrLayout.Top;
                        Location = loc;
                    }
                    catch { }
                }
                else if (action == "petReload")
                {
                    try
                    {
                        // Reload order: the last URL, then an existing file path, then stored
                        // HTML, then a plain WebView reload. The loads are started without
                        // awaiting.
                        if (!string.IsNullOrWhiteSpace(_lastUrl))
                            _ = LoadUrlAsync(_lastUrl);
                        else if (!string.IsNullOrWhiteSpace(_lastPath) && File.Exists(_lastPath))
                            _ = LoadHtmlAsync(_lastHtml, _lastPath);
                        else if (!string.IsNullOrWhiteSpace(_lastHtml))
                            _ = LoadHtmlAsync(_lastHtml, _lastPath);
                        else
                            _web.CoreWebView2?.Reload();
                    }
                    catch { }
                }
                else if (action == "petMenu")
                {
                    var open = root.TryGetProperty("open", out var o)
                               && o.ValueKind == JsonValueKind.True;
                    try
                    {
                        // The open and closed menu states use fixed sizes, and the position does
                        // not change.
                        Size = open ? new Size(220, 380) : new Size(176, 208);
                    }
                    catch { }
                }
                else if (action == "petDragEnd")
                {
                    // Only a drag started from the page snaps. The flag is cleared either way.
                    if (_dragFromWeb) SnapNearest();
                    _dragFromWeb = false;
                }
                else if (action == "openExternal" || action == "openUrl")
                {
                    var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
                    // Only absolute http or https URLs are handed to the shell. Other schemes and
                    // relative strings are dropped.
                    if (!string.IsNullOrWhiteSpace(url)
                        && Uri.TryCreate(url, UriKind.Absolute, out var target)
                        && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                    {
                        try { Process.Start(new ProcessStartInfo { FileName = target.AbsoluteUri, UseShellExecute = true }); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private void OpenChat()
        {
            OpenChatWithSeed(null, false);
        }

        public void OpenChatWithSeed(string? seedText, bool autoSend)
        {
            try
            {
                // The popup is created lazily and rebuilt if it was disposed, so a closed chat can
                // be reopened.
                _chat ??= new ChatPopup(_apiRoot, _cookie);
                if (_chat.IsDisposed)
                    _chat = new ChatPopup(_apiRoot, _cookie);
                _chat.ShowNear(this);
                _chat.TopMost = true;
                if (!string.IsNullOrWhiteSpace(seedText))
                {
                    // autoSend queues the text as a prompt; otherwise the text is only placed in
                    // the input box.
                    if (autoSend) _chat.QueuePrompt(seedText!);
                    else _chat.SeedInput(seedText!);
                }
            }
            catch { }
        }

        private void OnDesktopShown(object? sender, EventArgs e)
        {
            EnsureIndependentTopLevel();
        }

        /// <summary>
        /// When the window is hidden while auto re-show is allowed, showing it again is queued with
        /// BeginInvoke, so it runs after the current visibility change finishes.
        /// </summary>
        private void OnSelfVisibleChanged(object? sender, EventArgs e)
        {
            if (Visible)
            {
                EnsureIndependentTopLevel();
                return;
            }

            if (!AllowAutoReshow) return;
            try
            {
                BeginInvoke(new Action(ShowIfAllowed));
            }
            catch { }
        }

        private void ShowIfAllowed()
        {
            try
            {
                // The flag and disposal are checked again because either may have changed between
                // queuing and running.
                if (IsDisposed || !AllowAutoReshow) return;
                EnsureIndependentTopLevel();
                if (!Visible) Show();
                TopMost = true;
            }
            catch { }
        }
    }
}
