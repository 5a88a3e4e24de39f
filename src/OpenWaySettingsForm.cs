/*
 * A borderless, topmost dialog for editing three OpenPrefs settings: how web and cloud links open,
 * which external browser is used, and how images and local files open. The constructor loads the
 * current values into fields and builds one clickable row per setting. Clicking a row cycles its
 * field and updates that row's value label through SetRowVal. Only the 完成 button or Enter writes
 * all three values back with OpenPrefs.Save. The close button and Esc discard the changes.
 */
using System.Drawing.Drawing2D;

namespace CyreTra;

internal sealed class OpenWaySettingsForm : Form
{
    /// <summary>
    /// These three fields hold pending choices; they reach OpenPrefs only when the user saves.
    /// </summary>
    private string _web;
    private string _ext;
    private string _img;

    /// <summary>
    /// AttachValue copies each row's value text into these labels; the rows' own tagged labels are
    /// what appear on screen.
    /// </summary>
    private readonly Label _vWeb = new();
    private readonly Label _vExt = new();
    private readonly Label _vImg = new();

    public OpenWaySettingsForm()
    {
        // Load runs first so that the properties read below hold the stored values.
        OpenPrefs.Load();
        _web = OpenPrefs.WebCloudMode;
        _ext = OpenPrefs.ExternalBrowser;
        _img = OpenPrefs.ImageLocalMode;

        Text = "打开方式";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(420, 368);
        BackColor = Color.FromArgb(248, 250, 252);
        DoubleBuffered = true;
        KeyPreview = true;

        var title = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        // With no system border, dragging the title panel is how the window is moved.
        title.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BubbleChrome.Drag(this); };
        var tl = new Label
        {
            Text = "打开方式",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Location = new Point(18, 14),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        var close = new Button
        {
            Text = "×",
            Width = 32,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(241, 245, 249),
            ForeColor = Color.FromArgb(15, 23, 42),
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Location = new Point(Width - 44, 8),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        title.Controls.Add(tl);
        title.Controls.Add(close);

        var body = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 8, 16, 16),
            BackColor = Color.FromArgb(248, 250, 252),
        };

        var card = new Panel
        {
            Left = 16,
            Top = 8,
            Width = 388,
            Height = 210,
            BackColor = Color.White,
        };
        // The rows sit at tops 0, 70 and 140, each 70 px high, which fills the 210 px card. Their
        // order in card.Controls matches the indexes SetRowVal uses.
        var r0 = MakeRow(card, 0, "网页及云文件打开方式", OpenPrefs.LabelWebCloud(), CycleWeb);
        var r1 = MakeRow(card, 70, "外部浏览器选择", OpenPrefs.LabelExternal(), CycleExt);
        var r2 = MakeRow(card, 140, "图片及本地文件打开方式", OpenPrefs.LabelImageLocal(), CycleImg);
        _vWeb.Text = OpenPrefs.LabelWebCloud();
        _vExt.Text = OpenPrefs.LabelExternal();
        _vImg.Text = OpenPrefs.LabelImageLocal();
        AttachValue(r0, _vWeb);
        AttachValue(r1, _vExt);
        AttachValue(r2, _vImg);

        var hint = new Label
        {
            Text = "在泡泡AI 内用自带的泡泡浏览器打开链接、图片和文档；可多标签预览，并用底部「问问泡泡」询问或操作当前页。",
            Left = 16,
            Top = 230,
            Width = 388,
            Height = 40,
            ForeColor = Color.FromArgb(100, 116, 139),
            Font = new Font("Segoe UI", 8.5f),
        };

