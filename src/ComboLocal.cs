/*
 * Runs saved command combinations, launched from desktop shortcuts or handed in as JSON arguments.
 * TryRunFromArgs finds a combo id on the command line, RunId loads the matching snapshot from the
 * per-user combos folder, and RunStep sends each step either to a local handler (wait, loop,
 * if_contains) or to DeviceHost.Execute. Every step result is an object that StepOk serializes and
 * checks for "ok":true. Loop and if_contains steps call RunStep again for their inner steps, so
 * combos can nest.
 */
using System.Text.Json;

namespace CyreTra;

/// <summary>桌面快捷方式运行命令组合（本地快照 + DeviceHost）。</summary>
internal static class ComboLocal
{
    internal static string CombosDir()
    {
        // The snapshot folder is per user, under the local application data folder, so RunId only
        // reads files from this user's profile.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "CyreTra", "combos");
    }

    /// <summary>--popo-run {GUID} 无窗口执行；返回退出码，-1 表示未拦截。</summary>
    internal static int TryRunFromArgs(string[] args)
    {
        if (args is null || args.Length == 0) return -1;
        string? id = null;
        // Both "--popo-run ID" and "--popo-run=ID" are accepted, and the first one found wins; a
        // bare "--popo-run" as the last argument matches neither form.
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--popo-run", StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length)
            {
                id = args[i + 1];
                break;
            }

            if (args[i].StartsWith("--popo-run=", StringComparison.OrdinalIgnoreCase))
            {
                // "--popo-run=" is 11 characters long, so "--popo-run=abc" yields "abc".
                id = args[i][11..];
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(id)) return -1;

        try
        {
            var result = RunId(id);
            // RunId returns anonymous objects, and for those the reflection check is the one that
            // reads the ok property; the JsonElement and string checks cover other result shapes.
            bool ok = result is JsonElement je && je.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True
                      || result?.ToString()?.Contains("\"ok\":true") == true
                      || result?.GetType().GetProperty("ok")?.GetValue(result) is bool b && b;

            // 非交互：托盘气泡提示
            try
            {
                using var tip = new NotifyIcon
                {
                    Icon = SystemIcons.Information,
                    Visible = true,
                    Text = "泡泡AI",
                };
                tip.BalloonTipTitle = "泡泡AI · 命令组合";
                tip.BalloonTipText = ok ? "已执行" : "执行未完成，请打开泡泡AI查看";
                tip.ShowBalloonTip(2500);
                // The pause lets the balloon appear before the icon is hidden and then disposed by
                // the using declaration.
                Thread.Sleep(800);
                tip.Visible = false;
            }
            catch
            {
                /* 气泡不可用时静默 */
            }

            // Exit codes: 0 means every step reported ok, 2 means a bad id, a missing or empty
            // snapshot, or a failing or unreadable step, 3 means an exception such as unparsable
            // snapshot JSON.
            return ok ? 0 : 2;
        }
        catch (Exception ex)
        {
            try
            {
                MessageBox.Show(
                    "命令组合运行失败：\n" + ex.Message,
                    "泡泡AI",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch { }

            return 3;
        }
    }

    internal static object RunFromArgs(JsonElement args)
    {
        // A missing or null "id" becomes the empty string and gets the same error as a blank one.
        string id = args.TryGetProperty("id", out var a) ? a.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(id))
            return new { ok = false, error = "缺少 id" };
        return RunId(id);
    }

    internal static object RunId(string id)
    {
        string dir = Path.GetFullPath(CombosDir());
        // GetFullPath resolves "..", so an id such as "..\\x" ends up outside the combos folder
        // and fails the prefix test. A rooted id also fails, because Path.Combine then returns it
        // as it is.
        string path = Path.GetFullPath(Path.Combine(dir, id + ".json"));
        // The trailing separator keeps a sibling folder such as "combos2" from passing the prefix
        // test.
        string dirPrefix = Path.EndsInDirectorySeparator(dir) ? dir : dir + Path.DirectorySeparatorChar;
        if (!path.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
            return new { ok = false, error = "无效 id" };
        if (!File.Exists(path))
            return new { ok = false, error = "本地未找到组合快照，请在客户端里重新勾选「桌面快捷方式」并保存" };

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        JsonElement root = doc.RootElement;
        JsonElement steps;
        // A snapshot may hold its steps at the top level or under "item".
        if (!root.TryGetProperty("steps", out steps) || steps.ValueKind != JsonValueKind.Array)
        {
            if (!root.TryGetProperty("item", out var item) || !item.TryGetProperty("steps", out steps))
                return new { ok = false, error = "快照无 steps" };
        }

        var log = new List<object>();
        bool allOk = true;
        foreach (var st in steps.EnumerateArray())
        {
            var r = RunStep(st);
            log.Add(r);
            // Later steps still run after a failure.
            if (!StepOk(r)) allOk = false;
        }

        return new { ok = allOk, id, results = log };
    }

    /// <summary>A step counts as ok only if its serialized form contains "ok":true, compact or spaced.</summary>
    private static bool StepOk(object r)
    {
        try
        {
            string rs = JsonSerializer.Serialize(r);
            return rs.Contains("\"ok\":true") || rs.Contains("\"ok\": true");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>单步执行。</summary>
    private static object RunStep(JsonElement st)
    {
        // A missing type becomes "" and falls through to the unknown-step error. Matching is
        // case-sensitive.
        string type = st.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";
        switch (type)
        {
            case "wait":
                return WaitStep(st);
            case "loop":
                return LoopStep(st);
            case "open_path":
                return DeviceHost.Execute("open_path", st);
            case "open_url":
                return DeviceHost.Execute("open_url", Wrap(st, "url"));
            case "open_many":
                return DeviceHost.Execute("open_many", st);
            case "send_keys":
                return DeviceHost.Execute("send_keys", st);
            case "type_text":
                return DeviceHost.Execute("type_text", st);
            case "clipboard_set":
                return DeviceHost.Execute("clipboard_set", st);
            case "clipboard_get":
                return DeviceHost.Execute("clipboard_get", st);
            case "run_shell":
                return DeviceHost.Execute("run_shell", st);
            case "activate_window":
                return DeviceHost.Execute("activate_window", st);
            case "volume":
                // Some step types go to a DeviceHost command with a different name: volume,
                // screenshot and toast.
                return DeviceHost.Execute("set_volume", st);
            case "screenshot":
                return DeviceHost.Execute("screenshot_save", st);
            case "toast":
                return DeviceHost.Execute("notify_toast", WrapMsg(st));
            case "if_contains":
                return IfContains(st);
            default:
                return new { ok = false, error = "未知步骤: " + type };
        }
    }

    /// <summary>
    /// Returns the step unchanged, so DeviceHost receives the whole step object.
    /// </summary>
    private static JsonElement Wrap(JsonElement st, string keep) => st;

    private static JsonElement WrapMsg(JsonElement st) => st;

    private static object WaitStep(JsonElement st)
    {
        double sec = 1;
        if (st.TryGetProperty("seconds", out var sEl))
        {
            // A string value that does not parse leaves sec at 0, because TryParse writes 0 on
            // failure.
            if (sEl.ValueKind == JsonValueKind.Number) sec = sEl.GetDouble();
            else double.TryParse(sEl.GetString(), out sec);
        }

        // For example, "2.5" sleeps 2500 ms, and 5000 is cut down to 3600 seconds.
        sec = Math.Clamp(sec, 0, 3600);
        Thread.Sleep((int)(sec * 1000));
        return new { ok = true, waited = sec };
    }

    private static object LoopStep(JsonElement st)
    {
        int times = 1;
        if (st.TryGetProperty("times", out var tEl) && tEl.ValueKind == JsonValueKind.Number)
            times = Math.Clamp(tEl.GetInt32(), 1, 100);

        JsonElement steps;
        if (!st.TryGetProperty("steps", out steps) || steps.ValueKind != JsonValueKind.Array)
            return new { ok = false, error = "loop 无 steps" };

        bool ok = true;
        for (int i = 0; i < times; i++)
        {
            // A failing inner step makes the loop fail; later steps still run.
            foreach (var inner in steps.EnumerateArray())
                if (!StepOk(RunStep(inner))) ok = false;
        }

        return new { ok, times };
    }

    private static object IfContains(JsonElement st)
    {
        string needle = st.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
        string clip = "";
        try
        {
            // The clipboard is read through DeviceHost and its result is serialized back to JSON
            // to reach "text". Any failure leaves clip empty.
            var r = DeviceHost.Execute("clipboard_get", JsonDocument.Parse("{}").RootElement);
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(r));
            if (doc.RootElement.TryGetProperty("text", out var textEl))
                clip = textEl.GetString() ?? "";
        }
        catch { }

        // An empty needle always matches, since IndexOf returns 0 for "", so the "steps" branch
        // runs.
        bool match = clip.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        string key = match ? "steps" : "else_steps";
        // A failing branch step makes the step fail, as in a loop.
        bool ok = true;
        // A missing or non-array branch runs nothing and reports ok.
        if (st.TryGetProperty(key, out var branch) && branch.ValueKind == JsonValueKind.Array)
        {
            foreach (var inner in branch.EnumerateArray())
                if (!StepOk(RunStep(inner))) ok = false;
        }

        return new { ok, matched = match };
    }
}
