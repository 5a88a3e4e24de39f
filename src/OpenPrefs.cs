/*
 * Keeps three open-mode choices in static properties, loads them from a three-line UTF-8 text file
 * under local application data and turns them into Chinese labels for display. Save writes the raw
 * values and then calls Load, so a value outside a property's allowed set is read back as that
 * property's default and never stays in the properties.
 */
using System.Text;

namespace CyreTra;

/// <summary>「打开方式」：网页及云文件、外部浏览器、图片及本地文件各用什么打开。</summary>
internal static class OpenPrefs
{
    /// <summary>app | browser | system</summary>
    public static string WebCloudMode { get; private set; } = "app";
    /// <summary>popo | system</summary>
    public static string ExternalBrowser { get; private set; } = "popo";
    /// <summary>app | system</summary>
    public static string ImageLocalMode { get; private set; } = "app";

    static string FilePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra", "open-prefs.txt");

    /// <summary>Reads web, ext and img lines; a missing file or an unknown value gives the default.</summary>
    public static void Load()
    {
        string[] v = [];
        // Any read error is swallowed, so an unreadable file leaves every property at its default.
        try { if (File.Exists(FilePath())) v = File.ReadAllLines(FilePath(), Encoding.UTF8); } catch { }
        // Missing lines count as empty, so a one-line file holding browser gives browser, popo and
        // app.
        string at(int i) => i < v.Length ? v[i].Trim() : "";
        WebCloudMode = at(0) is "browser" or "system" ? at(0) : "app";
        ExternalBrowser = at(1) == "system" ? "system" : "popo";
        ImageLocalMode = at(2) == "system" ? "system" : "app";
    }

    public static void Save(string web, string ext, string img)
    {
        var path = FilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, [web, ext, img], Encoding.UTF8);
        Load();
    }

    public static string LabelWebCloud() => WebCloudMode switch
    {
        "browser" => "泡泡浏览器",
        "system" => "系统默认浏览器",
        _ => "泡泡应用内",
    };

    public static string LabelExternal() => ExternalBrowser == "system" ? "系统默认浏览器" : "泡泡浏览器";

    public static string LabelImageLocal() => ImageLocalMode == "system" ? "系统默认应用" : "泡泡应用内";
}
