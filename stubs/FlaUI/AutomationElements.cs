// Stand-in for FlaUI (not served here; it wraps Windows UI Automation, which this host lacks):
// the element types. The stand-in never makes an element, so their members only throw.
using System.Drawing;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;

namespace FlaUI.Core.AutomationElements;

public class AutomationElement
{
  AutomationElement()
  {
  }

  public string Name => throw Unavailable.Error();
  public string ClassName => throw Unavailable.Error();
  public string AutomationId => throw Unavailable.Error();
  public ControlType ControlType => throw Unavailable.Error();
  public Rectangle BoundingRectangle => throw Unavailable.Error();
  public AutomationElement? Parent => throw Unavailable.Error();
  public AutomationElementProperties Properties => throw Unavailable.Error();
  public AutomationElementPatterns Patterns => throw Unavailable.Error();

  public AutomationElement[] FindAllChildren() => throw Unavailable.Error();

  public AutomationElement[] FindAllChildren(ConditionBase condition) => throw Unavailable.Error();

  public AutomationElement[] FindAllDescendants(ConditionBase condition) => throw Unavailable.Error();
}

public class AutomationElementProperties
{
  AutomationElementProperties()
  {
  }

  public AutomationProperty<string> Name => throw Unavailable.Error();
  public AutomationProperty<int> ProcessId => throw Unavailable.Error();
  public AutomationProperty<IntPtr> NativeWindowHandle => throw Unavailable.Error();
  public AutomationProperty<string> LocalizedControlType => throw Unavailable.Error();
  public AutomationProperty<bool> IsKeyboardFocusable => throw Unavailable.Error();
  public AutomationProperty<bool> HasKeyboardFocus => throw Unavailable.Error();
}

public class AutomationElementPatterns
{
  AutomationElementPatterns()
  {
  }

  public AutomationPattern<IValuePattern> Value => throw Unavailable.Error();
  public AutomationPattern<ITextPattern> Text => throw Unavailable.Error();
  public AutomationPattern<IScrollPattern> Scroll => throw Unavailable.Error();
}

public class AutomationProperty<T>
{
  AutomationProperty()
  {
  }

  public T Value => throw Unavailable.Error();
  public T? ValueOrDefault => throw Unavailable.Error();

  public static implicit operator T(AutomationProperty<T> property) => property.Value;
}

public class AutomationPattern<T>
  where T : class
{
  AutomationPattern()
  {
  }

  /// <summary>
  /// FlaUI answers IsSupported with false and PatternOrDefault with null for a missing pattern;
  /// here both throw, so callers cannot use them to test for support.
  /// </summary>
  public bool IsSupported => throw Unavailable.Error();
  public T Pattern => throw Unavailable.Error();
  public T? PatternOrDefault => throw Unavailable.Error();
}

public interface IValuePattern
{
  AutomationProperty<string> Value { get; }
  AutomationProperty<bool> IsReadOnly { get; }

  void SetValue(string value);
}

public interface ITextPattern
{
  ITextRange? DocumentRange { get; }
}

public interface ITextRange
{
  string GetText(int maxLength);
}

/// <summary>
/// FlaUI's scroll pattern also has vertical percent, view sizes and scrollable flags; this one
/// keeps only the horizontal percent and the two methods.
/// </summary>
public interface IScrollPattern
{
  AutomationProperty<double> HorizontalScrollPercent { get; }

  void SetScrollPercent(double horizontalPercent, double verticalPercent);

  void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount);
}

static class Unavailable
{
  public static NotSupportedException Error() => new("UI Automation is not available on this host.");
}
