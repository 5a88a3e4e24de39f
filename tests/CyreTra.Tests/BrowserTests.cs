/*
 * UI tests for BubbleBrowserForm: the address bar and tabs, local file and folder previews,
 * new-tab page actions, address normalising, asset URLs and OfficePreview's HTML. BrowserKit holds
 * the helpers these tests and ViewerTests share. It reads a WebView2's page text and source, posts
 * a web message by typing into the box under the page, finds modal dialogs, makes scratch folders,
 * PNGs and zips, and runs a lazily started local HTTP server that counts hits per path. Every UI
 * step goes through Ui.Run, and page loads are awaited with Ui.WaitFor. Dispose closes all
 * browsers and windows after each test, so the next GetOrCreate starts from a new form.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra.Tests;

/// <summary>Shared by BrowserTests and ViewerTests: reflection, the stand-in's page, a small web server, files.</summary>
static class BrowserKit
{
    /// <summary>
    /// Gives an empty string while CoreWebView2 is still null, before the view has initialised, so
    /// WaitFor predicates can poll from the start without throwing.
    /// </summary>
    public static string Text(WebView2 w) => w.CoreWebView2 is null ? "" : Poke.Get<string>(w.CoreWebView2, "Text");

    /// <summary>
    /// Gives an empty string until the core exists, or while it has no Source.
    /// </summary>
    public static string Source(WebView2 w) => w.CoreWebView2?.Source ?? "";

    /// <summary>Types into the stand-in's box under the page and presses Enter: the page posts it as its web message.</summary>
    public static void Post(WebView2 w, string typed)
    {
        // Filtering on Multiline must leave exactly one box, or Single throws.
        var box = w.Controls.OfType<TextBox>().Single(b => !b.Multiline);
        box.Text = typed;
        Poke.Key(box, Keys.Enter);
    }

    /// <summary>The open modal dialog (message box or file dialog) that matches, on the UI thread.</summary>
    public static Form? Dialog(Func<Form, bool> match) =>
        Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && match(f));

    /// <summary>
    /// Reads the message box's text through its non-public msgbox_text member.
    /// </summary>
    public static string MessageText(Form box) => Poke.Get<string>(box, "msgbox_text");

    public static string Scratch()
    {
        // An 8-hex-digit slice of a new GUID keeps the folder name short and different on each
        // call.
        var dir = Path.Combine(Path.GetTempPath(), "cyretra-web-" + Guid.NewGuid().ToString("n")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static byte[] Png(int w, int h)
    {
        // A blank bitmap of the given size, saved as PNG. It is used both for files on disk and
        // for the server's .png answers.
        using var bmp = new Bitmap(w, h);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    public static void Zip(string path, params (string Name, string Xml)[] entries)
    {
        // Each entry is written as UTF-8 without a byte-order mark. Disposing the writer closes
        // the entry stream before the next CreateEntry, which Create mode needs because only one
        // entry can be open at a time.
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in entries)
        {
            using var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(xml);
        }
    }

    /// <summary>
    /// A local web server: /NAME.png answers a 60×30 PNG, any other /NAME an HTML page titled
    /// "Page NAME"; Hits counts the requests per path.
    /// </summary>
    public static string Http => Server.Value;
    /// <summary>
    /// Keyed by the trimmed path, for example "first" for /first. It is read and written under
    /// lock(Hits) because the server thread updates it while tests read it.
    /// </summary>
    public static readonly Dictionary<string, int> Hits = new();
    /// <summary>
    /// Lazy, so the listener starts once, on the first use of Http, and all tests in the run share
    /// it.
    /// </summary>
    static readonly Lazy<string> Server = new(() =>
    {
        // The same root serves as the listener prefix and as the base that tests join page names
        // to, as in Http + "first".
        var url = Service.LoopbackRoot();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // One background thread answers requests one after another. IsBackground lets the process
        // end even though the loop never exits.
        new Thread(() =>
        {
            while (true)
            {
                var c = http.GetContext();
                // Trim('/') gives the name used both for Hits and for the page. For example, /go
                // answers a page titled "Page go" whose body says "hello go".
                var name = c.Request.Url.AbsolutePath.Trim('/');
                lock (Hits) Hits[name] = Hits.TryGetValue(name, out var n) ? n + 1 : 1;
                // Only the ending decides: any name ending in .png gets a 60×30 PNG.
                var png = name.EndsWith(".png");
                var body = png ? Png(60, 30) : Encoding.UTF8.GetBytes($"<html><head><title>Page {name}</title></head><body><p>hello {name}</p></body></html>");
                c.Response.ContentType = png ? "image/png" : "text/html; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return url;
    });
}

public class BrowserTests : IDisposable
{
    /// <summary>After each test, also a failed one: the browser is closed (its terminal ends) and every window goes.</summary>
    public void Dispose()
    {
        Ui.Run(() => { foreach (var b in Application.OpenForms.OfType<BubbleBrowserForm>().ToList()) b.Close(); });
        Ui.CloseAll();
    }

    /// <summary>
    /// GetOrCreate returns the open form if there is one. After that form is closed, the next call
    /// makes a new one, as the first test checks at its end.
    /// </summary>
    static BubbleBrowserForm Browser() => BubbleBrowserForm.GetOrCreate();

    static List<BrowserTab> Tabs(BubbleBrowserForm f) => Poke.Get<List<BrowserTab>>(f, "_tabs");

    static BrowserTab Cur(BubbleBrowserForm f) => Poke.Get<BrowserTab>(f, "_cur");

    /// <summary>
    /// A tab's chip is the control in _tabsFlow whose Tag is that tab. Single fails if the chip is
    /// missing or duplicated.
    /// </summary>
    static Control Chip(BubbleBrowserForm f, BrowserTab t) => Poke.Get<FlowLayoutPanel>(f, "_tabsFlow").Controls.Cast<Control>().Single(c => c.Tag == t);

    /// <summary>
    /// The title is the chip's first label whose text is not ×, so the close label is skipped.
    /// </summary>
    static string ChipTitle(BubbleBrowserForm f, BrowserTab t) => Chip(f, t).Controls.OfType<Label>().First(l => l.Text != "×").Text;

    /// <summary>
    /// StartsWith lets a prefix stand for a whole address. The empty default text makes the text
    /// check pass on any page.
    /// </summary>
    static bool Loaded(BrowserTab t, string source, string text = "") =>
        BrowserKit.Source(t.Web).StartsWith(source) && BrowserKit.Text(t.Web).Contains(text);

    /// <summary>
    /// The address the new-tab page loads from; sources are compared against it with StartsWith.
    /// </summary>
    const string NewTab = "http://popo-browser.appassets/newtab.html";

    [Fact]
    public void Browser_AddressBarTabsHistoryTitleAndWindowButtons()
    {
        // The long second name makes the chip title truncate: "Page second-page-with-a-long-name"
        // shows as "Page second-page…", which is 16 characters and then an ellipsis.
        string a = BrowserKit.Http + "first", b = BrowserKit.Http + "second-page-with-a-long-name";
        // OpenUrl gets a null owner and opens the address in the browser form, which Browser()
        // then returns.
        var f = Ui.Run(() => { BubbleBrowserForm.OpenUrl(null!, a); return Browser(); });
        var first = Ui.Run(() => Cur(f));
        Assert.True(Ui.WaitFor(() => Loaded(first, a, "hello first") && ChipTitle(f, first) == "Page first"));
        // _urlHost shows only the host of the current address, not the whole URL.
        Assert.Equal("127.0.0.1", Ui.Run(() => Poke.Get<Label>(f, "_urlHost").Text));

        Ui.Run(() =>
        {
            // Clicking the host label shows the full address in _url. Typing a new one there and
            // pressing Enter navigates the same tab, which is why the first tab is checked below.
            Poke.Click(Poke.Get<Label>(f, "_urlHost"));
            var box = Poke.Get<TextBox>(f, "_url");
            Assert.Equal(a, box.Text);
            box.Text = b;
            Poke.Key(box, Keys.Enter);
        });
        Assert.True(Ui.WaitFor(() => Loaded(first, b) && ChipTitle(f, first) == "Page second-page…"));
        Ui.Run(() => Poke.Click(Poke.Get<Button>(f, "_back")));
        Assert.True(Ui.WaitFor(() => Loaded(first, a) && ChipTitle(f, first) == "Page first"));
        Ui.Run(() => Poke.Click(Poke.Get<Button>(f, "_fwd")));
        Assert.True(Ui.WaitFor(() => Loaded(first, b)));
        // A local function that reads the server's count for the second page under the same lock
        // the server thread takes.
        int hits() { lock (BrowserKit.Hits) return BrowserKit.Hits["second-page-with-a-long-name"]; }
        var before = hits();
        // Reload is proven by one more request reaching the server, because the page text would be
        // the same either way.
        Ui.Run(() => Poke.Click(Poke.Get<Button>(f, "_reload")));
        Assert.True(Ui.WaitFor(() => hits() == before + 1));

        // Ctrl+T opens the new-tab page; a click on the first chip switches back; Ctrl+W closes it.
        Ui.Run(() => Poke.Key(f, Keys.Control | Keys.T));
        var second = Ui.Run(() => Cur(f));
        Assert.True(Ui.WaitFor(() => Loaded(second, NewTab, "打开终端")));
        Ui.Run(() =>
        {
            // The new tab's Kind is "new", there are two tabs, and the host label is empty on the
            // new-tab page.
            Assert.Equal(("new", 2, ""), (second.Kind, Tabs(f).Count, Poke.Get<Label>(f, "_urlHost").Text));
            // The chip's first label is its title, and clicking it makes that tab current again.
            Poke.Click(Chip(f, first).Controls.OfType<Label>().First());
            Assert.Same(first, Cur(f));
            Assert.Equal("127.0.0.1", Poke.Get<Label>(f, "_urlHost").Text);
            Poke.Key(f, Keys.Control | Keys.W);
            // Ctrl+W closes the current tab, here the first one, and leaves the other selected.
            Assert.Equal([second], Tabs(f));
            Assert.Same(second, Cur(f));
            // Closing the last tab by its × leaves a fresh new-tab page.
            Poke.Click(Chip(f, second).Controls.OfType<Label>().Single(l => l.Text == "×"));
            Assert.Equal("new", Assert.Single(Tabs(f)).Kind);
            // NotSame shows that the lone tab left after closing is a new BrowserTab, not the
            // closed one reused.
            Assert.NotSame(second, Cur(f));
        });

        Ui.Run(() =>
        {
            // Poke.All walks every nested control of the tab bar. The window buttons are told
            // apart by their texts □, – and ×.
            var buttons = Poke.All(Poke.Get<Panel>(f, "_tabBar")).OfType<Button>().ToList();
            var normal = f.Bounds;
            Poke.Click(buttons.Single(x => x.Text == "□"));
            // □ sets the bounds to the working area of the form's screen, and a second click
            // restores the bounds from before.
            Assert.Equal(Screen.FromControl(f).WorkingArea, f.Bounds);
            Poke.Click(buttons.Single(x => x.Text == "□"));
            Assert.Equal(normal, f.Bounds);
            Poke.Click(buttons.Single(x => x.Text == "–"));
            // With no window manager on this X server the window stays up; the form keeps the state asked for.
            Assert.Equal(FormWindowState.Minimized, Poke.Get<FormWindowState>(f, "window_state"));
            // × closes and disposes the form, so the next Browser() call makes a new one.
            Poke.Click(buttons.Single(x => x.Text == "×"));
            Assert.True(f.IsDisposed);
            Assert.NotSame(f, Browser());
        });
    }

    [Fact]
    public void LocalContent_FolderEntriesOpenAsPreviewsAndImageBytesAsImageTab()
    {
        // A proj folder with a docs subfolder, so the folder view has both files and a folder to
        // list.
        var dir = Path.Combine(BrowserKit.Scratch(), "proj");
        Directory.CreateDirectory(Path.Combine(dir, "docs"));
        var png = BrowserKit.Png(8, 8);
        File.WriteAllBytes(Path.Combine(dir, "pic.png"), png);
        // The contents carry markup characters, a CSV comma and a PDF header. This lets the
        // previews be checked for escaping, column splitting and raw display.
        foreach (var (name, text) in new[] { ("note.txt", "x < y & z"), ("table.csv", "name,qty\napple,3"), ("doc.pdf", "%PDF-1.4 minimal"),
            ("page.html", "<title>Local page</title><p>local body</p>"), ("shape.svg", "<svg xmlns='http://www.w3.org/2000/svg'><text>svg words</text></svg>") })
            File.WriteAllText(Path.Combine(dir, name), text);
        BrowserKit.Zip(Path.Combine(dir, "a.docx"), ("word/document.xml", Word("Hello docx", "Second line")));
        // The cell with t='s' holds index 0 into sharedStrings, so its text is "Shared cell". The
        // second cell is the number 42, so the preview text reads "Shared cell 42".
        BrowserKit.Zip(Path.Combine(dir, "b.xlsx"), ("xl/sharedStrings.xml", $"<sst xmlns='{Sheet}'><si><t>Shared cell</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns='{Sheet}'><sheetData><row><c t='s'><v>0</v></c><c><v>42</v></c></row></sheetData></worksheet>"));
        BrowserKit.Zip(Path.Combine(dir, "c.pptx"), ("ppt/slides/slide1.xml", Slide("Slide words")));

        // As in a run's first browser, the environment is made anew; opened on a folder, it shows only
        // that folder (no extra 新标签页).
        Poke.Set(typeof(BubbleBrowserForm), "_env", null);
        var f = Ui.Run(() => { BubbleBrowserForm.OpenPath(null!, dir); return Browser(); });
        var folder = Ui.Run(() => Cur(f));
        // Folder pages load from the preview host. The "📁 docs" text shows the subfolder listed
        // with a folder sign.
        Assert.True(Ui.WaitFor(() => Loaded(folder, "http://popo-preview.appassets/", "📁 docs")));
        Assert.Equal("proj 文件夹", Ui.Run(() => ChipTitle(f, folder)));
        Assert.Equal(1, Ui.Run(() => Tabs(f).Count));

        // Each entry as the folder page's link posts it: {action:'openPath', url:path}.
        foreach (var (name, text) in new[]
        {
            ("pic.png", $"(binary content, {png.Length} bytes)"), ("note.txt", "x < y & z"), ("table.csv", "name qty\r\napple 3"),
            ("a.docx", "Hello docx\r\nSecond line"), ("b.xlsx", "Shared cell 42"), ("c.pptx", "第 1 页\r\nSlide words"),
            ("doc.pdf", "%PDF-1.4 minimal"), ("page.html", "local body"), ("shape.svg", "svg words"), ("docs", "docs"),
        })
        {
            // Each name must appear in the folder page's text before its open message is posted.
            Assert.Contains(name, Ui.Run(() => BrowserKit.Text(folder.Web)));
            Ui.Run(() => BrowserKit.Post(folder.Web, "{\"action\":\"openPath\",\"url\":\"" + Path.Combine(dir, name) + "\"}"));
            // Each opened entry becomes a new current tab whose title starts with the file name.
            // The expected text shows each rendering: the PNG as a byte-count line, CSV and xlsx
            // cells separated by spaces, docx paragraphs on separate lines, and each slide under a
            // page heading.
            Assert.True(Ui.WaitFor(() => Cur(f) != folder && Cur(f).Title.StartsWith(name) && Loaded(Cur(f), "http://popo-preview.appassets/", text)), name);
            // Every entry except the PNG opens with Kind "office", the subfolder included.
            Assert.Equal(name == "pic.png" ? "image" : "office", Ui.Run(() => Cur(f).Kind));
        }
        // The HTML preview keeps the file's own <title> as the document title, while the tab title
        // is the file name.
        Assert.Equal("Local page", Ui.Run(() => Tabs(f).Single(t => t.Title == "page.html").Web.CoreWebView2.DocumentTitle));

        // OpenImageBytes takes raw bytes and a name without an extension; the tab is titled with
        // ".png" added.
        Ui.Run(() => BubbleBrowserForm.OpenImageBytes(null!, png, "shot"));
        Assert.True(Ui.WaitFor(() => Cur(f).Kind == "image" && Cur(f).Title == "shot.png" && Loaded(Cur(f), "http://popo-preview.appassets/", $"(binary content, {png.Length} bytes)")));
    }

    [Fact]
    public void NewTabPage_ActionsArriveAsWebMessages()
    {
        // Show makes the form visible so its new-tab page loads.
        var f = Ui.Run(() => { var b = Browser(); b.Show(); return b; });
        var home = Ui.Run(() => Cur(f));
        Assert.True(Ui.WaitFor(() => Loaded(home, NewTab, "打开终端")));

        // go: the search box's text in this tab; a page on the web then cannot post actions.
        Ui.Run(() => BrowserKit.Post(home.Web, "{\"action\":\"go\",\"url\":\"" + BrowserKit.Http + "go\"}"));
        Assert.True(Ui.WaitFor(() => Loaded(home, BrowserKit.Http + "go", "hello go") && ChipTitle(f, home) == "Page go"));
        Ui.Run(() => BrowserKit.Post(home.Web, "{\"action\":\"openTerminal\"}"));
        Assert.Equal(1, Ui.Run(() => Tabs(f).Count));

        Ui.Run(() => Poke.Key(f, Keys.Control | Keys.T));
        var page = Ui.Run(() => Cur(f));
        Assert.True(Ui.WaitFor(() => Loaded(page, NewTab)));
        Ui.Run(() => BrowserKit.Post(page.Web, "{\"action\":\"ask\"}"));
        // ask opens the ask panel without adding a tab.
        Assert.True(Ui.Run(() => Poke.Get<Panel>(f, "_askPanel").Visible));

        Ui.Run(() => BrowserKit.Post(page.Web, "{\"action\":\"openCloud\"}"));
        // openCloud opens cloud.html from the preview host in a new tab, titled 云盘文件, instead of
        // navigating the new-tab page.
        Assert.True(Ui.WaitFor(() => Cur(f) != page && Loaded(Cur(f), "http://popo-preview.appassets/cloud.html", "打开主站") && ChipTitle(f, Cur(f)) == "云盘文件"));

        // This and the later actions are still posted from the new-tab page, even though another
        // tab is current now.
        Ui.Run(() => BrowserKit.Post(page.Web, "{\"action\":\"openTerminal\"}"));
        var term = Ui.Run(() => Cur(f));
        Assert.Equal(("term", "终端"), Ui.Run(() => (term.Kind, Poke.Get<Label>(f, "_urlHost").Text)));
        // $((6*7)) is shell arithmetic, so seeing "popo-42" on its own line shows a shell ran the
        // command rather than just repeating the typed text.
        Ui.Run(() => { term.TermIn!.Text = "echo popo-$((6*7))"; Poke.Key(term.TermIn, Keys.Enter); });
        Assert.True(Ui.WaitFor(() => term.TermOut!.Text.Contains("泡泡终端") && term.TermOut.Text.Contains("\npopo-42")), Ui.Run(() => term.TermOut!.Text));

        // The three picker actions open their dialog, which is cancelled here.
        foreach (var (action, title) in new[] { ("openFile", "打开文件"), ("newFile", "新建文件"), ("openFolder", "") })
        {
            // openFolder's title to match is empty, so any modal dialog that is open passes.
            Ui.Run(() => BrowserKit.Post(page.Web, "{\"action\":\"" + action + "\"}"));
            Form? dlg = null;
            Assert.True(Ui.WaitFor(() => (dlg = BrowserKit.Dialog(d => d.Text.Contains(title))) is not null), action);
            // Setting DialogResult closes the modal dialog as cancelled. The wait below makes sure
            // it is gone before the next action.
            Ui.Run(() => dlg!.DialogResult = DialogResult.Cancel);
            Assert.True(Ui.WaitFor(() => BrowserKit.Dialog(_ => true) is null), action);
        }
        // Four tabs: the web page, the new-tab page, the cloud page and the terminal. The
        // cancelled pickers add none.
        Assert.Equal(4, Ui.Run(() => Tabs(f).Count));
    }

    [Theory]
    [InlineData("example.com/a b", "https://www.bing.com/search?q=example.com%2Fa%20b")]
    [InlineData("popo 浏览器", "https://www.bing.com/search?q=popo%20%E6%B5%8F%E8%A7%88%E5%99%A8")]
    [InlineData("example.com/x?y=1", "https://example.com/x?y=1")]
    [InlineData("  http://127.0.0.1:9/p  ", "http://127.0.0.1:9/p")]
    [InlineData("C:\\Users\\a.txt", "C:\\Users\\a.txt")]
    [InlineData("TEMP", "TEMP")]
    [InlineData("", "")]
    public void NormalizeAddress_UrlSearchOrLocalPath(string typed, string expected)
    {
        // "TEMP" is replaced by a newly made scratch folder path, which is used as both the input
        // and the expected result.
        if (typed == "TEMP") typed = expected = BrowserKit.Scratch();
        // NormalizeAddress is a static member, called by reflection with the typed text.
        Assert.Equal(expected, Poke.Call(typeof(BubbleBrowserForm), "NormalizeAddress", typed));
    }

    [Theory]
    [InlineData("preview", "sub/p #1.html", "http://popo-preview.appassets/sub/p%20%231.html")]
    [InlineData("assets", "newtab.html", "http://popo-browser.appassets/newtab.html")]
    [InlineData("elsewhere", "C# notes 100%.png", "http://popo-preview.appassets/")]
    [InlineData("missing", "gone.png", "file:///")]
    public void ToAssetUrl_MapsAppFoldersAndCopiesOtherFiles(string where, string name, string prefix)
    {
        var f = Ui.Run(Browser);
        var preview = Path.Combine(Service.DataDir, "bubble-preview");
        // where picks the folder: the preview or assets folder under Service.DataDir, or a new
        // scratch folder for "elsewhere" and "missing".
        var path = Path.Combine(where == "preview" ? preview : where == "assets" ? Path.Combine(Service.DataDir, "bubble-browser-assets") : BrowserKit.Scratch(), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only the preview and elsewhere files are written. The assets case is mapped by path
        // alone, and the missing file must not exist.
        if (where is "preview" or "elsewhere") File.WriteAllText(path, "content of " + name);
        var url = Ui.Run(() => (string)Poke.Call(f, "ToAssetUrl", path)!);
        Assert.StartsWith(prefix, url);
        // For the two app folders the whole URL is known; for a copied file only the prefix is
        // checked.
        if (where is "preview" or "assets") Assert.Equal(prefix, url);
        // The address names a copy in the preview folder, which the page view maps to.
        if (where == "elsewhere") Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(preview, Uri.UnescapeDataString(new Uri(url).AbsolutePath.TrimStart('/')))));
    }

    /// <summary>
    /// The SpreadsheetML namespace used by the xlsx parts built here.
    /// </summary>
    const string Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Minimal WordprocessingML: one w:p holding one run per paragraph string.
    /// </summary>
    static string Word(params string[] paragraphs) =>
        "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body>"
        + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>")) + "</w:body></w:document>";

    /// <summary>
    /// A minimal slide with all its text in one a:t element.
    /// </summary>
    static string Slide(string text) =>
        $"<p:sld xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main'><a:t>{text}</a:t></p:sld>";

    /// <summary>
    /// count is how often piece occurs, found from how much shorter the HTML gets when every
    /// occurrence is removed, divided by the piece's length. 801 paragraphs give 800 &lt;p&gt;, and
    /// 81 rows of 25 cells give 80 × 24 &lt;td&gt;. 201 CSV lines give 200 rows, and 31 slides give
    /// 30, the last headed 第 30 页. .txt is escaped inside &lt;pre&gt;, .doc gives a failure page,
    /// and .odt gives an unsupported-format page titled with the file name.
    /// </summary>
    [Theory]
    [InlineData(".docx", "<p>", 800, "<p>P799</p>")]
    [InlineData(".xlsx", "<td>", 80 * 24, "<td>S79</td>")]
    [InlineData(".csv", "<tr>", 200, "<td>a199</td><td>b199</td>")]
    [InlineData(".pptx", "<div class=slide>", 30, "第 30 页</div><p>T29</p>")]
    [InlineData(".txt", "&lt;b&gt; &amp; &quot;q&quot;", 1, "<pre>")]
    [InlineData(".doc", "预览失败", 1, "系统打开")]
    [InlineData(".odt", "暂不支持该格式", 1, "<title>f.odt</title>")]
    public void OfficePreview_FormatsLimitsAndFailurePages(string ext, string piece, int count, string contains)
    {
        var path = Path.Combine(BrowserKit.Scratch(), "f" + ext);
        // 801 items, one more than the largest limit checked, so every format runs past its cut.
        var n = Enumerable.Range(0, 801);
        switch (ext)
        {
            case ".docx": BrowserKit.Zip(path, ("word/document.xml", Word(n.Select(i => "P" + i).ToArray()))); break;
            case ".xlsx":
                BrowserKit.Zip(path, ("xl/sharedStrings.xml", $"<sst xmlns='{Sheet}'>" + string.Concat(n.Take(81).Select(i => $"<si><t>S{i}</t></si>")) + "</sst>"),
                    ("xl/worksheets/sheet1.xml", $"<worksheet xmlns='{Sheet}'><sheetData>" + string.Concat(n.Take(81).Select(i =>
                        $"<row><c t='s'><v>{i}</v></c>" + string.Concat(n.Take(24).Select(j => $"<c><v>{j}</v></c>")) + "</row>")) + "</sheetData></worksheet>"));
                break;
            case ".csv": File.WriteAllLines(path, n.Take(201).Select(i => $"a{i},b{i}")); break;
            case ".pptx": BrowserKit.Zip(path, n.Take(31).Select(i => ($"ppt/slides/slide{i + 1}.xml", Slide("T" + i))).ToArray()); break;
            case ".txt": File.WriteAllText(path, "<b> & \"q\""); break;
            default: File.WriteAllText(path, "plain old binary"); break;
        }
        var html = OfficePreview.HtmlFor(path);
        Assert.Equal(count, (html.Length - html.Replace(piece, "").Length) / piece.Length);
        Assert.Contains(contains, html);
    }
}
