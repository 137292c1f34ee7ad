using System.Runtime.InteropServices;
using System.Text;

namespace CybeLio.AutoCadMcpBridge
{
    /// <summary>
    /// Finds the modal message box AutoCAD shows while SAVEAS or AUDIT runs (a visible standard dialog window of this
    /// process) and reads its text through user32. Where there are no such windows it answers null and never throws.
    /// </summary>
    internal static class CommandModalDialog
    {
        private const string DialogClass = "#32770";
        private const string MessageMarker = "AutoCAD Message: ";

        public static string? TryGetMessage()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                string? message = null;
                var processId = (uint)Environment.ProcessId;
                EnumWindows((window, _) =>
                {
                    GetWindowThreadProcessId(window, out var owner);
                    if (owner != processId || !IsWindowVisible(window) || ClassName(window) != DialogClass) return true;
                    // The message is the text of the dialog's static controls; buttons are left out.
                    var texts = new List<string>();
                    EnumChildWindows(window, (child, _) =>
                    {
                        if (ClassName(child) == "Static" && WindowText(child) is { Length: > 0 } text) texts.Add(text);
                        return true;
                    }, IntPtr.Zero);
                    message = texts.Count > 0 ? string.Join(" ", texts) : WindowText(window);
                    return false;
                }, IntPtr.Zero);
                return string.IsNullOrWhiteSpace(message) ? null : message.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// True when the dialog the error names is no longer shown: no dialog is open, or another one is. An error that
        /// names no dialog (the stall watchdog's) is never taken as closed here; it clears when the command ends.
        /// </summary>
        public static bool IsClosedError(string error, string? currentMessage)
        {
            var start = error.IndexOf(MessageMarker, StringComparison.Ordinal);
            if (start < 0) return false;
            return currentMessage is null || !error.AsSpan(start + MessageMarker.Length).StartsWith(currentMessage + " ", StringComparison.Ordinal);
        }

        private static string ClassName(IntPtr window)
        {
            var buffer = new StringBuilder(256);
            return GetClassName(window, buffer, buffer.Capacity) > 0 ? buffer.ToString() : "";
        }

        private static string WindowText(IntPtr window)
        {
            var buffer = new StringBuilder(1024);
            return GetWindowText(window, buffer, buffer.Capacity) > 0 ? buffer.ToString() : "";
        }

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr data);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr data);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr data);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);
    }
}
