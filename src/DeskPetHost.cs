/*
 * Keeps the app's desktop pet pieces in one place: a floating ball form, a borderless top-most
 * WebView2 pet window, and the HTML and script files those pages load. The Show methods record
 * where pet content comes from and hide any visible pet. When the float-ball setting is on, they
 * post the ball's display onto the UI thread through the first open form. Hide, keep-visible and
 * chat requests all pass through HideDesktopPetCharacter, which clears the visibility flags, kills
 * leftover PopoDesk processes and marshals the actual Hide calls onto the UI thread. Static
 * helpers place pet assets in the install's pets folder; when an embedded resource exists, it
 * overwrites any copy found beside the executable.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
    /// <summary>
    /// Created lazily by EnsureBall and reused until disposed; a disposed instance is replaced on
    /// the next EnsureBall call.
    /// </summary>
    private FloatBallForm? _ball;
    /// <summary>
    /// Follows the same lazy pattern through EnsurePet; OpenPetChatPanel falls back to a ChatPopup
    /// when this is null or disposed.
    /// </summary>
    private DeskPetWebForm? _pet;

    /// <summary>
    /// Both delegates are handed unchanged to each form and popup this host creates: the ball, the
    /// pet window and the chat popup.
    /// </summary>
    private readonly Func<string> _apiRoot;
    private readonly Func<string> _cookie;
    /// <summary>
    /// OpenPetChatPanel is the only place here that sets this to true; every hide and show path
    /// resets it to false.
    /// </summary>
    private bool _wantVisible;

    /// <summary>
    /// Must match the host in the URL built by ShowLocalDeskPet, which hard-codes the same name, so
    /// the two change together.
    /// </summary>
    public const string LocalPetHostName = "popo-deskpet.appassets";

    /// <summary>
    /// The methods in this class only ever clear this flag; none of them sets it to true.
    /// </summary>
    public bool Permanent { get; set; }

    /// <summary>设置里「桌面浮动球」是否开启；与「关闭泡泡」(Permanent) 无关。</summary>
    public bool FloatPermanent { get; set; }

    /// <summary>
    /// Raised by ClearPermanentDismiss, DismissPermanentFromUser and the pet window's close
    /// request; an exception thrown by a handler is caught and dropped at each raise.
    /// </summary>
    public event Action? PermanentDismissed;

    public DeskPetHost(Func<string> apiRoot, Func<string> cookie)
    {
        _apiRoot = apiRoot;
        _cookie = cookie;
    }

    private string _htmlPath = "";
    private string _html = "";
    private string _url = "";

    /// <summary>收到 AI 桌宠 HTML 时。</summary>
    public void ShowHtml(string html, string? savePath = null, string? edge = null)
    {
        // The fields are written before the blank check, so blank html still wipes a previously
        // recorded URL. Example: ShowHtml(" ") leaves _html as " " and _url as "", then returns
        // without hiding anything.
        _html = html ?? "";
        _htmlPath = savePath ?? "";
        _url = "";
        if (string.IsNullOrWhiteSpace(_html)) return;
        _wantVisible = false;
        // Hide errors are swallowed so they cannot stop the ball from being shown. If no form is
        // open, FirstOrDefault yields null and the ball is not shown at all.
        try { HideDesktopPetCharacter(destroy: true); }
        catch { }
        // 默认悬浮球等空闲后再弹，不抢当前操作（避免聊天输入框失焦）
        if (FloatPermanent && Application.OpenForms.Cast<Form>().FirstOrDefault() is { } owner)
            owner.BeginInvoke(new Action(() => { EnsureBall(); try { _ball!.ShowTopMostNoActivate(); } catch { } }));
    }

    /// <summary>记下线上或仓库的泡泡宠物地址（如 http://localhost:8000/pet）；开启悬浮球时显示悬浮球。</summary>
    public void ShowUrl(string url, string? edge = null)
    {
        // Null becomes empty and surrounding spaces are trimmed before the blank check; html and
        // path are cleared first, so only the URL source remains.
        _url = (url ?? "").Trim();
        _html = "";
        _htmlPath = "";
        if (string.IsNullOrWhiteSpace(_url)) return;
        _wantVisible = false;
        try { HideDesktopPetCharacter(destroy: true); }
        catch { }
        // Uses the same deferred ball display as ShowHtml, but unlike ShowLocalDeskPet it does not
        // snap the ball to an edge.
        if (FloatPermanent && Application.OpenForms.Cast<Form>().FirstOrDefault() is { } owner)
            owner.BeginInvoke(new Action(() => { EnsureBall(); try { _ball!.ShowTopMostNoActivate(); } catch { } }));
    }

    /// <summary>备好本机内置宠物资源并记下其地址；开启悬浮球时贴边显示悬浮球。</summary>
    public void ShowLocalDeskPet(string? edge = null, string? apiRoot = null)
    {
        // Refreshes all four asset files in the pets folder and does not throw for a single
        // missing asset, so the existence check below is the real guard.
        var dir = EnsureLocalPetAssets();
        var file = Path.Combine(dir, "popo-desk-host.html");
        var script = Path.Combine(dir, "popo-bubble-pet.js");
        // If either the page or its script is still absent, both are rewritten from embedded
        // resources; a missing resource writes nothing, and the catch keeps any error silent.
        if (!File.Exists(file) || !File.Exists(script))
        {
            try
            {
                WriteEmbeddedPetAsset("popo-desk-host.html", file);
                WriteEmbeddedPetAsset("popo-bubble-pet.js", script);
            }
            catch { }
        }

        // Normalizes the edge: " Left " becomes "left", while null, blank or anything outside the
        // four names, such as "center", becomes "right".
        var popoPetEdge = string.IsNullOrWhiteSpace(edge) ? "right" : edge.Trim().ToLowerInvariant();
        if (popoPetEdge is not ("left" or "right" or "top" or "bottom"))
            popoPetEdge = "right";
        var api = (apiRoot ?? "").Trim().TrimEnd('/');
        var query = "v=20261107pet186&edge=" + Uri.EscapeDataString(popoPetEdge);
        if (!string.IsNullOrWhiteSpace(api))
            query += "&api=" + Uri.EscapeDataString(api);
        _url = "https://popo-deskpet.appassets/popo-desk-host.html?" + query;
        _html = "";
        _htmlPath = "";
        _wantVisible = false;
        try { HideDesktopPetCharacter(destroy: true); }
        catch { }
        // With the ball setting on, the ball is snapped to the normalized edge; otherwise only the
        // URL is recorded.
        if (FloatPermanent) SetFloatBall(true, popoPetEdge);
    }

    public void OpenPetChatPanel(string? seedText = null, bool autoSend = false)
    {
        // Runs on the UI thread. It hides the pet and refreshes the ball through EnsureForm. Chat
        // then opens in the pet window if one is alive; otherwise it opens in a reused, centered
        // ChatPopup with QuietAvatar set.
        void Open()
        {
            try { HideDesktopPetCharacter(destroy: true); } catch { }
            EnsureForm();
            if (_pet is { IsDisposed: false }) _pet.OpenChatWithSeed(seedText, autoSend);
            else { _chat ??= new ChatPopup(_apiRoot, _cookie); _chat.QuietAvatar = true; _chat.OpenCenter(seedText, autoSend); }
        }
        _wantVisible = true;
        try
        {
            // When the first open form reports InvokeRequired, the call came from another thread,
            // so Open is queued onto that form's thread and this method returns at once. With no
            // open form, or if the check throws, Open runs directly on the calling thread.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault() is { } owner && owner.InvokeRequired)
            {
                owner.BeginInvoke(new Action(Open));
                return;
            }
        }
        catch { }
        Open();
    }

    public void ShowFile(string path)
    {
        // A blank or missing path returns silently; the file is read as UTF-8, and its path is
        // kept as the save path.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;
        var html = File.ReadAllText(path, System.Text.Encoding.UTF8);
        ShowHtml(html, path, null);
    }

    public void ClearPermanentDismiss(bool destroy)
    {
        Permanent = false;
        _wantVisible = false;
        KillLegacyPopoDesk();
        // Listeners hear of the dismissal before the windows are hidden, and the destroy argument
        // is passed through unchanged.
        try { PermanentDismissed?.Invoke(); } catch { }
        HideDesktopPetCharacter(destroy);
    }

    /// <summary>只藏宠物窗口，不销毁。</summary>
    public void HidePet()
    {
        HideDesktopPetCharacter(destroy: false);
    }

    public void HideDesktopPetCharacter(bool destroy = true)
    {
        // Each Hide is wrapped on its own, so one failing form does not stop the others; the pet's
        // AllowAutoReshow is cleared before it is hidden.
        void HideAll()
        {
            try { _ball?.Hide(); } catch { }
            try { _pet!.AllowAutoReshow = false; } catch { }
            try { _pet?.Hide(); } catch { }
        }
        Permanent = false;
        _wantVisible = false;
        // Runs on the calling thread before any marshaling, so the process kill can block the
        // caller for up to two seconds per matching process.
        KillLegacyPopoDesk();
        try
        {
            // Uses the same marshaling rule as OpenPetChatPanel: the hide is queued when called
            // off the UI thread, and runs inline otherwise or when no form is open.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault() is { } owner && owner.InvokeRequired)
            {
                owner.BeginInvoke(new Action(HideAll));
                return;
            }
        }
        catch { }
        HideAll();
    }

    public static void KillLegacyPopoDesk()
    {
        try
        {
            // Matches by process name only. Kill(true) also ends the process tree, and if that
            // throws, a plain Kill is tried. Each process gets up to 2000 ms to exit and is then
            // disposed; any failure, including enumeration, is swallowed.
            foreach (var p in Process.GetProcessesByName("PopoDesk"))
            {
                try { p.Kill(true); }
                catch
                {
                    try { p.Kill(); } catch { }
                }
                try { p.WaitForExit(2000); } catch { }
                p.Dispose();
            }
        }
        catch { }
    }

    public void KeepVisible()
    {
        // 旧版临时整宠窗口已停用；只刷新悬浮球置顶
        void Go()
        {
            try
            {

                // Go re-checks the setting because it may run later on the ball's thread, after
                // the setting has changed.
                if (!FloatPermanent)
                    return;
                EnsureBall();
                if (_ball is not { IsDisposed: false }) return;
                // A minimized or maximized ball is set back to Normal before being raised.
                if (_ball.WindowState != FormWindowState.Normal)
                    _ball.WindowState = FormWindowState.Normal;
                try { _ball.ShowTopMostNoActivate(); } catch { }
            }
            catch { }
        }
        // The pet window is hidden first; only the ball is kept, and only while the float-ball
        // setting is on.
        try { HideDesktopPetCharacter(destroy: true); } catch { }
        if (!FloatPermanent) return;
        try
        {
            // Marshals only when the ball already has a handle and is off its thread; a ball that
            // does not exist yet is created by Go on the current thread.
            if (_ball is { IsDisposed: false } b && b.IsHandleCreated && b.InvokeRequired)
            {
                b.BeginInvoke(new Action(Go));
                return;
            }
        }
        catch { }
        Go();
    }

    public void EnsureAliveAfterMainStateChange()
    {
        // Delegates entirely to KeepVisible, so a main-window state change hides the pet and
        // re-raises only the ball.
        KeepVisible();
    }

    public static string PetWorkDir()
    {
        // The folder is Program.InstallDir() plus "pets", created on every call; CreateDirectory
        // does nothing if it already exists.
        var dir = Path.Combine(Program.InstallDir(), "pets");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>把泡泡页面资源放到 dist\pets，快捷方式加载这里的本机 HTML，不走企微内嵌。</summary>
    public static string EnsureLocalPetAssets()
    {
        var dir = PetWorkDir();
        Directory.CreateDirectory(dir);
        // Each name is handled independently, and the directory path is returned whether or not
        // all four files ended up there.
        foreach (var name in new[] { "popo-desk-host.html", "popo-bubble-pet.js", "popo-math.js", "popo-sidechat-render.js" })
        {
            var to = Path.Combine(dir, name);
            try
            {
                string? src = null;
                // Candidates are tried in order and the first existing file wins.
                foreach (var cand in new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "pets", name),
                    Path.Combine(AppContext.BaseDirectory, name),
                    Path.Combine(Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "", "pets", name),
                    Path.Combine(InstallDirPetsBesideExe(), name)
                })
                {
                    // Blank candidates are skipped; the last candidate resolves to the same
                    // InstallDir pets folder as the destination itself.
                    if (string.IsNullOrWhiteSpace(cand) || !File.Exists(cand))
                        continue;
                    src = cand;
                    break;
                }
                if (src is not null)
                {
                    // Copy failures are ignored so the embedded resource below still gets its
                    // chance.
                    try { File.Copy(src, to, overwrite: true); }
                    catch { }
                }
                // Runs even after a successful copy; when the resource exists, it overwrites the
                // copied file, so the embedded version wins.
                try { WriteEmbeddedPetAsset(name, to); }
                catch { }
                // The size check throws straight into the catch below, so a missing file or one
                // under 64 bytes is skipped silently, and the loop moves on to the next name.
                if (!File.Exists(to) || new FileInfo(to).Length < 64)
                    throw new InvalidOperationException("missing pet asset: " + name);
            }
            catch
            {
                // 不要因为单个资源失败就把启动链路拖死
            }
        }
        return dir;
    }

    /// <summary>
    /// Tries to create the InstallDir pets folder directly; if that throws, it calls PetWorkDir,
    /// which targets the same folder and can throw in turn.
    /// </summary>
    private static string InstallDirPetsBesideExe()
    {
        try
        {
            var dir = Path.Combine(Program.InstallDir(), "pets");
            Directory.CreateDirectory(dir);
            return dir;
        }
        catch
        {
            return PetWorkDir();
        }
    }

    private static void WriteEmbeddedPetAsset(string name, string to)
    {
        // Resources are looked up only in this class's own assembly.
        var asm = typeof(DeskPetHost).Assembly;
        var resources = new[]
        {
            "CyreTra.pets." + name,
        };
        foreach (var id in resources)
        {
            // The resource id is "CyreTra.pets." plus the file name. If it is absent, nothing is
            // written and no error is raised, so an existing file stays as it is.
            using var s = asm.GetManifestResourceStream(id);
            if (s is null)
                continue;
            // The directory is created only once a stream exists, and File.Create truncates any
            // existing file before the copy.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            using var fs = File.Create(to);
            s.CopyTo(fs);
            return;
        }
    }

    public static string SaveToWorkDir(string html, string? hintName = null)
    {
        var dir = PetWorkDir();
        // A null or blank hint uses the default base name. Each invalid file name character
        // becomes '_', then the name is cut to 40 characters. Example: the hint " a/b " becomes
        // "a_b.html".
        var baseName = string.IsNullOrWhiteSpace(hintName) ? "泡泡桌宠" : hintName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(c, '_');
        if (baseName.Length > 40) baseName = baseName[..40];
        var path = Path.Combine(dir, baseName + ".html");
        // Written as UTF-8 without a byte order mark; an existing file with the same name is
        // overwritten.
        File.WriteAllText(path, html ?? "", new System.Text.UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Only forwards to SaveToWorkDir, so callers get a path in the work directory.
    /// </summary>
    [Obsolete("Use SaveToWorkDir — Desktop writes are forbidden.")]
    public static string SaveToDesktop(string html, string? hintName = null) => SaveToWorkDir(html, hintName);

    /// <summary>本机兜底 HTML（外部文件损坏时）。</summary>
    public static string DefaultCutePetHtml()
    {
        // The built-in page uses the same background color as the pet window's TransparencyKey.
        // Its script posts JSON messages with an action field through chrome.webview.postMessage.
        // A press that moves more than 4 px in total x plus y counts as a drag; otherwise the
        // release toggles the menu. The fortune seed hashes the local date, so one day always
        // draws the same sign.
        try
        {
            // A default-cute-pet.html next to the binaries takes priority; any read error falls
            // through to the built-in page.
            var path = Path.Combine(AppContext.BaseDirectory, "default-cute-pet.html");
            if (File.Exists(path))
                return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }
        catch { }
        // 极简兜底（与外部文件同色 #00fe01）
        return """
<!doctype html>
<html><head><meta charset=utf-8><meta name=viewport content="width=device-width,initial-scale=1">
<style>
html,body{margin:0;width:100%;height:100%;background:#00fe01;overflow:hidden;font-family:system-ui,Segoe UI,sans-serif}
#root{position:relative;width:132px;height:160px;margin:0 auto;background:#00fe01}
.pet{position:absolute;left:50%;bottom:8px;width:96px;height:112px;margin-left:-48px;cursor:grab;
  transform-origin:50% 90%;animation:bob 2.8s ease-in-out infinite}
.pet.dragging{cursor:grabbing;animation:none}
@keyframes bob{0%,100%{transform:translateY(0)}50%{transform:translateY(-5px)}}
.glow{position:absolute;inset:28% 10% 6%;border-radius:50%;background:radial-gradient(circle,rgba(125,211,252,.7),transparent 70%);pointer-events:none}
.body{position:absolute;left:50%;top:18px;width:68px;height:74px;margin-left:-34px;border-radius:34px 34px 28px 28px;
  background:linear-gradient(165deg,#e0f2fe 0%,#7dd3fc 30%,#38bdf8 62%,#0284c7 100%);
  border:2.5px solid rgba(255,255,255,.92);box-shadow:inset 0 -10px 18px rgba(3,105,161,.28),inset 0 8px 14px rgba(255,255,255,.45),0 8px 16px rgba(2,132,199,.28)}
.shine{position:absolute;left:12px;top:10px;width:18px;height:14px;border-radius:50%;background:rgba(255,255,255,.55);transform:rotate(-18deg);pointer-events:none}
.ear{position:absolute;top:14px;width:16px;height:18px;border-radius:12px 12px 6px 6px;background:linear-gradient(160deg,#bae6fd,#38bdf8);border:2px solid rgba(255,255,255,.7);pointer-events:none}
.ear.l{left:18px;transform:rotate(-18deg)}.ear.r{right:18px;transform:rotate(18deg)}
.ant{position:absolute;left:50%;top:2px;width:3px;height:16px;margin-left:-1.5px;background:linear-gradient(#bae6fd,#7dd3fc);border-radius:2px;pointer-events:none}
.ant:after{content:"";position:absolute;left:-4px;top:-7px;width:11px;height:11px;border-radius:50%;background:#f472b6;box-shadow:0 0 8px #f472b6}
.face{position:absolute;left:50%;top:26px;transform:translateX(-50%);width:44px;height:30px;pointer-events:none}
.eye{position:absolute;top:2px;width:11px;height:15px;background:#0f172a;border-radius:7px;animation:blink 4.6s infinite}
.eye.l{left:5px}.eye.r{right:5px}.eye:after{content:"";position:absolute;left:2px;top:2px;width:4px;height:4px;border-radius:50%;background:#fff;opacity:.9}
@keyframes blink{0%,42%,46%,100%{transform:scaleY(1)}44%{transform:scaleY(.12)}}
.cheek{position:absolute;top:18px;width:10px;height:7px;border-radius:50%;background:rgba(251,113,133,.55)}.cheek.l{left:-1px}.cheek.r{right:-1px}
.mouth{position:absolute;left:50%;bottom:0;width:14px;height:8px;margin-left:-7px;border:2.2px solid #0f172a;border-top:0;border-radius:0 0 12px 12px;background:transparent;
  transition:height .6s cubic-bezier(.22,.7,.2,1),width .6s cubic-bezier(.22,.7,.2,1),margin-left .6s cubic-bezier(.22,.7,.2,1),border-radius .6s cubic-bezier(.22,.7,.2,1),background .6s ease,transform .6s cubic-bezier(.22,.7,.2,1)}
.arm{position:absolute;top:52px;width:14px;height:22px;border-radius:10px;background:linear-gradient(180deg,#7dd3fc,#0284c7);border:2px solid rgba(255,255,255,.55);pointer-events:none}
.arm.l{left:10px;transform:rotate(16deg)}.arm.r{right:10px;transform:rotate(-16deg)}
.foot{position:absolute;bottom:6px;width:16px;height:12px;border-radius:10px 10px 8px 8px;background:linear-gradient(180deg,#38bdf8,#0369a1);border:2px solid rgba(255,255,255,.45);pointer-events:none}
.foot.l{left:28px}.foot.r{right:28px}
.tip{position:absolute;left:4px;right:4px;top:4px;max-width:none;background:#fff;color:#0c4a6e;padding:7px 8px;border-radius:10px;font:700 12px/1.35 system-ui;box-shadow:0 6px 14px rgba(2,132,199,.25);opacity:0;transform:translateY(4px);transition:.18s;pointer-events:none;z-index:4;white-space:normal;word-break:break-word}
.tip.on{opacity:1;transform:none}
.menu{display:none;position:absolute;left:4px;right:4px;top:4px;z-index:5;background:rgba(255,255,255,.97);border:2px solid #7dd3fc;border-radius:14px;padding:8px;box-shadow:0 10px 22px rgba(2,132,199,.28);max-height:340px;overflow:auto}
.menu.on{display:block}
.menu h3{margin:0 0 6px;font:800 13px system-ui;color:#0c4a6e}
.menu button,.menu button.pri{display:block;width:100%;margin:0 0 5px;border:0;border-radius:10px;padding:9px 10px;text-align:left;font:700 12px system-ui;background:linear-gradient(135deg,#0284c7,#38bdf8);color:#fff;cursor:pointer;box-shadow:0 4px 10px rgba(2,132,199,.28)}
.menu button:hover,.menu button.pri:hover{filter:brightness(1.05)}
.menu .row{display:flex;gap:5px}.menu .row button{flex:1;margin:0}
.toast{display:none;position:absolute;left:4px;right:4px;bottom:4px;z-index:6;background:#0c4a6e;color:#fff;border-radius:10px;padding:8px 9px;font:700 11px/1.35 system-ui;word-break:break-word}
.toast.on{display:block}
#root.is-hover .mouth,.pet.is-hover .mouth{height:11px;width:17px;margin-left:-8.5px;border-radius:0 0 16px 16px;background:rgba(15,23,42,.07);transform:translateY(1px)}
#root.is-hover .ear.l{animation:earWiggleL .85s ease-in-out}
#root.is-hover .ear.r{animation:earWiggleR .85s ease-in-out}
@keyframes earWiggleL{0%,100%{transform:rotate(-18deg)}40%{transform:rotate(-28deg)}70%{transform:rotate(-12deg)}}
@keyframes earWiggleR{0%,100%{transform:rotate(18deg)}40%{transform:rotate(28deg)}70%{transform:rotate(12deg)}}
</style></head><body><div id=root>
<div class=tip id=tip>点我打开快捷面板～</div>
<div class=menu id=menu><h3>泡泡快捷</h3>
<button type=button data-act=fortune>今日抽签</button>
<button type=button class=pri data-act=fortuneAi>元气AI解读</button>
<button type=button data-act=chat>弹窗对话</button>
<button type=button data-act=newchat>新对话</button>
<button type=button class=pri data-act=reload>刷新 / Refresh</button>
<button type=button data-act=perch>趴在按键旁</button>
<div class=row><button type=button data-act=hide>隐藏</button><button type=button data-act=close>关闭</button></div>
</div>
<div class=toast id=toast></div>
<div class=pet id=pet title=泡泡桌宠>
<div class=glow></div><i class="ear l"></i><i class="ear r"></i><div class=ant></div>
<div class=body><div class=shine></div><div class=face>
<i class="eye l"></i><i class="eye r"></i><i class="cheek l"></i><i class="cheek r"></i><i class=mouth></i>
</div></div>
<i class="arm l"></i><i class="arm r"></i><i class="foot l"></i><i class="foot r"></i>
</div></div>
<script>(function(){
function post(a,ex){try{var o={action:a};if(ex)for(var k in ex)o[k]=ex[k];chrome.webview.postMessage(JSON.stringify(o));}catch(e){}}
function xy(ev){return {x:Math.round(ev.screenX||0), y:Math.round(ev.screenY||0)};}
var pet=document.getElementById('pet'),menu=document.getElementById('menu'),tip=document.getElementById('tip'),toast=document.getElementById('toast');
var drag=null,moved=false;
function showTip(){if(menu.classList.contains('on'))return;tip.classList.add('on');setTimeout(function(){tip.classList.remove('on')},1600)}
function showToast(t){toast.textContent=t;toast.classList.add('on');setTimeout(function(){toast.classList.remove('on')},2800)}
function fortune(autoAi){var signs=['大吉','中吉','小吉','吉','末吉','安稳签','求索签','元气签','逢贵签','清风签'];
var d=new Date(),key=d.getFullYear()+'-'+(d.getMonth()+1)+'-'+d.getDate(),seed=0;
for(var i=0;i<key.length;i++)seed=(seed*31+key.charCodeAt(i))>>>0;var sign=signs[seed%signs.length];
var prompt='【今日抽签与元气讲解】今天抽到「'+sign+'」。请用温暖、简短、有行动建议的中文做今日元气讲解：1)签意一句话 2)今日心态 3)一件小事建议 4)一句加油。不要输出思考过程。';
showToast(autoAi?('今日抽签：'+sign+' · 正在元气解读…'):('今日抽签：'+sign+' · 可点「元气AI解读」'));
post('petFortune',{sign:sign,prompt:prompt,autoAi:!!autoAi});
if(autoAi){try{if(window.PopoDeskPet&&PopoDeskPet.chat)PopoDeskPet.chat();else post('petChat');}catch(e){post('petChat');}}}
function setMenu(on){if(on)menu.classList.add('on');else menu.classList.remove('on');post('petMenu',{open:!!on});}
pet.addEventListener('pointerdown',function(ev){if(ev.button!==0)return;moved=false;var p=xy(ev);drag=p;pet.classList.add('dragging');post('petDragStart',p);try{pet.setPointerCapture(ev.pointerId)}catch(e){}});
pet.addEventListener('pointermove',function(ev){if(!drag)return;var p=xy(ev);var dx=p.x-drag.x,dy=p.y-drag.y;if(Math.abs(dx)+Math.abs(dy)>4){moved=true;post('petDragMove',p);}});
pet.addEventListener('pointerup',function(ev){if(!drag)return;drag=null;pet.classList.remove('dragging');post('petDragEnd',{});if(moved)return;var on=!menu.classList.contains('on');setMenu(on);if(on)tip.classList.remove('on');else showTip();});
pet.addEventListener('pointercancel',function(){if(!drag)return;drag=null;pet.classList.remove('dragging');post('petDragEnd',{});});
menu.addEventListener('click',function(ev){var b=ev.target.closest('button');if(!b)return;var a=b.getAttribute('data-act');setMenu(false);
if(a==='chat'){try{if(window.PopoDeskPet&&PopoDeskPet.chat)PopoDeskPet.chat();else post('petChat');}catch(e){post('petChat');}}
else if(a==='newchat'){post('petNewChat');}
else if(a==='fortune')fortune(false);
else if(a==='fortuneAi')fortune(true);
else if(a==='reload'){showToast('正在刷新…');post('petReload');}
else if(a==='hide')post('petHide');
else if(a==='close')post('petClose');
else if(a==='perch')post('petPerch');});
var root=document.getElementById('root');
function setHover(on){if(!root)return;if(on)root.classList.add('is-hover');else if(!menu.classList.contains('on'))root.classList.remove('is-hover');}
pet.addEventListener('pointerenter',function(){setHover(true)});
pet.addEventListener('pointerleave',function(){setHover(false)});
showTip();
})();</script></body></html>

""";
    }

    /// <summary>
    /// Does the same clean-up as ClearPermanentDismiss, except that the hide always destroys and
    /// listeners are notified after the hide rather than before.
    /// </summary>
    private void DismissPermanentFromUser()
    {
        Permanent = false;
        _wantVisible = false;
        try { HideDesktopPetCharacter(destroy: true); } catch { }
        try { PermanentDismissed?.Invoke(); } catch { }
    }

    private void EnsureBall()
    {
        if (_ball is { IsDisposed: false }) return;
        _ball = new FloatBallForm(_apiRoot, _cookie);
        // A user hide or close turns the ball setting off, so KeepVisible, ShowHtml and ShowUrl
        // stop bringing the ball back.
        _ball.UserHideRequested += () => { FloatPermanent = false; };
        _ball.UserCloseRequested += () => { FloatPermanent = false; };
    }

    private void EnsurePet()
    {
        if (_pet is { IsDisposed: false }) return;
        _pet = new DeskPetWebForm(_apiRoot, _cookie);
        // Closing the pet also clears Permanent and notifies PermanentDismissed listeners; hiding
        // only clears the visibility wish.
        _pet.UserHideRequested += () => { _wantVisible = false; };
        _pet.UserCloseRequested += () =>
        {
            Permanent = false;
            _wantVisible = false;
            try { PermanentDismissed?.Invoke(); } catch { }
        };
    }

    private void EnsureForm()
    {
        if (FloatPermanent)
        {
            EnsureBall();
            try { _ball!.ShowTopMostNoActivate(); } catch { }
        }
        try { HideDesktopPetCharacter(destroy: false); } catch { }
    }

    public void SetFloatBall(bool enabled, string? edge = null)
    {
        FloatPermanent = enabled;
        if (!enabled)
        {
            // The ball is hidden but kept, so enabling it again reuses the same instance through
            // EnsureBall.
            try { if (_ball != null) { _ball.AllowAutoReshow = false; _ball.Hide(); } } catch { }
            return;
        }
        // The setting is stored at once, but the ball is created and shown later on the first open
        // form's thread; with no open form, nothing is shown. A missing edge falls back to
        // "right".
        Application.OpenForms.Cast<Form>().FirstOrDefault()?.BeginInvoke(new Action(() =>
        {
            try { HideDesktopPetCharacter(destroy: false); } catch { }
            EnsureBall();
            _ball!.AllowAutoReshow = true;
            _ball!.SnapEdge(string.IsNullOrWhiteSpace(edge) ? "right" : edge, true);
            try { _ball.ShowTopMostNoActivate(); } catch { }
        }));
    }

    public void Dispose()
    {
        try { HideDesktopPetCharacter(destroy: true); } catch { }
        // While the ball setting is on, the ball form is left open and keeps its reference; only
        // with the setting off is it closed, disposed and dropped. The pet window is only hidden
        // here.
        if (FloatPermanent) return;
        try { _ball?.Close(); } catch { }
        try { _ball?.Dispose(); } catch { }
        _ball = null;
    }

    // ───────── 旧版「透明置顶桌宠」DeskPetWebForm ─────────
    private sealed partial class DeskPetWebForm : Form
    {
        /// <summary>
        /// A borderless, top-most, taskbar-less window hosting a WebView2 page; it can be dragged,
        /// snapped to a screen edge and perched beside a rectangle.
        /// </summary>
        private readonly Func<string> _apiRoot;
        private readonly Func<string> _cookie;
        private WebView2 _web = new();
        private string _lastHtml = "";
        private string _lastPath = "";
        private string _lastUrl = "";
        private string _lastEdge = "right";
        private readonly SemaphoreSlim _ensureWebLock = new(1, 1);
        private ChatPopup? _chat;
        private bool _dragging;
        private Point _dragOffset;
        private bool _dragFromWeb;
        private Point _webDragOriginCursor;
        private Point _webDragOriginLoc;
        private string? _pendingFortune;
        private System.Windows.Forms.Timer? _snapTimer;
        /// <summary>
        /// The snap start point, target and step counter are reset by AnimateMoveTo at the start of
        /// each snap animation.
        /// </summary>
        private Point _snapFrom;
        private Point _snapTo;
        private int _snapStep;
        private const int SnapSteps = 14;
        private Rectangle? _perchRect;
        private System.Windows.Forms.Timer? _perchFollow;
        private bool _webHandlersHooked;
        private bool _petFileFallbackTried;
        public bool AllowAutoReshow { get; set; } = true;
        public event Action? UserHideRequested;
        public event Action? UserCloseRequested;

        public DeskPetWebForm(Func<string> apiRoot, Func<string> cookie)
        {
            _apiRoot = apiRoot;
            _cookie = cookie;
            Text = "泡泡桌宠";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            ShowIcon = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(148, 176);
            // The back color, TransparencyKey and the WebView2 default background below all use
            // RGB (0,254,1), so those pixels are left transparent and only the pet shows.
            BackColor = Color.FromArgb(255, 0, 254, 1);
            TransparencyKey = Color.FromArgb(255, 0, 254, 1);
            Owner = null;            // WebView2 需要正常 HWND，不要挂 HostForm（否则 Status=None）
            // Runs before the handle exists, so SnapEdge places the window directly at the right
            // edge instead of animating.
            SnapEdge("right", animate: true);
            Controls.Add(_web);
            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = Color.FromArgb(255, 0, 254, 1);
            // Both the form and the WebView2 control start a drag on mouse down.
            MouseDown += BeginDrag;
            _web.MouseDown += BeginDrag;
            // Reapplied on handle creation and each time the window becomes visible, so the
            // unowned, top-most state is restored whenever the window is created or shown.
            HandleCreated += (_, _) => EnsureIndependentTopLevel();
            VisibleChanged += (_, _) => { if (Visible) EnsureIndependentTopLevel(); };
        }

        /// <summary>
        /// Showing the form does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>不要用 EnsureStableWindowsHost —— WinForms Owner 会让 WebView2 永远 Status=None。</summary>
        public void EnsureIndependentTopLevel()
        {
            // Clears the WinForms owner, then repeats this at the Win32 level. The owner slot
            // (GWLP_HWNDPARENT) is set to zero, and the window is shown without activation.
            // SetWindowPos with HWND_TOPMOST (-1) then re-raises it without moving, resizing or
            // activating. All of this is skipped before the handle exists.
            try { Owner = null; }
            catch { }
            try
            {
                if (!IsHandleCreated) return;
                const int GWLP_HWNDPARENT = -8;
                const int SW_SHOWNOACTIVATE = 4;
                const uint NoMove = 0x0002, NoSize = 0x0001, NoActivate = 0x0010;
                SetWindowLongPtr(Handle, GWLP_HWNDPARENT, IntPtr.Zero);
                ShowWindow(Handle, SW_SHOWNOACTIVATE);
                SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, NoMove | NoSize | NoActivate);
            }
            catch { }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>贴主屏左 / 右 / 上 / 下；animate=false 或句柄未创建时直接定位。</summary>
        public void SnapEdge(string? edge, bool animate = true)
        {
            // Without a primary screen, a 1200 by 800 area at the origin is assumed.
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1200, 800);
            // Any value other than left, top or bottom lands on the right branch, but the
            // lowercased value itself is what gets stored; the page is sent "right" for it.
            edge = (string.IsNullOrWhiteSpace(edge) ? "right" : edge).ToLowerInvariant();
            _lastEdge = edge;
            Point dest;
            // Example with a 1920 by 1040 work area at the origin and the 148 by 176 window: right
            // gives (1782, 260), left (-10, 346), top (1732, -8) and bottom (1756, 870). The
            // offsets push the window 10, 10, 8 or 6 pixels past the chosen edge.
            if (edge == "left")
                dest = new Point(wa.Left - 10, wa.Top + Math.Max(40, wa.Height / 3));
            else if (edge == "top")
                dest = new Point(wa.Left + Math.Max(40, wa.Width - Width - 40), wa.Top - 8);
            else if (edge == "bottom")
                dest = new Point(wa.Right - Width - 16, wa.Bottom - Height + 6);
            else
                dest = new Point(wa.Right - Width + 10, wa.Top + Math.Max(40, wa.Height / 4));

            // Without a handle there is no window to animate, so the position is set at once; the
            // page is notified in both paths.
            if (!animate || IsHandleCreated is false)
            {
                Location = dest;
                TryNotifyWebSnap(edge);
                return;
            }
            AnimateMoveTo(dest, edge);
        }

        private void AnimateMoveTo(Point dest, string edge)
        {
            // A running animation is stopped and restarted from the current location, so a second
            // snap replaces the first instead of racing it.
            _snapTimer?.Stop();
            _snapFrom = Location;
            _snapTo = dest;
            _snapStep = 0;
            // The timer is created once and reused; removing the handler before adding it keeps
            // exactly one subscription across repeated snaps.
            _snapTimer ??= new System.Windows.Forms.Timer { Interval = 16 };
            _snapTimer.Tick -= OnSnapTick;
            _snapTimer.Tick += OnSnapTick;
            // The page is told about the new edge before the window starts moving.
            TryNotifyWebSnap(edge);
            _snapTimer.Start();
        }
    }
}
