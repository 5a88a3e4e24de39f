/*
 * Shows a borderless, rounded window where the user picks a mode (chat reply or work document), an
 * optional tone chip and extra instructions. PrepareOpen resets the form and leaves it busy, and
 * SetMeta then fills in the captured context and draft and re-enables input. WaitForUserAsync
 * hands out a task that the Go button resolves true. The cancel button, the × button or a user
 * close resolve it false and hide the form. StartThinking and StopThinking drive an animated
 * status line and the busy state, and Instruction, Tone and Mode expose the user's choices.
 */
namespace CyreTra;

/// <summary>泡泡AI 帮写窗口 — 无边框圆角。</summary>
internal sealed class ComposeForm : Form
{
  private readonly Panel _card;
  private readonly Label _title;
  private readonly Label _tip;
  private readonly TextBox _ctxPreview;
  private readonly TextBox _hint;
  private readonly Label _status;
  private readonly Button _go;
  private readonly Button _cancel;
  private readonly Button _modeChat;
  private readonly Button _modeDoc;
  private readonly FlowLayoutPanel _chips;
  private int _thinkDots;
  /// <summary>
  /// The pending answer for WaitForUserAsync, or null when nothing is waiting; at most one is live
  /// at a time.
  /// </summary>
  private TaskCompletionSource<bool>? _waitUser;

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern bool ReleaseCapture();
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

  /// <summary>
  /// The instruction box text after trimming; it is empty when the user typed nothing.
  /// </summary>
  public string Instruction => _hint.Text.Trim();
  /// <summary>
  /// Empty until a chip is clicked, then it holds that chip's tone text, not its visible label.
  /// </summary>
  public string Tone => _tone;
  public string Mode => _mode;

  private readonly System.Windows.Forms.Timer _thinkTimer = new() { Interval = 380 };
  private string _thinkBase = "";
  private string _mode = "chat";
  private string _tone = "";

  public string CapturedContext { get; private set; } = "";
  public string CapturedDraft { get; private set; } = "";

