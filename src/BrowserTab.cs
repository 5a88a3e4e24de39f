using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTra;

/// <summary>「泡泡浏览器」标签页（网页 / 全屏终端）。</summary>
internal sealed class BrowserTab
{
  /// <summary>
  /// First 8 hex characters of a new GUID.
  /// </summary>
  public string Id { get; } = Guid.NewGuid().ToString("n")[..8];
  public string Kind { get; set; } = "web"; // web | new | image | office | term
  /// <summary>
  /// Null for a terminal tab.
  /// </summary>
  public WebView2 Web { get; set; } = null!;
  public string Title { get; set; } = "新标签页";
  public string Address { get; set; } = "";
  public bool Ready { get; set; }
  /// <summary>预览文件对应的本地路径（HTML 预览时非空）。</summary>
  public string? LocalPath { get; set; }
  /// <summary>承载每个标签页自身内容（网页/终端）的面板，切换标签时显示/隐藏它。</summary>
  public Panel Page { get; } = new Panel { Dock = DockStyle.Fill };
  public Process? Term { get; set; }
  public TextBox? TermOut { get; set; }
  public TextBox? TermIn { get; set; }
}
