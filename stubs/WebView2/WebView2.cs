// Stand-in for Microsoft.Web.WebView2 (needs the Edge WebView2 runtime on Windows): the WinForms
// control. It shows the page's address, title and text and the scripts run on it; the line under
// it posts what is typed there as the page's web message. No JavaScript engine.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
  /// <summary>How many of the latest scripts the view lists.</summary>
  const int ShownScripts = 20;

  readonly TextBox _page = new()
  {
    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
    ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
  };
  readonly TextBox _message = new() { Dock = DockStyle.Bottom };
  readonly SynchronizationContext _ui;

  public WebView2()
  {
    // Creating a control installs the WinForms context on the UI thread; posting to it is a
    // BeginInvoke that works before this control has a handle.
    _ui = SynchronizationContext.Current ?? new SynchronizationContext();
    Controls.Add(_page);
    Controls.Add(_message);
    _message.KeyDown += (_, e) =>
    {
      if (e.KeyCode != Keys.Enter) return;
      e.SuppressKeyPress = true;
      var typed = _message.Text;
      _message.Clear();
      CoreWebView2?.PostFromPage(typed);
    };
  }

  // Null until EnsureCoreWebView2Async; left without a nullable annotation like the real API.
#nullable disable
  public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

  public Color DefaultBackgroundColor
  {
    get => _page.BackColor;
    set => _page.BackColor = value;
  }

  public double ZoomFactor { get; set; } = 1.0;

  public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
  {
    CoreWebView2 ??= new CoreWebView2(this);
    return Task.CompletedTask;
  }

  // Mono gives a multiline TextBox its default height again when its handle is made, after the
  // docking has sized it; laying out once the child handles exist puts it back.
  protected override void OnCreateControl()
  {
    base.OnCreateControl();
    PerformLayout();
  }

  internal void Post(Action action) => _ui.Post(_ => action(), null);

  internal void ShowPage()
  {
    var core = CoreWebView2;
    if (core is null || IsDisposed) return;
    var lines = new List<string>
    {
      "Address: " + core.Source,
      "Title: " + core.DocumentTitle,
      "",
      core.Text,
    };
    if (core.Scripts.Count > 0)
    {
      lines.Add("");
      lines.Add($"Scripts run ({core.Scripts.Count}):");
      foreach (var script in core.Scripts.Skip(Math.Max(0, core.Scripts.Count - ShownScripts)))
      {
        var line = string.Join(" ", script.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        lines.Add("> " + (line.Length > 300 ? line.Substring(0, 300) + "…" : line));
      }
    }
    _page.Text = string.Join("\r\n", lines);
  }
}
