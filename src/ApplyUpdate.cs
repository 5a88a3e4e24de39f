/*
 * Replaces an installed executable with the copy that is currently running, then relaunches it.
 * Run reads a JSON argument file named after the flag, waits for the old process to exit, and
 * calls TryUnlockInstall to end other processes that hold the install path. It then moves the
 * installed file to a .bak backup and copies itself into place, restoring the backup when an
 * attempt fails. After a successful copy it checks the version, refreshes the icon and shortcuts,
 * starts the installed program and deletes the argument file. Exit codes are 0 for success, 1 for
 * an unexpected exception, 2 for no usable argument file, 3 for no source executable and 4 for a
 * failed copy.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CyreTra;

/// <summary>
/// 旧版自更新：由 --popo-apply-update 执行，解决占用、复制、重启。
/// </summary>
internal static class ApplyUpdate
{
    internal const string Flag = "--popo-apply-update";

    internal static int Run(string[] args)
    {
        string? argsPath = null;
        // Only the first occurrence of the flag counts; if the flag is the last argument, argsPath
        // stays null and Run returns 2.
        for (int i = 0; i < args.Length; i++)
        {
            if (!string.Equals(args[i], Flag, StringComparison.OrdinalIgnoreCase)) continue;
            if (i + 1 >= args.Length) break;
            argsPath = args[i + 1];
            break;
        }
        if (string.IsNullOrWhiteSpace(argsPath))
        {
            return 2;
        }

        if (!File.Exists(argsPath))
        {
            // A value that is not an existing file is used as a token naming a temp file
            // "cyretra-update-args-<token>.json".
            string fb = Path.Combine(Path.GetTempPath(), "cyretra-update-args-" + argsPath + ".json");
            if (File.Exists(fb)) argsPath = fb;
        }
        if (string.IsNullOrWhiteSpace(argsPath) || !File.Exists(argsPath)) return 2;
        // The JSON "log" property can replace this path before the first Log call.
        string logPath = Path.Combine(Path.GetTempPath(), "cyretra-update-log.txt");
        // Logging failures are swallowed so they never abort the update.
        void Log(string m) { try { File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + m + "\r\n", Encoding.UTF8); } catch { } }
        try
        {
            string json = File.ReadAllText(argsPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Only pid and the optional fields may be absent; a missing tmp, inst or dir makes
            // GetProperty throw, which reaches the outer catch and returns 1.
            int pid = r.TryGetProperty("pid", out var p) ? p.GetInt32() : 0;
            string tmp = r.GetProperty("tmp").GetString() ?? "";
            string inst = r.GetProperty("inst").GetString() ?? "";
            string dir = r.GetProperty("dir").GetString() ?? "";
            string legacy = r.TryGetProperty("legacy", out var lg) ? lg.GetString() ?? "" : "";
            string lnk = r.TryGetProperty("lnk", out var lk) ? lk.GetString() ?? "" : "";
            string ico = r.TryGetProperty("ico", out var ic) ? ic.GetString() ?? "" : "";
            string expectVer = r.TryGetProperty("expectVer", out var ev) ? ev.GetString() ?? "" : "";
            if (r.TryGetProperty("log", out var lp) && !string.IsNullOrWhiteSpace(lp.GetString())) logPath = lp.GetString()!;
            Log("apply begin pid=" + pid);

            // The running executable is the source of the copy; tmp is used only when that path is
            // unavailable.
            string self = Environment.ProcessPath ?? Application.ExecutablePath;
            if (string.IsNullOrWhiteSpace(self) || !File.Exists(self)) self = tmp;
            if (string.IsNullOrWhiteSpace(self) || !File.Exists(self)) { Log("no self exe"); return 3; }

            if (pid > 0)
            {
                // Polls up to 180 times at 500 ms, about 90 seconds; an ArgumentException from
                // GetProcessById means the pid no longer exists.
                for (int i = 0; i < 180; i++)
                {
                    try
                    {
                        using var proc = Process.GetProcessById(pid);
                        if (proc.HasExited) break;
                    }
                    catch (ArgumentException) { break; }
                    Thread.Sleep(500);
                }
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    // A process still alive after the wait is killed with its process tree and
                    // given up to 8 seconds to exit.
                    if (!proc.HasExited) { Log("kill stubborn pid " + pid); proc.Kill(true); proc.WaitForExit(8000); }
                }
                catch { }
            }

            // Short pauses around the unlock give the system time to release file handles.
            Thread.Sleep(500);
            TryUnlockInstall(inst, Log);
            Thread.Sleep(400);

            Directory.CreateDirectory(dir);
            bool copied = false; Exception? lastErr = null;
            string bak = inst + ".bak";
            // Up to 80 attempts, each failure followed by an unlock and a 400 ms pause.
            for (int i = 0; i < 80; i++)
            {
                bool moved = false;
                try
                {
                    if (File.Exists(inst))
                    {
                        // A stale backup is removed first; the overwriting Move below also covers
                        // the case where this delete fails.
                        try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                        // If the first move fails, the unlock runs once more and the move is
                        // retried; a second failure goes to the catch below.
                        try { File.Move(inst, bak, true); }
                        catch
                        {
                            TryUnlockInstall(inst, Log);
                            Thread.Sleep(400);
                            File.Move(inst, bak, true);
                        }
                        moved = true;
                    }
                    File.Copy(self, inst, true);
                    copied = true;
                    // The backup is removed only after the copy succeeds, and a failed delete is
                    // ignored.
                    try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                    break;
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    // The original goes back in place, over any partial copy, before the next attempt.
                    if (moved) try { File.Move(bak, inst, true); } catch { }
                    TryUnlockInstall(inst, Log);
                    Thread.Sleep(400);
                }
            }
            if (!copied)
            {
                Log("copy_failed " + lastErr?.Message);
                // The new executable is started from its temporary location so a program still
                // runs, while the install stays as it was.
                try { Process.Start(new ProcessStartInfo { FileName = self, UseShellExecute = true, WorkingDirectory = dir }); Log("started_tmp_fallback"); } catch (Exception ex) { Log("fallback_fail " + ex.Message); }
                return 4;
            }
            Log("copied -> " + inst);
            try
            {
                var fvi = FileVersionInfo.GetVersionInfo(inst);
                string fv = fvi.FileVersion ?? "";
                Log("installed_ver " + fv);
                if (!string.IsNullOrWhiteSpace(expectVer) && !fv.StartsWith(expectVer, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(NormalizeVer(fv), NormalizeVer(expectVer), StringComparison.OrdinalIgnoreCase))
                    Log("version_mismatch expect=" + expectVer + " got=" + fv);
            }
            catch (Exception ex) { Log("ver_check " + ex.Message); }

            if (!string.IsNullOrWhiteSpace(legacy))
            {
                // The legacy path receives the same executable, and a failure there is ignored.
                try { File.Copy(self, legacy, true); } catch { }
            }
            try
            {
                // Failures here are logged and do not stop the shortcut update or the relaunch.
                Program.EnsureInstallIcon();
                Program.EnsureDesktopShortcut(true);
                Log("shortcut_ok_ensure");
            }
            catch (Exception ex) { Log("shortcut_ensure_fail " + ex.Message); }
            if (!string.IsNullOrWhiteSpace(lnk))
            {
                try
                {
                        // The shortcut is written through the late-bound WScript.Shell COM object;
                        // if that ProgID is not registered, this step is skipped without a log
                        // entry.
                        var wsh = Type.GetTypeFromProgID("WScript.Shell");
                        if (wsh != null)
                        {
                            dynamic shell = Activator.CreateInstance(wsh)!;
                            dynamic sc = shell.CreateShortcut(lnk);
                            sc.TargetPath = inst;
                            sc.WorkingDirectory = dir;
                            sc.Description = "泡泡AI";
                            // Without a usable icon file, the icon falls back to the first icon
                            // resource of the installed executable ("path,0").
                            sc.IconLocation = !string.IsNullOrWhiteSpace(ico) && File.Exists(ico) ? ico : inst + ",0";
                            sc.Save();
                            Log("shortcut_ok_lnk");
                        }
                }
                catch (Exception ex)
                {
                    Log("shortcut_fail " + ex.Message);
                }
            }

            try
            {
                Process.Start(new ProcessStartInfo { FileName = inst, WorkingDirectory = dir, UseShellExecute = true });
                Log("started");
            }
            catch (Exception ex)
            {
                Log("start_fail " + ex.Message);
                // If the installed program cannot be started, the source executable is launched
                // instead; an exception here reaches the outer catch and returns 1.
                Process.Start(new ProcessStartInfo { FileName = self, UseShellExecute = true });
            }
            // The argument file is deleted only on the success path.
            try { File.Delete(argsPath); } catch { }
            return 0;
        }
        catch (Exception ex)
        {
            Log("fatal " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Kills processes with any of three names whose main module is the install path or cannot be
    /// read, so the file can be moved; the current process is always skipped.
    /// </summary>
    private static void TryUnlockInstall(string inst, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(inst)) return;
        int selfId = Environment.ProcessId;
        try
        {
            foreach (string name in new[] { "CyreTraApp", "CyreTra", "泡泡AI" })
            {
                foreach (var proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        if (proc.Id == selfId) continue;
                        // Reading MainModule can throw, for example when access is denied; fn then
                        // stays null and the process is killed on its name alone.
                        string? fn = null; try { fn = proc.MainModule?.FileName; } catch { }
                        if (!string.IsNullOrWhiteSpace(fn)
                            && string.Equals(Path.GetFullPath(fn), Path.GetFullPath(inst), StringComparison.OrdinalIgnoreCase))
                        {
                            log("unlock kill pid=" + proc.Id);
                            proc.Kill(true);
                            proc.WaitForExit(5000);
                        }
                        else if (string.IsNullOrWhiteSpace(fn))
                        {
                            log("unlock kill name-match pid=" + proc.Id);
                            proc.Kill(true);
                            proc.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex) { log("unlock skip " + ex.Message); }
                    finally { try { proc.Dispose(); } catch { } }
                }
            }
        }
        catch (Exception ex) { log("unlock err " + ex.Message); }
    }

    private static string NormalizeVer(string? v)
    {
        var p = (v ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length >= 3) return p[0] + "." + p[1] + "." + p[2];
        return v ?? "";
    }
}
