/*
 * Two borderless, always-on-top preview windows with rounded corners and drop shadows, both built
 * on BubbleChrome for dragging, rounding and staying on top. The image viewer opens at once, then
 * gets bytes in the background from a local file, a supplied downloader or a plain HTTP GET. It
 * decodes them into an independent bitmap and hands it to the UI thread, where a single zoom
 * factor drives the picture box layout. The app form hosts WebView2 and receives its path before
 * it is shown. Once the browser is ready, it navigates to known document and image types as file
 * URIs and renders an info card for anything else.
 */
using System.Diagnostics;

namespace CyreTra;

/// <summary>泡泡内图片查看器：滚轮/方向键缩放，ESC 关闭。</summary>
internal sealed class BubbleImageViewerForm : Form
{
    /// <summary>
    /// At zoom 1 this fills the area below the header; at any other zoom it gets a fixed size and
    /// is centred by SetZoom.
    /// </summary>
    private readonly PictureBox _pic = new();
    private readonly Label _title = new();
    /// <summary>
    /// Owned by the form: it is disposed when SetImage replaces it and when the form closes.
    /// </summary>
    private Image? _img;
    /// <summary>
    /// Factor relative to the image's natural pixel size, kept within 0.2 to 6 by SetZoom.
    /// </summary>
    private float _zoom = 1f;

