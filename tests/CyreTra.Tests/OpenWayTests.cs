/*
 * Tests OpenWaySettingsForm and OpenPrefs against the shared open-prefs.txt. Clicking a row cycles
 * its value, 完成 saves and closes, and Esc closes without saving. Load falls back to defaults for
 * unknown or absent lines.
 */
namespace CyreTra.Tests;

public class OpenWayTests
{
    static string PrefsFile => Path.Combine(Service.DataDir, "open-prefs.txt");

    /// <summary>
    /// A settings row is any Panel holding a Label tagged "val"; Val reads that label's text.
    /// </summary>
    static List<Panel> Rows(Form f) => Poke.All(f).OfType<Panel>().Where(p => p.Controls.OfType<Label>().Any(l => l.Tag as string == "val")).ToList();

    static string Val(Panel row) => row.Controls.OfType<Label>().Single(l => l.Tag as string == "val").Text;

    [Fact]
    public void CycleThenDoneSavesAndReopenShowsSaved_CloseDiscards()
    {
        Directory.CreateDirectory(Service.DataDir);
        File.Delete(PrefsFile);
        Ui.Run(() =>
        {
            var f = new OpenWaySettingsForm();
            f.Show();
            var rows = Rows(f);
            Assert.Equal(["泡泡应用内", "泡泡浏览器", "泡泡应用内"], rows.Select(Val));
            // One click moves each row one step: in-app becomes the bubble browser, the bubble
            // browser becomes the system browser, and in-app becomes the system app.
            Poke.Click(rows[0]);
            Poke.Click(rows[1]);
            Poke.Click(rows[2]);
            Assert.Equal(["泡泡浏览器", "系统默认浏览器", "系统默认应用"], rows.Select(Val));
            Poke.All(f).OfType<Button>().Single(b => b.Text == "完成").PerformClick();
            Assert.True(f.IsDisposed);

            var g = new OpenWaySettingsForm();
            g.Show();
            rows = Rows(g);
            Assert.Equal(["泡泡浏览器", "系统默认浏览器", "系统默认应用"], rows.Select(Val));
            Poke.Click(rows[0]);
            // Esc after a change must discard it; Load below still sees the values 完成 saved.
            Poke.Key(g, Keys.Escape);
            Assert.True(g.IsDisposed);
        });
        OpenPrefs.Load();
        // The three saved labels map to the file values browser, system and system.
        Assert.Equal(("browser", "system", "system"), (OpenPrefs.WebCloudMode, OpenPrefs.ExternalBrowser, OpenPrefs.ImageLocalMode));
    }

    [Fact]
    public void UnknownOrMissingValuesLoadAsDefaults()
    {
        Directory.CreateDirectory(Service.DataDir);
        // Only two lines, both unknown: each falls back to its default, and so does the missing
        // third line.
        File.WriteAllLines(PrefsFile, ["cloud", "edge"]);
        OpenPrefs.Load();
        Assert.Equal(("app", "popo", "app"), (OpenPrefs.WebCloudMode, OpenPrefs.ExternalBrowser, OpenPrefs.ImageLocalMode));
        Assert.Equal(("泡泡应用内", "泡泡浏览器", "泡泡应用内"), (OpenPrefs.LabelWebCloud(), OpenPrefs.LabelExternal(), OpenPrefs.LabelImageLocal()));
        File.Delete(PrefsFile);
    }
}