        var save = new Button
        {
            Text = "完成",
            Left = 300,
            Top = 268,
            Width = 100,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(14, 165, 233),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        save.FlatAppearance.BorderSize = 0;
        save.Click += (_, _) =>
        {
            OpenPrefs.Save(_web, _ext, _img);
            DialogResult = DialogResult.OK;
            Close();
        };

        body.Controls.Add(card);
        body.Controls.Add(hint);
        body.Controls.Add(save);

        // The Fill body is added before the Top title, so the title takes the top 48 px and the
        // body fills the rest.
        Controls.Add(body);
        Controls.Add(title);
        // net48 and Mono fix the anchor when the button is added, against the new panel's 200 px;
        // place it again now that the title spans the form.
        close.Left = title.Width - 44;

        // The rounded region is applied again on Resize and on Shown so it follows the window's
        // current size.
        Resize += (_, _) => BubbleChrome.ApplyRound(this, 16);
        Shown += (_, _) => BubbleChrome.ApplyRound(this, 16);
        // KeyPreview lets Esc and Enter reach this handler even when a child control has focus.
        // Enter goes through save.PerformClick and therefore saves along the same path as a click.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            if (e.KeyCode == Keys.Enter) save.PerformClick();
        };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var border = new Pen(Color.FromArgb(226, 232, 240));
            // Subtracting 1 keeps the right and bottom edges of the border inside the card.
            e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
        };
    }

    /// <summary>
    /// Finds the row label tagged "val", copies its text into val, and stores that label in
    /// row.Tag.
    /// </summary>
    private void AttachValue(Panel row, Label val)
    {
        foreach (Control c in row.Controls)
        {
            if (c is Label l && l.Tag as string == "val")
            {
                val.Text = l.Text;
                l.TextChanged += (_, _) => { };
                row.Tag = l;
            }
        }
    }

    private Panel MakeRow(Panel parent, int top, string left, string right, Action onClick)
    {
        var row = new Panel
        {
            Left = 0,
            Top = top,
            Width = parent.Width,
            Height = 70,
            Cursor = Cursors.Hand,
            BackColor = Color.White,
        };
        var l = new Label
        {
            Text = left,
            Font = new Font("Segoe UI", 10f, FontStyle.Regular),
            ForeColor = Color.FromArgb(15, 23, 42),
            Location = new Point(18, 24),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        var v = new Label
        {
            Text = right,
            Tag = "val",
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(148, 163, 184),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        var chev = new Label
        {
            Text = "›",
            Font = new Font("Segoe UI", 16f, FontStyle.Regular),
            ForeColor = Color.FromArgb(148, 163, 184),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        // The value label is right-aligned so that it ends 36 px from the right edge, just left of
        // the chevron. For example, with a row width of 388 and a text width of 80, x = 388 − 36 −
        // 80 = 272.
        void layout(object? s, EventArgs e)
        {
            chev.Location = new Point(row.Width - 28, 20);
            v.Location = new Point(row.Width - 36 - TextRenderer.MeasureText(v.Text, v.Font).Width, 24);
        }
        row.Resize += (s, e) => layout(s, e);
        layout(null, EventArgs.Empty);
        // The child labels take their own clicks, so each one is wired to onClick as well as the
        // row.
        EventHandler click = (s, e) => onClick();
        row.Click += click;
        l.Click += click;
        v.Click += click;
        chev.Click += click;
        row.Paint += (_, e) =>
        {
            // Only rows below the first draw a separator line along their top edge.
            if (top > 0)
            {
                using var pen = new Pen(Color.FromArgb(241, 245, 249));
                e.Graphics.DrawLine(pen, 18, 0, row.Width - 18, 0);
            }
        };
        row.Controls.Add(l);
        row.Controls.Add(v);
        row.Controls.Add(chev);
        parent.Controls.Add(row);
        return row;
    }

    private void CycleWeb()
    {
        // The cycle is app, browser, system, then back to app; any unrecognized value starts again
        // at app.
        _web = _web switch
        {
            "app" => "browser",
            "browser" => "system",
            _ => "app",
        };
        string label = _web switch
        {
            "browser" => "泡泡浏览器",
            "system" => "系统默认浏览器",
            _ => "泡泡应用内",
        };
        SetRowVal(0, label);
    }

    private void CycleExt()
    {
        // Any value other than "popo" becomes "popo".
        _ext = _ext == "popo" ? "system" : "popo";
        SetRowVal(1, _ext == "system" ? "系统默认浏览器" : "泡泡浏览器");
    }

    private void CycleImg()
    {
        // Any value other than "app" becomes "app".
        _img = _img == "app" ? "system" : "app";
        SetRowVal(2, _img == "system" ? "系统默认应用" : "泡泡应用内");
    }

    private void SetRowVal(int index, string text)
    {
        // Walks from the form to the body panel, then to the card, identified as the panel with at
        // least three children, then picks the row by its add order. The title panel has no Panel
        // children, so it is skipped.
        foreach (Control parentCtl in Controls)
        {
            if (parentCtl is Panel body)
            {
                foreach (Control c in body.Controls)
                {
                    if (c is Panel card && card.Controls.Count >= 3)
                    {
                        if (card.Controls[index] is not Panel row)
                            return;

                        foreach (Control rc in row.Controls)
                        {
                            if (rc is Label l && l.Tag as string == "val")
                            {
                                l.Text = text;
                                // Layout only runs on Resize, so the new text width has to be used
                                // here to keep the label right-aligned.
                                l.Location = new Point(row.Width - 36 - TextRenderer.MeasureText(l.Text, l.Font).Width, 24);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The drop-shadow flags are read when the window handle is created.
    /// </summary>
    protected override CreateParams CreateParams => BubbleChrome.WithDropShadow(base.CreateParams);
}
