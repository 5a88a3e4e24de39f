// Stand-in for FlaUI (not served here; it wraps Windows UI Automation, which this host lacks):
// the enumerations the program names.
namespace FlaUI.Core.Definitions;

public enum ControlType
{
  Button,
  Custom,
  Document,
  Edit,
  Group,
  List,
  ListItem,
  MenuItem,
  Pane,
  TabItem,
  Text,
  TreeItem,
  Window,
}

public enum ScrollAmount
{
  LargeDecrement,
  NoAmount,
  LargeIncrement,
}