  public ComposeForm()
  {
    Text = "泡泡AI · AI帮写";
    Width = 560;
    Height = 520;
    MinimumSize = new Size(460, 400);
    FormBorderStyle = FormBorderStyle.None;
    MaximizeBox = false;
    MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    TopMost = false;
    ShowInTaskbar = true;
    BackColor = Color.FromArgb(186, 230, 253);
    Font = new Font("Microsoft YaHei UI", 10F);
    DoubleBuffered = true;
    AutoScaleMode = AutoScaleMode.Dpi;
    // The region is rebuilt on load and on every resize, so the rounded clip follows the current
    // size.
    Load += (_, _) => ApplyRoundRegion(20);
    Resize += (_, _) => ApplyRoundRegion(20);
    // A user close (Alt+F4, or from the taskbar) is cancelled and handled like the cancel button. The
    // form is only hidden and stays reusable, and any pending wait resolves false.
    FormClosing += (_, e) =>
    {
      if (e.CloseReason == CloseReason.UserClosing)
      {
        e.Cancel = true;
        CancelWait();
      }
    };

    _card = new Panel
    {
      Left = 2,
      Top = 2,
      Width = 556,
      Height = 516,
      Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
      BackColor = Color.FromArgb(255, 251, 248),
      Padding = new Padding(18),
    };

    _title = new Label
    {
      Left = 18,
      Top = 12,
      Width = 300,
      Height = 28,
      Text = "✨ 泡泡AI · AI帮写",
      Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
      ForeColor = Color.FromArgb(15, 23, 42),
      BackColor = Color.Transparent,
    };

    var close = new Button
    {
      Text = "×",
      Width = 36,
      Height = 28,
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.FromArgb(226, 232, 240),
      ForeColor = Color.FromArgb(51, 65, 85),
      Font = new Font("Segoe UI", 12F, FontStyle.Bold),
      Cursor = Cursors.Hand,
      Anchor = AnchorStyles.Top | AnchorStyles.Right,
    };
    close.FlatAppearance.BorderSize = 0;
    close.Click += (_, _) => CancelWait();
    // Keeps the × button 14 px from the card's right edge each time the card resizes.
    _card.Resize += (_, _) => close.Location = new(_card.Width - close.Width - 14, 12);
    close.Location = new(_card.Width - close.Width - 14, 12);

    _modeChat = MakeModeBtn("帮写回复", 18, 46);
    _modeDoc = MakeModeBtn("工作文档", 128, 46);
    _modeChat.Click += (_, _) => SetMode("chat");
    _modeDoc.Click += (_, _) => SetMode("workdoc");

    _tip = new Label
    {
      Left = 18,
      Top = 86,
      Width = 500,
      Height = 36,
      Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
      Font = new Font("Microsoft YaHei UI", 9.5F),
      ForeColor = Color.FromArgb(71, 85, 105),
      BackColor = Color.Transparent,
    };

    _ctxPreview = new TextBox
    {
      Left = 18,
      Top = 124,
      Width = 500,
      Height = 132,
      Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
      Multiline = true,
      ReadOnly = true,
      ScrollBars = ScrollBars.Vertical,
      BorderStyle = BorderStyle.FixedSingle,
      Font = new Font("Microsoft YaHei UI", 9.5F),
      BackColor = Color.White,
      ForeColor = Color.FromArgb(51, 65, 85),
    };

    var lab = new Label
    {
      Left = 18,
      Top = 266,
      Width = 220,
      Height = 22,
      Text = "补充要求（可空）",
      Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
      ForeColor = Color.FromArgb(30, 41, 59),
      BackColor = Color.Transparent,
      Anchor = AnchorStyles.Left | AnchorStyles.Top,
    };

    _chips = new FlowLayoutPanel
    {
      Left = 18,
      Top = 290,
      Width = 500,
      Height = 34,
      Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
      BackColor = Color.Transparent,
      AutoScroll = true,
      WrapContents = false,
    };
    // Each chip shows a short label but stores a longer tone text, and that text becomes Tone.
    var chipDefs = new (string label, string tone)[]
    {
      ("更客气", "客气礼貌"),
      ("更简短", "简短直接"),
      ("正式", "正式专业"),
      ("幽默", "轻松幽默"),
      ("润色", "润色通顺，保留原意"),
      ("扩写", "在原意上适当扩写"),
      ("总结", "提炼要点总结"),
    };
    // The loop variables are fresh on each iteration, so each click handler keeps its own chip,
    // label and tone.
    foreach (var (label, capturedTone) in chipDefs)
    {
      var chip = MakeChip(label);
      chip.Click += (_, _) =>
      {
        _tone = capturedTone;
        HighlightChip(chip);
        // The placeholder only shows while the box is empty, so it is only rewritten then.
        if (string.IsNullOrWhiteSpace(_hint.Text))
          _hint.PlaceholderText = "已选：" + label + " — 也可再写具体要求";
        SetStatus("语气：" + label);
      };
      _chips.Controls.Add(chip);
    }

    _hint = new TextBox
    {
      Left = 18,
      Top = 330,
      Width = 500,
      Height = 64,
      Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
      Multiline = true,
      BorderStyle = BorderStyle.FixedSingle,
      Font = new Font("Microsoft YaHei UI", 10.5F),
      PlaceholderText = "例：更客气一点 / 约明天晚饭 / 写成邮件正文（泡泡 Fast）",
    };

    _status = new Label
    {
      Left = 18,
      Top = 404,
      Width = 300,
      Height = 24,
      Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
      ForeColor = Color.FromArgb(14, 165, 233),
      BackColor = Color.Transparent,
      Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
    };

    _go = new Button
    {
      Width = 132,
      Height = 40,
      Text = "生成并填入",
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.FromArgb(14, 165, 233),
      ForeColor = Color.White,
      Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
      Cursor = Cursors.Hand,
      Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
    };
    _go.FlatAppearance.BorderSize = 0;

    _cancel = new Button
    {
      Width = 80,
      Height = 40,
      Text = "取消",
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.FromArgb(226, 232, 240),
      ForeColor = Color.FromArgb(51, 65, 85),
      Cursor = Cursors.Hand,
      Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
    };
    _cancel.FlatAppearance.BorderSize = 0;

    // Puts Go 18 px from the card's bottom-right corner and Cancel 10 px to its left. It then
    // stretches the hint box between the chips and the buttons, but only if at least 48 px fit.
    // For a card 516 high, Go's top is 458 and availH is 444. hintTop is 324+8=332, so the hint
    // box gets a height of 112, and the label sits at 290-24=266.
    void LayoutBottom()
    {
      _go.Location = new(_card.Width - 18 - _go.Width, _card.Height - 18 - _go.Height);
      _cancel.Location = new(_go.Left - 10 - _cancel.Width, _go.Top);
      _status.Top = _go.Top + 8;
      int availH = _go.Top - 14;
      int hintTop = _chips.Bottom + 8;
      if (availH - hintTop >= 48)
      {
        _hint.Top = hintTop;
        _hint.Height = availH - hintTop;
      }
      lab.Top = _chips.Top - 24;
    }
    _card.Resize += (_, _) => LayoutBottom();
    LayoutBottom();

    _go.Click += (_, _) => CompleteWait(true);
    _cancel.Click += (_, _) => CancelWait();
    // Enter triggers Go and Escape triggers cancel through the form's accept and cancel buttons.
    AcceptButton = _go;
    CancelButton = _cancel;

    _thinkTimer.Tick += (_, _) =>
    {
      if (string.IsNullOrEmpty(_thinkBase))
        return;
      // The dots cycle 1, 2, 3, 1… one step per 380 ms tick. An empty base means thinking has
      // stopped, so the tick changes nothing.
      _thinkDots = (_thinkDots % 3) + 1;
      _status.Text = _thinkBase + new string('.', _thinkDots);
      _status.ForeColor = Color.FromArgb(14, 165, 233);
    };

    _card.Controls.Add(_title);
    _card.Controls.Add(close);
    _card.Controls.Add(_modeChat);
    _card.Controls.Add(_modeDoc);
    _card.Controls.Add(_tip);
    _card.Controls.Add(_ctxPreview);
    _card.Controls.Add(lab);
    _card.Controls.Add(_chips);
    _card.Controls.Add(_hint);
    _card.Controls.Add(_status);
    _card.Controls.Add(_go);
    _card.Controls.Add(_cancel);
    Controls.Add(_card);
    // Pressing on the title or on an empty area of the card drags the borderless window.
    _title.MouseDown += Drag;
    _card.MouseDown += Drag;
    // Applies chat-mode styling and size at startup.
    SetMode("chat");
  }

