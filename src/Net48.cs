using System.Diagnostics;

namespace CyreTra;

/// <summary>net48 缺的新 API：TextBox.PlaceholderText（用 ToolTip 显示）与 Environment.ProcessId / ProcessPath。</summary>
internal static class Net48
{
    // Made on first use: a ToolTip needs a display, which the update and combo runs need not have.
    static ToolTip? _tip;
    static ToolTip Tip => _tip ??= new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Tip.GetToolTip(box);
            set => Tip.SetToolTip(box, value);
        }
    }

    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;

        /// <summary>The program's own .exe; under Mono the process image is the runtime, not the program.</summary>
        public static string? ProcessPath => Application.ExecutablePath;
    }
}
