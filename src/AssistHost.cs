using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;

namespace CyreTra;

/// <summary>
/// 全局 AI 侧边栏宿主：
/// 1) 后台定时采集前台窗口，用户点输入框后自动在旁边浮泡泡。
/// 2) 点泡泡或热键 → 打开独立编辑框：指令 → AI帮写 → 确认填回。
/// ※ 绝不把长轮询放在 UI 线程上。
/// </summary>
internal sealed class AssistHost : IDisposable
{
    private readonly Func<string> _apiRoot;
    private readonly Func<string> _cookie;
    private readonly Func<Task>? _refreshCookie;
    private readonly BubbleForm _bubble;
    private readonly ComposeForm _compose;
  private readonly UIA3Automation _auto = new();
  private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
  private bool _enabled;
  private int _trackFocusBusy;
  private int _trackFocusGen;
  private Rectangle _lastEditScreen;
  private string _lastApp = "";
  private nint _lastHwnd;
    private int _missTicks;
  private Point _dockPoint;
  private bool _hotkeyRegistered;
  private const int HOTKEY_ID = 0xB0B0;
  private const uint MOD_CTRL = 0x0002, MOD_SHIFT = 0x0004, VK_SPACE = 0x20;
    internal static bool IsNoiseText(string t) { if (string.IsNullOrWhiteSpace(t)) return true; t = t.Trim(); if (t.Length < 1) return true; if (t.StartsWith("MMUI", StringComparison.OrdinalIgnoreCase)) return true; if (t.Contains("RenderSubWindow", StringComparison.OrdinalIgnoreCase)) return true; switch (t) { case "最小化": case "最大化": case "通讯录": case "关闭": case "发送": case "表情": case "搜索": case "更多": case "发现": case "微信": case "QQ": case "取消": case "确定": case "粘贴": case "复制": case "剪切": case "全选": case "文件": case "截图": case "聊天信息": case "动画表情": return true; default: if (t.StartsWith("消息免打扰")) return true; return false; } }
    private struct LineSink { public HashSet<string> seenKeys; public List<string> lines; }
    /// <summary>
    /// The dedupe key is only the first 220 characters. Two long lines that share those characters
    /// count as duplicates, and the later one is dropped even if the rest differs.
    /// </summary>
    private static bool TryAddLine(string? raw, int maxLen, ref LineSink sink) { string t = (raw ?? "").Trim(); if (t.Length < 1) return false; if (t.Length > maxLen) t = t[..maxLen]; if (IsNoiseText(t)) return false; string k = t.Length > 220 ? t[..220] : t; if (!sink.seenKeys.Add(k)) return false; sink.lines.Add(t); return true; }
    /// <summary>
    /// Recursion accepts depth up to 8, but children are only expanded below depth 4. Descent
    /// follows only text-bearing or container control types and stops adding children at 720 lines.
    /// A failure on one node skips only that node.
    /// </summary>
    private static void CollectNode(AutomationElement? n, int depth, ref LineSink sink) { if (n == null || depth > 8) return; try { TryAddLine(n.Name, 6000, ref sink); if (n.Patterns.Value.IsSupported) { try { TryAddLine((string)n.Patterns.Value.Pattern.Value, 6000, ref sink); } catch { } } if (n.Patterns.Text.IsSupported) { try { TryAddLine(n.Patterns.Text.PatternOrDefault?.DocumentRange?.GetText(16000), 16000, ref sink); } catch { } } if (depth < 4) { try { foreach (var kid in n.FindAllChildren()) { if (sink.lines.Count >= 720) return; var ct = kid.ControlType; if (ct != ControlType.Text && ct != ControlType.Button && ct != ControlType.Group && ct != ControlType.Custom && ct != ControlType.Pane && ct != ControlType.ListItem && ct != ControlType.Document) continue; CollectNode(kid, depth + 1, ref sink); } } catch { } } } catch { } }
    /// <summary>
    /// If there are no direct ListItem children, all descendant ListItems are used. A deep pass
    /// reads each item fully and then every Text descendant. A shallow pass reads only the item
    /// name and its direct Text children.
    /// </summary>
    private static void CollectListItems(AutomationElement list, bool deep, ref LineSink sink, ref ScanState state) { try { AutomationElement[] items = list.FindAllChildren(state.cf.ByControlType(ControlType.ListItem)); if (items == null || items.Length == 0) items = list.FindAllDescendants(state.cf.ByControlType(ControlType.ListItem)); foreach (var it in items) { if (deep) { CollectNode(it, 0, ref sink); } else { TryAddLine(it.Name, 6000, ref sink); try { foreach (var sub in it.FindAllChildren(state.cf.ByControlType(ControlType.Text))) { TryAddLine(sub.Name, 6000, ref sink); if (sink.lines.Count >= 720) break; } } catch { } } if (sink.lines.Count >= 720) break; } } catch { } if (!deep) return; try { foreach (var dt in list.FindAllDescendants(state.cf.ByControlType(ControlType.Text))) { TryAddLine(dt.Name, 6000, ref sink); if (sink.lines.Count >= 720) break; } } catch { } }
    /// <summary>
    /// At most 12 items are sampled. A list counts as a session list only with at least 4 items, of
    /// which at least half look like unread counters, mute markers or 11-digit numbers. For
    /// example, 3 junk items out of 6 is enough. A null list throws inside the try and ends with n
    /// = 0, which gives false.
    /// </summary>
    private static bool LooksLikeSessionList(AutomationElement? list, ref ScanState state) { int junk = 0, n = 0; try { foreach (var kid in list.FindAllChildren(state.cf.ByControlType(ControlType.ListItem))) { n++; string nm = (kid.Name ?? "").Trim(); if (nm.Contains("[") && nm.Contains("条]")) junk++; else if (nm.Contains("消息免打扰")) junk++; else if (System.Text.RegularExpressions.Regex.IsMatch(nm, "\\d{11}")) junk++; if (n >= 12) break; } } catch { } return n >= 4 && junk * 2 >= n; }
    /// <summary>
    /// A list whose name contains the message keyword wins outright, and session lists lose
    /// outright, and a list under 80 px a side scores -1000. Otherwise the score is area/1000, plus
    /// 50000 when the list ends above the edit box, plus 20 per px of horizontal overlap, minus
    /// 80000 when it ends more than 30 px left of the box, minus 5 per px of centre offset. Example:
    /// 600x800, 500 px overlap, 20 px offset gives 480 + 50000 + 10000 - 100 = 60380.
    /// </summary>
    private static double ScoreMessageList(AutomationElement? list, ref ScanState state) { try { var nm = (list.Name ?? "").Trim(); if (nm == "消息" || nm.Contains("消息")) return 1e6; if (LooksLikeSessionList(list, ref state)) return -1e6; Rectangle r = ToFormsRect(list.BoundingRectangle); if (r.Width < 80 || r.Height < 80) return -1000; double s = r.Width * r.Height / 1000.0; if (!state.editRect.IsEmpty) { if (r.Bottom <= state.editRect.Top + 40) s += 50000; int ov = Math.Max(0, Math.Min(r.Right, state.editRect.Right) - Math.Max(r.Left, state.editRect.Left)); s += ov * 20.0; if (r.Right < state.editRect.Left - 30) s -= 80000; int dx = Math.Abs((r.Left + r.Right) / 2 - (state.editRect.Left + state.editRect.Right) / 2); s -= dx * 5.0; } return s; } catch { return -1; } }
    /// <summary>
    /// Only a positive best score is accepted, so when every list scores zero or less there is no
    /// message list.
    /// </summary>
    private static AutomationElement? FindMessageList(ref ScanState state) { AutomationElement? best = null; double bestScore = double.MinValue; try { foreach (var l in state.win.FindAllDescendants(state.cf.ByControlType(ControlType.List))) { double s = ScoreMessageList(l, ref state); if (s > bestScore) { bestScore = s; best = l; } } } catch { } return bestScore > 0 ? best : null; }
    /// <summary>
    /// When no usable list exists, the region above the edit box is used instead. Its height is the
    /// larger of 280 and 8 times the edit height, and it is clamped inside the window. Example: an
    /// edit box with top 900 and height 40 gives a top of 580 and a bottom of 896.
    /// </summary>
    private static Rectangle ResolveViewportRect(AutomationElement? list, ref ScanState state) { try { if (list != null) { Rectangle lr = ToFormsRect(list.BoundingRectangle); if (lr.Width >= 80 && lr.Height >= 80) return lr; } } catch { } if (!state.editRect.IsEmpty) { try { Rectangle wr = ToFormsRect(state.win.BoundingRectangle); int top = Math.Max(wr.Top + 40, state.editRect.Top - Math.Max(280, state.editRect.Height * 8)); return Rectangle.FromLTRB(Math.Max(wr.Left + 8, state.editRect.Left - 20), top, Math.Min(wr.Right - 8, state.editRect.Right + 20), state.editRect.Top - 4); } catch { } } return Rectangle.Empty; }
    /// <summary>
    /// The cursor position is saved only while none is held. Repeated parked scrolls therefore keep
    /// the user's original position until RestoreCursor runs. Each notch sends a wheel delta of
    /// 360, three standard 120 steps. The pointer sits at mid-width, one third down, and at least
    /// 48 px below the top.
    /// </summary>
    private static void WheelScroll(Rectangle r, int notches, bool up, bool focusClick, bool parkCursor, ref ScanState state) { if (r.IsEmpty || r.Width < 40 || r.Height < 40 || notches <= 0) return; try { if (!state.savedCursor.HasValue) { POINT o; try { GetCursorPos(out o); } catch { o = default; } state.savedCursor = o; } int x = r.Left + r.Width / 2; int y = r.Top + Math.Max(48, r.Height / 3); SetCursorPos(x, y); if (focusClick) { mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); Thread.Sleep(12); } int amt = up ? 360 : -360; for (int i = 0; i < notches; i++) mouse_event(0x0800, 0, 0, unchecked((uint)amt), UIntPtr.Zero); if (!parkCursor && state.savedCursor.HasValue) { POINT o = state.savedCursor.Value; try { SetCursorPos(o.X, o.Y); } catch { } state.savedCursor = null; } } catch { } }
    private static void RestoreCursor(ref ScanState state) { if (state.savedCursor.HasValue) { POINT o = state.savedCursor.Value; try { SetCursorPos(o.X, o.Y); } catch { } state.savedCursor = null; } }
    /// <summary>
    /// When a message list is known, only that list is swept, shallowly. Otherwise every list that
    /// is not a session list is swept.
    /// </summary>
    private static void SweepLists(ref LineSink sink, ref ScanState state) { if (state.msgList != null) { CollectListItems(state.msgList, false, ref sink, ref state); return; } try { foreach (AutomationElement lst in state.win.FindAllDescendants(state.cf.ByControlType(ControlType.List))) { if (LooksLikeSessionList(lst, ref state)) continue; CollectListItems(lst, false, ref sink, ref state); if (sink.lines.Count >= 720) break; } } catch { } }
    /// <summary>
    /// This is passed by ref everywhere, so the saved cursor and the chosen list persist across
    /// helper calls. A copy would lose them.
    /// </summary>
    private struct ScanState { public ConditionFactory cf; public Rectangle editRect; public AutomationElement win; public POINT? savedCursor; public AutomationElement? msgList; }
    public AssistHost(Func<string> apiRoot, Func<string> cookieGetter, Func<Task>? refreshCookie = null)
    {
        _apiRoot = apiRoot; _cookie = cookieGetter; _refreshCookie = refreshCookie;
        _bubble = new BubbleForm();
        _compose = new ComposeForm();
        _bubble.BubbleClicked += (_, _) => { _ = OpenComposeAsync(); };
        _tick.Tick += (_, _) => KickTrackFocus();
        // Without a primary screen, an assumed 1200x800 area sets the dock point 64 px from the
        // right and 96 px from the bottom.
        var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1200, 800);
        _dockPoint = new Point(wa.Right - 64, wa.Bottom - 96);
    }

  public bool Enabled
  {
    get => _enabled;
    set
    {
      _enabled = value;
      if (_enabled) { _tick.Start(); _bubble.ShowAt(_dockPoint.X, _dockPoint.Y); RegisterHotkey(); }
      else {
        _tick.Stop(); UnregisterHotkey();
        _bubble.HideBubble();
        _compose.Hide();
      }
    }
  }

  public void Dispose()
  {
    Enabled = false; _tick.Dispose(); _bubble.Dispose(); _compose.Dispose(); _auto.Dispose();
  }

  private void RegisterHotkey()
  {
    if (_hotkeyRegistered) return;
    try
    {
      // If registration fails, the flag stays false, so the next enable tries again.
      if (RegisterHotKey(_bubble.Handle, HOTKEY_ID, MOD_CTRL | MOD_SHIFT, VK_SPACE))
        _hotkeyRegistered = true;
      // One handler however often the feature is turned on.
      _bubble.HotkeyPressed -= OnHotkeyPressed;
      _bubble.HotkeyPressed += OnHotkeyPressed;
    }
    catch { /* 热键不可用不影响其他功能 */ }
  }

  private void OnHotkeyPressed() => _ = OpenComposeAsync();

  private void UnregisterHotkey()
  {
    if (!_hotkeyRegistered) return;
    try { UnregisterHotKey(_bubble.Handle, HOTKEY_ID); } catch { }
    _hotkeyRegistered = false;
  }

  // ---------------- 聚焦检测 ----------------
  private void KickTrackFocus()
  {
    if (!_enabled) return;
    try { if (_compose != null && _compose.Visible) return; } catch { }
    // At most one focus scan runs at a time. Ticks that arrive while one is busy are dropped
    // rather than queued.
    if (Interlocked.CompareExchange(ref _trackFocusBusy, 1, 0) != 0) return;
    // The generation number lets a queued task see that a newer tick has superseded it, and skip
    // the scan.
    int gen = Interlocked.Increment(ref _trackFocusGen);
    _ = Task.Run(() =>
    {
      try { if (!_enabled || gen != _trackFocusGen) return; TrackFocusCore(gen); }
      catch { }
      finally { Interlocked.Exchange(ref _trackFocusBusy, 0); }
    });
  }

  private void UiBegin(Action action)
  {
    try
    {
      // Work is posted to the bubble's UI thread, or else to the first open form. It runs inline
      // when no handle exists or BeginInvoke throws.
      if (_bubble != null && _bubble.IsHandleCreated) { _bubble.BeginInvoke(action); return; }
      if (Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated) { Application.OpenForms[0].BeginInvoke(action); return; }
      action();
    }
    catch { try { action(); } catch { } }
  }

  private void TrackFocusCore(int gen)
  {
    if (!_enabled || gen != _trackFocusGen) return;
    if (!_enabled) return;
    try
    {
      nint fg = GetForegroundWindow();
      // This fast path skips the UIA query while the same window keeps its caret within 6 px of
      // the last anchor. The 8 and 12 offsets undo the ones used when the anchor is built from the
      // caret: a caret at (508, 312) gives an anchor at (500, 300), so dx = dy = 0.
      if (fg != IntPtr.Zero && fg == _lastHwnd
          && TryCaretScreen(out var pt)
          && !_lastEditScreen.IsEmpty)
      {
        int dx = Math.Abs((pt.X - 8) - _lastEditScreen.X);
        int dy = Math.Abs((pt.Y - 12) - _lastEditScreen.Y);
        if (dx <= 6 && dy <= 6)
        {
          _missTicks = 0;
          return;
        }
      }

      var focused = _auto.FocusedElement();
      if (focused == null)
      {
        UiBegin(() => { try { ShowDockOrKeep(); } catch { } });
        return;
      }
      int pid = focused.Properties.ProcessId.ValueOrDefault;
      if (pid == Environment.ProcessId)  // 泡泡自己的窗口
      {
        UiBegin(() => { try { ShowDockOrKeep(); } catch { } });
        return;
      }

      var edit = FindEditable(focused);
      if (edit == null)
      {
        // Inputs that UIA does not expose still get a bubble from the Win32 caret, as a 160x28
        // anchor placed at the caret.
        if (TryCaretScreen(out var caret))
        {
          nint wh = GetForegroundWindow();
          if (wh != IntPtr.Zero)
          {
            _lastHwnd = wh;
            // No UIA window is available on this path, so the app title is cleared.
            _lastApp = "";
            _lastEditScreen = new Rectangle(caret.X - 8, caret.Y - 12, 160, 28);
            _missTicks = 0;
            UiBegin(() => { try { PlaceBubbleBeside(_lastEditScreen); } catch { } });
            return;
          }
        }
        UiBegin(() => { try { ShowDockOrKeep(); } catch { } });
        return;
      }

      var rect = edit.BoundingRectangle;
      Rectangle screenRect = ToFormsRect(rect);
      if (screenRect.Width < 16 || screenRect.Height < 8 || screenRect.IsEmpty)
      { UiBegin(() => { try { ShowDockOrKeep(); } catch { } }); return; }
      _lastEditScreen = screenRect;
      _missTicks = 0;
      try
      {
        var win = TopWindow(edit);
        _lastApp = win?.Name ?? (edit.Properties.Name.ValueOrDefault ?? "");
        _lastHwnd = win?.Properties.NativeWindowHandle.ValueOrDefault ?? IntPtr.Zero;
      }
      catch { _lastApp = ""; _lastHwnd = IntPtr.Zero; }
      UiBegin(() => { try { PlaceBubbleBeside(screenRect); } catch { } });
    }
    catch { UiBegin(() => { try { ShowDockOrKeep(); } catch { } }); }
  }

  /// <summary>
  /// 把气泡放在输入框右侧垂直居中。
  /// 必须在 UI 线程调用。
  /// </summary>
  private void PlaceBubbleBeside(Rectangle editRect)
  {
    // The screen is chosen from the top-left corner of the input. The 44 centres a bubble of about
    // that height, and when the bubble would cross the right edge it flips to the left of the
    // input.
    var scr = Screen.FromPoint(new Point(editRect.Left, editRect.Top)).WorkingArea;
    int x = editRect.Right + 8;
    int y = editRect.Top + Math.Max(0, (editRect.Height - 44) / 2);
    if (x + 48 > scr.Right) x = Math.Max(scr.Left + 4, editRect.Left - 52);
    if (y < scr.Top) y = scr.Top + 4;
    if (y + 48 > scr.Bottom) y = scr.Bottom - 52;
    _bubble.ShowAt(x, y);
  }

  private void ShowDockOrKeep()
  {
    // The bubble docks only after 3 consecutive misses, about 3 s at the 1000 ms tick, so a brief
    // focus loss does not make it jump. Any hit resets the count.
    _missTicks++;
    if (_missTicks >= 3)
    {
      var wa = Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty;
      if (!wa.IsEmpty) _dockPoint = new Point(wa.Right - 64, wa.Bottom - 96);
      _bubble.ShowAt(_dockPoint.X, _dockPoint.Y);
    }
  }

  private static Rectangle ToFormsRect(Rectangle rect)
  {
    return new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
  }

  /// <summary>
  /// Teams 等应用可能由子控件得到焦点：沿父链找 Edit/Document 作为输入框。
  /// </summary>
  private static AutomationElement? FindEditable(AutomationElement start)
  {
    AutomationElement? cur = start;
    for (int i = 0; i < 8 && cur != null; i++)
    {
      if (IsEditable(cur)) return cur;
      try { cur = cur.Parent; } catch { break; }
    }
    return null;
  }

  /// <summary>
  /// 沿父链找到最外层「窗口」，取其标题识别当前应用（文件名/聊天对象）。
  /// 不同程序把文档标题放在不同层级，最上层 Window 的 Name 即应用/文档标题。
  /// </summary>
  private static AutomationElement? TopWindow(AutomationElement? el)
  {
    AutomationElement? cur = el, last = el;
    // This climbs at most 40 levels. With no Window ancestor, it returns the highest element
    // reached.
    for (int i = 0; i < 40 && cur != null; i++)
    {
      try
      {
        if (cur.ControlType == ControlType.Window) return cur; // 找到窗口即停
        last = cur; cur = cur.Parent;
      }
      catch { break; }
    }
    return last; // 回退：用可到达的最上层（可能为桌面），仍可取其名
  }

  private static bool IsEditable(AutomationElement el)
  {
    try
    {
      var ct = el.ControlType;
      if (ct == ControlType.Edit || ct == ControlType.Document) return true;

      if (el.Patterns.Value.IsSupported)
      {
        // A writable ValuePattern marks the element editable, and an exception while reading
        // IsReadOnly is treated as editable too.
        try { if (el.Patterns.Value.Pattern.IsReadOnly == false) return true; }
        catch { return true; }
      }
      if (el.Patterns.Text.IsSupported)
      {
        try
        {
          if (el.Properties.IsKeyboardFocusable.ValueOrDefault) return true;
        }
        catch { return true; }
      }

      string cls = "", name = "", autoId = "", loc = "";
      try { cls = el.ClassName ?? ""; } catch { }
      try { name = el.Name ?? ""; } catch { }
      try { autoId = el.AutomationId ?? ""; } catch { }
      try { loc = el.Properties.LocalizedControlType.ValueOrDefault ?? ""; } catch { }
      var joined = (cls + " " + name + " " + autoId + " " + loc).ToLowerInvariant();

      // A name match alone is not enough; the element must also be keyboard-focusable.
      if (joined.Contains("edit") || joined.Contains("richedit")
          || joined.Contains("textbox") || joined.Contains("input")
          || joined.Contains("composer") || joined.Contains("chatinput")
          || joined.Contains("编辑") || joined.Contains("输入") || joined.Contains("消息")
          || cls.Contains("Chrome_RenderWidget", StringComparison.OrdinalIgnoreCase)
          || cls.Contains("TextBox", StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          if (el.Properties.IsKeyboardFocusable.ValueOrDefault) return true;
        }
        catch { return true; }
      }

      switch (ct)
      {
        case ControlType.Button:
        case ControlType.ListItem:
        case ControlType.MenuItem:
        case ControlType.TreeItem:
          return false;
        default:
          if (ct != ControlType.TabItem)
          {
            try
            {
              // A focused Custom, Pane or Group element of input-like size counts as editable: at
              // least 40 px wide, and 16 to 220 px high.
              if (el.Properties.HasKeyboardFocus.ValueOrDefault
                  && el.Properties.IsKeyboardFocusable.ValueOrDefault
                  && ct is ControlType.Custom or ControlType.Pane or ControlType.Group)
              {
                var br = el.BoundingRectangle;
                if (br.Width >= 40 && br.Height >= 16 && br.Height <= 220) return true;
              }
            }
            catch { }
          }
          break;
      }
    }
    catch { }
    return false;
  }

  // ---------------- 打开编辑框 ----------------
  private async Task OpenComposeAsync()
  {
    if (_compose.Visible) { try { _compose.Activate(); } catch { } return; }

    _compose.PrepareOpen(_lastApp);
    _compose.Show();
    _compose.BringToFront();
    _compose.StartThinking("正在读取聊天");
    // Yielding lets the form paint its thinking state before the blocking scan starts.
    await Task.Yield();

    string context = "", draft = "";
    string? shotB64 = null;
    string ctxSource = "uia";
    // The handle is snapshotted here because the scan below and the screenshot fallback both use
    // it.
    nint hwnd = _lastHwnd;

    try
    {
      var scan = await Task.Run(() =>
      {
        string ctx = "", drf = "", src = "uia";
        string? shot = null;
        try
        {
          // The worker thread uses its own automation instance, disposed when the scan ends.
          using var auto = new UIA3Automation();
          AutomationElement? focus = auto.FocusedElement();

          // The compose window itself holds the focus now, so only another program's box counts.
          if (focus != null && focus.Properties.ProcessId.ValueOrDefault != Environment.ProcessId && IsEditable(focus))
          {
            drf = ReadValue(focus);
            ctx = CollectContextWith(auto, focus);
          }
          else if (hwnd != IntPtr.Zero)
          {
            var win = auto.FromHandle(hwnd);
            if (win != null) ctx = CollectContextWith(auto, win);
          }

          // Under 20 characters of context, a screenshot is taken. The source label changes only
          // when the capture succeeded.
          if (string.IsNullOrWhiteSpace(ctx) || ctx.Length < 20)
          {
            shot = CaptureWindowPngBase64(hwnd);
            if (!string.IsNullOrEmpty(shot)) src = "screenshot_fallback";
          }
        }
        catch { }
        return (ctx, drf, shot, src);
      });

      context = scan.ctx;
      draft = scan.drf;
      shotB64 = scan.shot;
      ctxSource = scan.src;
    }
    catch { /* ignore */ }

    // If the user closed the window during the scan, nothing more is done.
    if (!_compose.Visible) return;

    _compose.SetMeta(_lastApp, context, draft, ctxSource);
    _compose.StopThinking();

    // After an error or an empty reply the window stays open and waits again, so the next
    // 生成并填入 sends again.
    while (true)
    {
      var ok = await _compose.WaitForUserAsync();
      if (!ok) return;

      var instruction = _compose.Instruction;
      var useContext = _compose.CapturedContext;
      var useDraft = _compose.CapturedDraft;

      _compose.StartThinking("思考中");
      try
      {
        if (_refreshCookie != null) await _refreshCookie();
        var reply = await ComposeAsync(useContext, instruction, useDraft, _lastApp, shotB64, _compose.Tone, _compose.Mode);
        if (string.IsNullOrWhiteSpace(reply))
        {
          _compose.StopThinking(); _compose.SetStatus("没有生成内容，请再试一次。", true);
          continue;
        }
        // The compose window is hidden first so it is no longer in front when the paste goes out.
        _compose.Hide();
        PasteIntoFocused(reply);
        return;
      }
      catch (Exception ex)
      {
        _compose.StopThinking(); _compose.SetStatus("AI帮写失败：" + ex.Message, true);
        MessageBox.Show("AI帮写失败：\n" + ex.Message, "泡泡AI · AI帮写", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }
  }

  private async Task<string> ComposeAsync(string context, string instruction, string draft, string app, string? screenshotB64, string tone = "", string mode = "chat")
  {
    var root = (_apiRoot() ?? "").TrimEnd('/');
    if (string.IsNullOrWhiteSpace(root)) throw new Exception("未配置服务器地址");

    // A new client is created per request, with a 120 s timeout.
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
    var cookie = _cookie();
    if (string.IsNullOrWhiteSpace(cookie))
      throw new Exception("未检测到登录状态。请先在泡泡AI窗口登录，再开帮写。");
    http.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", cookie);

    var m = string.IsNullOrWhiteSpace(mode) ? "chat" : mode.Trim();
    var sb = new StringBuilder();
  if (m.Equals("workdoc", StringComparison.OrdinalIgnoreCase))
    sb.AppendLine("你是泡泡AI写作助手。请直接给出可粘贴的工作文档正文，不要前言。");
  else
    sb.AppendLine("你是泡泡AI帮写助手。请直接给出可发送的回复正文，不要前言、不要引号包裹全文。");

    if (!string.IsNullOrWhiteSpace(tone)) sb.Append("语气：").Append(tone.Trim()).AppendLine("。");
    if (!string.IsNullOrWhiteSpace(app)) sb.Append("当前应用：").Append(app.Trim()).AppendLine("。");
    if (!string.IsNullOrWhiteSpace(instruction)) sb.Append("用户要求：").Append(instruction.Trim()).AppendLine();
    if (!string.IsNullOrWhiteSpace(draft)) sb.Append("已有草稿：").Append(draft.Trim()).AppendLine();
    if (!string.IsNullOrWhiteSpace(context))
    {
      sb.AppendLine("上下文：");
      sb.AppendLine(context.Trim());
    }
    var promptText = sb.ToString();

    var reqObj = new Dictionary<string, object?> { ["content"] = promptText, ["mode"] = "fast" };
    // The window screenshot taken when too little text was read goes up and along as an attachment.
    if (!string.IsNullOrEmpty(screenshotB64))
    {
      using var form = new MultipartFormDataContent();
      var png = new ByteArrayContent(Convert.FromBase64String(screenshotB64));
      png.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
      form.Add(png, "file", "screenshot.png");
      using var up = await http.PostAsync(root + "/api/upload", form);
      if (up.IsSuccessStatusCode)
      {
        using var upDoc = JsonDocument.Parse(await up.Content.ReadAsStringAsync());
        reqObj["attachments"] = new[] { upDoc.RootElement.GetProperty("id").ToString() };
      }
    }

    using var content = new StringContent(
      JsonSerializer.Serialize(reqObj),
      Encoding.UTF8,
      "application/json");

    var chatUrl = root + "/api/chat";
    using var resp = await http.PostAsync(chatUrl, content);
    var raw = await resp.Content.ReadAsStringAsync();
    if (!resp.IsSuccessStatusCode)
    {
      string? errMsg = null;
      try
      {
        using var doc = JsonDocument.Parse(raw);
        var r = doc.RootElement;
        if (r.TryGetProperty("detail", out var det)) errMsg = det.GetString();
        else if (r.TryGetProperty("error", out var eEl)) errMsg = eEl.GetString();
      }
      catch { }
      // A 401 always replaces any message the server sent.
      if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        errMsg = "请先登录（会话未带上）。请打开泡泡AI主窗口确认已登录后重试。";
      throw new Exception(!string.IsNullOrWhiteSpace(errMsg) ? errMsg : "HTTP " + (int)resp.StatusCode);
    }

    // The whole body is read first, then data: lines are joined. [DONE] and unparseable lines are
    // skipped, and delta, content and text are tried in that order. If the joined text is empty
    // after stripping, plain JSON and then the raw body are tried.
    if (raw.Contains("data:", StringComparison.Ordinal))
    {
      var sbDelta = new StringBuilder();
      foreach (var rawLine in raw.Split('\n'))
      {
        var line = rawLine.Trim();
        if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
        var payload = line.Length > 5 ? line[5..].Trim() : "";
        if (payload == "[DONE]") continue;
        try
        {
          using var doc = JsonDocument.Parse(payload);
          var r = doc.RootElement;
          if (r.TryGetProperty("delta", out var del)) { sbDelta.Append(del.GetString()); continue; }
          if (r.TryGetProperty("content", out var cEl)) { sbDelta.Append(cEl.GetString()); continue; }
          if (r.TryGetProperty("text", out var tEl)) { sbDelta.Append(tEl.GetString()); continue; }
        }
        catch { }
      }
      var sbText = StripSendable(sbDelta.ToString());
      if (sbText.Length > 0) return sbText;
    }

    try
    {
      using var doc = JsonDocument.Parse(raw);
      var r = doc.RootElement;
      if (r.TryGetProperty("reply", out var rep)) return StripSendable(rep.GetString() ?? "");
      if (r.TryGetProperty("content", out var c)) return StripSendable(c.GetString() ?? "");
      if (r.TryGetProperty("text", out var t)) return StripSendable(t.GetString() ?? "");
    }
    catch { }
    return StripSendable(raw);
  }

  private static string ReadValue(AutomationElement el)
  {
    try
    {
      // Text-pattern drafts are capped at 4000 characters.
      if (el.Patterns.Value.IsSupported)
        return (el.Patterns.Value.Pattern.Value.Value as string) ?? "";
      if (el.Patterns.Text.IsSupported)
        return el.Patterns.Text.Pattern.DocumentRange?.GetText(4000) ?? "";
    }
    catch { }
    return "";
  }

  /// <summary>抓取当前可见对话：主聊天拉到顶再扫描，单次给模型足够长的完整上下文。</summary>
  private string CollectContext(AutomationElement from)
  {
    return CollectContextWith(_auto, from);
  }

    /// <summary>列表视口滚动：<paramref name="toTop"/> 为 true 拉到顶，否则滚到底。</summary>
    private void UiaScroll(AutomationElement list, bool toTop)
    {
      try
      {
        if (list.Patterns.Scroll.IsSupported)
        {
          var pat = list.Patterns.Scroll.Pattern;
          if (toTop)
          {
            // The horizontal position is kept while jumping vertically. The large decrements that
            // follow cover lists that ignore percent scrolling, and they stop at the first
            // failure.
            try { pat.SetScrollPercent(pat.HorizontalScrollPercent, 0); } catch { }
            for (int i = 0; i < 6; i++)
            {
              try { pat.Scroll(ScrollAmount.NoAmount, ScrollAmount.LargeDecrement); } catch { break; }
            }
          }
          else
          {
            try { pat.SetScrollPercent(pat.HorizontalScrollPercent, 100); } catch { }
            for (int i = 0; i < 8; i++)
            {
              try { pat.Scroll(ScrollAmount.NoAmount, ScrollAmount.LargeIncrement); } catch { break; }
            }
          }
        }
      }
      catch { }
    }

    private string CollectContextWith(UIA3Automation auto, AutomationElement from)
    {
      var lines = new List<string>(1024);
      var seenKeys = new HashSet<string>(StringComparer.Ordinal);
      var sink = new LineSink { lines = lines, seenKeys = seenKeys };
      var vars = new ScanState();

      try
        {
        AutomationElement editSnap = FindEditable(from) ?? from;
        try { vars.editRect = ToFormsRect(editSnap.BoundingRectangle); } catch { vars.editRect = Rectangle.Empty; }
        vars.win = TopWindow(from) ?? from;
        vars.cf = new ConditionFactory(new UIA3PropertyLibrary());
        // 目标进程前台以触发微信等程序渲染消息区（RenderSubWindow）
        try { var hw = vars.win.Properties.NativeWindowHandle.ValueOrDefault; if (hw != IntPtr.Zero) SetForegroundWindow(hw); } catch { }
        vars.savedCursor = null;
        vars.msgList = FindMessageList(ref vars);
        Rectangle vwRect = ResolveViewportRect(vars.msgList, ref vars);
        int stagnant = 0, lastCount = 0;

        if (vars.msgList != null || !vwRect.IsEmpty)
        {
          // 自动滚轮 + UIA 交替：滚轮重绘行 → 兜底扫描 → UIA 补采 → 继续滚；停滞即止。
          try
          {
            var sw = Stopwatch.StartNew();
            long lastSweepMs = -999;
            // The first scroll clicks to focus the list, so that later wheel events reach it.
            WheelScroll(vwRect, 8, true, focusClick: true, parkCursor: true, ref vars); // 拉到顶，确保读到最早的消息
            SweepLists(ref sink, ref vars);
            lastSweepMs = sw.ElapsedMilliseconds;
            lastCount = lines.Count;
            // Each pass scrolls 12 notches up, but the list is only swept every 140 ms. The loop
            // ends at 3.8 s, at 720 lines, or after 6 sweeps in a row with no new lines once 600
            // ms have passed. That last case means roughly 840 ms of no growth.
            while (sw.ElapsedMilliseconds < 3800 && lines.Count < 720)
            {
              WheelScroll(vwRect, 12, true, focusClick: false, parkCursor: true, ref vars);
              try { Thread.Sleep(4); } catch { }
              if (sw.ElapsedMilliseconds - lastSweepMs >= 140)
              {
                SweepLists(ref sink, ref vars); lastSweepMs = sw.ElapsedMilliseconds;
                if (lines.Count <= lastCount) stagnant++; else stagnant = 0;
                lastCount = lines.Count;
                if (stagnant >= 6 && sw.ElapsedMilliseconds > 600) break;
              }
            }
            SweepLists(ref sink, ref vars);
            if (vars.msgList != null) CollectListItems(vars.msgList, deep: true, ref sink, ref vars);
            // UIA 滚回底部（滚轮路线），再最后一次补采
            if (vars.msgList != null) UiaScroll(vars.msgList, toTop: false);
            // Scrolling 22 notches down brings the view back to the newest messages.
            WheelScroll(vwRect, 22, false, focusClick: false, parkCursor: true, ref vars);
            try { Thread.Sleep(20); } catch { }
            SweepLists(ref sink, ref vars);
          }
          finally { RestoreCursor(ref vars); }
        }

        // These are progressive fallbacks: the ancestor walk runs under 40 lines, and the
        // whole-window list sweep runs under 24.
        if (lines.Count < 40)
        {
          // 兜底：沿父链从输入框向上找消息气泡（Teams 等）
          try
          {
            AutomationElement? anc = editSnap;
            for (int depth = 0; depth < 10 && anc != null; anc = anc.Parent, depth++)
            {
              foreach (var l in anc.FindAllChildren(vars.cf.ByControlType(ControlType.List)))
              {
                if (!LooksLikeSessionList(l, ref vars)) CollectListItems(l, deep: true, ref sink, ref vars);
              }
              foreach (var d in anc.FindAllChildren(vars.cf.ByControlType(ControlType.Document)))
                CollectNode(d, 0, ref sink);
            }
          }
          catch { }
        }

        if (lines.Count < 24)
        {
          try
          {
            foreach (var l in vars.win.FindAllDescendants(vars.cf.ByControlType(ControlType.List)))
            {
              if (LooksLikeSessionList(l, ref vars)) continue;
              CollectListItems(l, deep: true, ref sink, ref vars);
              if (lines.Count >= 720) break;
            }
          }
          catch { }
        }
      }
      catch { }

      var compact = new List<string>(lines.Count);
      foreach (var line in lines)
      {
        // After the first 51 lines, lines that look like session-list counters or mute markers are
        // dropped.
        if (compact.Count > 50 && ((line.Contains("[") && line.Contains("条]")) || line.Contains("消息免打扰"))) continue;
        compact.Add(line);
      }
      if (compact.Count == 0) return "";
      var combined = string.Join("\n", compact);

      const int MAX_CONTEXT_CHARS = 12000;
      if (combined.Length <= MAX_CONTEXT_CHARS)
        return combined.Trim();

      // 极长会话时保留头尾，避免长度截断丢掉后半段
      const int head = 8000;
      // The tail length is 12000 - 8000 - 48 = 3952 characters, which leaves room for the marker
      // line. The head is cut back to its last newline only when that newline is past character
      // 4000. The tail drops its leading partial line only when the first newline falls within 200
      // characters.
      const int tail = MAX_CONTEXT_CHARS - head - 48;
      var h = combined[..head];
      var split = h.LastIndexOf('\n');
      if (split > head / 2) h = h[..split];
      var t = combined[^tail..];
      var ns = t.IndexOf('\n');
      if (ns >= 0 && ns < 200) t = t[(ns + 1)..];
      return (h + "\n…（中间省略，保留更早与最近）…\n" + t).Trim();
  }

  /// <summary>当前前台窗口截图 PNG base64，供多模态最后兜底（UIA 读不到时）。</summary>
  private static string? CaptureWindowPngBase64(nint hwnd)
  {
    try
    {
      Rectangle bounds;
      if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var rc))
        bounds = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
      else
        bounds = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
      if (bounds.Width < 40 || bounds.Height < 40) return null;
      // 限制最大尺寸，控制 payload（常见 1280x900）
      int w = Math.Min(bounds.Width, 1280), h = Math.Min(bounds.Height, 900);
      // The capture is cropped to the top-left 1280x900 of the window, not scaled.
      using var bmp = new Bitmap(w, h);
      using (var g = Graphics.FromImage(bmp))
        g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, new Size(w, h));
      using var ms = new MemoryStream();
      bmp.Save(ms, ImageFormat.Png);
      return Convert.ToBase64String(ms.ToArray());
    }
    catch { return null; }
  }

  /// <summary>
  /// 去掉推理模型输出中的过程块：
  /// &lt;think&gt;…&lt;/think&gt;、&lt;redacted_reasoning&gt;…&lt;/redacted_reasoning&gt;、```think```。
  /// </summary>
  private static string StripSendable(string raw)
  {
    var t = (raw ?? "").Trim();
    if (t.Length == 0) return "";

    // XML 式 reasoning 块（先删标签对，再删未闭合的尾部开标签）
    t = System.Text.RegularExpressions.Regex.Replace(
      t, @"(?is)<think>.*?</think>", "");
    // Closed pairs must be removed first. This pattern drops everything from the first remaining
    // opening tag to the end, and run earlier it would also eat the reply that follows a closed
    // block.
    t = System.Text.RegularExpressions.Regex.Replace(
      t, @"(?is)<think>.*$", "");
    t = System.Text.RegularExpressions.Regex.Replace(
      t, @"(?is)</?redacted_reasoning>.*?</redacted_reasoning>", "");
    t = System.Text.RegularExpressions.Regex.Replace(
      t, @"(?is)</?redacted_reasoning>", "");
    t = System.Text.RegularExpressions.Regex.Replace(
      t, @"(?is)```(?:think|thinking).*?```", "");
    t = System.Text.RegularExpressions.Regex.Replace(
      t, @"(?is)```(?:think|thinking).*$", "");

    // 尾段若写了「最终回复：…」只保留之后的内容
    foreach (var marker in new[] { "最终回复", "最终答案", "要发送的内容" })
    {
      // Only the text after the last occurrence of each marker is kept, and only when that text is
      // not empty. The markers are applied in turn, so a later one can cut the result further.
      var idx = t.LastIndexOf(marker, StringComparison.Ordinal);
      if (idx >= 0)
      {
        var tail = t[(idx + marker.Length)..].TrimStart(':', '：', ' ', '\t', '\r', '\n');
        if (tail.Length > 0) t = tail;
      }
    }

    t = System.Text.RegularExpressions.Regex.Replace(t, @"\n{3,}", "\n\n");
    return t.Trim();
  }

  private void PasteIntoFocused(string text)
  {
    // 发送前再过一道：即便 AI 输出夹带思考过程也不会填进输入框
    text = StripSendable(text);
    if (string.IsNullOrWhiteSpace(text)) return;

    try
    {
      var focused = _auto.FocusedElement();
      // Direct SetValue is tried first. The clipboard path runs when the pattern is missing or
      // SetValue throws.
      if (focused != null && IsEditable(focused) && focused.Patterns.Value.IsSupported)
      {
        try { focused.Patterns.Value.Pattern.SetValue(text); return; } catch { }
      }
    }
    catch { }

    try
    {
      // Only text clipboard content is restored, 400 ms later on the UI thread.
      var prev = Clipboard.ContainsText() ? Clipboard.GetText() : null;
      Clipboard.SetText(text);
      if (!_lastEditScreen.IsEmpty)
      {
        // Clicking the centre of the last anchor puts focus back in the input before Ctrl+V.
        int cx = _lastEditScreen.Left + (_lastEditScreen.Width / 2);
        int cy = _lastEditScreen.Top + (_lastEditScreen.Height / 2);
        SetCursorPos(cx, cy);
        mouse_event(0x0002 | 0x0004, 0, 0, 0, UIntPtr.Zero); // left down+up
      }
      SendKeys.SendWait("^v");                       // Ctrl+V，由用户当前聚焦的输入框接收
      if (prev != null)
        Task.Delay(400).ContinueWith(_ => UiBegin(() => { try { Clipboard.SetText(prev); } catch { } }));
    }
    catch (Exception ex)
    {
      MessageBox.Show("已生成但未能自动填入，已复制到剪贴板：\n" + ex.Message, "泡泡AI · AI帮写");
      try { Clipboard.SetText(text); } catch { }
    }
  }

  // ---------------- Native helpers ----------------
  [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
  [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
  [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
  [DllImport("user32.dll")] private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, UIntPtr dwExtraInfo);
  [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
  [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
  [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hWnd, int id);

  [DllImport("user32.dll")]
  private static extern nint GetForegroundWindow();

  [DllImport("user32.dll")]
  private static extern bool ClientToScreen(nint hWnd, ref POINT lpPoint);

  [DllImport("user32.dll")]
  private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

  private struct POINT { public int X, Y; }
  private struct RECT { public int Left, Top, Right, Bottom; }
  /// <summary>
  /// The field order must match the Win32 layout for marshaling.
  /// </summary>
  private struct GUITHREADINFO
  {
    public int cbSize;
    public uint flags;
    public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
    public RECT rcCaret;
  }

  /// <summary>Win32 文字插入光标屏幕坐标；微信等 Electron 输入框常用此路径。</summary>
  private static bool TryCaretScreen(out Point pt)
  {
    pt = Point.Empty;
    try
    {
      // cbSize must be set before the call. Thread 0 means the foreground thread, and the caret's
      // bottom-left is converted from client to screen coordinates.
      var gti = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
      if (!GetGUIThreadInfo(0, ref gti)) return false;
      if (gti.hwndCaret == IntPtr.Zero) return false;
      var p = new POINT { X = gti.rcCaret.Left, Y = gti.rcCaret.Bottom };
      if (!ClientToScreen(gti.hwndCaret, ref p)) return false;
      pt = new Point(p.X, p.Y);
      return true;
    }
    catch { return false; }
  }
}
