/*
 * Drives the AI帮写 flow end to end. OpenCompose builds an AssistHost with a cookie source, enables
 * it, clicks its bubble and waits until the compose window is ready. The first test fills the
 * window, generates, and reads the service's echoed reply from the clipboard. The second feeds bad
 * cookies and checks the error box and that the window stays usable. The last two theories call
 * AssistHost's text rules directly, and every test disposes the host and closes all windows in
 * finally so the next test starts clean.
 */
namespace CyreTra.Tests;

/// <summary>Job 11 (AI帮写): bubble → compose window → service → focused box or clipboard; its text rules.</summary>
public class ComposeTests
{
    /// <summary>Enables AI帮写, clicks the bubble and waits for the compose window to be ready.</summary>
    static (AssistHost host, ComposeForm compose) OpenCompose(Func<string> cookie)
    {
        var url = Service.Url;
        // The server address is read through BubbleSession on every call, while the cookie comes
        // from the caller, so a test can swap only the cookie.
        var host = Ui.Run(() => new AssistHost(() => BubbleSession.ServerUrl, cookie));
        Ui.Run(() => host.Enabled = true);
        // _bubble must already be showing once Enabled is set. The click below is a left click at
        // (20,20) inside it.
        var bubble = Ui.Run(() => Poke.Get<BubbleForm>(host, "_bubble"));
        Assert.True(Ui.Run(() => bubble.Visible));
        Ui.Run(() => Poke.Call(bubble, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0)));
        var compose = Ui.Run(() => Poke.Get<ComposeForm>(host, "_compose"));
        // The wait covers both the window showing and _go being enabled, so callers can click _go
        // straight away.
        Assert.True(Ui.WaitFor(() => compose.Visible && Poke.Get<Button>(compose, "_go").Enabled), "compose window not ready");
        return (host, compose);
    }

    [Fact]
    public void Assist_BubbleOpensCompose_GenerateSendsToServiceAndPastes()
    {
        var (host, compose) = OpenCompose(() => BubbleSession.Cookie);
        try
        {
            // Cleared first so the wait below can only succeed on text the reply put there.
            Ui.Run(() => Clipboard.Clear());
            // Too little text was read from the focused window, so the preview shows the
            // screenshot-fallback notice instead of context.
            Assert.Equal("（文字读取不足，将用窗口截屏辅助识别上下文）", Ui.Run(() => Poke.Get<TextBox>(compose, "_ctxPreview").Text));
            Ui.Run(() =>
            {
                // The hint carries a <think> block so the reply can show that reasoning text is
                // removed before it is sent.
                Poke.Get<TextBox>(compose, "_hint").Text = "约明天晚饭<think>内心草稿</think>";
                // 更客气 is found by its caption among all the window's controls and is what puts the
                // 语气 line into the prompt.
                Poke.Click(Poke.All(compose).OfType<Button>().Single(b => b.Text == "更客气"));
                Poke.Get<Button>(compose, "_modeDoc").PerformClick();
                Poke.Get<Button>(compose, "_go").PerformClick();
            });
            // The window hides and the clipboard fills once the reply has been handled, so the
            // reply went to the clipboard in this run.
            Assert.True(Ui.WaitFor(() => !compose.Visible && Clipboard.ContainsText()), "no reply");
            var reply = Ui.Run(() => Clipboard.GetText());
            // The service echoes the prompt it got, so the reply shows the assistant role, the
            // tone line and the request with the <think> part gone.
            Assert.StartsWith("收到你的消息", reply);
            Assert.Contains("你是泡泡AI写作助手", reply);
            Assert.Contains("语气：客气礼貌。", reply);
            Assert.Contains("用户要求：约明天晚饭\n", reply);
            Assert.Matches(@"screenshot\.png（\d+ 字节，image/png）", reply);   // the screenshot fallback went along
            Assert.DoesNotContain("内心草稿", reply);
        }
        finally { Ui.Run(() => host.Dispose()); Ui.CloseAll(); }
    }
    /// <summary>
    /// An empty cookie and a cookie the service rejects give different messages, and both appear in
    /// _status after the AI帮写失败： prefix.
    /// </summary>
    [Theory]
    [InlineData("", "未检测到登录状态。请先在泡泡AI窗口登录，再开帮写。")]
    [InlineData("ai_session=not-the-service-token-0000", "请先登录（会话未带上）。请打开泡泡AI主窗口确认已登录后重试。")]
    public void Assist_NotLoggedIn_ShowsError(string cookie, string message)
    {
        var (host, compose) = OpenCompose(() => cookie);
        try
        {
            // After the error the window waits for the user again: a second 生成并填入 sends again.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // _waitUser set means the window is idle again; it must be set after each failure
                // for the second pass to send at all.
                Assert.True(Ui.WaitFor(() => Poke.Get<object?>(compose, "_waitUser") != null), "not waiting " + attempt);
                Ui.Run(() => Poke.Get<Button>(compose, "_go").PerformClick());
                Form? box = null;
                // The error box is found by its type name among open forms and kept in box so it
                // can be closed below.
                Assert.True(Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null), "no error box");
                Assert.Equal("AI帮写失败：" + message, Ui.Run(() => Poke.Get<Label>(compose, "_status").Text));
                Ui.Run(() => box!.Close());
                // Closing may either dispose or only hide the box, so either counts.
                Assert.True(Ui.WaitFor(() => box!.IsDisposed || !box.Visible));
                Assert.True(Ui.Run(() => compose.Visible && Poke.Get<Button>(compose, "_go").Enabled));
            }
        }
        finally { Ui.Run(() => host.Dispose()); Ui.CloseAll(); }
    }

    /// <summary>
    /// Reasoning blocks are dropped whatever their case, including an unclosed one at the end.
    /// After a marker such as 最终回复： or 要发送的内容：, only the text after the last marker is kept, so
    /// "最终答案：A\n要发送的内容：B" gives "B". A marker with nothing after it leaves the text whole. Runs of
    /// blank lines shrink to one empty line and both ends are trimmed.
    /// </summary>
    [Theory]
    [InlineData("<think>想一想</think>\n好的，明天见", "好的，明天见")]
    [InlineData("<THINK>a</THINK>X<think>b</think>Y<think>未完的推理", "XY")]
    [InlineData("<redacted_reasoning>r</redacted_reasoning>回复</redacted_reasoning>", "回复")]
    [InlineData("```thinking\n草稿\n```\n回复```think 未闭合", "回复")]
    [InlineData("分析一下……\n最终回复：\n你好呀", "你好呀")]
    [InlineData("最终答案：A\n要发送的内容：B", "B")]
    [InlineData("结尾写了最终答案：", "结尾写了最终答案：")]
    [InlineData("  a\n\n\n\nb  ", "a\n\nb")]
    public void StripSendable_DropsReasoningAndKeepsTextAfterMarkers(string raw, string sent)
    {
        Assert.Equal(sent, Poke.Call(typeof(AssistHost), "StripSendable", raw));
    }

    /// <summary>
    /// Blank text, render sub-window class names and short labels such as 发送 or 消息免打扰 with a count
    /// are noise. Longer text that merely contains 发送 is not.
    /// </summary>
    [Theory]
    [InlineData("   ", true)]
    [InlineData("MMUIRenderSubWindowHost", true)]
    [InlineData("Chrome_RenderSubWindow", true)]
    [InlineData(" 发送 ", true)]
    [InlineData("消息免打扰 3", true)]
    [InlineData("发送文件给我", false)]
    [InlineData("明天一起吃饭吗", false)]
    public void IsNoiseText(string text, bool noise) => Assert.Equal(noise, AssistHost.IsNoiseText(text));
}
