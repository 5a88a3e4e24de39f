namespace CyreTra;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains(ApplyUpdate.Flag, StringComparer.OrdinalIgnoreCase)) return ApplyUpdate.Run(args);
        int combo = ComboLocal.TryRunFromArgs(args);
        if (combo >= 0) return combo;
        ApplicationConfiguration.Initialize();
        Application.Run(new HostForm(args));
        return 0;
    }

    /// <summary>Per-user install folder (created): the pets work dir and the desktop shortcut point here.</summary>
    internal static string InstallDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra", "dist");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes the running program's icon into InstallDir when missing.</summary>
    internal static void EnsureInstallIcon()
    {
        var ico = Path.Combine(InstallDir(), "CyreTra.ico");
        if (File.Exists(ico)) return;
        using var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (icon == null) return;
        using var fs = File.Create(ico);
        icon.Save(fs);
    }

    /// <summary>
    /// Creates (with force, rewrites) 泡泡AI.lnk on the desktop, pointing at InstallDir's CyreTra.exe;
    /// skipped when WScript.Shell is not registered.
    /// </summary>
    internal static void EnsureDesktopShortcut(bool force)
    {
        var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "泡泡AI.lnk");
        if (File.Exists(lnk) && !force) return;
        var wsh = Type.GetTypeFromProgID("WScript.Shell");
        if (wsh == null) return;
        var dir = InstallDir();
        dynamic shell = Activator.CreateInstance(wsh)!;
        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = Path.Combine(dir, "CyreTra.exe");
        sc.WorkingDirectory = dir;
        sc.Description = "泡泡AI";
        var ico = Path.Combine(dir, "CyreTra.ico");
        sc.IconLocation = File.Exists(ico) ? ico : sc.TargetPath + ",0";
        sc.Save();
    }
}
