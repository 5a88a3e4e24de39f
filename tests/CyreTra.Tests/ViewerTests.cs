/*
 * Tests BubbleImageViewerForm and BubbleAppForm. ShowImage opens a viewer for a path, URL or cloud
 * name with an optional downloader, and returns the newest viewer. Warning waits for a box by
 * title, reads it and closes it with OK. The viewer tests cover loading from a file, the web and a
 * downloader, the zoom keys, and the warnings for bad data. The app-window test covers how each
 * file type shows, 打开位置, 系统打开 and a WebView2 start failure.
 */
namespace CyreTra.Tests;

public class ViewerTests : IDisposable
{
    /// <summary>
    /// xUnit calls Dispose after each test, so windows from one test never reach the next.
    /// </summary>
    public void Dispose() => Ui.CloseAll();

    static BubbleImageViewerForm ShowImage(string urlOrPath, string name, Func<Task<(byte[]?, string?)>>? downloader) => Ui.Run(() =>
    {
        BubbleImageViewerForm.ShowImage(null!, urlOrPath, name, downloader);
        // Last picks the viewer just opened, since earlier viewers from the same test may still be
        // open.
        return Application.OpenForms.OfType<BubbleImageViewerForm>().Last();
    });

    static Image? Img(BubbleImageViewerForm f) => Poke.Get<Image?>(f, "_img");

    /// <summary>Waits for the warning box of the given title, reads its text and closes it.</summary>
    static string Warning(string title)
    {
        Form? box = null;
        Assert.True(Ui.WaitFor(() => (box = BrowserKit.Dialog(d => d.Text == title)) is not null), title);
        return Ui.Run(() =>
        {
            var text = BrowserKit.MessageText(box!);
            // Setting DialogResult closes the modal box and returns OK to the code that showed it.
            box!.DialogResult = DialogResult.OK;
            return text;
        });
    }

    [Fact]
    public void ImageViewer_FileUrlAndDownloader_ZoomKeysAndEsc()
    {
        var path = Path.Combine(BrowserKit.Scratch(), "pic.png");
        File.WriteAllBytes(path, BrowserKit.Png(100, 50));
        var f = ShowImage(path, "pic.png", null);
        // The image loads asynchronously, so the test waits until _img has the PNG's 100×50 size.
        Assert.True(Ui.WaitFor(() => Img(f)?.Size == new Size(100, 50)));
        Ui.Run(() =>
        {
            var pic = Poke.Get<PictureBox>(f, "_pic");
            Assert.Equal("🫧 泡泡图片查看器 · pic.png", Poke.Get<Label>(f, "_title").Text);
            Poke.Key(f, Keys.Oemplus);
            // One zoom-in step multiplies the size by 1.15f and undocks the picture, so 100×50
            // becomes about 115×57.
            Assert.Equal((DockStyle.None, new Size((int)(100 * 1.15f), (int)(50 * 1.15f))), (pic.Dock, pic.Size));
            Poke.Key(f, Keys.Subtract);
            // Zooming back out to scale 1 docks the picture to fill the window again.
            Assert.Equal(DockStyle.Fill, pic.Dock);
            Poke.Key(f, Keys.OemMinus);
            Poke.Key(f, Keys.OemMinus);
            // Two steps below 1 put the width at (int)(100/1.15/1.15), about 75. The height reads
            // 40, not the 37 the scale alone would give.
            Assert.Equal(new Size((int)(100 / 1.15f / 1.15f), 40), pic.Size);
            // D0 returns to fill mode, and Esc then closes and disposes the window.
            Poke.Key(f, Keys.D0);
            Assert.Equal(DockStyle.Fill, pic.Dock);
            Poke.Key(f, Keys.Escape);
            Assert.True(f.IsDisposed);
        });

        // With an empty name, the title takes web.png from the URL, which serves a 60×30 image.
        // The cloud item loads only through its downloader.
        var web = ShowImage(BrowserKit.Http + "web.png", "", null);
        var got = ShowImage("cloud://file/9", "云盘图.png", () => Task.FromResult<(byte[]?, string?)>((BrowserKit.Png(20, 10), null)));
        Assert.True(Ui.WaitFor(() => Img(web)?.Size == new Size(60, 30) && Img(got)?.Size == new Size(20, 10)));
        Assert.Equal(("🫧 泡泡图片查看器 · web.png", "🫧 泡泡图片查看器 · 云盘图.png"),
            Ui.Run(() => (Poke.Get<Label>(web, "_title").Text, Poke.Get<Label>(got, "_title").Text)));
    }

