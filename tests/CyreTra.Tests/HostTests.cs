/*
 * Checks where HostForm and BubbleOpen send things to open. The first test starts the main window
 * with a folder, a URL, a PNG and another file, and expects the session status, an app window, an
 * image viewer and two browser tabs. The theory writes open-prefs.txt choices that send each
 * target to the system shell. Since the shell cannot open them here, it expects a warning box and
 * no in-app window.
 */
namespace CyreTra.Tests;

public class HostTests
{
    /// <summary>
    /// Builds a throwaway folder holding a proj subfolder, a 4×4 PNG and a non-image file, one of
    /// each target kind.
    /// </summary>
    static string Scratch()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cyretra-host-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(Path.Combine(dir, "proj"));
        using (var bmp = new Bitmap(4, 4)) bmp.Save(Path.Combine(dir, "pic.png"));
        File.WriteAllText(Path.Combine(dir, "notes.bin"), "data");
        return dir;
    }

    /// <summary>
    /// Reads the shared browser window's tab list; GetOrCreate makes that window if no target has
    /// opened it yet.
    /// </summary>
    static List<BrowserTab> Tabs() => Ui.Run(() => Poke.Get<List<BrowserTab>>(BubbleBrowserForm.GetOrCreate(), "_tabs"));

    [Fact]
    public void MainWindowShowsSessionAndOpensCommandLineTargetsThroughTheOpener()
    {
        var url = Service.Url;
        // Removing the prefs file leaves every choice at its default, so the defaults decide where
        // each target opens.
        File.Delete(Path.Combine(Service.DataDir, "open-prefs.txt"));
        var dir = Scratch();
        var host = Ui.Run(() =>
        {
            var f = new HostForm([Path.Combine(dir, "proj"), url + "page", Path.Combine(dir, "pic.png"), Path.Combine(dir, "notes.bin")]);
            f.Show();
            return f;
        });
        var texts = Ui.Run(() => Poke.All(host).Select(c => c.Text).ToList());
        Assert.Contains("服务器：" + url, texts);
        Assert.Contains("已登录", texts);
        Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<BubbleAppForm>().Any() && Application.OpenForms.OfType<BubbleImageViewerForm>().Any()));
        // Exactly two matching tabs: the folder, titled "proj 文件夹", and the URL.
        Assert.True(Ui.WaitFor(() => Tabs().Count(t => t.Title == "proj 文件夹" || t.Address == url + "page") == 2));
        Ui.CloseAll();
    }

    [Theory]
    [InlineData("browser\nsystem\napp", "http://127.0.0.1:9/x")]
    [InlineData("system\npopo\napp", "https://127.0.0.1:9/y")]
    [InlineData("app\npopo\nsystem", "pic.png")]
    [InlineData("app\npopo\nsystem", "notes.bin")]
    public void SystemChoicesGoToTheShellAndTellTheUserWhenItCannot(string prefs, string target)
    {
        Directory.CreateDirectory(Service.DataDir);
        File.WriteAllText(Path.Combine(Service.DataDir, "open-prefs.txt"), prefs);
        if (!target.StartsWith("http")) target = Path.Combine(Scratch(), target);
        // BubbleOpen gets a null owner here; the warning that follows is a box titled 泡泡AI.
        Ui.Post(() => BubbleOpen.Open(null!, target));
        // This host has no shell handler, so OpenSystem warns.
        Assert.True(Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "泡泡AI" && f.GetType().Name == "MessageBoxForm")));
        // None of the three in-app window kinds may be open after a system choice.
        Assert.Empty(Ui.Open<BubbleBrowserForm>().Concat<Form>(Ui.Open<BubbleAppForm>()).Concat(Ui.Open<BubbleImageViewerForm>()));
        Ui.CloseAll();
        // Deleted so later tests load default choices.
        File.Delete(Path.Combine(Service.DataDir, "open-prefs.txt"));
    }
}
