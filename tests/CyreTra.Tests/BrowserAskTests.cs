/*
 * Drives the browser form's ask panel end to end and checks how FastChatClient reads server-sent
 * event streams and HTTP errors. The ask test types a question that the answering service quotes
 * back, so a popo-browse block inside it returns as an action the form runs on the current page.
 * The FastChatClient tests point the client's prefs at a ChatKit.Canned server that gives one
 * fixed answer to every request. They collect the streamed pieces and put the prefs back to
 * Service.Url in a finally, so later tests reach the usual service again.
 */
namespace CyreTra.Tests;

public class BrowserAskTests : IDisposable
{
    /// <summary>
    /// Runs after every test, failed or not. Browsers are closed on the UI thread from a ToList
    /// copy, because closing a form removes it from Application.OpenForms while the loop runs.
    /// Ui.CloseAll is called after that.
    /// </summary>
    public void Dispose()
    {
        Ui.Run(() => { foreach (var b in Application.OpenForms.OfType<BubbleBrowserForm>().ToList()) b.Close(); });
        Ui.CloseAll();
    }

    // ---- 7. 问问泡泡 ----

    [Fact]
    public void Ask_StreamsTheAnswerIntoTheAskPanelAndRunsItsBrowseActions()
    {
        // The value is discarded, so the read is done only for what getting Service.Url sets up
        // before the form exists.
        _ = Service.Url;
        var f = Ui.Run(() => { var b = BubbleBrowserForm.GetOrCreate(); b.Show(); return b; });
        var log = Ui.Run(() => Poke.Get<RichTextBox>(f, "_askLog"));
        // The service quotes the question back, so its popo-browse block comes back as an action, and
        // the answer holds "泡泡" at a line end.
        Ui.Run(() =>
        {
            var input = Poke.Get<TextBox>(f, "_askInput");
            // The extra lines and the fenced block make the question multi-line, and Enter in the
            // input box sends it.
            input.Text = "我叫泡泡\nscroll please\n```popo-browse\n{\"action\":\"scroll\",\"dy\":300}\n```";
            Poke.Key(input, Keys.Enter);
        });
        // The wait ends when the action's log line appears, and the checks below read the log
        // after that. A failure shows the log text as it was.
        Assert.True(Ui.WaitFor(() => log.Text.Contains("滚动 300")), "no answer or action: " + Ui.Run(() => log.Text));
        var text = Ui.Run(() => log.Text);
        Assert.Contains("【用户】\n我叫泡泡\nscroll please", text);
        // Regex.Matches counts occurrences, so the service's reply text must appear exactly once
        // in the log.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "收到你的消息"));
        Assert.Contains("【当前页】", text);
        Assert.Contains("模式：fast", text);
        Assert.True(Ui.Run(() => Poke.Get<Panel>(f, "_askPanel").Visible));
        var web = Ui.Run(() => Poke.Get<BrowserTab>(f, "_cur").Web!);
        // The scroll action reaches the current tab's web view as a scrollBy script carrying the
        // block's dy.
        Assert.Contains("window.scrollBy(0,300);", Ui.Run(() => Poke.Get<List<string>>(web.CoreWebView2, "Scripts")));
        Assert.Equal(3, Ui.Run(() => Poke.Get<System.Collections.IList>(f, "_recent").Count));
    }

    // ---- FastChatClient: SSE forms and errors ----

    static async Task<string> Stream(int status, string type, string body)
    {
        // Returns the pieces joined by "|" or, when the client throws InvalidOperationException,
        // its message after a leading "!". One expected string per case can then cover both
        // outcomes. For the error rows, a 300-character body shows up trimmed to 157 characters
        // plus an ellipsis.
        _ = Service.Url;
        using var server = new ChatKit.Canned(status, type, body);
        // UsePrefs points the client at the canned server. The finally restores Service.Url even
        // when the call throws, so the change cannot reach other tests.
        Service.UsePrefs(server.Url);
        var pieces = new List<string>();
        try { await FastChatClient.StreamAsync("q", null, pieces.Add, CancellationToken.None); }
        catch (InvalidOperationException ex) { return "!" + ex.Message; }
        finally { Service.UsePrefs(Service.Url); }
        return string.Join("|", pieces);
    }

    /// <summary>
    /// Each row pairs one stream with the pieces it should give. In row one, a chat event adds no
    /// piece, while delta, text and content each add one. Row two uses choices[].delta.content,
    /// choices[].text and a bare content. Row three skips event, id and comment lines, takes
    /// non-JSON data as plain text, accepts CRLF and an upper-case DATA field, and drops a payload
    /// that starts like JSON but fails to parse. Row four turns error events into bracketed pieces
    /// from detail, message or a default, and still reads a last event that has no trailing blank
    /// line.
    /// </summary>
    [Theory]
    [InlineData("data: {\"type\":\"chat\",\"chat_id\":\"c\"}\n\ndata: {\"type\":\"delta\",\"delta\":\"a\"}\n\ndata: {\"type\":\"text\",\"text\":\"b\"}\n\ndata: {\"type\":\"content\",\"content\":\"c\"}\n\ndata: [DONE]\n\n", "a|b|c")]
    [InlineData("data: {\"choices\":[{\"delta\":{\"content\":\"x\"}}]}\n\ndata: {\"choices\":[{\"text\":\"y\"}]}\n\ndata: {\"content\":\"z\"}\n\n", "x|y|z")]
    [InlineData("event: message\nid: 7\n: keep-alive\ndata: plain words\r\ndata: more\r\n\r\ndata: {broken\n\nDATA: {\"type\":\"delta\",\"delta\":\"d\"}\n\n", "plain words|more|d")]
    [InlineData("data: {\"type\":\"delta\",\"delta\":\"p\"}\n\ndata: {\"type\":\"error\",\"detail\":\"quota\"}\n\ndata: {\"type\":\"error\",\"message\":\"m\"}\n\ndata: {\"type\":\"error\"}", "p|\n（quota）|\n（m）|\n（出错了）")]
    public async Task FastChat_ReadsEachSseForm(string sse, string expected) =>
        Assert.Equal(expected, await Stream(200, "text/event-stream", sse));

    /// <summary>A * in the body stands for 300 x's, in the text for the 157 that are kept.</summary>
    [Theory]
    [InlineData(401, "{\"detail\":\"未登录\"}", "!还没有登录泡泡AI，请先在主窗口登录后再问。")]
    [InlineData(500, "{\"detail\":\n  \"boom\"}\n", "!通道暂时不可用（500）：{\"detail\": \"boom\"}")]
    [InlineData(502, "<p>*</p>", "!通道暂时不可用（502）：<p>*…")]
    [InlineData(503, "", "!通道暂时不可用（503）")]
    public async Task FastChat_ErrorsGiveTheUserText(int status, string body, string expected) =>
        Assert.Equal(expected.Replace("*", new string('x', 157)), await Stream(status, "application/json", body.Replace("*", new string('x', 300))));
}
