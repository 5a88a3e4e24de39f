using System.Diagnostics;

namespace CyreTra;

/// <summary>按「打开方式」把链接、文件夹、图片和文件交给泡泡窗口或系统。</summary>
internal static class BubbleOpen
{
    public static bool IsImageExt(string ext) => ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".ico" or ".tif" or ".tiff";

    /// <summary>Opens the path or URL with the shell; tells the user when the host cannot.</summary>
    public static void OpenSystem(string path)
    {
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("无法用系统打开：" + path + "\n" + ex.Message, "泡泡AI", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// A URL follows WebCloudMode (and ExternalBrowser for browser), a folder goes to the bubble
    /// browser, an image and any other file follow ImageLocalMode.
    /// </summary>
    public static void Open(IWin32Window owner, string target)
    {
        OpenPrefs.Load();
        bool system = OpenPrefs.ImageLocalMode == "system";
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var web = OpenPrefs.WebCloudMode;
            if (web == "system" || (web == "browser" && OpenPrefs.ExternalBrowser == "system")) OpenSystem(target);
            else BubbleBrowserForm.OpenUrl(owner, target);
        }
        else if (Directory.Exists(target)) BubbleBrowserForm.OpenPath(owner, target);
        else if (system) OpenSystem(target);
        else if (IsImageExt(Path.GetExtension(target).ToLowerInvariant())) BubbleImageViewerForm.ShowImage(owner, target, Path.GetFileName(target), null);
        else BubbleAppForm.ShowPath(owner, target);
    }
}
