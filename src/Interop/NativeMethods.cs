/*
 * Declares user32 imports for walking top-level windows and reading each one's visibility,
 * minimized state, related window, title, owning process id and DPI; EnumWindows calls the
 * supplied callback once per top-level window with the caller's parameter.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RokAccountNotes.Interop;

/// <summary>The user32 calls that the instance detector and the note windows share.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Returning false from the callback stops EnumWindows early.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr window);
}