    /// <summary>
    /// A file that is not an image, a source with neither file nor downloader, a downloader error
    /// and a downloader returning nothing all end the same way. Each gives a 打开图片失败 warning
    /// carrying that reason, and no image is set.
    /// </summary>
    [Theory]
    [InlineData("file", "not an image at all", "打开图片失败")]
    [InlineData("nowhere", "", "图片为空")]
    [InlineData("downloader", "网络断了", "网络断了")]
    [InlineData("downloader", null, "无法下载图片")]
    public void ImageViewer_BadDataEndsInAWarning(string source, string? data, string expected)
    {
        var target = source == "file" ? Path.Combine(BrowserKit.Scratch(), "bad.png") : "cloud://missing";
        if (source == "file") File.WriteAllText(target, data);
        var f = ShowImage(target, "bad.png", source == "downloader" ? () => Task.FromResult<(byte[]?, string?)>((null, data)) : null);
        var text = Warning("泡泡图片查看器");
        Assert.StartsWith("打开图片失败：\n", text);
        Assert.Contains(expected, text);
        Assert.Null(Ui.Run(() => Img(f)));
    }

    [Fact]
    public void AppWindow_ListedTypesInfoPageSystemOpenAndReveal()
    {
        var dir = BrowserKit.Scratch();
        string json = Path.Combine(dir, "data.json"), png = Path.Combine(dir, "p.png"), other = Path.Combine(dir, "model.step");
        File.WriteAllText(json, "{\"k\": \"value in json\"}");
        File.WriteAllBytes(png, BrowserKit.Png(4, 4));
        File.WriteAllText(other, "ISO-10303");
        BubbleAppForm Show(string p) => Ui.Run(() =>
        {
            BubbleAppForm.ShowPath(null!, p);
            return Application.OpenForms.OfType<BubbleAppForm>().Last();
        });
        // Reads a window's WebView2 control, whose page source and text the asserts inspect.
        var web = (Func<BubbleAppForm, Microsoft.Web.WebView2.WinForms.WebView2>)(f => Poke.Get<Microsoft.Web.WebView2.WinForms.WebView2>(f, "_web"));

        var a = Show(json);
        var b = Show(png);
        var c = Show(other);
        // JSON shows as its text, with the page source being the file's URI.
        Assert.True(Ui.WaitFor(() => BrowserKit.Source(web(a)) == new Uri(json).AbsoluteUri && BrowserKit.Text(web(a)).Contains("value in json")));
        // A PNG opened in the app window shows as binary content, not as a picture.
        Assert.True(Ui.WaitFor(() => BrowserKit.Source(web(b)) == new Uri(png).AbsoluteUri && BrowserKit.Text(web(b)).StartsWith("(binary content")));
        // A type without a view gets an info page: name, full path, size and a type label. 9 B is
        // the length of "ISO-10303".
        Assert.True(Ui.WaitFor(() => BrowserKit.Text(web(c)).Contains("🫧 model.step\r\n" + other + "\r\n9 B · STEP 文件")));
        Assert.Equal(("🫧 泡泡应用 · model.step", other + " · 9 B"), Ui.Run(() => (Poke.Get<Label>(c, "_title").Text, Poke.Get<Label>(c, "_meta").Text)));

        // 打开位置 runs explorer /select with the file; an explorer.exe on PATH stands in and writes down its arguments.
        var bin = BrowserKit.Scratch();
        // The script writes its arguments into args in the same folder, and PATH is put back in
        // finally.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$@\" > '{bin}/args'\n");
        // The wait makes sure the script is executable before the click runs it.
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin}/explorer.exe\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Ui.Run(() => Poke.Click(Poke.All(c).OfType<Button>().Single(x => x.Text == "打开位置")));
            // explorer receives one argument, "/select," joined to the path with no space.
            Assert.True(Ui.WaitFor(() => File.Exists(Path.Combine(bin, "args")) && File.ReadAllText(Path.Combine(bin, "args")) == "/select," + other + "\n"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // 系统打开 hands the file to the shell; this host has no handler, so the user is told.
        Ui.Post(() => Poke.Click(Poke.All(c).OfType<Button>().Single(x => x.Text == "系统打开")));
        // The box title is 泡泡AI, and its text names the file that could not be opened.
        Assert.Contains("无法用系统打开：" + other, Warning("泡泡AI"));
        Ui.Run(() => Poke.Key(c, Keys.Escape));
        // Esc closed only c; a and b stay open, in opening order.
        Assert.Equal([a, b], Ui.Open<BubbleAppForm>());

        // WebView2 cannot start (its data folder cannot be made): the error shows over the browser.
        var wv2 = Path.Combine(Service.DataDir, "bubble-app-wv2");
        // A plain file where the WebView2 data folder should be keeps the folder from being made,
        // and finally removes it.
        Directory.Delete(wv2, true);
        File.WriteAllText(wv2, "");
        try
        {
            var d = Show(json);
            // On failure, the window's first control is a label starting 泡泡应用加载失败.
            Assert.True(Ui.WaitFor(() => d.Controls[0] is Label l && l.Text.StartsWith("泡泡应用加载失败")));
        }
        finally { File.Delete(wv2); }
    }
}
