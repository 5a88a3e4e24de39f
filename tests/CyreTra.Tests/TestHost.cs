using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CyreTra.Stubs;

namespace CyreTra.Tests;

/// <summary>
/// One UI thread (STA, with a message loop) for every test that touches windows: Mono ties a window
/// to the thread that made it, and async continuations come back to this thread.
/// </summary>
static class Ui
{
    static readonly Form Host = Start();

    static Form Start()
    {
        Form? host = null;
        using var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            host = new Form { ShowInTaskbar = false };
            _ = host.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return host!;
    }

    public static T Run<T>(Func<T> f) => (T)Host.Invoke(f);

    public static void Run(Action a) => Host.Invoke(a);

    /// <summary>Queues a on the UI thread without waiting (for paths that open a modal dialog).</summary>
    public static void Post(Action a) => Host.BeginInvoke(a);

    /// <summary>Runs an async piece on the UI thread and waits for it from the test thread.</summary>
    public static T Await<T>(Func<Task<T>> f, int ms = 20000)
    {
        var t = Run(f);
        Assert.True(t.Wait(ms), "timed out");
        return t.Result;
    }

    /// <summary>Polls cond on the UI thread until it holds or ms pass.</summary>
    public static bool WaitFor(Func<bool> cond, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (Run(cond)) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>The open windows of a type (on the UI thread).</summary>
    public static List<T> Open<T>() where T : Form => Run(() => Application.OpenForms.OfType<T>().ToList());

    /// <summary>Closes every window but the host, so tests do not see each other's windows.</summary>
    public static void CloseAll() => Run(() =>
    {
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Host).ToList()) f.Dispose();
    });
}

/// <summary>
/// The AI service stand-in, started once in-process for the whole run; prefs.txt and ai_session.bak
/// point the program at it (tests/run gives the run its own XDG_DATA_HOME).
/// </summary>
static class Service
{
    public const string Token = "test-session-token-0123456789abcdef";
    static readonly Lazy<string> Root = new(() =>
    {
        var root = LoopbackRoot();
        new AiServer(root, Token).Start();
        var url = root + "ai-server/";
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "ai_session.bak"), Token, Encoding.UTF8);
        UsePrefs(url);
        return url;
    });

    /// <summary>http://127.0.0.1:PORT/ on a port that is free now.</summary>
    public static string LoopbackRoot()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return "http://127.0.0.1:" + port + "/";
    }

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreTra");

    /// <summary>The service's base URL (…/ai-server/), starting it on first use.</summary>
    public static string Url => Root.Value;

    public static void UsePrefs(string url) => File.WriteAllText(Path.Combine(DataDir, "prefs.txt"), url, Encoding.UTF8);
}

static class Poke
{
    /// <summary>Raises a control's Click as a mouse click would.</summary>
    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);

    public static void Key(Control c, Keys k) => Call(c, "OnKeyDown", new KeyEventArgs(k));

    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;

    /// <summary>Calls a (private) method: on the object, or static on the type.</summary>
    public static object? Call(object o, string method, params object?[] args) =>
        (o as Type ?? o.GetType()).GetMethod(method, Any)!.Invoke(o is Type ? null : o, args);

    /// <summary>A (private) field or property, declared on the type or a base.</summary>
    public static T Get<T>(object o, string name)
    {
        for (var t = o.GetType(); ; t = t.BaseType!)
            if (t.GetField(name, Any) is { } f) return (T)f.GetValue(o)!;
            else if (t.GetProperty(name, Any) is { } p) return (T)p.GetValue(o)!;
    }

    /// <summary>Sets a (private) field: on the object, or static on the type.</summary>
    public static void Set(object o, string name, object? v) => (o as Type ?? o.GetType()).GetField(name, Any)!.SetValue(o is Type ? null : o, v);

    /// <summary>Every control under c, depth first.</summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
}
