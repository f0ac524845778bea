/*
 * Lists visible top-level windows whose process matches a set of emulator process names, brings a
 * chosen one to the front, and grabs its client area as PNG bytes. FindWindows produces
 * RokScanWindow records holding the handle and process id; ActivateAsync and Capture take such a
 * record back, and both start with Validate so a closed or reused handle is rejected. Capture
 * needs the window in the foreground, so callers activate before capturing. When focus is missing
 * or lost, Capture returns null rather than throwing, so a caller can wait and retry.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RokAccountNotes.Services;

/// <summary>Finds, activates and captures only an explicitly selected emulator window.</summary>
public sealed class RokScanWindowService {
    /// <summary>
    /// Process names without the .exe extension, as Process.ProcessName reports them; matching
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> EmulatorProcesses = new(StringComparer.OrdinalIgnoreCase) {
        "HD-Player", "dnplayer", "ldplayer", "Nox", "NoxVMHandle", "MEmu", "MuMuPlayer", "MuMuNxMain", "MuMuVMMHeadless", "MuMuVMHeadless",
        "NemuPlayer", "aow_exe", "AndroidEmulatorEx", "AndroidEmulatorEn"
    };
    /// <summary>
    /// A window qualifies only with a non-blank title, and only if its process is in the set above
    /// or is named MASS with a fixed game phrase in its title, so a MASS window with any other
    /// title is dropped.
    /// </summary>
    public static bool IsCandidate(string processName, string title)
        => !string.IsNullOrWhiteSpace(title)
           && (EmulatorProcesses.Contains(processName)
               || (processName.Equals("MASS", StringComparison.OrdinalIgnoreCase)
                   && title.Contains("Rise of Kingdoms", StringComparison.OrdinalIgnoreCase)));
    public IReadOnlyList<RokScanWindow> FindWindows() {
        var result = new List<RokScanWindow>();
        EnumWindows((handle, _) => {
            // Skipping hidden and owned windows leaves only visible top-level windows, so an
            // emulator's dialogs and tool windows are not listed; returning true keeps EnumWindows
            // going.
            if (!IsWindowVisible(handle) || GetWindow(handle, GwOwner) != 0) return true;
            var text = new StringBuilder(1024);
            // Titles longer than the 1024-character buffer come back cut short.
            GetWindowText(handle, text, text.Capacity);
            GetWindowThreadProcessId(handle, out var processId);
            // The process can exit between enumeration and lookup, or refuse access; such windows
            // are skipped instead of aborting the whole enumeration.
            try {
                using var process = Process.GetProcessById((int)processId);
                // The last argument records whether the match came from the emulator set rather
                // than the MASS title rule.
                if (IsCandidate(process.ProcessName, text.ToString()))
                    result.Add(new RokScanWindow(handle, (int)processId, text.ToString(), process.ProcessName, EmulatorProcesses.Contains(process.ProcessName)));
            } catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            return true;
        }, 0);
        // Ordering by title, then process id, keeps the list stable when two instances share a
        // title.
        return result.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.ProcessId).ToArray();
    }
    public async Task ActivateAsync(RokScanWindow window, CancellationToken cancellationToken) {
        Validate(window);
        // Show command 9 is SW_RESTORE, so a minimized window is restored before it is raised.
        if (IsIconic(window.Handle)) ShowWindow(window.Handle, 9);
        BringWindowToTop(window.Handle);
        SetForegroundWindow(window.Handle);
        // The pause gives the foreground change time to take effect; cancellation throws here,
        // before the checks below run.
        await Task.Delay(300, cancellationToken);
        // The window may close during the wait, so it is checked again before the foreground test.
        Validate(window);
        if (GetForegroundWindow() != window.Handle)
            throw new InvalidOperationException("Windows could not bring the selected game window to the foreground. Select it manually and try again.");
    }
    public byte[]? Capture(RokScanWindow window) {
        Validate(window);
        // Null rather than an exception marks a minimized or background window, a state the caller
        // can wait out.
        if (IsIconic(window.Handle) || GetForegroundWindow() != window.Handle) return null;
        if (!GetClientRect(window.Handle, out var rect)) throw new InvalidOperationException("Cannot read the game window size.");
        var point = new NativePoint();
        // ClientToScreen on (0,0) gives the client area's top-left on screen; with GetClientRect's
        // size this excludes title bar and borders, e.g. a 1280×720 client at (100,50) gives
        // bounds (100,50,1280,720).
        if (!ClientToScreen(window.Handle, ref point)) throw new InvalidOperationException("Cannot locate the game window.");
        var bounds = new Rectangle(point.X, point.Y, rect.Right - rect.Left, rect.Bottom - rect.Top);
        if (bounds.Width < 300 || bounds.Height < 300) throw new InvalidOperationException("Enlarge the game window to at least 300 × 300 pixels before scanning.");
        using var coveredArea = new Region(bounds);
        // Removing every monitor's bounds from the window rectangle leaves only the part no screen
        // shows; anything left means part of the window cannot be copied from the screen.
        foreach (var screen in Screen.AllScreens) coveredArea.Exclude(screen.Bounds);
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap)) {
            if (!coveredArea.IsEmpty(graphics))
                throw new InvalidOperationException("Move the entire game window onto the screen before scanning.");
            // Screen pixels are copied, so whatever is drawn over the window at this moment is
            // what gets captured.
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
        }
        // Focus can change during the copy, so a second check drops a frame that may show another
        // window.
        if (GetForegroundWindow() != window.Handle) return null;
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
    /// <summary>
    /// A handle can be reused after its window closes, so matching the stored process id as well as
    /// IsWindow confirms it is still the same window.
    /// </summary>
    private static void Validate(RokScanWindow window) {
        GetWindowThreadProcessId(window.Handle, out var processId);
        if (!IsWindow(window.Handle) || processId != window.ProcessId)
            throw new InvalidOperationException("The selected game window has closed. Start again and select an available window.");
    }

    private delegate bool WindowCallback(nint handle, nint parameter);
    /// <summary>
    /// GW_OWNER command for GetWindow; a non-zero result means the window has an owner.
    /// </summary>
    private const uint GwOwner = 4;
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint handle);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint handle, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint handle, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint handle, int command);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint handle);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint handle);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint handle, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint handle, ref NativePoint point);
    /// <summary>
    /// Field order matches the Win32 POINT and RECT layouts expected by the imports above.
    /// </summary>
    private struct NativePoint { public int X, Y; }
    private struct NativeRect { public int Left, Top, Right, Bottom; }
}
