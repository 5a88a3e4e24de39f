// Stand-in for FlaUI (not served here; it wraps Windows UI Automation, which this host lacks):
// search conditions. Nothing evaluates them, since no element is ever found.
using FlaUI.Core.Definitions;
using FlaUI.UIA3;

namespace FlaUI.Core.Conditions;

public class ConditionFactory
{
  public ConditionFactory(UIA3PropertyLibrary propertyLibrary)
  {
  }

  public ConditionBase ByControlType(ControlType controlType) => new();
}

public class ConditionBase
{
  internal ConditionBase()
  {
  }
}
