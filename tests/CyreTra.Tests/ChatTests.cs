/*
 * Tests for the side chat popup, its stream reading and the desktop float ball hosted by
 * DeskPetHost. ChatKit drives the popup page from outside. It posts web messages by typing into
 * the box under the page, reads the scripts the program ran on the page, and decodes the argument
 * of each hostXxx(…) call. It also reads the service's stored chats over HTTP with the session
 * cookie. Canned gives every request the same status, type and body, so SSE and error cases can be
 * replayed by pointing a pet's or popup's root function at it. Tests wait for the n-th call of a
 * page function because calls pile up over the popup's life.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra.Tests;

/// <summary>Reflection, the side chat's page (the WebView2 stand-in) and a one-answer HTTP server.</summary>
static class ChatKit
{
    /// <summary>
    /// Flags wide enough for GetMethod to find Control's protected OnMouse… methods.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Raises a mouse event on a control as the mouse would.</summary>
    public static void Mouse(Control c, string on, int x, int y) =>
        typeof(Control).GetMethod(on, Any, null, [typeof(MouseEventArgs)], null)!.Invoke(c, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    /// <summary>
    /// The newest ChatPopup that is not disposed, matched by type name because the type is nested
    /// and non-public.
    /// </summary>
    public static Form Popup() => Application.OpenForms.Cast<Form>().Last(f => f.GetType().Name == "ChatPopup" && !f.IsDisposed);

    /// <summary>
    /// The first WebView2 anywhere in the form, whose core holds the recorded Text and Scripts.
    /// </summary>
    static CoreWebView2 Core(Form f) => Poke.All(f).OfType<WebView2>().First().CoreWebView2;

    /// <summary>The side chat page has loaded in the stand-in (its scripts now stay recorded).</summary>
    public static bool Ready(Form f) => Poke.Get<bool>(f, "_ready") && Core(f) is { } c && Poke.Get<string>(c, "Text").Length > 0;

    /// <summary>The page posts a web message (typed into the stand-in's box under the page).</summary>
    public static void Post(Form f, string json) => Ui.Run(() =>
    {
        // The same typing path as BrowserKit.Post, here on the single-line box of the form's first
        // WebView2.
        var box = Poke.All(f).OfType<WebView2>().First().Controls.OfType<TextBox>().Single(b => !b.Multiline);
        box.Text = json;
        Poke.Key(box, Keys.Enter);
    });

    /// <summary>The arguments of the calls fn(…) the program ran on the page, decoded.</summary>
    public static List<JsonElement> Calls(Form f, string fn) => Poke.Get<List<string>>(Core(f), "Scripts")
        .Where(s => s.StartsWith(fn + "(")).Select(s => s.Substring(fn.Length + 1, s.Length - fn.Length - 2))
        .Select(a => JsonDocument.Parse(a.Length == 0 ? "null" : a).RootElement.Clone()).ToList();

    /// <summary>Waits for the n-th call of fn and returns its argument.</summary>
    public static JsonElement Wait(Form f, string fn, int n = 1)
    {
        // Calls keep piling up, so asking for the n-th one tells a new reply from an earlier one.
        // Calls turns an empty argument into JSON null.
        Assert.True(Ui.WaitFor(() => Calls(f, fn).Count >= n), fn + " not called");
        return Ui.Run(() => Calls(f, fn)[n - 1]);
    }

    /// <summary>
    /// Strings come back as their text and anything else as raw JSON, so replies and objects
    /// compare alike.
    /// </summary>
    public static string Str(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();

    /// <summary>What the AI service stand-in holds (GET with the session cookie).</summary>
    public static JsonElement Api(string path)
    {
        // A new client for each call, with ai_session set to Service.Token; .Result blocks until
        // the body arrives. Clone returns an element that does not depend on the parsed document.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Cookie", "ai_session=" + Service.Token);
        return JsonDocument.Parse(http.GetStringAsync(Service.Url + path).Result).RootElement.Clone();
    }

    /// <summary>
    /// The id of the first stored chat whose title matches exactly, or null when there is none.
    /// </summary>
    public static string? ChatTitled(string title) =>
        Api("api/chats").GetProperty("chats").EnumerateArray().Where(c => c.GetProperty("title").GetString() == title)
            .Select(c => c.GetProperty("id").GetString()).FirstOrDefault();

    /// <summary>
    /// The content of every stored message in order, user and reply alike; the tests take even
    /// indexes for what the user sent.
    /// </summary>
    public static List<string> Messages(string id) => Api("api/chats/" + id).GetProperty("chat").GetProperty("messages")
        .EnumerateArray().Select(m => m.GetProperty("content").GetString()!).ToList();

    /// <summary>A server that gives every request the same answer; Url is its …/ai-server/ base.</summary>
    public sealed class Canned : IDisposable
    {
        /// <summary>
        /// Closing the listener ends the answer loop, because GetContextAsync then throws and the
        /// loop returns.
        /// </summary>
        readonly HttpListener _http = new();
        public string Url { get; }

        public Canned(int status, string type, string body)
        {
            var root = Service.LoopbackRoot();
            // The listener takes the whole loopback root, so requests to Url or any other path get
            // the same answer.
            Url = root + "ai-server/";
            _http.Prefixes.Add(root);
            _http.Start();
            // The body is encoded once, and every request gets these bytes with the given status
            // and content type.
            var bytes = Encoding.UTF8.GetBytes(body);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await _http.GetContextAsync(); } catch { return; }
                    c.Response.StatusCode = status;
                    c.Response.ContentType = type;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => _http.Close();
    }
}

public class ChatTests : IDisposable
{
    public void Dispose() => Ui.CloseAll();

    /// <summary>
    /// Where the pin state is kept. The pin test deletes it before and after, so it starts from the
    /// default.
    /// </summary>
    static string PinFile => Path.Combine(Service.DataDir, "sidechat-pin.txt");

    /// <summary>A side chat (as OpenPetChatPanel opens it) whose page has loaded.</summary>
    static Form OpenChat(DeskPetHost pet)
    {
        // OpenPetChatPanel runs on the UI thread, and Popup then finds the newest popup it made.
        Ui.Run(() => pet.OpenPetChatPanel());
        var p = Ui.Run(ChatKit.Popup);
        Assert.True(Ui.WaitFor(() => ChatKit.Ready(p)), "side chat page not loaded");
        return p;
    }

    /// <summary>
    /// root and cookie are called each time they are needed, so a test can change later sends by
    /// reassigning the variables they capture.
    /// </summary>
    static DeskPetHost Pet(Func<string> root, Func<string> cookie) => Ui.Run(() => new DeskPetHost(root, cookie));

    /// <summary>
    /// Service.Url is read before the pet is made. BubbleSession's server and cookie are then read
    /// again through the lambdas at each use.
    /// </summary>
    static DeskPetHost Pet() { _ = Service.Url; return Pet(() => BubbleSession.ServerUrl, () => BubbleSession.Cookie); }

    // ---- 13. 泡泡旁聊 ----

    [Fact]
    public void SideChat_SendStreamsTheReplyFromTheServiceAndKeepsTheChat()
    {
        // HostForm is made with an empty list and shown, and its 泡泡旁聊 button opens the side chat
        // popup.
        var host = Ui.Run(() => { var f = new HostForm([]); f.Show(); return f; });
        Ui.Run(() => Poke.Click(Poke.All(host).OfType<Button>().Single(b => b.Text == "泡泡旁聊")));
        var p = Ui.Run(ChatKit.Popup);
        Assert.True(Ui.WaitFor(() => ChatKit.Ready(p)));

        // In the raw string, \\( decodes as JSON to \(, so the page sends \(a+b\). The reply shows
        // it as $a+b$, and mode "Deep" comes back lower-cased.
        ChatKit.Post(p, """{"type":"send","text":"side hello \\(a+b\\)","mode":"Deep"}""");
        var reply = ChatKit.Str(ChatKit.Wait(p, "hostReply"));
        Assert.Contains("「side hello $a+b$」", reply);   // quoted back by the service, math made $…$
        Assert.Contains("模式：deep", reply);
        // The last hostDelta equals the whole reply, so each delta carries the text so far, not
        // just the new piece.
        Assert.Equal(reply, ChatKit.Str(Ui.Run(() => ChatKit.Calls(p, "hostDelta").Last())));
        // A single hostThink call for the single reply.
        Assert.Single(Ui.Run(() => ChatKit.Calls(p, "hostThink")));
        // The stored chat takes the first message's text, exactly as sent, as its title.
        var id = ChatKit.ChatTitled("side hello \\(a+b\\)");
        Assert.NotNull(id);

        // The chat id from the stream carries the next message into the same stored chat.
        ChatKit.Post(p, """{"type":"send","text":"second"}""");
        ChatKit.Wait(p, "hostReply", 2);
        // Messages alternate between user and reply, so the even indexes are the two sent texts,
        // both stored in one chat.
        Assert.Equal(new[] { "side hello \\(a+b\\)", "second" }, ChatKit.Messages(id!).Where((_, i) => i % 2 == 0));

        ChatKit.Post(p, """{"type":"close"}""");
        Assert.False(Ui.Run(() => p.Visible));
    }

    [Fact]
    public void SideChat_ListsOpensCreatesRenamesAndDeletesStoredChats()
    {
        var p = OpenChat(Pet());
        ChatKit.Post(p, """{"type":"list_chats"}""");
        // The page's list holds as many chats as the service reports.
        Assert.Equal(ChatKit.Api("api/chats").GetProperty("chats").GetArrayLength(), ChatKit.Wait(p, "hostChats").GetProperty("chats").GetArrayLength());

        ChatKit.Post(p, """{"type":"new_chat"}""");
        // new_chat creates the chat on the service and answers with hostOpenChat. A second
        // hostChats then names it as current.
        var id = ChatKit.Wait(p, "hostOpenChat").GetProperty("chat").GetProperty("id").GetString()!;
        Assert.Contains(id, ChatKit.Api("api/chats").GetRawText());
        Assert.Equal(id, ChatKit.Wait(p, "hostChats", 2).GetProperty("current").GetString());

        // A title sent with surrounding spaces is stored trimmed.
        ChatKit.Post(p, """{"type":"rename_chat","chat_id":"%","title":" renamed chat "}""".Replace("%", id));
        Assert.True(Ui.WaitFor(() => ChatKit.ChatTitled("renamed chat") == id));

        // A send goes into the chat just made; opening it again shows the stored messages.
        ChatKit.Post(p, """{"type":"send","text":"into the new chat"}""");
        ChatKit.Wait(p, "hostReply");
        // After new, open_chat with the id brings back the stored messages, the first being the
        // one sent just before.
        ChatKit.Post(p, """{"type":"new"}""");
        ChatKit.Post(p, """{"type":"open_chat","id":"%"}""".Replace("%", id));
        var opened = ChatKit.Wait(p, "hostOpenChat", 2).GetProperty("chat");
        Assert.Equal("into the new chat", opened.GetProperty("messages")[0].GetProperty("content").GetString());

        // Deleting the current chat: gone from the service, the page starts a new one.
        ChatKit.Post(p, """{"type":"delete_chat","chat_id":"%"}""".Replace("%", id));
        ChatKit.Wait(p, "hostNotifyNew");
        Assert.DoesNotContain(id, ChatKit.Api("api/chats").GetRawText());
    }

    [Fact]
    public void SideChat_PinIsSavedAndKeptForTheNextStart()
    {
        // With no pin file the popup opens pinned, with TopMost on, and hostPinState tells the
        // page so.
        File.Delete(PinFile);
        var pet = Pet();
        var p = OpenChat(pet);
        Assert.True(Ui.Run(() => p.TopMost));
        Assert.True(ChatKit.Wait(p, "hostPinState").GetBoolean());   // the page is told the state it opens with
        ChatKit.Post(p, """{"type":"pin","on":false}""");
        Assert.False(ChatKit.Wait(p, "hostPinState", 2).GetBoolean());
        Assert.False(Ui.Run(() => p.TopMost));
        // Turning the pin off writes "0" to the pin file.
        Assert.Equal("0", File.ReadAllText(PinFile));

        Ui.CloseAll();
        // A new pet reads the file, so the next popup opens unpinned.
        p = OpenChat(Pet());
        Assert.False(Ui.Run(() => p.TopMost));
        // on may be a string, and "1" counts as true.
        ChatKit.Post(p, """{"type":"pin","on":"1"}""");
        Assert.True(ChatKit.Wait(p, "hostPinState", 2).GetBoolean());
        Assert.True(Ui.Run(() => p.TopMost));
        File.Delete(PinFile);
    }

    [Fact]
    public void SideChat_UploadReachesTheServiceAndGoesWithTheNextSend()
    {
        var p = OpenChat(Pet());
        // data is base64, and the decoded byte count gives a size of 5.
        ChatKit.Post(p, """{"type":"upload","name":"notes.txt","mime":"text/plain","data":"aGVsbG8="}""");
        var att = ChatKit.Wait(p, "hostAttached");
        Assert.Equal("notes.txt", att.GetProperty("name").GetString());
        Assert.Equal(5, att.GetProperty("size").GetInt32());

        // An empty text with one attachment id still sends, and the reply names the file, its size
        // and its MIME type.
        ChatKit.Post(p, """{"type":"send","text":"","attachments":[{"id":"%"}]}""".Replace("%", att.GetProperty("id").GetString()));
        Assert.Contains("notes.txt（5 字节，text/plain）", ChatKit.Str(ChatKit.Wait(p, "hostReply")));

        // Data that is not base64 still answers with hostAttached, now carrying an error property.
        ChatKit.Post(p, """{"type":"upload","name":"bad.bin","data":"not base64!"}""");
        Assert.True(ChatKit.Wait(p, "hostAttached", 2).TryGetProperty("error", out _));
    }

    // ---- SSE reading and the chat API's errors ----

    [Theory]
    [InlineData("data: {\"type\":\"chat\",\"chat_id\":\"c7\"}\n\ndata: {\"type\":\"delta\",\"delta\":\"a\"}\n\ndata: {\"type\":\"done\"}\n\ndata: {\"type\":\"delta\",\"delta\":\"late\"}\n\n", "a", "c7")]
    [InlineData(": ping\nevent: delta\n  data: {\"type\":\"delta\",\"delta\":\"x\"}  \r\ndata: not json\ndata: {\"type\":\"delta\",\"delta\":\"\"}\ndata:{\"type\":\"delta\",\"delta\":\"y\"}\ndata: [DONE]\ndata: {\"type\":\"delta\",\"delta\":\"z\"}\n", "xy", null)]
    [InlineData("data: {\"type\":\"delta\",\"delta\":\"q\"}", "q", null)]
    [InlineData("data: {\"type\":\"delta\",\"delta\":\"p\"}\n\ndata: {\"type\":\"error\",\"detail\":\"额度不足\"}\n\ndata: {\"type\":\"delta\",\"delta\":\"r\"}\n\n", "!额度不足", null)]
    [InlineData("data: {\"type\":\"error\",\"error\":\"\"}\n\n", "!服务出错，请稍后再试", null)]
    public void ChatStream_ReadsEachSseForm(string sse, string expected, string? chatId)
    {
        // Each row gives a stream, the text it returns (or "!" and the error message) and the chat
        // id kept. Row one: a chat event sets _chatId and done stops reading, so the late delta is
        // lost. Row two: comments, event lines, leading and trailing spaces and CRLF are all
        // tolerated; non-JSON data and empty deltas add nothing; "data:" with no space works; and
        // [DONE] stops reading. Row three: a last line with no newline is still read. Rows four
        // and five: an error event throws with its detail, or with a default text when the error
        // is empty.
        using var server = new ChatKit.Canned(200, "text/event-stream", sse);
        // ChatPopup is nested and non-public, so it is built by reflection with functions for the
        // server URL and the cookie.
        var popup = Ui.Run(() => (Form)Activator.CreateInstance(typeof(DeskPetHost).GetNestedType("ChatPopup", BindingFlags.NonPublic)!,
            (Func<string?>)(() => server.Url), (Func<string?>)(() => "ai_session=x"))!);
        string got;
        // Ui.Await runs the call and waits for it. A thrown error arrives wrapped in
        // AggregateException, whose inner message is compared after a "!".
        try { got = Ui.Await(() => (Task<string>)Poke.Call(popup, "ChatStreamAsync", "hi", null)!); }
        catch (AggregateException ex) { got = "!" + ex.InnerException!.Message; }
        Assert.Equal(expected, got);
        Assert.Equal(chatId, Ui.Run(() => Poke.Get<string?>(popup, "_chatId")));
        Ui.Run(popup.Dispose);
    }

    [Fact]
    public void ChatErrors_ReachThePageAndAMissingChatIsDropped()
    {
        // The pet reads these captured locals at each send, so reassigning them below changes
        // where and how the next send goes.
        var root = Service.Url;
        var cookie = "ai_session=wrong-token";
        var p = OpenChat(Pet(() => root, () => cookie));
        ChatKit.Post(p, """{"type":"send","text":"hi"}""");
        // A wrong token makes the service's error text show as the reply.
        Assert.Equal("出错了：未登录", ChatKit.Str(ChatKit.Wait(p, "hostReply")));

        using (var json = new ChatKit.Canned(500, "application/json", """{"error":"模型过载"}"""))
        using (var html = new ChatKit.Canned(502, "text/html", "<h1>Bad Gateway</h1>"))
        {
            root = json.Url;
            ChatKit.Post(p, """{"type":"send","text":"hi"}""");
            // A JSON error body gives its error field; an HTML body gives only the status code.
            Assert.Equal("出错了：模型过载", ChatKit.Str(ChatKit.Wait(p, "hostReply", 2)));
            root = html.Url;
            ChatKit.Post(p, """{"type":"send","text":"hi"}""");
            Assert.Equal("出错了：HTTP 502", ChatKit.Str(ChatKit.Wait(p, "hostReply", 3)));
        }

        // A chat the service no longer has: the error is shown and the next send starts a new chat.
        root = Service.Url;
        cookie = "ai_session=" + Service.Token;
        // session sets the popup's chat id from the page.
        ChatKit.Post(p, """{"type":"session","chat_id":"gone-chat"}""");
        ChatKit.Post(p, """{"type":"send","text":"hi"}""");
        Assert.Equal("出错了：会话不存在", ChatKit.Str(ChatKit.Wait(p, "hostReply", 4)));
        ChatKit.Post(p, """{"type":"send","text":"after the lost chat"}""");
        Assert.Contains("after the lost chat", ChatKit.Str(ChatKit.Wait(p, "hostReply", 5)));
        Assert.NotNull(ChatKit.ChatTitled("after the lost chat"));
    }

    // ---- 12. 桌面悬浮球 ----

    /// <summary>The main window's DeskPetHost (the window stays open, as in the program) and its 桌面悬浮球 box.</summary>
    static DeskPetHost MainWindowPet(out CheckBox ballBox)
    {
        _ = Service.Url;
        // The host form stays open; its _pet is read by reflection and the ball's check box is
        // found by its text.
        var host = Ui.Run(() => { var f = new HostForm([]); f.Show(); return f; });
        ballBox = Ui.Run(() => Poke.All(host).OfType<CheckBox>().Single(c => c.Text == "桌面悬浮球"));
        return Ui.Run(() => Poke.Get<DeskPetHost>(host, "_pet"));
    }

    [Fact]
    public void FloatBall_ShowsAtTheRightEdgeDragsAndOpensTheSideChatBesideIt()
    {
        var pet = MainWindowPet(out var box);
        Ui.Run(() => box.Checked = true);
        Assert.True(Ui.WaitFor(() => Poke.Get<Form?>(pet, "_ball") is { Visible: true }), "ball not shown");
        var ball = Ui.Run(() => Poke.Get<Form>(pet, "_ball"));
        var wa = Ui.Run(() => Screen.PrimaryScreen!.WorkingArea);
        var at = Ui.Run(() => ball.Location);
        // The ball starts 16 px in from the working area's right edge, centred vertically.
        Assert.Equal(new Point(wa.Right - ball.Width - 16, wa.Top + wa.Height / 2 - ball.Height / 2), at);

        // A drag moves the ball and opens nothing.
        Ui.Run(() => { ChatKit.Mouse(ball, "OnMouseDown", 10, 10); ChatKit.Mouse(ball, "OnMouseMove", -30, 10); ChatKit.Mouse(ball, "OnMouseUp", -30, 10); });
        Assert.Equal(new Point(at.X - 40, at.Y), Ui.Run(() => ball.Location));
        Assert.Null(Ui.Run(() => Poke.Get<Form?>(ball, "_chat")));

        // A click opens the side chat beside the ball, on its screen-centre side; the ball under the cursor spins as on hover.
        Ui.Run(() => { ChatKit.Mouse(ball, "OnMouseEnter", 10, 10); ChatKit.Mouse(ball, "OnMouseDown", 10, 10); ChatKit.Mouse(ball, "OnMouseUp", 11, 10); });
        Assert.Equal(3.2f, Ui.Run(() => Poke.Get<float>(ball, "_spinVel")));
        var chat = Ui.Run(() => Poke.Get<Form>(ball, "_chat"));
        Assert.True(Ui.Run(() => chat.Visible));
        // The chat sits to the left of the ball with a 12 px gap, its vertical centre level with
        // the ball's.
        Assert.Equal(Ui.Run(() => ball.Left - chat.Width - 12), Ui.Run(() => chat.Left));
        Assert.Equal(Ui.Run(() => ball.Top + ball.Height / 2 - chat.Height / 2), Ui.Run(() => chat.Top));
    }

    [Fact]
    public void FloatBall_MenuAndCheckBoxHideItUntilTurnedOnAgain()
    {
        var pet = MainWindowPet(out var box);
        Ui.Run(() => box.Checked = true);
        Assert.True(Ui.WaitFor(() => Poke.Get<Form?>(pet, "_ball") is { Visible: true }));
        var ball = Ui.Run(() => Poke.Get<Form>(pet, "_ball"));
        ToolStripItem Item(string text) => Ui.Run(() => ball.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == text));
        // Sleeps 300 ms before checking, so a ball that reappears soon after being hidden is
        // caught.
        bool Stays(bool visible) { Thread.Sleep(300); return Ui.Run(() => ball.Visible) == visible; }

        Ui.Run(() => box.Checked = false);
        Assert.True(Stays(false), "check box off");
        Ui.Run(() => box.Checked = true);
        Assert.True(Ui.WaitFor(() => ball.Visible), "check box on again");

        // 弹窗对话 opens the ball's chat.
        Ui.Run(Item("弹窗对话").PerformClick);
        Assert.True(Ui.Run(() => Poke.Get<Form>(ball, "_chat").Visible));

        // Both hiding entries leave FloatPermanent false, and switching the check box off and on
        // brings the ball back each time.
        foreach (var menu in new[] { "隐藏", "关闭桌面悬浮球" })
        {
            Ui.Run(Item(menu).PerformClick);
            Assert.True(Stays(false), menu);
            Assert.False(pet.FloatPermanent);
            Ui.Run(() => { box.Checked = false; box.Checked = true; });
            Assert.True(Ui.WaitFor(() => ball.Visible), menu + " then on");
        }
        Ui.Run(pet.HidePet);   // a hide from elsewhere: the ball turned on again comes back
        Assert.True(Ui.WaitFor(() => ball.Visible), "after HidePet");
    }

    // ---- 14. DeskPetHost's calls for the main program ----

    [Fact]
    public void DeskPetHost_MainProgramCallsShowTheBallAndTheCentredChat()
    {
        var pet = MainWindowPet(out _);
        // EnsureLocalPetAssets returns the folder, which SaveToWorkDir then writes into.
        var dir = DeskPetHost.EnsureLocalPetAssets();
        Assert.True(Directory.Exists(dir));
        var file = DeskPetHost.SaveToWorkDir(DeskPetHost.DefaultCutePetHtml(), "cute");
        Assert.Equal(Path.Combine(dir, "cute.html"), file);
        Assert.Contains("data-act=chat", File.ReadAllText(file));

        // With FloatPermanent on, ShowFile shows the ball.
        Ui.Run(() => { pet.FloatPermanent = true; pet.ShowFile(file); });
        Assert.True(Ui.WaitFor(() => Poke.Get<Form?>(pet, "_ball") is { Visible: true }), "ShowFile");
        var ball = Ui.Run(() => Poke.Get<Form>(pet, "_ball"));
        // "left" puts the ball 16 px from the working area's left edge, mirroring its right-edge
        // start.
        Ui.Run(() => pet.ShowLocalDeskPet("left"));
        Assert.True(Ui.WaitFor(() => ball.Visible && ball.Left == Screen.PrimaryScreen!.WorkingArea.Left + 16), "ShowLocalDeskPet left");
        // KeepVisible brings a minimised ball back to Normal and shows it.
        Ui.Run(() => { ball.WindowState = FormWindowState.Minimized; pet.KeepVisible(); });
        Assert.Equal(FormWindowState.Normal, Ui.Run(() => ball.WindowState));
        Assert.True(Ui.WaitFor(() => ball.Visible), "KeepVisible");

        var dismissed = 0;
        pet.PermanentDismissed += () => dismissed++;
        // ClearPermanentDismiss(false) raises PermanentDismissed once and clears Permanent.
        Ui.Run(() => { pet.Permanent = true; pet.ClearPermanentDismiss(false); });
        Assert.Equal(1, dismissed);
        Assert.False(pet.Permanent);

        Ui.Run(() => pet.OpenPetChatPanel("seed text"));   // given before the page has loaded, it is sent once it has
        var p = Ui.Run(ChatKit.Popup);
        Assert.Equal("seed text", ChatKit.Wait(p, "hostSeed").GetString());
        var wa = Ui.Run(() => Screen.PrimaryScreen!.WorkingArea);
        // Opened from the main program, the popup is centred in the working area instead of beside
        // the ball.
        Assert.Equal(Ui.Run(() => new Point(wa.Left + (wa.Width - p.Width) / 2, wa.Top + (wa.Height - p.Height) / 2)), Ui.Run(() => p.Location));
        // With autoSend the text goes to hostQueue instead of hostSeed.
        Ui.Run(() => pet.OpenPetChatPanel("ask now", autoSend: true));
        Assert.Equal("ask now", ChatKit.Wait(p, "hostQueue").GetString());
        Ui.Run(pet.Dispose);
    }

    /// <summary>
    /// The hint becomes the file name. Null gives the default name, spaces are trimmed, "/" becomes
    /// "_", and the name is cut to 40 characters before ".html".
    /// </summary>
    [Theory]
    [InlineData(null, "泡泡桌宠.html")]
    [InlineData("  my/pet  ", "my_pet.html")]
    [InlineData("0123456789012345678901234567890123456789-cut", "0123456789012345678901234567890123456789.html")]
    public void SaveToWorkDir_NamesTheFileFromTheHint(string? hint, string name)
    {
        var path = DeskPetHost.SaveToWorkDir("<p>宠</p>", hint);
        Assert.Equal(Path.Combine(DeskPetHost.PetWorkDir(), name), path);
        // The bytes equal the plain UTF-8 encoding, so the file is written without a byte-order
        // mark.
        Assert.Equal(Encoding.UTF8.GetBytes("<p>宠</p>"), File.ReadAllBytes(path));
    }
}
