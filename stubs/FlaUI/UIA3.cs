// Stand-in for FlaUI (not served here; it wraps Windows UI Automation, which this host lacks):
// the UIA3 automation answers that nothing is focused and nothing is under a point or a handle.
using System.Drawing;
using FlaUI.Core.AutomationElements;

namespace FlaUI.UIA3;

public class UIA3Automation : IDisposable
{
  public AutomationElement? FocusedElement() => null;

  public AutomationElement? FromHandle(IntPtr hwnd) => null;

  public AutomationElement? FromPoint(Point point) => null;

  public void Dispose()
  {
  }
}

public class UIA3PropertyLibrary
{
}
