using System.Drawing.Drawing2D;

namespace CyreTra;

/// <summary>无边框泡泡窗口的共用外观：拖动、圆角、置顶、阴影、边缘缩放。</summary>
internal static class BubbleChrome
{
    /// <summary>
    /// Moves the window with the mouse until the left button is released; called from a MouseDown
    /// handler. Managed, so it works where user32 is not there.
    /// </summary>
    public static void Drag(Form f)
    {
        var offset = new Size(Cursor.Position.X - f.Left, Cursor.Position.Y - f.Top);
        while (Control.MouseButtons.HasFlag(MouseButtons.Left) && !f.IsDisposed)
        {
            f.Location = Cursor.Position - offset;
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void ApplyRound(Form f, int radius)
    {
        if (f.IsDisposed || f.Width <= 0 || f.Height <= 0) return;
        using var gp = new GraphicsPath();
        int d = Math.Min(radius * 2, Math.Min(f.Width, f.Height));
        gp.AddArc(0, 0, d, d, 180, 90);
        gp.AddArc(f.Width - d, 0, d, d, 270, 90);
        gp.AddArc(f.Width - d, f.Height - d, d, d, 0, 90);
        gp.AddArc(0, f.Height - d, d, d, 90, 90);
        gp.CloseFigure();
        var old = f.Region;
        f.Region = new Region(gp);
        old?.Dispose();
    }

    public static void ForceTopMost(Form f)
    {
        f.TopMost = true;
        f.BringToFront();
    }

    /// <summary>Adds the drop shadow (CS_DROPSHADOW) to the window class.</summary>
    public static CreateParams WithDropShadow(CreateParams cp)
    {
        cp.ClassStyle |= 0x20000;
        return cp;
    }

    /// <summary>A top-most tool window (off Alt+Tab) that never takes focus when shown or clicked.</summary>
    public static CreateParams AsNoActivateTool(CreateParams cp)
    {
        cp.ExStyle |= 0x00000008; // WS_EX_TOPMOST
        cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW
        cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
        return cp;
    }

    /// <summary>Turns a client hit (HTCLIENT) within 8 px of an edge into the matching resize code.</summary>
    public static void AdjustHitTest(Form f, ref Message m)
    {
        if ((int)m.Result != 1) return;
        long lp = m.LParam.ToInt64();
        var p = f.PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
        const int grip = 8;
        bool left = p.X < grip, right = p.X >= f.ClientSize.Width - grip;
        bool top = p.Y < grip, bottom = p.Y >= f.ClientSize.Height - grip;
        int code = top ? (left ? 13 : right ? 14 : 12)
            : bottom ? (left ? 16 : right ? 17 : 15)
            : left ? 10 : right ? 11 : 1;
        m.Result = (IntPtr)code;
    }
}