  private Button MakeModeBtn(string text, int left, int top)
  {
    var b = new Button
    {
      Left = left,
      Top = top,
      Width = 100,
      Height = 30,
      Text = text,
      FlatStyle = FlatStyle.Flat,
      Cursor = Cursors.Hand,
      Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
      BackColor = Color.FromArgb(226, 232, 240),
      ForeColor = Color.FromArgb(51, 65, 85),
    };
    b.FlatAppearance.BorderSize = 0;
    return b;
  }

  private static Button MakeChip(string text)
  {
    // Width is estimated as 14 px per character plus 18, with a minimum of 64. For example, "更客气"
    // gives 18+42=60, so the chip is 64 wide.
    var b = new Button
    {
      Text = text,
      Height = 28,
      Width = Math.Max(64, 18 + text.Length * 14),
      FlatStyle = FlatStyle.Flat,
      Cursor = Cursors.Hand,
      Font = new Font("Microsoft YaHei UI", 8.5F),
      BackColor = Color.FromArgb(241, 245, 249),
      ForeColor = Color.FromArgb(51, 65, 85),
      Margin = new Padding(0, 0, 6, 0),
    };
    b.FlatAppearance.BorderSize = 0;
    return b;
  }

  private void HighlightChip(Button active)
  {
    foreach (Control c in _chips.Controls)
    {
      if (c is not Button b) continue;
      bool on = b == active;
      b.BackColor = on ? Color.FromArgb(14, 165, 233) : Color.FromArgb(241, 245, 249);
      b.ForeColor = on ? Color.White : Color.FromArgb(51, 65, 85);
    }
  }

