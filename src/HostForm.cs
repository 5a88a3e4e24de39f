/*
 * Builds the main window: a top-down panel shows the server URL and whether a cookie is held, a
 * row of buttons opens the bubble browser, a file dialog, the pet chat panel and the open-way
 * settings, and two check boxes switch the float ball and the writing assistant. Both hosts get
 * the URL and cookie through lambdas, so each call of them reads BubbleSession at that moment.
 * Command-line paths are opened once the window is first shown, and both hosts are disposed when
 * it closes.
 */
namespace CyreTra;

/// <summary>主窗口「泡泡AI」：站点与登录状态、各泡泡窗口的入口、悬浮球与 AI帮写 开关。</summary>
internal sealed class HostForm : Form
{
    private readonly DeskPetHost _pet = new(() => BubbleSession.ServerUrl, () => BubbleSession.Cookie);
    private readonly AssistHost _assist = new(() => BubbleSession.ServerUrl, () => BubbleSession.Cookie);

    public HostForm(string[] args)
    {
        Text = "泡泡AI";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 300);
        BackColor = Color.FromArgb(248, 250, 252);
        Font = new Font("Segoe UI", 10f);

        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
        flow.Controls.Add(new Label { Text = "泡泡AI", AutoSize = true, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(12, 74, 110) });
        flow.Controls.Add(new Label { Text = "服务器：" + BubbleSession.ServerUrl, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139) });
        // The label text is worked out once, when the form is built, so a cookie set afterwards
        // does not change it while this window lives.
        flow.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(BubbleSession.Cookie) ? "未登录" : "已登录", AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139) });

        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 6) };
        // Local helper that makes a flat button, wires its click to the action and adds it to the
        // button row, so the calls below also set the buttons' display order.
        Button btn(string text, Action onClick)
        {
            var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(186, 230, 253), ForeColor = Color.FromArgb(12, 74, 110) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (_, _) => onClick();
            buttons.Controls.Add(b);
            return b;
        }
        btn("泡泡浏览器", () => { var f = BubbleBrowserForm.GetOrCreate(); f.Show(); f.Activate(); });
        btn("打开文件…", () =>
        {
            using var dlg = new OpenFileDialog { Title = "打开文件" };
            if (dlg.ShowDialog(this) == DialogResult.OK) BubbleOpen.Open(this, dlg.FileName);
        });
        btn("泡泡旁聊", () => _pet.OpenPetChatPanel());
        btn("打开方式…", () => { using var f = new OpenWaySettingsForm(); f.ShowDialog(this); });
        flow.Controls.Add(buttons);

        var ball = new CheckBox { Text = "桌面悬浮球", AutoSize = true };
        ball.CheckedChanged += (_, _) => _pet.SetFloatBall(ball.Checked);
        // The ball's own menu (隐藏 / 关闭) clears FloatPermanent; the box shows it when the window is next activated.
        Activated += (_, _) => ball.Checked = _pet.FloatPermanent;
        var assist = new CheckBox { Text = "AI帮写", AutoSize = true };
        assist.CheckedChanged += (_, _) => _assist.Enabled = assist.Checked;
        flow.Controls.Add(ball);
        flow.Controls.Add(assist);
        Controls.Add(flow);

        Shown += (_, _) =>
        {
            // Opening waits for Shown so BubbleOpen.Open gets this window as an owner that is
            // already visible; arguments starting with "--" are skipped.
            foreach (var a in args.Where(a => !a.StartsWith("--")))
                BubbleOpen.Open(this, a);
        };
        FormClosed += (_, _) => { _assist.Dispose(); _pet.Dispose(); };
    }
}
