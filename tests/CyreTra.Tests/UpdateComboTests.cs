/*
 * Runs the built CyreTra.exe under mono, and calls ApplyUpdate, ComboLocal, BubbleSession and
 * BinaryPatch directly. Update tests write an args JSON naming the new build (tmp), the installed
 * file (inst), its folder and a log. They then check the copy, the removed args file and .bak, the
 * log lines and the exit codes for bad input or failed copies. Combo tests write step JSON into
 * ComboLocal's combos folder and check the per-step results and the files that run_shell steps
 * leave behind. The last tests cover session values from prefs and bsdiff patching against files
 * under data.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CyreTra.Tests;

/// <summary>Jobs 1, 2 and 15: apply an update, run a command combo, BubbleSession and BinaryPatch.</summary>
public class UpdateComboTests
{
    /// <summary>
    /// Folder of the test assembly; the built program and the data files sit beside it.
    /// </summary>
    static readonly string Bin = Path.GetDirectoryName(typeof(UpdateComboTests).Assembly.Location)!;
    static string Exe => Path.Combine(Bin, "CyreTra.exe");

    /// <summary>A fresh folder in the run's private data dir (tests/run removes it).</summary>
    static string Scratch()
    {
        var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "scratch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Runs the built program as the user would; without DISPLAY no dialog can open.</summary>
    static int RunExe(string args, bool display = true)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The refusal cases rely on this so a failure ends in an exit code rather than a waiting
        // dialog.
        if (!display) psi.EnvironmentVariables.Remove("DISPLAY");
        using var p = Process.Start(psi)!;
        // A 30-second cap, so a dialog or hang fails the test instead of blocking the run.
        Assert.True(p.WaitForExit(30000), "timed out");
        return p.ExitCode;
    }

    static string WriteCombo(string id, string json)
    {
        // A combo id maps to <id>.json inside CombosDir, and the run arguments name it by id
        // alone.
        var path = Path.Combine(ComboLocal.CombosDir(), id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// JSON-quotes a string so paths with backslashes or quotes stay valid inside the hand-built
    /// JSON.
    /// </summary>
    static string Js(string s) => JsonSerializer.Serialize(s);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ApplyUpdate_CopiesOverInstalled_RemovesBak_Logs_Restarts(bool token)
    {
        var d = Scratch();
        var inst = Path.Combine(d, "inst", "CyreTra.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(inst)!);
        File.WriteAllText(inst, "old build");
        var log = Path.Combine(d, "update.log");
        // tmp is this build and inst holds "old build", so a successful run makes inst byte-equal
        // to the built exe.
        var json = "{\"pid\":0,\"tmp\":" + Js(Exe) + ",\"inst\":" + Js(inst) + ",\"dir\":" + Js(Path.GetDirectoryName(inst)!) + ",\"log\":" + Js(log) + "}";
        var name = Guid.NewGuid().ToString("N");
        // With token, the args file sits in the temp folder as cyretra-update-args-<name>.json and
        // only <name> is passed; otherwise the full quoted path is passed.
        var argsFile = token ? Path.Combine(Path.GetTempPath(), "cyretra-update-args-" + name + ".json") : Path.Combine(d, "args.json");
        File.WriteAllText(argsFile, json);

        Assert.Equal(0, RunExe("--popo-apply-update " + (token ? name : "\"" + argsFile + "\"")));

        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(inst));
        // No .bak of the old build is left once the copy succeeded, and the args file has been
        // removed.
        Assert.False(File.Exists(inst + ".bak"));
        Assert.False(File.Exists(argsFile));
        var text = File.ReadAllText(log);
        Assert.Contains("copied -> " + inst, text);
        // The log records the copy target and then the restart.
        Assert.Contains(" started", text);
    }

    [Fact]
    public void ApplyUpdate_EveryCopyFails_OriginalStaysInstalled_Exit4()
    {
        var d = Scratch();
        var inst = Path.Combine(d, "CyreTra.exe");
        File.WriteAllText(inst, "old build");
        var argsFile = Path.Combine(d, "args.json");
        File.WriteAllText(argsFile, "{\"tmp\":" + Js(Exe) + ",\"inst\":" + Js(inst) + ",\"dir\":" + Js(d) + ",\"log\":" + Js(Path.Combine(d, "update.log")) + "}");

        // As on a full disk: no file may grow past 100 KB, so every copy of the program stops part way.
        using var p = Process.Start(new ProcessStartInfo("sh", $"-c \"ulimit -f 200; trap '' XFSZ; exec mono '{Exe}' --popo-apply-update '{argsFile}'\"") { UseShellExecute = false })!;
        // ulimit -f counts 512-byte blocks, so 200 is the 100 KB. Trapping XFSZ with an empty
        // handler makes writes past it fail rather than kill mono. The longer timeout lets every
        // copy attempt fail in turn.
        Assert.True(p.WaitForExit(120000), "timed out");

        // Exit 4 means no copy succeeded; inst keeps its old text and the log names copy_failed.
        Assert.Equal(4, p.ExitCode);
        Assert.Equal("old build", File.ReadAllText(inst));
        Assert.Contains("copy_failed", File.ReadAllText(Path.Combine(d, "update.log")));
    }

    /// <summary>
    /// No path or a missing file gives 2; a file that is not JSON, or JSON without inst, gives 1.
    /// </summary>
    [Theory]
    [InlineData(null, 2)]
    [InlineData("no-such-args-file", 2)]
    [InlineData("{\"pid\":0,\"tmp\":\"x\",\"dir\":\"y\"}", 1)]
    [InlineData("{not json", 1)]
    public void ApplyUpdate_BadArguments_ExitCodes(string? json, int code)
    {
        string[] args = ["--popo-apply-update"];
        if (json != null)
        {
            var f = Path.Combine(Scratch(), "args.json");
            // Only JSON text is written to a file; any other value is passed as the path itself.
            if (json.StartsWith("{")) File.WriteAllText(f, json);
            args = [.. args, json.StartsWith("{") ? f : json];
        }
        Assert.Equal(code, ApplyUpdate.Run(args));
    }

    [Fact]
    public void Combo_RunsEveryStep_ExitsZero()
    {
        var d = Scratch();
        var mark = Guid.NewGuid().ToString("N");
        // Sh wraps a shell command as a run_shell step.
        string Sh(string cmd) => "{\"type\":\"run_shell\",\"command\":" + Js(cmd) + "}";
        // The steps chain: clipboard_set stores a text holding mark and clipboard_get reads it.
        // if_contains then finds mark and writes yes, loop appends x twice, and the combo ends
        // with a short wait, a screenshot and a toast.
        WriteCombo("job", "{\"steps\":[" +
            "{\"type\":\"clipboard_set\",\"text\":\"combo " + mark + "\"},{\"type\":\"clipboard_get\"}," +
            "{\"type\":\"if_contains\",\"text\":\"" + mark + "\",\"steps\":[" + Sh("echo yes > '" + d + "/if.txt'") + "],\"else_steps\":[" + Sh("echo no > '" + d + "/if.txt'") + "]}," +
            "{\"type\":\"loop\",\"times\":2,\"steps\":[" + Sh("echo x >> '" + d + "/loop.txt'") + "]}," +
            "{\"type\":\"wait\",\"seconds\":0.1},{\"type\":\"screenshot\",\"path\":" + Js(d + "/shot.png") + "}," +
            "{\"type\":\"toast\",\"title\":\"泡泡AI\",\"message\":\"done\"}]}");

        Assert.Equal(0, RunExe("--popo-run job"));

        Assert.Equal("yes\n", File.ReadAllText(Path.Combine(d, "if.txt")));
        Assert.Equal("x\nx\n", File.ReadAllText(Path.Combine(d, "loop.txt")));
        using var shot = new Bitmap(Path.Combine(d, "shot.png"));
        // The screenshot covers the whole primary screen.
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, shot.Size);
    }

    /// <summary>
    /// An unknown id gives 2. So do ids that climb out of the combos folder, whether through .. or
    /// into a sibling folder sharing its name as a prefix. A combo whose JSON ends early gives 3.
    /// </summary>
    [Theory]
    [InlineData("--popo-run=no-such-combo", 2)]
    [InlineData("--popo-run ../evil", 2)]
    [InlineData("--popo-run=../combos2/evil", 2)]
    [InlineData("--popo-run bad", 3)]
    public void Combo_UnknownRefusedOrBadJson_ExitCodes(string args, int code)
    {
        var marker = Path.Combine(Scratch(), "ran.txt");
        var evil = "{\"steps\":[{\"type\":\"run_shell\",\"command\":" + Js("echo ran > '" + marker + "'") + "}]}";
        var combos = ComboLocal.CombosDir();
        // A real evil.json is planted at both escape targets, so a refusal is proven by ran.txt
        // never appearing, not merely by a missing file.
        foreach (var f in new[] { Path.Combine(combos, "..", "evil.json"), Path.Combine(combos + "2", "evil.json") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, evil);
        }
        WriteCombo("bad", "{\"steps\":[{\"type\":\"wait\"");

        Assert.Equal(code, RunExe(args, display: false));
        Assert.False(File.Exists(marker));
    }

    /// <summary>
    /// Each expected string is the overall ok, then each top-level step's result JSON, joined by |.
    /// wait accepts a numeric string and treats negatives as 0. loop turns times 0 into 1, caps 500
    /// at 100, and is not ok if an inner step failed. if_contains ignores case. A failing or
    /// unknown step does not stop later ones. A combo wrapped in item is accepted, but one without
    /// steps fails as a whole.
    /// </summary>
    [Theory]
    [InlineData("{\"steps\":[{\"type\":\"wait\",\"seconds\":\"0.25\"},{\"type\":\"wait\",\"seconds\":-2}]}",
        "true|{\"ok\":true,\"waited\":0.25}|{\"ok\":true,\"waited\":0}", "")]
    [InlineData("{\"steps\":[{\"type\":\"loop\",\"times\":2,\"steps\":[{\"type\":\"run_shell\",\"command\":\"echo a >> $F\"},{\"type\":\"nope\"}]},{\"type\":\"loop\",\"times\":0,\"steps\":[{\"type\":\"run_shell\",\"command\":\"echo b >> $F\"}]},{\"type\":\"loop\",\"times\":500,\"steps\":[]},{\"type\":\"loop\"}]}",
        "false|{\"ok\":false,\"times\":2}|{\"ok\":true,\"times\":1}|{\"ok\":true,\"times\":100}|{\"ok\":false,\"error\":\"loop 无 steps\"}", "a\na\nb\n")]
    [InlineData("{\"steps\":[{\"type\":\"clipboard_set\",\"text\":\"Hello World\"},{\"type\":\"if_contains\",\"text\":\"WORLD\",\"steps\":[{\"type\":\"run_shell\",\"command\":\"echo yes >> $F\"}],\"else_steps\":[{\"type\":\"run_shell\",\"command\":\"echo no >> $F\"}]},{\"type\":\"if_contains\",\"text\":\"zzz\",\"steps\":[{\"type\":\"run_shell\",\"command\":\"echo yes2 >> $F\"}],\"else_steps\":[{\"type\":\"run_shell\",\"command\":\"echo no2 >> $F\"}]}]}",
        "true|{\"ok\":true}|{\"ok\":true,\"matched\":true}|{\"ok\":true,\"matched\":false}", "yes\nno2\n")]
    [InlineData("{\"item\":{\"steps\":[{\"type\":\"nope\"},{\"type\":\"run_shell\",\"command\":\"echo out; exit 3\"},{\"type\":\"open_path\",\"path\":\"/no/such\"},{\"type\":\"run_shell\",\"command\":\"echo after >> $F\"}]}}",
        "false|{\"ok\":false,\"error\":\"未知步骤: nope\"}|{\"ok\":false,\"exit_code\":3,\"output\":\"out\\n\"}|{\"ok\":false,\"error\":\"路径不存在: /no/such\"}|{\"ok\":true,\"exit_code\":0,\"output\":\"\"}", "after\n")]
    [InlineData("{\"item\":{}}", "false|快照无 steps", "")]
    public void Combo_StepBranches(string combo, string expected, string file)
    {
        var f = Path.Combine(Scratch(), "out.txt");
        var id = "t" + Guid.NewGuid().ToString("N");
        WriteCombo(id, combo.Replace("$F", "'" + f + "'"));

        // Relaxed escaping keeps the Chinese error text unescaped, so it compares as written.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(ComboLocal.RunId(id), new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        var r = doc.RootElement;
        var got = r.GetProperty("ok").GetBoolean() ? "true" : "false";
        // When there is no results array, the top-level error text stands in the step list's
        // place.
        got += r.TryGetProperty("results", out var res) ? string.Concat(res.EnumerateArray().Select(x => "|" + x.GetRawText())) : "|" + r.GetProperty("error").GetString();
        Assert.Equal(expected, got);
        // $F points at out.txt, and its final text shows which run_shell steps ran and how often.
        Assert.Equal(file, File.Exists(f) ? File.ReadAllText(f) : "");
    }

    [Fact]
    public void BubbleSession_ReadsPrefsAndBak_UpdateOnlyWithoutPrefs()
    {
        var url = Service.Url;
        try
        {
            // The defaults come from the test service: the cookie is ai_session=<token>, and
            // ApiChatUrl appends api/chat to the server URL.
            Assert.Equal((url, "ai_session=" + Service.Token, url + "api/chat"), (BubbleSession.ServerUrl, BubbleSession.Cookie, BubbleSession.ApiChatUrl()));
            Service.UsePrefs("");
            // With empty prefs, Update sets the server and adds a trailing slash, while a blank
            // cookie keeps the saved token.
            BubbleSession.Update("http://other/ai-server", " ");
            Assert.Equal(("http://other/ai-server/", "ai_session=" + Service.Token), (BubbleSession.ServerUrl, BubbleSession.Cookie));
            // Once prefs hold a URL it wins over Update, trimmed and given a trailing slash.
            Service.UsePrefs(" http://10.0.0.7:9000/base \n");
            Assert.Equal(("http://10.0.0.7:9000/base/", "http://10.0.0.7:9000/base/api/chat"), (BubbleSession.ServerUrl, BubbleSession.ApiChatUrl()));
        }
        finally { Service.UsePrefs(url); }
    }

    static string Data(string name) => Path.Combine(Bin, "data", name);

    [Fact]
    public void BinaryPatch_AppliesBsdiffPatch()
    {
        var outFile = Path.Combine(Scratch(), "new.bin");
        BinaryPatch.Apply(Data("old.bin"), Data("patch.bin"), outFile);
        Assert.Equal(File.ReadAllBytes(Data("new.bin")), File.ReadAllBytes(outFile));
    }

    [Theory]
    [InlineData(0, typeof(InvalidDataException))]
    [InlineData(100, typeof(EndOfStreamException))]
    public void BinaryPatch_BadPatch_Throws(int keep, Type error)
    {
        var patch = File.ReadAllBytes(Data("patch.bin"));
        // keep 0 swaps in a different 8-byte header, which gives InvalidDataException. keep 100
        // cuts the patch to 100 bytes, which gives EndOfStreamException.
        patch = keep == 0 ? [.. "BSDIFF39"u8.ToArray(), .. patch.Skip(8)] : patch.Take(keep).ToArray();
        using var output = new MemoryStream();
        Assert.Throws(error, () => BinaryPatch.Apply(new MemoryStream(File.ReadAllBytes(Data("old.bin"))), new MemoryStream(patch), output));
        // Either failure leaves the output stream empty.
        Assert.Equal(0, output.Length);
    }
}
