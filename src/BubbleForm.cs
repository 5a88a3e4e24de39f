using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace CyreTra;

/// <summary>AI帮写 悬浮泡泡：圆形、置顶、不抢焦点；点击或热键打开帮写窗口。</summary>
internal sealed class BubbleForm : Form
{
    private const int WM_HOTKEY = 0x0312;
    private const int HOTKEY_ID = 0xB0B0;

    public event EventHandler? BubbleClicked;
    public event Action? HotkeyPressed;

    public BubbleForm()
    {
        Text = "泡泡AI · AI帮写";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(14, 165, 233);
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        // AssistHost places the bubble as about 44 px tall and keeps 48 px clear of the screen edge.
        Size = new Size(44, 44);

        Paint += OnPaintBubble;
        MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) BubbleClicked?.Invoke(this, EventArgs.Empty);
        };
        Resize += (_, _) => BubbleChrome.ApplyRound(this, Width / 2);
        Shown += (_, _) => BubbleChrome.ApplyRound(this, Width / 2);
    }

    /// <summary>
    /// Together with WS_EX_NOACTIVATE, showing or clicking the bubble never takes focus from the
    /// input the user is typing in. TopMost is left unset because setting it activates the window;
    /// WS_EX_TOPMOST comes from CreateParams instead.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams => BubbleChrome.AsNoActivateTool(base.CreateParams);

    /// <summary>把泡泡移到屏幕坐标 (x, y) 并显示。</summary>
    public void ShowAt(int x, int y)
    {
        Location = new Point(x, y);
        if (!Visible) Show();
    }

    public void HideBubble()
    {
        Hide();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
            HotkeyPressed?.Invoke();
        base.WndProc(ref m);
    }

    private void OnPaintBubble(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.FromArgb(14, 165, 233));

        var rect = new Rectangle(1, 1, Width - 3, Height - 3);
        using (var bg = new LinearGradientBrush(rect, Color.FromArgb(125, 211, 252), Color.FromArgb(2, 132, 199), 135f))
            g.FillEllipse(bg, rect);
        using (var border = new Pen(Color.FromArgb(220, 255, 255, 255), 2f))
            g.DrawEllipse(border, rect);

        using var font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var white = new SolidBrush(Color.White);
        g.DrawString("泡", font, white, new RectangleF(0, 0, Width, Height), fmt);
    }
}
