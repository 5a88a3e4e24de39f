/*
 * Hosts a desktop pet's windows. After the pet's WebView2 page finishes navigating, it either
 * falls back to a local file (when a failed navigation targeted the local pet host) or injects a
 * bridge script and host flags. FloatBallForm is a small round window painted with GDI+ that spins
 * on hover and press, can be dragged, snaps to an edge of the primary working area, and opens a
 * reused ChatPopup on click or from its menu. While visible, the ball re-pins itself topmost every
 * 1200 ms, but not while any ChatPopup is open. The chat's visibility and close events pause and
 * resume that timer so the ball does not cover the popup. ChatPopup sizes itself from a 400×640
 * logical layout scaled by DPI and pushes the same scale into the WebView2 controller through
 * reflection.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
    private sealed partial class DeskPetWebForm : Form
    {
        /// <summary>导航完成后注入桥接脚本并对齐吸附方向；内置桌宠资源导航失败时退回本地文件。</summary>
        private async Task OnPetNavigationCompletedAsync(string bridge, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Every failure in this handler, including a failed script execution, is swallowed, so
            // the awaited work never surfaces an exception from the event.
            try
            {
                if (!e.IsSuccess)
                {
                    // The URL to test is the current Source, then _lastUrl, then empty. Reading
                    // Source can throw, and the catch then falls back to _lastUrl alone.
                    var cur = "";
                    try
                    {
                        cur = _web.CoreWebView2!.Source ?? _lastUrl ?? "";
                    }
                    catch
                    {
                        cur = _lastUrl ?? "";
                    }

                    // A route counts as local when the current URL contains LocalPetHostName or
                    // the fixed host string, or the last requested URL contains LocalPetHostName,
                    // all case-insensitive. A failed navigation to any other URL falls through and
                    // still gets both scripts injected.
                    bool localRoute =
                        cur.IndexOf(LocalPetHostName, StringComparison.OrdinalIgnoreCase) >= 0
                        || cur.IndexOf("popo-deskpet.localhost", StringComparison.OrdinalIgnoreCase) >= 0
                        || (_lastUrl ?? "").IndexOf(LocalPetHostName, StringComparison.OrdinalIgnoreCase) >= 0;

                    if (localRoute)
                    {
                        // Returning here skips both script injections, because the fallback starts
                        // another navigation instead.
                        FallbackPetToFile();
                        return;
                    }
                }

                // The bridge script is awaited before the flags script below, so it always runs
                // first on the page.
                await _web.CoreWebView2!.ExecuteScriptAsync(bridge);

                // Null or unrecognised edges, for example "center", become "right". As a result,
                // only one of the four literal words is ever concatenated into the quoted script
                // string below.
                var edge = _lastEdge ?? "right";
                if (edge is not ("left" or "right" or "top" or "bottom"))
                    edge = "right";

                // Sets the page background colours, adds the host class, and sets the window flags
                // including the chosen edge. If PopoBubblePet exposes cfg, its config gets that
                // edge, and place is called only when both place and the config exist. The inner
                // and outer try blocks keep page-side errors from stopping the rest.
                string js =
                    "try{" +
                    "document.documentElement.style.background='#00fe01';" +
                    "document.body.style.background='#00fe01';" +
                    "document.documentElement.classList.add('pbp-desk-host');" +
                    "window.__POPO_DESK_HOST__=true;" +
                    "window.__POPO_DESK_LOGGED_IN__=true;" +
                    "window.__POPO_DESK_EDGE__='" + edge + "';" +
                    "window.PopoNative=window.PopoNative||{};" +
                    "window.PopoNative.platform='windows';" +
                    "try{var c=null;if(window.PopoBubblePet&&PopoBubblePet.cfg){c=PopoBubblePet.cfg();c.edge=window.__POPO_DESK_EDGE__;}" +
                    "if(window.PopoBubblePet&&PopoBubblePet.place&&c)PopoBubblePet.place(c);}catch(e2){}" +
                    "}catch(e){}";
                await _web.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch
            {
            }
        }
    }

    /// <summary>独立顶层浮球窗口：原生菜单、Screen.WorkingArea 吸附（与气泡对话同一套坐标系，不走 WebView 潜在 DPI 偏差）。</summary>
    private sealed class FloatBallForm : Form
    {
        /// <summary>
        /// Hides Form.DeviceDpi with `new`, so reads of DeviceDpi inside this class call
        /// ScreenDpi() instead.
        /// </summary>
        private new int DeviceDpi => ScreenDpi();
        /// <summary>
        /// Both events fire from the context menu after the ball hides itself; exceptions thrown by
        /// their handlers are swallowed.
        /// </summary>
        public event Action? UserHideRequested;
        public event Action? UserCloseRequested;

        /// <summary>
        /// While true, any hide is undone by the VisibleChanged handler, which reshows the ball.
        /// The menu's hide and close items clear it first, so their hide sticks.
        /// </summary>
        public bool AllowAutoReshow { get; set; } = true;

        /// <summary>
        /// The delegates are passed unchanged to each new ChatPopup, which holds on to them.
        /// </summary>
        private readonly Func<string?> _apiRoot;
        private readonly Func<string?> _cookie;

        /// <summary>
        /// Re-asserts topmost every 1200 ms, and runs only while the ball is visible.
        /// </summary>
        private readonly System.Windows.Forms.Timer _topKeepAlive = new() { Interval = 1200 };
        /// <summary>
        /// The 16 ms tick gives about 60 animation frames per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _anim = new() { Interval = 16 };
        private readonly ContextMenuStrip _menu = new();

        /// <summary>
        /// Reused across opens and replaced only when null or disposed.
        /// </summary>
        private ChatPopup? _chat;
        private bool _dragging;
        /// <summary>
        /// Becomes true once the pointer travels more than 3 px (|dx|+|dy|) during a press, and
        /// stays true until the next press.
        /// </summary>
        private bool _moved;
        private bool _hover;
        private bool _pressed;
        /// <summary>
        /// Rotation in degrees applied around the ball's centre when painting.
        /// </summary>
        private float _angle;
        private float _spinVel;
        private float _pressScale = 1f;
        private float _pressSink;
        /// <summary>
        /// Cursor position in client coordinates at the moment of the left press.
        /// </summary>
        private Point _dragOffset;

        /// <summary>
        /// -1 is HWND_TOPMOST for SetWindowPos's insert-after argument.
        /// </summary>
        private static readonly IntPtr HwndTopMost = new(-1);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            uint uFlags);

        /// <summary>
        /// Win32 SWP flags: keep position, keep size, do not activate, show the window.
        /// </summary>
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        public FloatBallForm(Func<string?> apiRoot, Func<string?> cookie)
        {
            _apiRoot = apiRoot;
            _cookie = cookie;

            Text = "泡泡";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual;
            // Leaves the ball unowned, so no other form's minimise or close carries it along.
            Owner = null;

            DoubleBuffered = true;
            BackColor = Color.FromArgb(14, 165, 233);

            // An exception from the DPI read leaves 96. Example: 144 DPI gives scale 1.5 and a 63
            // px ball (42 × 1.5); DPI below 96 clamps to scale 1 and 42 px.
            int dpi = 96;
            try { dpi = DeviceDpi > 0 ? DeviceDpi : 96; } catch { }
            float scale = Math.Max(1f, dpi / 96f);
            int size = (int)Math.Round(42f * scale);
            Size = new Size(size, size);

            // Size must be set first, because SnapEdge uses Width and Height to keep the ball 16
            // px inside the right edge.
            SnapEdge("right", animate: true);

            var miChat = new ToolStripMenuItem("弹窗对话");
            miChat.Click += (_, _) => OpenChatWithSeed(null, autoSend: false);

            var miHide = new ToolStripMenuItem("隐藏");
            miHide.Click += (_, _) =>
            {
                // The flag is cleared before Hide; otherwise the VisibleChanged handler would
                // immediately queue a reshow.
                AllowAutoReshow = false;
                Hide();
                try { UserHideRequested?.Invoke(); } catch { }
            };

            var miClose = new ToolStripMenuItem("关闭桌面悬浮球");
            miClose.Click += (_, _) =>
            {
                AllowAutoReshow = false;
                Hide();
                try { UserCloseRequested?.Invoke(); } catch { }
            };

            _menu.Items.Add(miChat);
            _menu.Items.Add(miHide);
            _menu.Items.Add(miClose);
            ContextMenuStrip = _menu;

            MouseDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseUp += OnMouseUp;
            // Hovering starts a slow spin of 3.2° per tick.
            MouseEnter += (_, _) =>
            {
                _hover = true;
                _spinVel = 3.2f;
                _anim.Start();
            };
            // Leaving zeroes the spin unless a press is in progress, so the next tick stops the
            // animation timer.
            MouseLeave += (_, _) =>
            {
                _hover = false;
                if (!_pressed) _spinVel = 0f;
            };

            Paint += OnPaintBall;

            // Each new window handle is re-pinned topmost and unowned.
            HandleCreated += (_, _) => EnsureIndependentTopLevel();
            Resize += (_, _) => ApplyRoundRegion();

            // Called once here because Size was set before the Resize handler was attached.
            ApplyRoundRegion();

            _anim.Tick += (_, _) =>
            {
                // Ticks can still arrive after disposal, so the timer stops itself.
                if (IsDisposed) { _anim.Stop(); return; }
                bool dirty = false;
                if (_pressed)
                {
                    // C#'s % keeps the sign, so the angle stays within (-360, 360). Example: -350
                    // - 28 = -378, and -378 % 360 = -18.
                    _angle = (_angle - 28f) % 360f;
                    dirty = true;
                }
                else if (_hover)
                {
                    _angle = (_angle + _spinVel) % 360f;
                    dirty = true;
                }
                else if (Math.Abs(_spinVel) < 0.05f)
                {
                    // The timer stops only when the ball is neither pressed nor hovered and the
                    // spin is near zero.
                    _anim.Stop();
                }
                if (dirty) Invalidate();
            };

            _topKeepAlive.Tick += (_, _) =>
            {
                if (!Visible || !IsHandleCreated || IsDisposed) return;
                // Skipped while any chat popup is open, so the ball does not re-stack above it.
                if (ChatPopup.IsAnyOpen) return;
                try { SetWindowPos(Handle, HwndTopMost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate); }
                catch { }
            };
            VisibleChanged += (_, _) =>
            {
                try
                {
                    if (Visible) _topKeepAlive.Start();
                    else _topKeepAlive.Stop();
                }
                catch { }
            };

            // A show re-pins the ball. A hide with AllowAutoReshow set posts the reshow through
            // BeginInvoke, so it runs from the message loop after the current hide has finished.
            VisibleChanged += (_, _) =>
            {
                if (Visible) { EnsureIndependentTopLevel(); return; }
                if (!AllowAutoReshow) return;
                try { BeginInvoke(new Action(() =>
                {
                    // The flag is checked again because a menu item may have cleared it before the
                    // posted call ran.
                    if (IsDisposed || !AllowAutoReshow) return;
                    try
                    {
                        Show();
                        SetWindowPos(Handle, HwndTopMost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
                    }
                    catch { }
                })); }
                catch { }
            };
        }

        private void ApplyRoundRegion()
        {
            try
            {
                using var path = new System.Drawing.Drawing2D.GraphicsPath();
                // Clamping to 1 keeps the ellipse at least 1×1 when the form has zero size.
                // Outside this region the window has no pixels.
                path.AddEllipse(0, 0, Math.Max(1, Width), Math.Max(1, Height));
                Region = new Region(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws the ball rotated by _angle around its centre, so the highlight and the two dots
        /// visibly circle as the animation advances. ResetTransform at the end undoes the rotation.
        /// </summary>
        private void OnPaintBall(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Clears to the same colour as BackColor.
            g.Clear(Color.FromArgb(14, 165, 233));

            float cx = Width / 2f;
            float cy = Height / 2f;
            g.TranslateTransform(cx, cy);
            g.RotateTransform(_angle);
            g.TranslateTransform(-cx, -cy);

            // Example at 42 px: pad 2 and rect (2,2,38,38); highlight (9,8,12,9); border width
            // 1.615; dot size d=3, so the dots are 3 px and 2.1 px.
            int pad = Math.Max(1, Width / 20);
            var rect = new Rectangle(pad, pad, Width - pad * 2, Height - pad * 2);

            using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(
                       rect,
                       Color.FromArgb(125, 211, 252),
                       Color.FromArgb(2, 132, 199),
                       135f))
            {
                g.FillEllipse(bg, rect);
            }

            var highlight = new Rectangle(rect.X + rect.Width / 5, rect.Y + rect.Height / 6, Math.Max(4, rect.Width / 3), Math.Max(3, rect.Height / 4));
            using (var hl = new System.Drawing.Drawing2D.LinearGradientBrush(
                       highlight,
                       Color.FromArgb(210, 255, 255, 255),
                       Color.FromArgb(0, 255, 255, 255),
                       90f))
            {
                g.FillEllipse(hl, highlight);
            }

            using var border = new Pen(Color.FromArgb(220, 255, 255, 255), Math.Max(1.5f, Width / 26f));
            g.DrawEllipse(border, rect);

            using var dot = new SolidBrush(Color.FromArgb(180, 255, 255, 255));
            int d = Math.Max(2, Width / 14);
            g.FillEllipse(dot, rect.X + rect.Width / 2 - d, rect.Y + rect.Height / 2 - d / 2, d, d);
            g.FillEllipse(dot, rect.X + rect.Width / 2 + d / 2, rect.Y + rect.Height / 2 + d / 3, d * 0.7f, d * 0.7f);

            g.ResetTransform();
        }

        private void OnMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A left press begins drag tracking and turns on the fast spin driven by _pressed.
                _dragging = true;
                _moved = false;
                _dragOffset = e.Location;
                _pressed = true;
                _spinVel = -18f;
                _anim.Start();
            }
        }

        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            if (!_dragging || e.Button != MouseButtons.Left) return;
            // The form moves with the cursor, so e.Location keeps reporting the pointer relative
            // to the window. Its distance from _dragOffset is therefore the movement still to
            // apply.
            int dx = e.X - _dragOffset.X;
            int dy = e.Y - _dragOffset.Y;
            // Example: dx=2 and dy=2 give 4, which is above 3 and starts the drag. Smaller jitter
            // counts as a click.
            if (Math.Abs(dx) + Math.Abs(dy) > 3) _moved = true;
            if (_moved)
                Location = new Point(Left + dx, Top + dy);
        }

        private void OnMouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A release that never passed the drag threshold counts as a click and opens the chat.
            bool wasDrag = _dragging && _moved;
            _dragging = false;
            _pressed = false;
            // Back to the hover spin, or to rest when the cursor has left.
            _spinVel = _hover ? 3.2f : 0f;
            if (!wasDrag)
                OpenChatWithSeed(null, autoSend: false);
        }

        public void EnsureIndependentTopLevel()
        {
            try
            {
                if (!IsHandleCreated) return;
                // Skipped while a chat popup is open, so the ball does not rise above it.
                // Otherwise the ball is unowned, pinned topmost and shown without activation.
                if (ChatPopup.IsAnyOpen) return;
                Owner = null;
                SetWindowPos(Handle, HwndTopMost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
            }
            catch
            {
            }
        }

        public void ShowTopMostNoActivate()
        {
            try
            {
                if (IsDisposed) return;
                if (!IsHandleCreated)
                {
                    // Reading Handle forces the window to be created, so SetWindowPos can show the
                    // ball before any managed Show call.
                    try { _ = Handle; } catch { }
                }
                if (!IsHandleCreated) return;
                SetWindowPos(Handle, HwndTopMost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
            }
            catch
            {
            }
            // Where user32 is only a stand-in (Mono), SetWindowPos shows nothing: show it the managed way.
            try { if (!IsDisposed && !Visible) Show(); } catch { }
        }

        public void SnapEdge(string edge, bool animate = true)
        {
            try
            {
                // With no primary screen, a 1280×720 area at the origin is used instead.
                var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
                const int margin = 16;
                // Null or unrecognised edge names land in the final branch, the right edge.
                var e = (edge ?? "right").Trim().ToLowerInvariant();
                int nx, ny;
                if (e == "left")
                {
                    nx = wa.Left + margin;
                    ny = wa.Top + wa.Height / 2 - Height / 2;
                }
                else if (e == "top")
                {
                    nx = wa.Left + wa.Width / 2 - Width / 2;
                    ny = wa.Top + margin;
                }
                else if (e == "bottom")
                {
                    nx = wa.Left + wa.Width / 2 - Width / 2;
                    ny = wa.Bottom - Height - margin;
                }
                else
                {
                    // Example: working area (0,0,1920,1040) and a 42 px ball give x = 1920-42-16 =
                    // 1862 and y = 520-21 = 499.
                    nx = wa.Right - Width - margin;
                    ny = wa.Top + wa.Height / 2 - Height / 2;
                }

                Location = new Point(nx, ny);
            }
            catch
            {
            }
        }

        public bool TrySnapBesideNearbyButton() => false;

        public void BeginPerchPickMode()
        {
        }

        public Task LoadUrlAsync(string url)
        {
            try
            {
                // Shows the ball topmost without activation and repaints it; the returned task is
                // already complete.
                ShowTopMostNoActivate();
                Invalidate();
            }
            catch
            {
            }
            return Task.CompletedTask;
        }

        public Task LoadHtmlAsync(string html, string path) => LoadUrlAsync("");

        public void OpenChatWithSeed(string? seedText, bool autoSend)
        {
            try
            {
                // The keep-alive is stopped first, so it cannot re-pin the ball above the popup
                // while it opens.
                try { _topKeepAlive.Stop(); } catch { }

                ShowTopMostNoActivate();

                // A new popup is created when none exists or the previous one was disposed.
                if (_chat is null)
                    _chat = new ChatPopup(_apiRoot, _cookie);
                if (_chat.IsDisposed)
                    _chat = new ChatPopup(_apiRoot, _cookie);

                // Removing each handler before adding it keeps a reused popup at exactly one
                // subscription per event.
                _chat.FormClosed -= OnChatClosed;
                _chat.FormClosed += OnChatClosed;
                _chat.VisibleChanged -= OnChatVisible;
                _chat.VisibleChanged += OnChatVisible;
                _chat.ShowNear(this);
                _chat.TopMost = true;
                try { _chat.BringToFront(); } catch { }

                // Null or whitespace seeds leave the popup's input alone. Otherwise autoSend
                // queues the text as a prompt, and without it the text is placed in the input.
                if (!string.IsNullOrWhiteSpace(seedText))
                {
                    if (autoSend) _chat.QueuePrompt(seedText);
                    else _chat.SeedInput(seedText);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pauses the keep-alive while the popup is visible and resumes it when the popup hides,
        /// but only if the ball itself is visible.
        /// </summary>
        private void OnChatVisible(object? s, EventArgs e)
        {
            try
            {
                if (_chat is not null && _chat.Visible)
                    _topKeepAlive.Stop();
                else if (Visible)
                    _topKeepAlive.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// After the popup closes, the keep-alive resumes if the ball is showing.
        /// </summary>
        private void OnChatClosed(object? s, EventArgs e)
        {
            try
            {
                if (Visible) _topKeepAlive.Start();
            }
            catch
            {
            }
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams => BubbleChrome.AsNoActivateTool(base.CreateParams);

        /// <summary>
        /// Timers are stopped before disposal so no tick runs on a disposed form. The chat popup
        /// created by this ball is disposed along with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _topKeepAlive.Stop(); _topKeepAlive.Dispose(); } catch { }
                try { _anim.Stop(); _anim.Dispose(); } catch { }
                try { _menu.Dispose(); } catch { }
                try { _chat?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    private sealed partial class ChatPopup : Form
    {
        // DWM API for proper rounded corners (Windows 11)
        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref DwmMargins pMarInset);
        /// <summary>
        /// These signatures map to Win32 DwmSetWindowAttribute and window-focus functions in
        /// user32.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("user32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Static and shared by every popup, so FloatBallForm can read it without holding an
        /// instance. Only ChatPopup can set it.
        /// </summary>
        public static bool IsAnyOpen { get; private set; }
        private readonly Func<string?> _apiRoot;
        private readonly Func<string?> _cookie;
        private readonly WebView2 _web = new() { DefaultBackgroundColor = Color.FromArgb(255, 240, 249, 255) };

        private bool _ready;
        private string? _pendingSeed;
        private bool _pendingAuto;
        private bool _pendingNew;
        private string _mode = "fast";
        private string? _model;
        private bool _pinTopMost = true;
        private string? _chatId;
        private bool _didInitialFocus;
        private System.Windows.Forms.Timer? _focusOnce;
        private System.Windows.Forms.Timer? _zKeep;
        /// <summary>
        /// 26214400 bytes is 25 × 1024 × 1024.
        /// </summary>
        private const int UploadMaxBytes = 26214400;
        private string? _pptTemplateId;

        public ChatPopup(Func<string?> apiRoot, Func<string?> cookie)
        {
            _apiRoot = apiRoot;
            _cookie = cookie;
            Text = "泡泡旁聊";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // The saved pin preference is loaded before TopMost is applied, so the first show
            // already uses it.
            _pinTopMost = LoadPinPref();
            TopMost = _pinTopMost;
            ShowInTaskbar = false;
            ShowIcon = false;
            Owner = null;
            // Automatic WinForms scaling is off; ApplyLogicalSize sets the pixel size itself.
            AutoScaleMode = AutoScaleMode.None;
            // Lets the form's KeyDown see keys before the focused child, which the Escape handler
            // below relies on.
            KeyPreview = true;
            BackColor = Color.Black;
            Padding = new Padding(0);

            _web.Dock = DockStyle.Fill;
            _web.TabStop = true;
            _web.TabIndex = 0;
            Controls.Add(_web);

            ApplyLogicalSize();

            Load += async (_, _) => await InitWebAsync();
            // DeviceDpi can differ once a handle exists or the monitor changes, so size and
            // corners are recomputed at both points.
            HandleCreated += (_, _) =>
            {
                ApplyLogicalSize();
                ApplyRoundedCorners();
            };
            DpiChanged += (_, _) =>
            {
                ApplyLogicalSize();
                ApplyRoundedCorners();
            };
            Resize += (_, _) =>
            {
                ApplyRoundedCorners();
            };
            Shown += (_, _) =>
            {
                // The focus push runs only while _didInitialFocus is false.
                if (!_didInitialFocus)
                {
                    ForceForeground();
                    ScheduleFocusOnce();
                }
            };
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    // Escape hides instead of closing, so the same instance stays usable for
                    // FloatBallForm's next open.
                    Hide();
                }
            };
        }

        private void ApplyLogicalSize()
        {
            try
            {
                float scale = 1f;
                // Scale is never below 1. At 144 DPI the client area is 400×640 × 1.5 = 600×960,
                // and at 96 DPI or below it is 400×640.
                try { if (DeviceDpi > 0) scale = DeviceDpi / 96f; } catch { }
                if (scale < 1f) scale = 1f;

                int w = Math.Max(280, (int)Math.Round(400f * scale));
                int h = Math.Max(420, (int)Math.Round(640f * scale));

                // Assigning only on a change avoids raising Resize, and with it the corner
                // reapply, when nothing changed.
                if (ClientSize.Width != w || ClientSize.Height != h)
                    ClientSize = new Size(w, h);

                TrySyncWebViewDpi();
            }
            catch
            {
            }
        }

        private void TrySyncWebViewDpi()
        {
            try
            {
                if (_web is null || _web.IsDisposed)
                    return;
                // Zoom is reset to 1.0, so the page scale comes only from the rasterization scale
                // set below.
                try { _web.ZoomFactor = 1.0; } catch { }

                double rasterScale = 1.0;
                // Raster scale is DPI/96 with a floor of 1: 144 DPI gives 1.5, and 96 DPI or lower
                // gives 1.0.
                try { if (DeviceDpi > 0) rasterScale = Math.Max(1.0, DeviceDpi / 96.0); } catch { }

                // The controller is read through reflection, including non-public members. If no
                // such property exists or it returns null, the method exits early.
                object? controller = _web.GetType()
                    .GetProperty("CoreWebView2Controller",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(_web, null);
                if (controller is null)
                    return;

                try
                {
                    // Each property is set in its own try block and only if it exists, so one
                    // failure does not skip the other.
                    controller.GetType().GetProperty("ShouldDetectMonitorScaleChanges")
                        ?.SetValue(controller, true, null);
                }
                catch { }

                try
                {
                    controller.GetType().GetProperty("RasterizationScale")
                        ?.SetValue(controller, rasterScale, null);
                }
                catch { }
            }
            catch
            {
            }
        }
    }
}
