/*
 * Shows web pages, images, document previews, folder listings and a PowerShell console as tabs in
 * one reused, borderless, top-most window, where every web-based tab gets its own WebView2 and all
 * of them share one static WebView2 environment. The static Open* entry points revive or create
 * the single live form, show it, open the content and then move the window near the calling
 * control. Local files reach the web views through two virtual host names mapped onto app-data
 * folders, and the app's own pages send JSON messages back that HandleWebMsg turns into actions.
 * The bottom ask panel sends the user's text plus a snapshot of the current tab to FastChatClient
 * and rewrites the answer as pieces stream in. It then pulls browse-action JSON out of the answer
 * and replays up to eight actions on the current page. _cur, _tabs and the chip controls in
 * _tabsFlow are the shared state, and AttachTab, SwitchTo and CloseTab keep them in step.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra;

/// <summary>
/// 标签式浏览器，复用 WebView2 运行时。
/// </summary>
internal sealed class BubbleBrowserForm : Form
{
    /// <summary>
    /// The one instance GetOrCreate hands out; FormClosed resets it to null when it points at the
    /// closing form, so the next Open* call builds a fresh window.
    /// </summary>
    static BubbleBrowserForm? _live;
    /// <summary>
    /// Static, so the environment and its profile folder outlive any one form; EnsureEnv creates it
    /// once and every tab's WebView2 is initialised with it.
    /// </summary>
    static CoreWebView2Environment? _env;

    /// <summary>
    /// Shared palette: Bg is the form background, Hd the tab bar, Ink the main text and icons,
    /// Muted the chip close mark, Accent the active chip border and answer name, Line the URL box
    /// and skill button borders.
    /// </summary>
    static readonly Color Bg = Color.FromArgb(248, 250, 252);
    static readonly Color Hd = Color.FromArgb(239, 246, 255);
    static readonly Color Ink = Color.FromArgb(12, 74, 110);
    static readonly Color Muted = Color.FromArgb(100, 116, 139);
    static readonly Color Accent = Color.FromArgb(14, 165, 233);
    static readonly Color Line = Color.FromArgb(186, 230, 253);

    /// <summary>
    /// Returns the existing window unless there is none or it has been disposed, so every entry
    /// point shares one browser.
    /// </summary>
    public static BubbleBrowserForm GetOrCreate()
    {
        if (_live is null || _live.IsDisposed) _live = new BubbleBrowserForm();
        return _live;
    }

    /// <summary>
    /// Show comes first so the Load handler starts before any tab exists; if EnsureEnv returns at
    /// once Load adds a blank tab that OpenInNewOrActive then reuses, otherwise this call's tab is
    /// already there when Load resumes and no blank tab is added.
    /// </summary>
    public static void OpenUrl(IWin32Window owner, string url)
    {
        var f = GetOrCreate();
        f.Show();
        f.Activate();
        BubbleChrome.ForceTopMost(f);
        f.OpenInNewOrActive(url);
        // Only a Control owner can be measured for placement; for any other owner the window keeps
        // its current position, which is the screen centre on first show, and placement errors are
        // swallowed.
        try { if (owner is Control c) f.PlaceNear(c); } catch { }
    }

    /// <summary>
    /// Same show, raise and place sequence as OpenUrl, but the content is a local file or folder
    /// routed by OpenLocalPath.
    /// </summary>
    public static void OpenPath(IWin32Window owner, string path)
    {
        var f = GetOrCreate();
        f.Show();
        f.Activate();
        BubbleChrome.ForceTopMost(f);
        f.OpenLocalPath(path);
        try { if (owner is Control c) f.PlaceNear(c); } catch { }
    }

    /// <summary>
    /// Same sequence for in-memory image bytes, which OpenImageData first writes to the preview
    /// folder.
    /// </summary>
    public static void OpenImageBytes(IWin32Window owner, byte[] bytes, string name)
    {
        var f = GetOrCreate();
        f.Show();
        f.Activate();
        BubbleChrome.ForceTopMost(f);
        f.OpenImageData(bytes, name);
        try { if (owner is Control c) f.PlaceNear(c); } catch { }
    }

    // UI
    readonly Panel _tabBar = new();
    readonly Panel _tabStrip = new();
    /// <summary>
    /// Second top bar with back, forward, reload and the rounded address box.
    /// </summary>
    readonly Panel _navBar = new();
    readonly Panel _content = new();
    /// <summary>
    /// Bottom host that shows either the collapsed _askBar or the expanded _askPanel, never both;
    /// LayoutAsk switches them and resizes this panel.
    /// </summary>
    readonly Panel _askWrap = new();
    readonly Panel _askBar = new();
    readonly Panel _askPanel = new();
    /// <summary>
    /// Editable address, hidden except while BeginEditUrl has it swapped in for _urlHost.
    /// </summary>
    readonly TextBox _url = new();
    /// <summary>
    /// Read-only address display that SyncAddress fills with a host name or title; clicking it
    /// starts editing.
    /// </summary>
    readonly Label _urlHost = new();
    readonly Button _back = MakeIcon("←");
    readonly Button _fwd = MakeIcon("→");
    readonly Button _reload = MakeIcon("↻");
    readonly FlowLayoutPanel _tabsFlow = new();
    readonly RichTextBox _askLog = new();
    readonly TextBox _askInput = new();
    readonly Label _askPlaceholder = new();
    /// <summary>Where AppendAsk began the last entry's text (the answer UpdateLastAsk rewrites).</summary>
    int _askTextStart = -1;

    /// <summary>
    /// Tabs in opening order; when the current tab closes, CloseTab falls back to the last entry.
    /// </summary>
    readonly List<BrowserTab> _tabs = new();
    /// <summary>
    /// The tab whose page sits in _content; null before the first tab attaches and briefly while
    /// CloseTab picks a successor.
    /// </summary>
    BrowserTab? _cur;
    bool _askOpen;
    /// <summary>
    /// While true, SyncAddress leaves the address text alone so navigation events do not overwrite
    /// what the user is typing.
    /// </summary>
    bool _urlEditing;
    /// <summary>
    /// The window is borderless, so maximise is done by hand: _maxed tracks the state and _restore
    /// keeps the bounds to return to.
    /// </summary>
    bool _maxed;
    Rectangle _restore;
    /// <summary>
    /// Source for the running answer stream; SendAsk cancels it before starting a new one, so at
    /// most one answer streams at a time.
    /// </summary>
    CancellationTokenSource? _askCts;
    /// <summary>
    /// Conversation history for ShowRecent, as role and text pairs; SendAsk trims it to the newest
    /// 40 entries.
    /// </summary>
    readonly List<(string role, string text)> _recent = new();

    /// <summary>
    /// _assetDir holds the generated new-tab page and _previewDir holds generated previews and
    /// copies; InitWeb maps each to its own virtual host.
    /// </summary>
    readonly string _assetDir;
    readonly string _previewDir;

    /// <summary>
    /// Builds all three bars, lays out the docked panels and hooks window events; tabs appear only
    /// once Load has made sure the WebView2 environment exists.
    /// </summary>
    public BubbleBrowserForm()
    {
        Text = "泡泡浏览器";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 740);
        MinimumSize = new Size(640, 420);
        BackColor = Bg;
        DoubleBuffered = true;
        KeyPreview = true;

        // Everything the browser writes lives under one app-data folder, created here so later
        // file writes and host mappings find it.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra");
        _assetDir = Path.Combine(dataDir, "bubble-browser-assets");
        _previewDir = Path.Combine(dataDir, "bubble-preview");
        Directory.CreateDirectory(_assetDir);
        Directory.CreateDirectory(_previewDir);
        // Rewritten on every construction, so each new window serves the current markup of the
        // new-tab page.
        WriteNewTabAsset();

        BuildTabBar();
        BuildNavBar();
        BuildAsk();

        // 内容区填充在顶部两栏与底部问问之间
        _content.Dock = DockStyle.Fill;
        _content.BackColor = Color.White;
        // The Fill panel is added first so docking gives it only the space left after the
        // later-added bars; _tabBar, added last, docks above _navBar and _askWrap docks at the
        // bottom.
        Controls.Add(_content);
        Controls.Add(_askWrap);
        Controls.Add(_navBar);
        Controls.Add(_tabBar);

        // Waits for the shared environment and then adds a blank tab only if an Open* call has not
        // already added a tab during the wait.
        Load += async (_, _) =>
        {
            await EnsureEnv();
            if (_tabs.Count == 0) AddNewTab();
        };
        // Rounded corners and top-most are reapplied once the handle is visible, and Resize
        // reapplies the rounding because the rounded shape depends on the current size.
        Shown += (_, _) => { BubbleChrome.ApplyRound(this, 18); BubbleChrome.ForceTopMost(this); };
        Resize += (_, _) => { BubbleChrome.ApplyRound(this, 18); LayoutAsk(); LayoutNav(); };
        KeyDown += OnKeys;
        // Tabs are closed with force so CloseTab does not create a replacement blank tab; the list
        // is copied because CloseTab removes entries while it loops.
        FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_live, this)) _live = null;
            foreach (var t in _tabs.ToArray()) CloseTab(t, true);
        };
    }

    /// <summary>
    /// KeyPreview lets the form see these keys before the focused control; each handled shortcut
    /// suppresses the key press so the control underneath does not also act on it.
    /// </summary>
    void OnKeys(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.T) { e.SuppressKeyPress = true; AddNewTab(); return; }
        if (e.Control && e.KeyCode == Keys.W) { e.SuppressKeyPress = true; if (_cur is not null) CloseTab(_cur); return; }
        if (e.Control && e.KeyCode == Keys.L) { e.SuppressKeyPress = true; BeginEditUrl(); return; }
        if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; Reload(); return; }
        if (e.Alt && e.KeyCode == Keys.Left) { e.SuppressKeyPress = true; GoBack(); return; }
        if (e.Alt && e.KeyCode == Keys.Right) { e.SuppressKeyPress = true; GoFwd(); return; }
        // Escape is only taken when the ask panel is open; otherwise it reaches the focused
        // control, such as the address box that uses it to cancel editing.
        if (e.KeyCode == Keys.Escape && _askOpen) { e.SuppressKeyPress = true; SetAskOpen(false); }
    }

    // ---------- 顶栏标签 ----------
    void BuildTabBar()
    {
        // Empty parts of the tab bar and the chip strip start a window drag, because the
        // borderless window has no title bar.
        _tabBar.Dock = DockStyle.Top;
        _tabBar.Height = 42;
        _tabBar.BackColor = Hd;
        _tabBar.MouseDown += DragWin;

        _tabsFlow.Dock = DockStyle.Fill;
        _tabsFlow.WrapContents = false;
        _tabsFlow.AutoScroll = true;
        _tabsFlow.Padding = new Padding(8, 6, 8, 4);
        _tabsFlow.BackColor = Hd;
        _tabsFlow.MouseDown += DragWin;

        // Panel on the right of the tab bar for the new-tab, minimise, maximise and close buttons.
        var ctrl = new Panel { Dock = DockStyle.Right, Width = 118, BackColor = Hd };
        var addBtn = MakeIcon("+"); addBtn.Width = 28; addBtn.Height = 28;
        addBtn.Location = new Point(6, 7);
        addBtn.Click += (_, _) => AddNewTab();
        var min = MakeIcon("–"); min.Width = 28; min.Height = 28; min.Location = new Point(40, 7);
        min.Click += (_, _) => WindowState = FormWindowState.Minimized;
        var max = MakeIcon("□"); max.Width = 28; max.Height = 28; max.Location = new Point(70, 7);
        max.Click += (_, _) => ToggleMax();
        var close = MakeIcon("×"); close.Width = 28; close.Height = 28; close.Location = new Point(88, 7);
        close.BackColor = Color.FromArgb(226, 232, 240);
        close.Click += (_, _) => Close();
        // These later sizes and positions are the ones that take effect: a 150-pixel panel with
        // 28-pixel buttons at 8, 42, 76 and 110, leaving 6-pixel gaps and 12 pixels at the right
        // edge.
        ctrl.Width = 150;
        addBtn.Location = new Point(8, 7);
        min.Location = new Point(42, 7);
        max.Location = new Point(76, 7);
        close.Location = new Point(110, 7);
        ctrl.Controls.AddRange(new Control[] { addBtn, min, max, close });

        _tabBar.Controls.Add(_tabsFlow);
        _tabBar.Controls.Add(ctrl);
    }

    // ---------- 地址栏 ----------
    void BuildNavBar()
    {
        // Empty parts of the address bar also drag the window.
        _navBar.Dock = DockStyle.Top;
        _navBar.Height = 44;
        _navBar.BackColor = Color.FromArgb(224, 242, 254);
        _navBar.MouseDown += DragWin;

        _navBar.Padding = new Padding(8, 7, 8, 7);
        _back.Click += (_, _) => GoBack();
        _fwd.Click += (_, _) => GoFwd();
        _reload.Click += (_, _) => Reload();

        // Clicking the host label switches it to the editable box; MouseDown with more than one
        // click covers a double click as well.
        _urlHost.AutoSize = false;
        _urlHost.TextAlign = ContentAlignment.MiddleLeft;
        _urlHost.Font = new Font("Segoe UI", 9.5f);
        _urlHost.ForeColor = Color.FromArgb(15, 23, 42);
        _urlHost.BackColor = Color.White;
        _urlHost.Cursor = Cursors.IBeam;
        _urlHost.Click += (_, _) => BeginEditUrl();
        _urlHost.MouseDown += (_, e) => { if (e.Clicks > 1) BeginEditUrl(); };

        // The box paints its own rounded white background and border, with the radius clamped by
        // RoundRect to fit its 30-pixel height.
        var urlBox = new Panel { Height = 30, BackColor = Color.White };
        urlBox.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var gp = RoundRect(0, 0, urlBox.Width - 1, urlBox.Height - 1, 14);
            using var b = new SolidBrush(Color.White);
            using var p = new Pen(Line);
            e.Graphics.FillPath(b, gp);
            e.Graphics.DrawPath(p, gp);
        };
        _url.BorderStyle = BorderStyle.None;
        _url.Font = new Font("Segoe UI", 9.5f);
        _url.BackColor = Color.White;
        _url.ForeColor = Color.FromArgb(15, 23, 42);
        _url.Visible = false;
        _url.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; EndEditUrl(true); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndEditUrl(false); }
        };
        // Losing focus cancels an edit in progress; EndEditUrl clears _urlEditing before hiding
        // the box, so the focus loss that hiding causes does not run EndEditUrl a second time.
        _url.LostFocus += (_, _) => { if (_urlEditing) EndEditUrl(false); };

        urlBox.Controls.Add(_urlHost);
        urlBox.Controls.Add(_url);
        urlBox.Resize += (_, _) =>
        {
            // Both children span the box width less 12 pixels on each side, at least 40; the
            // 20-pixel text box sits 6 pixels down so its text lines up with the 28-pixel label.
            _urlHost.SetBounds(12, 1, Math.Max(40, urlBox.Width - 24), 28);
            _url.SetBounds(12, 6, Math.Max(40, urlBox.Width - 24), 20);
        };

        _navBar.Controls.Add(_back);
        _navBar.Controls.Add(_fwd);
        _navBar.Controls.Add(_reload);
        _navBar.Controls.Add(urlBox);
        // Tag keeps a reference to the URL box so LayoutNav can find it without another field.
        _navBar.Tag = urlBox;
        LayoutNav();
        _navBar.Resize += (_, _) => LayoutNav();
    }

    /// <summary>
    /// Fixed positions for the 30-pixel buttons at 10, 44 and 78, then the URL box from 116 across
    /// the width less 130, at least 120; in a 1100-pixel bar the box is 970 wide and ends at 1086.
    /// </summary>
    void LayoutNav()
    {
        var y = 7;
        _back.Location = new Point(10, y);
        _fwd.Location = new Point(44, y);
        _reload.Location = new Point(78, y);
        if (_navBar.Tag is Panel urlBox)
        {
            urlBox.Location = new Point(116, 7);
            urlBox.Width = Math.Max(120, _navBar.Width - 130);
            urlBox.Height = 30;
        }
    }

    // ---------- 问问泡泡（底部） ----------
    void BuildAsk()
    {
        // Collapsed height 72; LayoutAsk switches it to 340 when the panel opens.
        _askWrap.Dock = DockStyle.Bottom;
        _askWrap.Height = 72;
        _askWrap.BackColor = Color.Transparent;
        _askWrap.Padding = new Padding(16, 0, 16, 12);

        _askBar.Height = 48;
        _askBar.BackColor = Color.FromArgb(247, 250, 252);
        _askBar.Cursor = Cursors.IBeam;
        // The bar paints itself as a pill; a radius of 24 on a 48-pixel bar is clamped by
        // RoundRect to 23.
        _askBar.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var gp = RoundRect(0, 0, _askBar.Width - 1, _askBar.Height - 1, 24);
            using var b = new SolidBrush(Color.FromArgb(247, 250, 252));
            using var p = new Pen(Color.FromArgb(203, 213, 225));
            e.Graphics.FillPath(b, gp);
            e.Graphics.DrawPath(p, gp);
        };
        var plus = MakeIcon("+"); plus.Width = 32; plus.Height = 32;
        plus.BackColor = Color.FromArgb(241, 245, 249);
        plus.Click += (_, _) => AttachToAsk();

        _askPlaceholder.Text = "问问泡泡";
        _askPlaceholder.Font = new Font("Segoe UI", 11f);
        _askPlaceholder.ForeColor = Color.FromArgb(148, 163, 184);
        _askPlaceholder.BackColor = Color.Transparent;
        _askPlaceholder.AutoSize = false;
        _askPlaceholder.TextAlign = ContentAlignment.MiddleLeft;
        _askPlaceholder.Click += (_, _) => SetAskOpen(true);
        _askBar.Click += (_, _) => SetAskOpen(true);

        var mic = MakeIcon("🎤"); mic.Width = 32; mic.Height = 32;
        // The mic button opens the panel and shows a message; it does not record anything.
        mic.Click += (_, _) => { SetAskOpen(true); Toast("可以先打字，按住说话稍后再接。"); };

        _askBar.Controls.Add(plus);
        _askBar.Controls.Add(_askPlaceholder);
        _askBar.Controls.Add(mic);
        _askBar.Resize += (_, _) =>
        {
            plus.Location = new Point(10, 8);
            mic.Location = new Point(Math.Max(80, _askBar.Width - 44), 8);
            _askPlaceholder.SetBounds(48, 0, Math.Max(40, _askBar.Width - 100), 48);
        };

        _askPanel.Visible = false;
        _askPanel.BackColor = Color.FromArgb(248, 250, 252);
        _askPanel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var gp = RoundRect(0, 0, _askPanel.Width - 1, _askPanel.Height - 1, 18);
            using var b = new SolidBrush(Color.FromArgb(248, 250, 252));
            using var p = new Pen(Color.FromArgb(203, 213, 225));
            e.Graphics.FillPath(b, gp);
            e.Graphics.DrawPath(p, gp);
        };

        var recent = new LinkLabel { Text = "最近消息", AutoSize = true, LinkColor = Ink,
            Location = new Point(18, 10), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        recent.LinkClicked += (_, _) => ShowRecent();

        _askLog.BorderStyle = BorderStyle.None;
        _askLog.ReadOnly = true;
        _askLog.BackColor = Color.FromArgb(248, 250, 252);
        _askLog.ForeColor = Color.FromArgb(15, 23, 42);
        _askLog.Font = new Font("Segoe UI", 10f);
        _askLog.DetectUrls = true;
        // Links detected in the conversation open in the browser through the same rule as typed
        // addresses.
        _askLog.LinkClicked += (_, e) => OpenInNewOrActive(e.LinkText ?? "");

        _askInput.BorderStyle = BorderStyle.None;
        _askInput.Font = new Font("Segoe UI", 10.5f);
        _askInput.PlaceholderText = "发消息或按住空格说话...";
        _askInput.BackColor = Color.White;
        _askInput.Multiline = true;
        _askInput.KeyDown += (_, e) =>
        {
            // Enter sends the text without waiting on the send; Shift+Enter falls through and adds
            // a line break, since the box is multiline.
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; _ = SendAsk(_askInput.Text); }
        };

        var skills = new FlowLayoutPanel { Height = 36, BackColor = Color.Transparent, WrapContents = false };
        // Skill buttons are dispatched by their label text in OnSkill, so renaming a label also
        // means changing the matching check there.
        string[] skillNames = { "+", "对话", "本页", "操作", "更多" };
        foreach (var name in skillNames)
        {
            var b = new Button { Text = name, AutoSize = true, Height = 28, FlatStyle = FlatStyle.Flat,
                BackColor = Color.White, ForeColor = Ink, Font = new Font("Segoe UI", 9f),
                Cursor = Cursors.Hand, Margin = new Padding(0, 2, 8, 0), Padding = new Padding(8, 0, 8, 0) };
            b.FlatAppearance.BorderColor = Line;
            b.Click += (_, _) => OnSkill(name);
            skills.Controls.Add(b);
        }

        // The label has no handler and only shows a mode name.
        var fast = new Label { Text = "快速", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.White, BackColor = Accent, Padding = new Padding(10, 5, 10, 5), Cursor = Cursors.Default };

        _askPanel.Controls.Add(recent);
        _askPanel.Controls.Add(_askLog);
        _askPanel.Controls.Add(_askInput);
        _askPanel.Controls.Add(skills);
        _askPanel.Controls.Add(fast);
        // Layout is measured from the bottom: for a 320-pixel panel the input spans 234 to 274,
        // the skill row 280 to 316, and the log fills from 34 down to 224.
        _askPanel.Resize += (_, _) =>
        {
            recent.Location = new Point(18, 10);
            fast.Location = new Point(Math.Max(80, _askPanel.Width - 70), _askPanel.Height - 36);
            skills.SetBounds(14, _askPanel.Height - 40, Math.Max(80, _askPanel.Width - 90), 36);
            _askInput.SetBounds(16, _askPanel.Height - 86, Math.Max(80, _askPanel.Width - 32), 40);
            _askLog.SetBounds(12, 34, Math.Max(80, _askPanel.Width - 24), Math.Max(40, _askPanel.Height - 130));
        };

        _askWrap.Controls.Add(_askBar);
        _askWrap.Controls.Add(_askPanel);
        LayoutAsk();
        _askWrap.Resize += (_, _) => LayoutAsk();
    }

    /// <summary>
    /// Width is the wrap width less its 16-pixel side padding, at least 200; changing the wrap
    /// height raises its Resize and calls this again, and that nested call finds the height already
    /// set and ends there.
    /// </summary>
    void LayoutAsk()
    {
        var w = Math.Max(200, _askWrap.Width - 32);
        if (_askOpen)
        {
            _askWrap.Height = 340;
            _askBar.Visible = false;
            _askPanel.Visible = true;
            _askPanel.SetBounds(16, 8, w, _askWrap.Height - 20);
        }
        else
        {
            _askWrap.Height = 72;
            _askBar.Visible = true;
            _askPanel.Visible = false;
            _askBar.SetBounds(16, 12, w, 48);
        }
    }

    /// <summary>
    /// Opening the panel moves focus to the input so typing can start at once.
    /// </summary>
    void SetAskOpen(bool open)
    {
        _askOpen = open;
        LayoutAsk();
        if (open) _askInput.Focus();
    }

    /// <summary>
    /// Two skills send fixed prompts about the current page, the plus skill attaches a file and the
    /// one for more skills only shows a message; the remaining label opens the panel and focuses
    /// the input.
    /// </summary>
    void OnSkill(string name)
    {
        if (name == "+") { AttachToAsk(); return; }
        if (name == "本页") { SendAsk("请阅读并概括当前页的要点，指出关键信息。"); return; }
        if (name == "操作") { SendAsk("请根据当前页帮我浏览：先说说你看到了什么，若有明显的下一步就直接操作。"); return; }
        if (name == "更多") { Toast("更多技能可在主窗口使用。这里可以问当前页，或让泡泡直接操作浏览。"); return; }
        SetAskOpen(true);
        _askInput.Focus();
    }

    /// <summary>
    /// The chosen file opens as a new tab and becomes current, so the prefilled prompt, once the
    /// user sends it, is answered with that tab's context.
    /// </summary>
    void AttachToAsk()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "选择要一起问的文件",
            Filter = "可预览文件|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.pdf;*.docx;*.xlsx;*.pptx;*.txt;*.md|所有文件|*.*"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        OpenLocalPath(dlg.FileName);
        SetAskOpen(true);
        _askInput.Text = "请看看我刚打开的这个文件，并告诉我要点。";
        _askInput.Focus();
    }

    /// <summary>
    /// Shows the newest eight entries with speaker prefixes; an empty history gets a short notice
    /// instead.
    /// </summary>
    void ShowRecent()
    {
        if (_recent.Count == 0) { Toast("还没有消息。"); return; }
        var text = string.Join("\n\n", _recent.TakeLast(8).Select(x => (x.role == "user" ? "我：" : "泡泡：") + x.text));
        try { MessageBox.Show(this, text, "最近消息", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
    }

    // ---------- 打开内容 ----------
    public void OpenInNewOrActive(string raw)
    {
        // Plain text becomes a search or https address, while local-looking paths pass through
        // unchanged.
        var url = NormalizeAddress(raw);
        // Only a blank new tab is reused; from any other current tab, web tabs included, the
        // address opens in a fresh tab.
        var useNew = _cur is null || _cur.Kind is not ("web" or "new");
        if (useNew) AddWebTab(url);
        else if (_cur!.Kind == "new") _ = NavigateTab(_cur, url);
        else AddWebTab(url);
    }

    public void OpenLocalPath(string path)
    {
        // Surrounding quotes are removed so pasted paths work; empty or missing paths open
        // nothing.
        path = (path ?? "").Trim().Trim('"');
        if (path.Length == 0) return;
        // Folders are tested first; existing files are split into images and everything else,
        // which AddOfficeTab previews.
        if (Directory.Exists(path)) { AddFolderTab(path); return; }
        if (!File.Exists(path)) return;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (BubbleOpen.IsImageExt(ext)) { AddImageTab(path, null); return; }
        AddOfficeTab(path);
    }

    public void OpenImageData(byte[] bytes, string name)
    {
        try
        {
            // The name is reduced to a bare file name with invalid characters replaced: "<ab>.jpg"
            // becomes "_ab_.jpg", a name without extension gets ".png", and a blank name becomes
            // "image.png".
            var safe = string.IsNullOrWhiteSpace(name) ? "image.png" : Path.GetFileName(name.Trim());
            foreach (var ch in Path.GetInvalidFileNameChars()) safe = safe.Replace(ch, '_');
            if (string.IsNullOrEmpty(Path.GetExtension(safe))) safe += ".png";
            // A hex tick prefix keeps repeated names from overwriting one another, and writing
            // into the preview folder lets ToAssetUrl map the file without copying it.
            var path = Path.Combine(_previewDir, DateTime.UtcNow.Ticks.ToString("x") + "_" + safe);
            File.WriteAllBytes(path, bytes);
            AddImageTab(path, safe);
        }
        catch (Exception ex) { Toast("打开图片失败：" + ex.Message); }
    }

    // ---------- 标签 ----------
    void AddNewTab()
    {
        // Every web-based tab follows this shape: build the tab, put a fresh WebView2 in its page,
        // start InitWeb without awaiting, then attach and show the tab while the view initialises.
        var tab = new BrowserTab { Kind = "new", Title = "新标签页", Address = "" };
        var web = NewWeb();
        tab.Web = web;
        tab.Page.Controls.Add(web);
        // showNewTab makes InitWeb load the app's new-tab page once the core is ready.
        _ = InitWeb(tab, showNewTab: true);
        AttachTab(tab);
    }

    void AddWebTab(string url)
    {
        // Title starts as the host name and is replaced by the document title once the page
        // reports one.
        var tab = new BrowserTab { Kind = "web", Title = HostOf(url) ?? "页面", Address = url };
        var web = NewWeb();
        tab.Web = web;
        tab.Page.Controls.Add(web);
        _ = InitWeb(tab, showNewTab: false, firstUrl: url);
        AttachTab(tab);
    }

    void AddImageTab(string path, string? title)
    {
        // title is the name given for pasted image data; files from disk use their own file name.
        var tab = new BrowserTab { Kind = "image", Title = title ?? Path.GetFileName(path), Address = path, LocalPath = path };
        var web = NewWeb();
        tab.Web = web;
        tab.Page.Controls.Add(web);
        _ = InitWeb(tab, showNewTab: false, firstUrl: ToAssetUrl(path));
        AttachTab(tab);
    }

    void AddOfficeTab(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var tab = new BrowserTab { Kind = "office", Title = Path.GetFileName(path), Address = path, LocalPath = path };
        var web = NewWeb();
        tab.Web = web;
        tab.Page.Controls.Add(web);
        string url;
        // PDF, HTML and SVG are served as they are; every other type is rendered into an HTML file
        // named after the tab id in the preview folder.
        if (ext == ".pdf" || ext == ".html" || ext == ".htm" || ext == ".svg")
            url = ToAssetUrl(path);
        else if (OfficePreview.IsOffice(ext) || OfficePreview.IsText(ext))
        {
            var html = OfficePreview.HtmlFor(path);
            var dest = Path.Combine(_previewDir, tab.Id + ".html");
            File.WriteAllText(dest, html, Encoding.UTF8);
            url = ToAssetUrl(dest);
        }
        else
        {
            var dest = Path.Combine(_previewDir, tab.Id + ".html");
            File.WriteAllText(dest, OfficePreview.HtmlFor(path), Encoding.UTF8);
            url = ToAssetUrl(dest);
        }
        _ = InitWeb(tab, showNewTab: false, firstUrl: url);
        AttachTab(tab);
    }

    void AddFolderTab(string path)
    {
        // Folder tabs share the office kind, so the address label shows their title; trailing
        // separators are trimmed first so "D:\proj\" gives the name "proj".
        var tab = new BrowserTab { Kind = "office", Title = Path.GetFileName(path.TrimEnd('\\', '/')) + " 文件夹", Address = path, LocalPath = path };
        var web = NewWeb();
        tab.Web = web;
        tab.Page.Controls.Add(web);
        // The listing page is generated once when the tab opens; Reload does not rebuild it
        // because a folder fails the File.Exists test there.
        var dest = Path.Combine(_previewDir, tab.Id + "-folder.html");
        File.WriteAllText(dest, FolderHtml(path), Encoding.UTF8);
        _ = InitWeb(tab, showNewTab: false, firstUrl: ToAssetUrl(dest));
        AttachTab(tab);
    }

    /// <summary>
    /// Terminal tabs have no WebView2: a read-only output box fills the page above a one-line
    /// input.
    /// </summary>
    void AddTermTab()
    {
        var tab = new BrowserTab { Kind = "term", Title = "终端", Address = "terminal" };
        var host = tab.Page;
        host.BackColor = Color.FromArgb(12, 18, 28);
        var output = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(12, 18, 28),
            ForeColor = Color.FromArgb(186, 230, 253),
            Font = new Font("Consolas", 10.5f),
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical
        };
        var input = new TextBox
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            BackColor = Color.FromArgb(15, 23, 42),
            ForeColor = Color.White,
            Font = new Font("Consolas", 10.5f),
            BorderStyle = BorderStyle.FixedSingle
        };
        tab.TermOut = output;
        tab.TermIn = input;
        host.Controls.Add(output);
        host.Controls.Add(input);
        // Enter sends the line to the shell and clears the input.
        input.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            SendTerm(tab, input.Text);
            input.Clear();
        };
        // The shell starts before the tab attaches, so its first output lines already have a box
        // to land in.
        StartTerm(tab);
        AttachTab(tab);
        input.Focus();
    }

    void StartTerm(BrowserTab tab)
    {
        try
        {
            // All three streams are redirected and decoded as UTF-8, and no console window
            // appears; the shell starts in the user's profile folder without logo or profile.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass",
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Asks Python started from this shell to write UTF-8, matching the decoding set above.
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            var p = Process.Start(psi);
            tab.Term = p;
            // Storing the process first lets SendTerm report that the terminal has ended when the
            // start returned nothing.
            if (p is null) { AppendTerm(tab, "无法启动本机终端。\n"); return; }
            AppendTerm(tab, "泡泡终端 · Windows PowerShell\n");
            // One background reader per stream; each line is marshalled to the UI thread, and
            // reading stops at end of stream or process exit, so output without a line break shows
            // only when one arrives.
            void pump(StreamReader r) => _ = Task.Run(() =>
            {
                try
                {
                    while (p is not null && !p.HasExited)
                    {
                        var line = r.ReadLine();
                        if (line is null) break;
                        BeginInvoke(() => AppendTerm(tab, line + "\n"));
                    }
                }
                catch { }
            });
            // Output and errors land in the same box, in whatever order their lines arrive.
            pump(p.StandardOutput);
            pump(p.StandardError);
        }
        catch (Exception ex)
        {
            AppendTerm(tab, "终端启动失败：" + ex.Message + "\n可在资源管理器中打开系统终端。\n");
        }
    }

    /// <summary>
    /// Returns quietly once the box is disposed, which matters because reader callbacks can arrive
    /// after the tab closes; moving the caret to the end keeps the newest output in view.
    /// </summary>
    static void AppendTerm(BrowserTab tab, string s)
    {
        if (tab.TermOut is null || tab.TermOut.IsDisposed) return;
        tab.TermOut.AppendText(s);
        tab.TermOut.SelectionStart = tab.TermOut.TextLength;
        tab.TermOut.ScrollToCaret();
    }

    /// <summary>
    /// Each command is echoed with a "&gt; " prefix and flushed so the shell receives it
    /// immediately rather than when a buffer fills.
    /// </summary>
    static void SendTerm(BrowserTab tab, string cmd)
    {
        cmd = (cmd ?? "").TrimEnd();
        if (tab.Term is null || tab.Term.HasExited) { AppendTerm(tab, "终端已结束。\n"); return; }
        try
        {
            AppendTerm(tab, "> " + cmd + "\n");
            tab.Term.StandardInput.WriteLine(cmd);
            tab.Term.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            AppendTerm(tab, ex.Message + "\n");
        }
    }

    WebView2 NewWeb()
    {
        // The white default background avoids a dark flash before the first page paints.
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        return web;
    }

    /// <summary>
    /// Creates the environment on first use with its own profile folder; a null browser folder
    /// means the installed WebView2 runtime is used.
    /// </summary>
    async Task EnsureEnv()
    {
        if (_env is not null) return;
        var userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra", "bubble-browser-wv2");
        Directory.CreateDirectory(userDataDir);
        _env = await CoreWebView2Environment.CreateAsync(null, userDataDir);
    }

    /// <summary>
    /// Order matters: the core must exist before settings, host mappings and handlers can be set,
    /// and Ready is set before the first navigation so NavigateTab's wait can end.
    /// </summary>
    async Task InitWeb(BrowserTab tab, bool showNewTab, string? firstUrl = null)
    {
        var web = tab.Web;
        if (web is null) return;
        try
        {
            await EnsureEnv();
            await web.EnsureCoreWebView2Async(_env);
            var cwv = web.CoreWebView2!;
            cwv.Settings.AreDefaultContextMenusEnabled = true;
            cwv.Settings.IsStatusBarEnabled = false;
            try
            {
                // The generated pages load over these http host names rather than file URLs, which
                // is also what IsAppAssetOrigin checks when messages arrive.
                cwv.SetVirtualHostNameToFolderMapping("popo-browser.appassets", _assetDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                cwv.SetVirtualHostNameToFolderMapping("popo-preview.appassets", _previewDir,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
            catch { }

            // Titles longer than 16 characters are cut to 16 plus an ellipsis, and the new-tab
            // page's own title and the window name are ignored so the tab keeps a better label.
            cwv.DocumentTitleChanged += (_, _) =>
            {
                try
                {
                    if (tab.Kind is "web" or "new")
                    {
                        var t = cwv.DocumentTitle;
                        if (!string.IsNullOrWhiteSpace(t) && t != "新标签页" && t != "泡泡浏览器")
                            tab.Title = t.Length > 16 ? t[..16] + "…" : t;
                        RefreshTabTitles();
                    }
                }
                catch { }
            };
            // Addresses of the app's own pages are never shown; a blank tab becomes a web tab once
            // it reaches a real address, and the address bar updates only when this tab is
            // current.
            cwv.SourceChanged += (_, _) =>
            {
                try
                {
                    var src = cwv.Source ?? "";
                    if (!IsAppAsset(src))
                    {
                        tab.Address = src;
                        if (tab.Kind == "new" && !string.IsNullOrEmpty(src)) tab.Kind = "web";
                    }
                    else if (tab.Kind == "new")
                    {
                        tab.Address = "";
                    }
                    if (ReferenceEquals(_cur, tab)) SyncAddress();
                }
                catch { }
            };
            // Popups are cancelled and opened as new tabs instead, deferred through BeginInvoke so
            // the tab is built outside the event.
            cwv.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                var u = e.Uri;
                if (!string.IsNullOrWhiteSpace(u)) BeginInvoke(() => AddWebTab(u));
            };
            // Runs after every navigation of a web tab, because each new document starts without
            // the flag InjectAgent sets.
            cwv.NavigationCompleted += async (_, _) =>
            {
                try { if (tab.Kind == "web") await InjectAgent(web); } catch { }
            };
            // Messages from any origin other than the two app hosts are dropped, so only the
            // generated pages can drive the actions below.
            cwv.WebMessageReceived += (_, e) =>
            {
                try
                {
                    if (!IsAppAssetOrigin(e.Source)) return;
                    HandleWebMsg(tab, e.TryGetWebMessageAsString() ?? e.WebMessageAsJson);
                }
                catch { }
            };

            tab.Ready = true;
            if (showNewTab)
                cwv.Navigate("http://popo-browser.appassets/newtab.html");
            else if (!string.IsNullOrWhiteSpace(firstUrl))
                cwv.Navigate(firstUrl);
        }
        catch (Exception ex)
        {
            Toast("页面组件启动失败：" + ex.Message);
        }
    }

    /// <summary>
    /// The message is parsed where it arrives and the action runs later on the UI thread; unknown
    /// actions do nothing, and "url" carries either typed search text or a file path.
    /// </summary>
    void HandleWebMsg(BrowserTab tab, string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var m = doc.RootElement;
            var action = m.TryGetProperty("action", out var a) ? a.GetString() : "";
            var url = m.TryGetProperty("url", out var u) ? u.GetString() : "";
            BeginInvoke(() =>
            {
                switch (action)
                {
                    // Navigation happens in the tab that sent the message, so a search from the
                    // new-tab page loads in that same tab.
                    case "go": NavigateTab(tab, NormalizeAddress(url ?? "")); break;
                    case "openFolder": PickFolder(); break;
                    case "openFile": PickFile(); break;
                    case "newFile": CreateFile(); break;
                    case "openCloud": OpenCloud(); break;
                    case "openTerminal": AddTermTab(); break;
                    case "ask": SetAskOpen(true); break;
                    case "openPath": if (!string.IsNullOrWhiteSpace(url)) OpenLocalPath(url); break;
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// The chip's Tag points back to its tab, which RefreshTabTitles and CloseTab use to find it;
    /// the new tab becomes current at once.
    /// </summary>
    void AttachTab(BrowserTab tab)
    {
        _tabs.Add(tab);
        var chip = MakeTabChip(tab);
        chip.Tag = tab;
        _tabsFlow.Controls.Add(chip);
        SwitchTo(tab);
    }

    /// <summary>
    /// A 148-pixel chip with a 112-pixel title and a close mark at x 122; clicking the chip or its
    /// title switches to the tab.
    /// </summary>
    Control MakeTabChip(BrowserTab tab)
    {
        var chip = new Panel
        {
            Width = 148, Height = 28, Margin = new Padding(0, 0, 6, 0),
            BackColor = Color.White, Cursor = Cursors.Hand
        };
        var title = new Label
        {
            Text = tab.Title, AutoSize = false, Location = new Point(8, 4), Size = new Size(112, 20),
            Font = new Font("Segoe UI", 8.5f), ForeColor = Ink, BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft
        };
        var close = new Label
        {
            Text = "×", AutoSize = false, Location = new Point(122, 2), Size = new Size(22, 22),
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Muted, Cursor = Cursors.Hand, BackColor = Color.Transparent
        };
        title.Click += (_, _) => SwitchTo(tab);
        chip.Click += (_, _) => SwitchTo(tab);
        close.Click += (_, _) => CloseTab(tab);
        // Highlight is decided at paint time from _cur, so the chips only need repainting, not
        // rebuilding, when the current tab changes.
        chip.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var on = ReferenceEquals(_cur, tab);
            using var gp = RoundRect(0, 0, chip.Width - 1, chip.Height - 1, 10);
            using var b = new SolidBrush(on ? Color.White : Color.FromArgb(219, 234, 254));
            using var p = new Pen(on ? Accent : Color.FromArgb(186, 230, 253));
            e.Graphics.FillPath(b, gp);
            e.Graphics.DrawPath(p, gp);
        };
        chip.Controls.Add(title);
        chip.Controls.Add(close);
        return chip;
    }

    /// <summary>
    /// The title label is found as any label whose text is not the close mark; each chip is
    /// invalidated so its highlight follows _cur.
    /// </summary>
    void RefreshTabTitles()
    {
        foreach (Control c in _tabsFlow.Controls)
        {
            if (c.Tag is BrowserTab t)
            {
                foreach (Control child in c.Controls)
                    if (child is Label l && l.Text != "×") l.Text = t.Title;
                c.Invalidate();
            }
        }
    }

    /// <summary>
    /// _content only ever holds the current page; clearing it detaches the other pages without
    /// disposing them, so background tabs keep their loaded pages and running shells.
    /// </summary>
    void SwitchTo(BrowserTab tab)
    {
        _cur = tab;
        _content.Controls.Clear();
        _content.Controls.Add(tab.Page);
        tab.Page.Dock = DockStyle.Fill;
        RefreshTabTitles();
        SyncAddress();
        try
        {
            // Focus goes to the page's web view or, for terminal tabs, the command input, so keys
            // reach the visible tab.
            if (tab.Web is not null) tab.Web.Focus();
            else if (tab.TermIn is not null) tab.TermIn.Focus();
        }
        catch { }
    }

    /// <summary>
    /// The shell's whole process tree is killed and every control disposed before the tab leaves
    /// the list; each step swallows its own errors so later steps still run.
    /// </summary>
    void CloseTab(BrowserTab tab, bool force = false)
    {
        try { tab.Term?.Kill(true); } catch { }
        try { tab.Term?.Dispose(); } catch { }
        try { tab.Web?.Dispose(); } catch { }
        try { tab.Page.Dispose(); } catch { }
        _tabs.Remove(tab);
        Control? chip = null;
        foreach (Control c in _tabsFlow.Controls) if (c.Tag == tab) { chip = c; break; }
        if (chip is not null) { _tabsFlow.Controls.Remove(chip); chip.Dispose(); }

        // Closing the current tab shows the last tab in the list; closing the only tab opens a new
        // blank one unless force is set, as on window close.
        if (ReferenceEquals(_cur, tab))
        {
            _cur = null;
            if (_tabs.Count > 0) SwitchTo(_tabs[^1]);
            else if (!force) AddNewTab();
        }
    }

    /// <summary>
    /// Local-looking input opens as its own tab rather than navigating this one; otherwise the tab
    /// turns into a web tab with its address and title updated before the page loads.
    /// </summary>
    async Task NavigateTab(BrowserTab tab, string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (LooksLikeLocal(url)) { OpenLocalPath(url); return; }
        tab.Kind = "web";
        tab.Address = url;
        tab.LocalPath = null;
        tab.Title = HostOf(url) ?? "页面";
        RefreshTabTitles();
        SyncAddress();
        // Waits up to 60 steps of 50 ms, three seconds, for InitWeb; if the core still is not
        // there, the null checks make the navigate call do nothing.
        for (var i = 0; i < 60 && !tab.Ready; i++) await Task.Delay(50);
        try { tab.Web?.CoreWebView2?.Navigate(url); } catch { }
    }

    /// <summary>
    /// Back and forward act only when the current view reports a history entry to move to.
    /// </summary>
    void GoBack()
    {
        try { if (_cur?.Web?.CoreWebView2?.CanGoBack == true) _cur.Web.CoreWebView2.GoBack(); } catch { }
    }

    void GoFwd()
    {
        try { if (_cur?.Web?.CoreWebView2?.CanGoForward == true) _cur.Web.CoreWebView2.GoForward(); } catch { }
    }

    /// <summary>
    /// A blank tab reloads the new-tab page, and a web tab reloads its page.
    /// </summary>
    void Reload()
    {
        try
        {
            if (_cur?.Kind == "new") _cur.Web?.CoreWebView2?.Navigate("http://popo-browser.appassets/newtab.html");
            else if (!string.IsNullOrEmpty(_cur?.LocalPath) && File.Exists(_cur.LocalPath))
            {
                // The file opens again in a new tab, which takes the place of this one.
                var old = _cur;
                OpenLocalPath(_cur.LocalPath);
                CloseTab(old);
            }
            else _cur?.Web?.CoreWebView2?.Reload();
        }
        catch { }
    }

    /// <summary>
    /// The box starts with the full address, all selected, so typing replaces it.
    /// </summary>
    void BeginEditUrl()
    {
        _urlEditing = true;
        _url.Text = _cur?.Address ?? "";
        _url.Visible = true;
        _urlHost.Visible = false;
        _url.Focus();
        _url.SelectAll();
    }

    /// <summary>
    /// Enter navigates: from a terminal tab or with no tab a new web tab opens, otherwise the
    /// current tab navigates; cancelling restores the normal address display.
    /// </summary>
    void EndEditUrl(bool navigate)
    {
        var input = _url.Text;
        _urlEditing = false;
        _url.Visible = false;
        _urlHost.Visible = true;
        if (navigate)
        {
            var url = NormalizeAddress(input);
            if (_cur is null || _cur.Kind == "term") AddWebTab(url);
            else _ = NavigateTab(_cur, url);
        }
        else SyncAddress();
    }

    void SyncAddress()
    {
        if (_urlEditing) return;
        var a = _cur?.Address ?? "";
        if (_cur?.Kind == "new" || string.IsNullOrEmpty(a) || IsAppAsset(a))
            _urlHost.Text = "";
        else if (_cur?.Kind == "image" || _cur?.Kind == "office")
            _urlHost.Text = _cur.Title;
        else if (_cur?.Kind == "term")
            _urlHost.Text = "终端";
        else _urlHost.Text = HostOf(a) ?? a;
        // The hidden edit box always holds the full address, ready for the next edit.
        _url.Text = a;
    }

    // ---------- 问问泡泡（对话 + 浏览操作） ----------
    async Task SendAsk(string text)
    {
        // Blank input is ignored; otherwise the panel opens and both the question and an empty
        // answer entry are added, so streamed text has a place to go.
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        SetAskOpen(true);
        _askInput.Clear();
        _recent.Add(("user", text));
        AppendAsk("我", text);
        AppendAsk("泡泡", "");
        // Cancelling the previous token stops an older stream that is still running before the new
        // one starts.
        _askCts?.Cancel();
        _askCts = new CancellationTokenSource();
        var ct = _askCts.Token;

        // Context is read from whatever tab is current now, before streaming starts.
        var pageCtx = await CaptureContext();

        var acc = new StringBuilder();
        try
        {
            // Each piece grows the full answer, and the whole text so far is copied into a
            // snapshot because the UI update runs later while the builder keeps changing.
            await FastChatClient.StreamAsync(text, pageCtx, piece =>
            {
                if (string.IsNullOrEmpty(piece)) return;
                acc.Append(piece);
                var snap = acc.ToString();
                try { BeginInvoke(() => UpdateLastAsk(snap)); } catch { }
            }, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // An error with no text received becomes the whole answer; after partial text it is
            // added on a new line; a cancellation keeps what arrived.
            acc.Append(acc.Length == 0 ? "没问到：" + ex.Message : "\n" + ex.Message);
            try { BeginInvoke(() => UpdateLastAsk(acc.ToString())); } catch { }
        }
        var final = acc.ToString();
        _recent.Add(("ai", final));
        // Keeps the newest 40 entries: with 42, the oldest two are removed.
        if (_recent.Count > 40) _recent.RemoveRange(0, _recent.Count - 40);

        // 让 AI 自己操作浏览器
        var actions = ParseBrowseActions(final);
        if (actions.Count > 0)
        {
            var report = await RunBrowseActions(actions);
            if (!string.IsNullOrWhiteSpace(report))
            {
                AppendAsk("泡泡", "已操作：\n" + report);
                _recent.Add(("ai", "已操作：\n" + report));
            }
        }
    }

    /// <summary>
    /// Adds a blank line between entries, a bold coloured speaker line, then the body, whose start
    /// is recorded so UpdateLastAsk can replace exactly that body.
    /// </summary>
    void AppendAsk(string who, string text)
    {
        if (_askLog.IsDisposed) return;
        if (_askLog.TextLength > 0) _askLog.AppendText("\n\n");
        _askLog.SelectionFont = new Font(_askLog.Font, FontStyle.Bold);
        _askLog.SelectionColor = who == "我" ? Ink : Accent;
        _askLog.AppendText(who + "\n");
        _askLog.SelectionFont = _askLog.Font;
        _askLog.SelectionColor = Color.FromArgb(15, 23, 42);
        _askTextStart = _askLog.TextLength;
        _askLog.AppendText(text);
        _askLog.ScrollToCaret();
    }

    /// <summary>
    /// Replaces everything from the last recorded body start to the end with the full text, so each
    /// streamed update rewrites the answer rather than appending to it.
    /// </summary>
    void UpdateLastAsk(string text)
    {
        if (_askLog.IsDisposed) return;
        if (_askTextStart < 0) { AppendAsk("泡泡", text); return; }
        _askLog.Select(_askTextStart, _askLog.TextLength - _askTextStart);
        _askLog.SelectedText = text;
        _askLog.SelectionStart = _askLog.TextLength;
        _askLog.ScrollToCaret();
    }

    /// <summary>
    /// Builds a plain-text description of the current tab: kind, title, address and local path,
    /// then the last 6000 characters of terminal output, or the page's text read through a script.
    /// </summary>
    async Task<string> CaptureContext()
    {
        var sb = new StringBuilder();
        var tab = _cur;
        if (tab is null) return "当前没有打开的标签。";
        sb.Append("标签类型：").Append(tab.Kind).Append('\n');
        sb.Append("标题：").Append(tab.Title).Append('\n');
        if (!string.IsNullOrEmpty(tab.Address)) sb.Append("地址：").Append(tab.Address).Append('\n');
        if (!string.IsNullOrEmpty(tab.LocalPath)) sb.Append("本地文件：").Append(tab.LocalPath).Append('\n');
        if (tab.Kind == "term" && tab.TermOut is not null)
        {
            var outp = tab.TermOut.Text;
            if (outp.Length > 6000) outp = outp[^6000..];
            sb.Append("终端输出：\n").Append(outp);
            return sb.ToString();
        }
        if (tab.Web?.CoreWebView2 is not null)
        {
            try
            {
                // The script returns a JSON string with the title, the URL, the first 16000
                // characters of body text and the first 1500 of the selection, or an error field
                // if reading fails.
                const string js = "(function(){try{var t=(document.body&&document.body.innerText)||'';\n" +
                                  "var sel=String((window.getSelection&&window.getSelection())||'');\n" +
                                  "return JSON.stringify({title:document.title||'',url:location.href||'',text:t.slice(0,16000),selection:sel.slice(0,1500)});\n" +
                                  "}catch(e){return JSON.stringify({error:String(e)});}})()";
                var raw = await tab.Web.CoreWebView2.ExecuteScriptAsync(js);
                // ExecuteScriptAsync hands back the script's result encoded as JSON, so the
                // returned string arrives quoted and is unwrapped once here.
                var json = UnquoteJs(raw);
                sb.Append("页面内容：").Append(json).Append('\n');
            }
            catch (Exception ex) { sb.Append("页面读取失败：").Append(ex.Message).Append('\n'); }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A quoted JSON string such as "\"{\\\"a\\\":1}\"" becomes {"a":1}; anything that is not a
    /// quoted string, or fails to parse, comes back trimmed but otherwise unchanged.
    /// </summary>
    static string UnquoteJs(string raw)
    {
        raw = (raw ?? "").Trim();
        try
        {
            if (raw.Length >= 2 && raw[0] == '"')
                return JsonSerializer.Deserialize<string>(raw) ?? raw;
        }
        catch { }
        return raw;
    }

    // 解析助手里的浏览操作
    static List<Dictionary<string, string>> ParseBrowseActions(string text)
    {
        // Fenced blocks tagged popo-browse are read first, each up to the next fence and holding
        // one action object or an array of them.
        var list = new List<Dictionary<string, string>>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
            text, @"```popo-browse\s*([\s\S]*?)```", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            TryAddActions(m.Groups[1].Value.Trim(), list);
        }
        // Only when no fenced action is found does it scan for bare objects with a known action
        // name, and that pattern skips objects that contain nested braces.
        if (list.Count == 0)
        {
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                text, @"\{[^{}]*""action""\s*:\s*""(click|scroll|fill|navigate|back|forward|reload|select)""[^{}]*\}"))
                TryAddActions(m.Value, list);
        }
        return list;
    }

    /// <summary>
    /// Input that is not valid JSON adds nothing.
    /// </summary>
    static void TryAddActions(string json, List<Dictionary<string, string>> list)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var el in doc.RootElement.EnumerateArray()) AddOne(el, list);
            else
                AddOne(doc.RootElement, list);
        }
        catch { }
    }

    /// <summary>
    /// Keys match case-insensitively, and non-string values keep their JSON text, so "dy": 300
    /// becomes "300" for int.TryParse; objects without an action key are dropped.
    /// </summary>
    static void AddOne(JsonElement el, List<Dictionary<string, string>> list)
    {
        if (el.ValueKind != JsonValueKind.Object) return;
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in el.EnumerateObject())
            d[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
        if (d.ContainsKey("action")) list.Add(d);
    }

    /// <summary>
    /// Runs at most the first eight actions in order with a 120 ms pause after each; a failing
    /// action is reported and the rest still run.
    /// </summary>
    async Task<string> RunBrowseActions(List<Dictionary<string, string>> actions)
    {
        var reports = new List<string>();
        foreach (var a in actions.Take(8))
        {
            var act = a.TryGetValue("action", out var x) ? x : "";
            try
            {
                // Action values are compared case-sensitively, so "Click" is reported as
                // unrecognised even though the key lookup ignores case.
                switch (act)
                {
                    case "back": GoBack(); reports.Add("后退"); break;
                    case "forward": GoFwd(); reports.Add("前进"); break;
                    case "reload": Reload(); reports.Add("刷新"); break;
                    case "navigate":
                        var url = a.TryGetValue("url", out var u) ? u : "";
                        if (!string.IsNullOrWhiteSpace(url) && _cur is not null) await NavigateTab(_cur, NormalizeAddress(url));
                        reports.Add("打开 " + url);
                        break;
                    case "scroll":
                        // Scrolls 600 pixels down unless a numeric dy is given; negative values
                        // scroll up.
                        int dy = 600;
                        if (a.TryGetValue("dy", out var dys) && int.TryParse(dys, out var v)) dy = v;
                        await EvalCur($"window.scrollBy(0,{dy});");
                        reports.Add("滚动 " + dy);
                        break;
                    case "click":
                        await ClickPage(a);
                        reports.Add("点击 " + (a.TryGetValue("selector", out var s) ? s : a.TryGetValue("text", out var t) ? t : ""));
                        break;
                    case "fill":
                    case "select":
                        await FillPage(a);
                        reports.Add("填写");
                        break;
                    default:
                        reports.Add("未识别：" + act);
                        break;
                }
                await Task.Delay(120);
            }
            catch (Exception ex) { reports.Add(act + " 失败：" + ex.Message); }
        }
        return string.Join("\n", reports);
    }

    /// <summary>
    /// Finds the element by selector first, then by text among clickable elements, then by the
    /// parent of any text node containing the text, and clicks it after centring it in view.
    /// </summary>
    async Task ClickPage(Dictionary<string, string> a)
    {
        var sel = a.TryGetValue("selector", out var s) ? s : "";
        var text = a.TryGetValue("text", out var t) ? t : "";
        const string js = @"(() => {
  const sel = __SEL__;
  const text = __TXT__;
  let el = null;
  try { if (sel) el = document.querySelector(sel); } catch (e) {}
  if (!el && text) {
    const all = Array.from(document.querySelectorAll('a,button,input,summary,[role=button],*[onclick]'));
    el = all.find(x => (x.innerText||x.value||'').trim().includes(text)) || null;
    if (!el) {
      const w = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
      let n; while (n = w.nextNode()) { if ((n.textContent||'').includes(text)) { el = n.parentElement; break; } }
    }
  }
  if (!el) return 'not-found';
  el.scrollIntoView({block:'center'});
  el.click();
  return 'ok';
})()";
        // Both values go in as JavaScript string literals through JsStr; the script's found or
        // not-found result is not read.
        await EvalCur(js.Replace("__SEL__", JsStr(sel)).Replace("__TXT__", JsStr(text)));
    }

    /// <summary>
    /// "value" is preferred over "text"; with no usable selector the first input, textarea or
    /// editable element is filled.
    /// </summary>
    async Task FillPage(Dictionary<string, string> a)
    {
        var sel = a.TryGetValue("selector", out var s) ? s : "";
        var val = a.TryGetValue("value", out var v) ? v : (a.TryGetValue("text", out var t) ? t : "");
        const string js = @"(() => {
  const sel = __SEL__;
  const val = __VAL__;
  let el = null;
  try { if (sel) el = document.querySelector(sel); } catch (e) {}
  if (!el) el = document.querySelector('input,textarea,[contenteditable]');
  if (!el) return 'not-found';
  el.focus();
  if ('value' in el) {
    el.value = val;
    el.dispatchEvent(new Event('input', {bubbles:true}));
    el.dispatchEvent(new Event('change', {bubbles:true}));
  } else { el.textContent = val; }
  return 'ok';
})()";
        await EvalCur(js.Replace("__SEL__", JsStr(sel)).Replace("__VAL__", JsStr(val)));
    }

    /// <summary>
    /// Wraps the text in double quotes after escaping backslashes, quotes and line feeds and
    /// dropping carriage returns: a"b\ becomes "a\"b\\".
    /// </summary>
    static string JsStr(string s)
    {
        var t = s ?? "";
        return "\"" + t.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";
    }

    /// <summary>
    /// Runs against whichever tab is current at call time and ignores the result and any script
    /// error.
    /// </summary>
    async Task EvalCur(string js)
    {
        var core = _cur?.Web?.CoreWebView2;
        if (core is null) return;
        try { await core.ExecuteScriptAsync(js); } catch { }
    }

    /// <summary>
    /// Sets a window flag once per document; a repeat call on the same document returns early.
    /// </summary>
    static async Task InjectAgent(WebView2 web)
    {
        if (web.CoreWebView2 is null) return;
        try
        {
            await web.CoreWebView2.ExecuteScriptAsync(
                @"(function(){if(window.__popoBrowse)return;window.__popoBrowse=true;})();");
        }
        catch { }
    }

    // ---------- 工具 ----------
    void PickFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "打开项目文件夹" };
        // A chosen folder always opens as a new folder tab.
        if (dlg.ShowDialog(this) == DialogResult.OK) AddFolderTab(dlg.SelectedPath);
    }

    void PickFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "打开文件",
            Filter = "常见文件|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.pdf;*.docx;*.xlsx;*.pptx;*.txt;*.md;*.html|所有文件|*.*"
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) OpenLocalPath(dlg.FileName);
    }

    /// <summary>
    /// The file is created empty only when it does not exist yet, so an existing file is opened
    /// untouched.
    /// </summary>
    void CreateFile()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "新建文件",
            Filter = "文本 (*.txt)|*.txt|Markdown (*.md)|*.md|所有文件|*.*",
            FileName = "未命名.txt"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            if (!File.Exists(dlg.FileName)) File.WriteAllText(dlg.FileName, "", Encoding.UTF8);
            OpenLocalPath(dlg.FileName);
        }
        catch (Exception ex) { Toast(ex.Message); }
    }

    /// <summary>云盘入口：打开主站，或选本机已下载文件。</summary>
    void OpenCloud()
    {
        // The server address is embedded as a quoted JavaScript literal, and its button posts a
        // "go" message that HandleWebMsg navigates this tab to.
        var server = BubbleSession.ServerUrl;
        var dest = Path.Combine(_previewDir, "cloud.html");
        var html = "<!DOCTYPE html><html><head><meta charset=utf-8><title>云盘文件</title>\n" +
                   "<style>html,body{margin:0;height:100%;font:15px/1.6 system-ui,Segoe UI,'Microsoft YaHei UI',sans-serif;background:#f8fafc;color:#0f172a}\n" +
                   ".card{max-width:520px;margin:12vh auto;padding:28px;border-radius:18px;border:1px solid #bae6fd;background:#fff;text-align:center}\n" +
                   "h1{margin:0 0 10px;color:#0c4a6e;font:700 20px system-ui}p{color:#64748b}\n" +
                   "button{margin:8px;padding:10px 16px;border:0;border-radius:999px;background:linear-gradient(135deg,#0284c7,#0ea5e9);color:#fff;font:700 13px system-ui;cursor:pointer}\n" +
                   "</style></head><body><div class=card>\n" +
                   "<h1>打开云盘文件</h1>\n" +
                   "<p>可在主站云盘里选文件，或先把已下载的文件在这里打开。</p>\n" +
                   "<button onclick='window.chrome.webview.postMessage(JSON.stringify({action:\"go\",url:" + JsStr(server) + "}))'>打开主站</button>\n" +
                   "<button onclick='window.chrome.webview.postMessage(JSON.stringify({action:\"openFile\"}))'>打开本机已下载文件</button>\n" +
                   "</div></body></html>";
        // The page is rewritten on each call and opened as a web tab; its address is an app page,
        // so the address label stays empty.
        File.WriteAllText(dest, html, Encoding.UTF8);
        AddWebTab(ToAssetUrl(dest));
    }

    /// <summary>
    /// Files inside the preview folder map to the preview host with each path segment URL-escaped,
    /// and files inside the asset folder map to the asset host; the prefix test ignores case.
    /// </summary>
    string ToAssetUrl(string path)
    {
        try
        {
            path = Path.GetFullPath(path);
            var preview = PathUtilExt.GetFullNameIfExists(_previewDir);
            var asset = PathUtilExt.GetFullNameIfExists(_assetDir);
            if (path.StartsWith(preview, StringComparison.OrdinalIgnoreCase))
            {
                var rel = Path.GetRelativePath(_previewDir, path).Replace('\\', '/');
                return "http://popo-preview.appassets/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
            }
            if (path.StartsWith(asset, StringComparison.OrdinalIgnoreCase))
            {
                var rel = Path.GetRelativePath(_assetDir, path).Replace('\\', '/');
                return "http://popo-browser.appassets/" + rel;
            }
            // 其他路径也可能是文件；复制预览副本再映射
            var copy = DateTime.UtcNow.Ticks.ToString("x") + "_" + Path.GetFileName(path);
            var dest = Path.Combine(_previewDir, copy);
            File.Copy(path, dest, true);
            return "http://popo-preview.appassets/" + Uri.EscapeDataString(copy);
        }
        catch
        {
            // If mapping or copying fails, a file URL is tried, and as a last resort the raw path
            // is returned.
            try { return new Uri(path).AbsoluteUri; } catch { return path; }
        }
    }

    /// <summary>
    /// Lists up to 200 subfolders and then up to 400 files; clicking an entry posts its escaped
    /// full path as "openPath", which opens it in a new tab.
    /// </summary>
    static string FolderHtml(string path)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=utf-8><title>").Append(OfficePreview.Esc(path)).Append("</title><style>\n");
        sb.Append("html,body{margin:0;background:#f8fafc;font:15px/1.5 system-ui,Segoe UI,'Microsoft YaHei UI',sans-serif;color:#0f172a}\n");
        sb.Append(".wrap{padding:24px 28px 80px} h1{font:700 18px system-ui;color:#0c4a6e}\n");
        sb.Append("a{display:block;padding:8px 0;color:#0369a1;text-decoration:none;border-bottom:1px solid #e2e8f0}\n");
        sb.Append("a:hover{color:#0284c7}\n</style></head><body><div class=wrap><h1>").Append(OfficePreview.Esc(path)).Append("</h1>");
        try
        {
            foreach (var d in Directory.GetDirectories(path).Take(200))
            {
                var name = Path.GetFileName(d);
                sb.Append("<a href='#' data-path=\"").Append(OfficePreview.Esc(d)).Append("\" onclick='return openP(this)'>📁 ").Append(OfficePreview.Esc(name)).Append("</a>");
            }
            foreach (var f in Directory.GetFiles(path).Take(400))
            {
                var name = Path.GetFileName(f);
                sb.Append("<a href='#' data-path=\"").Append(OfficePreview.Esc(f)).Append("\" onclick='return openP(this)'>📄 ").Append(OfficePreview.Esc(name)).Append("</a>");
            }
        }
        catch (Exception ex) { sb.Append("<p>").Append(OfficePreview.Esc(ex.Message)).Append("</p>"); }
        sb.Append("<script>function openP(a){try{window.chrome.webview.postMessage(JSON.stringify({action:'openPath',url:a.getAttribute('data-path')}));}catch(e){}return false;}</script></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Every message this page posts, search text as "go" and each data-act button, has a matching
    /// case in HandleWebMsg.
    /// </summary>
    void WriteNewTabAsset()
    {
        // 新标签页：中央长搜索框 + 快捷操作；右下角圆形泡泡助手
        var html = @"<!DOCTYPE html><html><head><meta charset=utf-8><title>新标签页</title>
<meta name=viewport content='width=device-width,initial-scale=1'>
<style>
html,body{margin:0;height:100%;background:#fbfcfe;color:#0f172a;font:15px/1.5 system-ui,Segoe UI,'Microsoft YaHei UI',sans-serif}
.wrap{min-height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;padding:40px 16px 80px;box-sizing:border-box}
.search{width:min(640px,92vw);height:52px;border-radius:999px;border:1px solid #e2e8f0;background:#fff;display:flex;align-items:center;box-shadow:0 10px 30px rgba(15,23,42,.06)}
.search input{flex:1;border:0;outline:none;font:16px system-ui;padding:0 8px 0 4px;background:transparent}
.mag{width:44px;height:44px;margin-left:8px;border:0;background:transparent;font-size:18px;color:#64748b}
.actions{margin-top:22px;display:flex;flex-direction:column;gap:10px;width:min(640px,92vw)}
.actions button{height:46px;border:0;border-radius:14px;background:#fff;border:1px solid #e2e8f0;color:#0f172a;font:600 14px system-ui;cursor:pointer;text-align:left;padding:0 18px}
.actions button:hover{border-color:#7dd3fc;background:#f0f9ff}
.ball{position:fixed;right:22px;bottom:28px;width:56px;height:56px;border-radius:50%;border:0;cursor:pointer;
background:linear-gradient(145deg,#38bdf8,#0284c7);box-shadow:0 10px 24px rgba(2,132,199,.35);color:#fff;font:800 18px system-ui}
</style></head><body>
<div class=wrap>
  <form class=search id=f>
    <button class=mag type=submit aria-label='搜索'>🔍</button>
    <input id=q autofocus placeholder='搜索或输入网址' />
  </form>
  <div class=actions>
    <button data-act=openFolder>打开项目文件夹</button>
    <button data-act=openCloud>打开云盘文件</button>
    <button data-act=newFile>新建文件</button>
    <button data-act=openFile>打开本地文件</button>
    <button data-act=openTerminal>打开终端</button>
  </div>
</div>
<button class=ball title='问问泡泡' data-act=ask>泡</button>
<script>
function post(o){try{window.chrome.webview.postMessage(JSON.stringify(o));}catch(e){}}
document.getElementById('f').addEventListener('submit',function(e){
  e.preventDefault();
  var v=(document.getElementById('q').value||'').trim();
  if(v) post({action:'go',url:v});
});
document.querySelectorAll('[data-act]').forEach(function(b){
  b.addEventListener('click',function(){post({action:b.getAttribute('data-act')});});
});
</script>
</body></html>";
        File.WriteAllText(Path.Combine(_assetDir, "newtab.html"), html, Encoding.UTF8);
    }

    static string NormalizeAddress(string raw)
    {
        var v = (raw ?? "").Trim();
        if (v.Length == 0) return v;
        if (LooksLikeLocal(v)) return v;
        if (!v.Contains("://", StringComparison.Ordinal))
        {
            // A dot without spaces or backslashes is treated as a host name, and anything else as
            // a search.
            if (v.Contains('.') && !v.Contains(' ') && !v.Contains('\\'))
                v = "https://" + v;
            else
                v = "https://www.bing.com/search?q=" + Uri.EscapeDataString(v);
        }
        return v;
    }

    /// <summary>
    /// Drive-letter paths and UNC paths count as local without checking the disk; any other text
    /// counts only if it names an existing file or folder, resolved against the current directory.
    /// </summary>
    static bool LooksLikeLocal(string v)
    {
        if (v.StartsWith("\\\\") || System.Text.RegularExpressions.Regex.IsMatch(v, @"^[a-zA-Z]:[\\/]")) return true;
        try { if (File.Exists(v) || Directory.Exists(v)) return true; } catch { }
        return false;
    }

    /// <summary>
    /// A loose substring and prefix test for app pages, about: and data: addresses, used only to
    /// decide what the address bar shows.
    /// </summary>
    static bool IsAppAsset(string src) =>
        src.Contains("popo-browser.appassets", StringComparison.OrdinalIgnoreCase) ||
        src.Contains("popo-preview.appassets", StringComparison.OrdinalIgnoreCase) ||
        src.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
        src.StartsWith("data:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stricter than IsAppAsset: the origin must parse as an absolute http or https URI whose host
    /// exactly matches one of the two app hosts.
    /// </summary>
    static bool IsAppAssetOrigin(string? src)
    {
        if (!Uri.TryCreate(src, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        return string.Equals(u.Host, "popo-browser.appassets", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(u.Host, "popo-preview.appassets", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for blank input, and the input itself when it is not an absolute URI or has no
    /// host, as a file URL does.
    /// </summary>
    static string? HostOf(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            return string.IsNullOrEmpty(u.Host) ? url : u.Host;
        }
        catch { return url; }
    }

    void ToggleMax()
    {
        // Maximising fills the monitor's working area rather than the whole screen, and the bounds
        // saved beforehand are restored on the next toggle.
        if (_maxed) { Bounds = _restore; _maxed = false; }
        else
        {
            _restore = Bounds;
            var wa = Screen.FromControl(this).WorkingArea;
            Bounds = wa;
            _maxed = true;
        }
        BubbleChrome.ApplyRound(this, 18);
    }

    /// <summary>
    /// Puts the window 40 right and 20 below the anchor's top-left corner, clamped to the working
    /// area: with a 1920-wide area, a 1100-wide window and an anchor at x 1500, x becomes 820.
    /// </summary>
    public void PlaceNear(Control anchor)
    {
        try
        {
            var wa = Screen.FromControl(anchor).WorkingArea;
            var ar = anchor.PointToScreen(Point.Empty);
            var x = Math.Min(Math.Max(wa.Left, ar.X + 40), wa.Right - Width);
            var y = Math.Min(Math.Max(wa.Top, ar.Y + 20), wa.Bottom - Height);
            Location = new Point(x, y);
        }
        catch { }
    }

    /// <summary>
    /// Only the left button starts a drag.
    /// </summary>
    void DragWin(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) BubbleChrome.Drag(this);
    }

    /// <summary>
    /// A modal message box, so the calling code waits until the user closes it.
    /// </summary>
    void Toast(string msg)
    {
        try { MessageBox.Show(this, msg, "泡泡浏览器", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch { }
    }

    static Button MakeIcon(string t)
    {
        var b = new Button { Text = t, Width = 30, Height = 30, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(186, 230, 253), ForeColor = Ink,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// r is clamped between 4 and half the shorter side and used as each corner arc's width and
    /// height: for a 30-by-29 path and r 14, each arc is 14 pixels square.
    /// </summary>
    static System.Drawing.Drawing2D.GraphicsPath RoundRect(int x, int y, int w, int h, int r)
    {
        var gp = new System.Drawing.Drawing2D.GraphicsPath();
        r = Math.Max(4, Math.Min(r, Math.Min(w, h) / 2));
        gp.AddArc(x, y, r, r, 180, 90);
        gp.AddArc(x + w - r, y, r, r, 270, 90);
        gp.AddArc(x + w - r, y + h - r, r, r, 0, 90);
        gp.AddArc(x, y + h - r, r, r, 90, 90);
        gp.CloseFigure();
        return gp;
    }

    /// <summary>
    /// Read whenever the window handle is created, so these bits apply to every handle this form
    /// gets.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get { var cp = BubbleChrome.WithDropShadow(base.CreateParams); cp.Style |= 0x60000; return cp; }
    }

    /// <summary>
    /// While not maximised, this message is first handled normally and BubbleChrome then adjusts
    /// its result; when maximised, the default handling stands as it is.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x84 && !_maxed)
        {
            base.WndProc(ref m);
            BubbleChrome.AdjustHitTest(this, ref m);
            return;
        }
        base.WndProc(ref m);
    }
}