  private void SetMode(string mode)
  {
    // Any value other than "workdoc" falls back to "chat".
    _mode = mode == "workdoc" ? "workdoc" : "chat";
    var doc = _mode == "workdoc";
    _modeChat.BackColor = doc ? Color.FromArgb(226, 232, 240) : Color.FromArgb(14, 165, 233);
    _modeChat.ForeColor = doc ? Color.FromArgb(51, 65, 85) : Color.White;
    _modeDoc.BackColor = doc ? Color.FromArgb(14, 165, 233) : Color.FromArgb(226, 232, 240);
    _modeDoc.ForeColor = doc ? Color.White : Color.FromArgb(51, 65, 85);
    _title.Text = doc ? "📄 工作文档" : "✨ 泡泡AI · AI帮写";
    _go.Text = doc ? "生成并填入" : "生成并填入";
    _hint.PlaceholderText = doc
      ? "例：写成邮件正文 / 会议纪要三点 / 项目进展说明"
      : "例：更客气一点 / 约明天晚饭 / 拒绝但留余地";
    try
    {
      // Work-document mode is 560 high and at least 580 wide. Width only ever grows here, so
      // switching back to chat keeps the wider size.
      Height = doc ? 560 : 520;
      Width = Math.Max(Width, doc ? 580 : 560);
      ApplyRoundRegion();
    }
    catch { }
  }

  private void ApplyRoundRegion(int radius = 22)
  {
    using var path = RoundRect(0, 0, Width, Height, radius);
    Region = new Region(path);
  }

  private static System.Drawing.Drawing2D.GraphicsPath RoundRect(int x, int y, int w, int h, int r)
  {
    var p = new System.Drawing.Drawing2D.GraphicsPath();
    // The arc diameter is twice the radius and at least 2, so radius 20 gives 40-pixel corner
    // arcs, traced clockwise from the top-left.
    int d = Math.Max(2, r * 2);
    p.AddArc(x, y, d, d, 180, 90);
    p.AddArc(x + w - d, y, d, d, 270, 90);
    p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
    p.AddArc(x, y + h - d, d, d, 90, 90);
    p.CloseFigure();
    return p;
  }

  public void PrepareOpen(string? app)
  {
    // The mode is carried over from the last session, while tone, chip colours, texts and captured
    // data are cleared.
    CapturedContext = "";
    CapturedDraft = "";
    _tone = "";
    foreach (Control c in _chips.Controls)
      if (c is Button b)
      {
        b.BackColor = Color.FromArgb(241, 245, 249);
        b.ForeColor = Color.FromArgb(51, 65, 85);
      }
    var name = string.IsNullOrWhiteSpace(app) ? "当前输入框" : app;
    Text = "泡泡AI · 帮写 — " + name;
    _tip.Text = "正在读取聊天上下文…";
    _ctxPreview.Text = "";
    _hint.Text = "";
    _status.Text = "";
    SetMode(_mode);
    // Input stays disabled until SetMeta turns busy off again.
    SetBusy(true);
    // A wait left over from before is resolved false and dropped, so whatever awaited it is not
    // left hanging.
    _waitUser?.TrySetResult(false);
    _waitUser = null;
  }