    /// <summary>
    /// Private, so instances come only from ShowImage, which also starts the load.
    /// </summary>
    private BubbleImageViewerForm(string title)
    {
        Text = "泡泡图片查看器";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(860, 620);
        MinimumSize = new Size(360, 280);
        BackColor = Color.FromArgb(15, 23, 42);
        DoubleBuffered = true;
        KeyPreview = true;

        var hd = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(30, 41, 59) };
        hd.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BubbleChrome.Drag(this); };
        _title.Text = "🫧 泡泡图片查看器 · " + title;
        _title.ForeColor = Color.White;
        _title.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _title.AutoSize = false;
        _title.Location = new Point(14, 12);
        _title.Size = new Size(700, 22);
        _title.BackColor = Color.Transparent;
        _title.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BubbleChrome.Drag(this); };

        var close = new Button { Text = "×", Width = 32, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        close.FlatAppearance.BorderSize = 0;
        // Initial spot from the form width before layout; the header Resize handler keeps it 44 px
        // from the right edge afterwards.
        close.Location = new Point(Width - 44, 6);
        close.Click += (_, _) => Close();
        hd.Resize += (_, _) => close.Location = new Point(hd.Width - 44, 6);
        hd.Controls.Add(_title); hd.Controls.Add(close);

        _pic.Dock = DockStyle.Fill;
        _pic.SizeMode = PictureBoxSizeMode.Zoom;
        _pic.BackColor = Color.FromArgb(15, 23, 42);
        _pic.MouseWheel += OnWheel;
        // Under Mono a click does not give the window the keys by itself; the zoom keys and Esc need it.
        _pic.MouseDown += (_, _) => Focus();

        Controls.Add(_pic);
        Controls.Add(hd);

        // The rounded region depends on the size, so it is rebuilt on every resize.
        Resize += (_, _) => BubbleChrome.ApplyRound(this, 18);
        Shown += (_, _) => { BubbleChrome.ApplyRound(this, 18); BubbleChrome.ForceTopMost(this); };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            // Each press multiplies by 1.15, so two presses from 1 give about 1.32. D0 sets
            // exactly 1, which returns to fill mode.
            if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add) SetZoom(_zoom * 1.15f);
            if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) SetZoom(_zoom / 1.15f);
            if (e.KeyCode == Keys.D0) SetZoom(1f);
        };
        FormClosed += (_, _) => { try { _img?.Dispose(); } catch { } _img = null; };
    }

    protected override CreateParams CreateParams => BubbleChrome.WithDropShadow(base.CreateParams);

    private void OnWheel(object? sender, MouseEventArgs e)
    {
        // Any positive delta counts as one step of 1.12, whatever its size; zero or negative
        // deltas zoom out.
        if (e.Delta > 0) SetZoom(_zoom * 1.12f);
        else SetZoom(_zoom / 1.12f);
    }

    private void SetZoom(float z)
    {
        // The clamp runs before the image check, so keys or wheel used while loading still change
        // the zoom, until the loaded image sets it back to 1.
        _zoom = Math.Clamp(z, 0.2f, 6f);
        if (_img == null) return;
        _pic.SizeMode = PictureBoxSizeMode.Zoom;
        try
        {
            // Repeated multiply and divide rarely lands on exactly 1 (1.15 then /1.15 can give
            // 0.9999…), so anything within 0.02 counts as fit-to-window.
            if (Math.Abs(_zoom - 1f) < 0.02f)
            {
                _pic.Dock = DockStyle.Fill;
                _pic.SizeMode = PictureBoxSizeMode.Zoom;
                return;
            }
            _pic.Dock = DockStyle.None;
            _pic.SizeMode = PictureBoxSizeMode.Zoom;
            // An 800×600 image at 0.2 becomes 160×120. A 100 px side at 0.2 would be 20 and is
            // raised to the 40 px floor.
            int w = Math.Max(40, (int)(_img.Width * _zoom));
            int h = Math.Max(40, (int)(_img.Height * _zoom));
            _pic.Size = new Size(w, h);
            // Centred in the client area, but never above y = 44, so it stays below the 44 px
            // header. An image larger than the window is pinned to the left/top and the rest falls
            // outside the view.
            _pic.Location = new Point(Math.Max(0, (ClientSize.Width - w) / 2), Math.Max(44, (ClientSize.Height - h) / 2));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on the UI thread (LoadAsync reaches it through BeginInvoke) and takes ownership of img.
    /// </summary>
    public void SetImage(Image img, string title)
    {
        try
        {
            _img?.Dispose();
        }
        catch
        {
        }
        _img = img;
        _pic.Image = img;
        _title.Text = "🫧 泡泡图片查看器 · " + title;
        // Resetting before the call makes SetZoom take the fit-to-window branch for every new
        // image.
        _zoom = 1f;
        SetZoom(1f);
    }

    public static void ShowImage(IWin32Window owner, string urlOrPath, string name, Func<Task<(byte[]? data, string? err)>>? downloader)
    {
        // Title falls back from the given name to the path's file name, then to a fixed label when
        // both are blank.
        string title = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(urlOrPath) : name;
        if (string.IsNullOrWhiteSpace(title)) title = "图片";
        var f = new BubbleImageViewerForm(title);
        f.Show();
        // Fire-and-forget: the window is already visible, and LoadAsync reports its own failures.
        _ = f.LoadAsync(urlOrPath, downloader);
    }

    private async Task LoadAsync(string urlOrPath, Func<Task<(byte[]? data, string? err)>>? downloader)
    {
        try
        {
            byte[]? data = null;
            // Sources are tried in order: an existing local file, then the downloader, then a
            // direct GET for strings starting with "http". If none applies, data stays null and
            // the empty-image error below is raised.
            if (File.Exists(urlOrPath))
                data = await File.ReadAllBytesAsync(urlOrPath);
            else if (downloader != null)
            {
                var (d, err) = await downloader();
                // A null payload turns the downloader's message, or a default one, into the error
                // shown to the user.
                if (d == null) throw new InvalidOperationException(err ?? "无法下载图片");
                data = d;
            }
            else if (urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                data = await http.GetByteArrayAsync(urlOrPath);
            }
            // Fewer than 8 bytes is treated as no image before decoding is attempted.
            if (data == null || data.Length < 8) throw new InvalidOperationException("图片为空");
            var ms = new MemoryStream(data);
            try
            {
                var img = Image.FromStream(ms, false, true);
                var clone = new Bitmap(img); // 防止原始流释放
                img.Dispose();
                // The title is recovered by stripping the fixed prefix from the current label. If
                // posting fails, the copy is released here because SetImage never took it.
                try { this.BeginInvoke(() => SetImage(clone, _title.Text.Replace("🫧 泡泡图片查看器 · ", ""))); }
                catch { clone.Dispose(); throw; }
            }
            finally
            {
                await ms.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            try
            {
                // The failure appears in a message box over the viewer, which stays open with no
                // picture.
                this.BeginInvoke(() => MessageBox.Show(this, "打开图片失败：\n" + ex.Message, "泡泡图片查看器", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
            catch { }
        }
    }
}

/// <summary>WebView2 嵌入应用预览：HTML、JSON、PDF、SVG 等。</summary>
internal sealed class BubbleAppForm : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new();
    private readonly Label _title = new();
    private readonly Label _meta = new();
    /// <summary>
    /// Empty means nothing to show; both header buttons then do nothing.
    /// </summary>
    private string _path = "";

    private BubbleAppForm()
    {
        Text = "泡泡应用";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(900, 640);
        MinimumSize = new Size(420, 320);
        BackColor = Color.FromArgb(248, 250, 252);
        DoubleBuffered = true;
        KeyPreview = true;

        var hd = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(224, 242, 254) };
        hd.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BubbleChrome.Drag(this); };
        _title.Text = "🫧 泡泡应用";
        _title.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(12, 74, 110);
        _title.Location = new Point(14, 8);
        _title.Size = new Size(640, 20);
        _title.BackColor = Color.Transparent;
        _meta.ForeColor = Color.FromArgb(100, 116, 139);
        _meta.Font = new Font("Segoe UI", 8.5f);
        _meta.Location = new Point(14, 30);
        _meta.Size = new Size(640, 16);
        _meta.BackColor = Color.Transparent;

        var openSys = MakeBtn("系统打开");
        var reveal = MakeBtn("打开位置");
        var close = new Button { Text = "×", Height = 32, Width = 96 };
        // style
        foreach (var b in new[] { openSys, reveal, close })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.FromArgb(186, 230, 253);
            b.ForeColor = Color.FromArgb(12, 74, 110);
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
        }
        // Width 96 is only a placeholder so the loop can style all three buttons alike; the close
        // button ends up square.
        close.Width = 32;
        openSys.Click += (_, _) => { if (_path.Length > 0) BubbleOpen.OpenSystem(_path); };
        reveal.Click += (_, _) =>
        {
            // explorer's /select opens the containing folder with the file highlighted. The path
            // is quoted so spaces survive.
            try { if (_path.Length > 0) Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{_path}\"", UseShellExecute = true }); } catch { }
        };
        close.Click += (_, _) => Close();

        hd.Controls.AddRange(new Control[] { _title, _meta, openSys, reveal, close });
        // Buttons are right-aligned by fixed offsets (44, 140, 248 px from the right edge), so
        // they follow the header as it resizes.
        hd.Resize += (_, _) =>
        {
            close.Location = new Point(hd.Width - 44, 10);
            reveal.Location = new Point(hd.Width - 140, 10);
            openSys.Location = new Point(hd.Width - 248, 10);
        };
        close.Location = new Point(Width - 44, 10);
        reveal.Location = new Point(Width - 140, 10);
        openSys.Location = new Point(Width - 248, 10);

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);
        Controls.Add(hd);

        Resize += (_, _) => BubbleChrome.ApplyRound(this, 18);
        Shown += (_, _) => { BubbleChrome.ApplyRound(this, 18); BubbleChrome.ForceTopMost(this); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Load fires after ShowPath has set _path, so InitWeb can present the file as soon as the
        // browser is ready.
        Load += async (_, _) => await InitWeb();
    }

    protected override CreateParams CreateParams => BubbleChrome.WithDropShadow(base.CreateParams);

    private static Button MakeBtn(string t) => new() { Text = t, Height = 32, Width = 96 };

    private async Task InitWeb()
    {
        try
        {
            // A dedicated user-data folder under local app data, created first so the environment
            // has a writable place.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra", "bubble-app-wv2");
            Directory.CreateDirectory(dir);
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, dir);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // CoreWebView2 exists only after EnsureCoreWebView2Async, so presenting has to wait
            // until here.
            if (!string.IsNullOrEmpty(_path)) await PresentPath(_path);
        }
        catch (Exception e)
        {
            // WebView2 可能未安装；显示错误提示
            try
            {
                var error = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "泡泡应用加载失败：\n" + e.Message, ForeColor = Color.FromArgb(12, 74, 110) };
                // Brought to the front below because the browser control fills the same area.
                this.Controls.Add(error);
                // On top of the browser, which fills the same space.
                error.BringToFront();
            }
            catch { }
        }
    }

    /// <summary>
    /// The path and header text are set before Show so the Load handler and the header already see
    /// them.
    /// </summary>
    public static void ShowPath(IWin32Window owner, string path)
    {
        var f = new BubbleAppForm();
        f._path = path;
        f._title.Text = "🫧 泡泡应用 · " + Path.GetFileName(path);
        try
        {
            var fi = new FileInfo(path);
            // FileInfo.Length throws for a missing file, so the meta line then falls back to the
            // raw path.
            f._meta.Text = fi.FullName + " · " + FormatSize(fi.Length);
        }
        catch { f._meta.Text = path; }
        f.Show();
    }

    private async Task PresentPath(string path)
    {
        // Lower-cased so ".PDF" matches the same case as ".pdf".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            switch (ext)
            {
                case ".html":
                case ".json":
                case ".htm":
                case ".svg":
                case ".pdf":
                case ".txt":
                case ".csv":
                case ".xml":
                case ".log":
                case ".md":
                {
                    var uri = new Uri(path).AbsoluteUri;
                    _web.CoreWebView2.Navigate(uri);
                    return;
                }
            }
            if (BubbleOpen.IsImageExt(ext))
            {
                _web.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
                return;
            }
            // 其它格式：展示信息页
            var name = Path.GetFileName(path);
            // Length throws if the file is gone, which also leads to the system-open fallback.
            var fi = new FileInfo(path);
            // Verbatim interpolated string: doubled braces are literal CSS braces, and name, path
            // and extension pass through Escape before insertion.
            var html = $@"<!DOCTYPE html><html><head><meta charset=utf-8>
<style>
html,body{{margin:0;height:100%;font-family:system-ui,Segoe UI,Microsoft YaHei UI,sans-serif;
background:linear-gradient(165deg,#f0f9ff,#fff);color:#0f172a}}
.card{{max-width:520px;margin:12vh auto;padding:28px;border-radius:18px;border:1px solid #bae6fd;
background:rgba(255,255,255,.95);box-shadow:0 18px 40px rgba(15,23,42,.12);text-align:center}}
h1{{margin:0 0 8px;font:800 20px/1.3 system-ui;color:#0c4a6e}}
p{{margin:6px 0;color:#64748b;font:500 13px/1.5 system-ui;word-break:break-all}}
.badge{{display:inline-block;margin-top:12px;padding:6px 12px;border-radius:999px;
background:linear-gradient(135deg,#0284c7,#0ea5e9);color:#fff;font:700 12px system-ui}}
</style></head><body><div class=card>
<h1>🫧 {Escape(name)}</h1>
<p>{Escape(path)}</p>
<p>{FormatSize(fi.Length)} · {Escape(ext.TrimStart('.').ToUpperInvariant())} 文件</p>
<div class=badge>泡泡应用预览 · 可用顶栏「系统打开」</div>
</div></body></html>";
            _web.CoreWebView2.NavigateToString(html);
            await Task.CompletedTask;
        }
        catch
        {
            // 降级：直接尝试打开
            try { BubbleOpen.OpenSystem(path); } catch { }
        }
    }

    /// <summary>
    /// Divides by 1024 per unit. 1023 gives "1023 B", 1536 gives "1.5 KB", and five gibibytes give
    /// "5 GB"; GB is the largest unit and keeps two decimals.
    /// </summary>
    private static string FormatSize(long n)
    {
        if (n < 1024) return n + " B";
        double d = n / 1024.0;
        if (d < 1024) return d.ToString("0.#") + " KB";
        d /= 1024;
        if (d < 1024) return d.ToString("0.#") + " MB";
        d /= 1024;
        return d.ToString("0.##") + " GB";
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities added afterwards are not escaped again. Null
    /// yields an empty string.
    /// </summary>
    private static string Escape(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