  public void SetMeta(string? app, string? context, string? draft, string source = "uia")
  {
    CapturedContext = context ?? "";
    CapturedDraft = draft ?? "";
    var name = string.IsNullOrWhiteSpace(app) ? "当前输入框" : app;
    Text = "泡泡AI · 帮写 — " + name;
    var preview = CapturedContext;
    int rawLen = CapturedContext.Length;
    // The preview is capped at 4000 characters plus an ellipsis line, while rawLen keeps the full
    // length for the tip text and the height rules.
    if (preview.Length > 4000) preview = preview[..4000] + "\n…";
    if (string.IsNullOrWhiteSpace(preview))
    {
      preview = source == "screenshot_fallback"
        ? "（文字读取不足，将用窗口截屏辅助识别上下文）"
        : "（未读到聊天文字；可补充描述后生成）";
      _tip.Text = source == "screenshot_fallback"
        ? "文字较少，已准备截屏兜底。"
        : "可补充描述后生成。";
    }
    else
      _tip.Text = $"已读取约 {rawLen} 字。可选语气芯片，或直接生成。";
    _ctxPreview.Text = preview;
    try
    {
      // Height only grows here: to at least 560 above 800 characters, and to at least 600 above
      // 2000.
      if (rawLen > 800) Height = Math.Max(Height, 560);
      if (rawLen > 2000) Height = Math.Max(Height, 600);
      ApplyRoundRegion();
    }
    catch { }
    // The status mentions a kept draft only when one was captured, and is cleared otherwise.
    SetStatus(string.IsNullOrWhiteSpace(CapturedDraft) ? "" : "草稿已保留，生成后写入。");
    SetBusy(false);
  }

  public void SetStatus(string? text, bool error = false)
  {
    _status.Text = text ?? "";
    _status.ForeColor = error ? Color.FromArgb(220, 38, 38) : Color.FromArgb(13, 148, 136);
  }

  public void StartThinking(string baseText)
  {
    // Blank base text falls back to the default label. The initial ellipsis is replaced by one to
    // three dots from the first tick on.
    _thinkBase = string.IsNullOrWhiteSpace(baseText) ? "生成中" : baseText.Trim();
    _thinkDots = 0;
    _status.Text = _thinkBase + "…";
    SetBusy(true);
    _thinkTimer.Start();
  }

  public void StopThinking()
  {
    _thinkTimer.Stop();
    _thinkBase = "";
    SetBusy(false);
  }

  public Task<bool> WaitForUserAsync()
  {
    // Any earlier wait is resolved false before it is replaced. Continuations run asynchronously,
    // so awaiting code does not run inside the click handler that resolves the task.
    _waitUser?.TrySetResult(false);
    _waitUser = new TaskCompletionSource<bool>(
      TaskCreationOptions.RunContinuationsAsynchronously);
    return _waitUser.Task;
  }

  private void CompleteWait(bool ok)
  {
    if (_waitUser == null) return;
    var w = _waitUser;
    // The field is cleared before the task is resolved, so any click after the first does nothing.
    _waitUser = null;
    w.TrySetResult(ok);
  }

  private void CancelWait()
  {
    // Stops any thinking animation, resolves the wait false and only hides the form, so it can be
    // shown again.
    StopThinking();
    CompleteWait(false);
    Hide();
  }

  public void SetBusy(bool busy)
  {
    _go.Enabled = !busy;
    _hint.Enabled = !busy;
    _modeChat.Enabled = !busy;
    _modeDoc.Enabled = !busy;
    _chips.Enabled = !busy;
    // Cancel stays enabled in every state, so the user can always back out.
    _cancel.Enabled = true;
    UseWaitCursor = busy;
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      // The timer is a field and not part of a components container, so it is stopped and disposed
      // here.
      _thinkTimer.Stop();
      _thinkTimer.Dispose();
    }
    base.Dispose(disposing);
  }

  private void Drag(object? s, MouseEventArgs e)
  {
    // Only left-button presses start a drag, and the move itself is handed to BubbleChrome.Drag.
    if (e.Button == MouseButtons.Left)
    {
      BubbleChrome.Drag(this);
    }
  }
}
