/*
 * Finds running processes named "MASS" and maps each one to a slot number based on the Sandboxie
 * box it runs in. Unboxed processes go to slot 1, the two named boxes go to slots 2 and 3, and
 * processes in any other box are skipped. The scan runs on a thread-pool task. For each process it
 * asks ISandboxieService for the box name, then looks for the process's window to read its
 * minimized and visible state. When several processes share a slot, the one stored first stays
 * unless a later one is visible while the stored one is not.
 */
using System.Diagnostics;
using RokAccountNotes.Interop;

namespace RokAccountNotes.Detection;

public interface IRokInstanceDetector
{
    Task<IReadOnlyDictionary<int, RokInstanceState>> DetectAsync(CancellationToken cancellationToken);
}

public sealed class RokInstanceDetector : IRokInstanceDetector
{
    private readonly ISandboxieService sandboxie;

    public RokInstanceDetector(ISandboxieService sandboxie)
    {
        this.sandboxie = sandboxie;
    }

    public Task<IReadOnlyDictionary<int, RokInstanceState>> DetectAsync(CancellationToken cancellationToken)
        => Task.Run<IReadOnlyDictionary<int, RokInstanceState>>(() =>
        {
            var result = new Dictionary<int, RokInstanceState>();
            Process[] processes;
            // If the process list cannot be read at all, callers get an empty map instead of an
            // exception.
            try
            {
                processes = Process.GetProcessesByName("MASS");
            }
            catch
            {
                return result;
            }

            foreach (var process in processes)
            {
                // The using block disposes every Process handle, including those skipped by the
                // continue below.
                using (process)
                {
                    // This check sits outside the try, so cancellation escapes as
                    // OperationCanceledException and is not swallowed by the catch.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var boxName = sandboxie.GetBoxName(process.Id);
                        // A null or empty box name means the process is not sandboxed and gets
                        // slot 1, and "Little Moma" with a space also maps to 3. Any unknown box
                        // yields 0 and is dropped.
                        var slot = boxName switch
                        {
                            "Big_MoMa" => 2,
                            "Little_Moma" or "Little Moma" => 3,
                            "" or null => 1,
                            _ => 0
                        };
                        if (slot == 0)
                        {
                            continue;
                        }

                        var window = FindMainWindow(process.Id);
                        // With no window found, both flags stay false. A minimized window is never
                        // counted as visible.
                        var minimized = window != IntPtr.Zero && NativeMethods.IsIconic(window);
                        var visible = window != IntPtr.Zero && NativeMethods.IsWindowVisible(window) && !minimized;
                        var state = new RokInstanceState(slot, process.Id, window, true, minimized, visible);
                        // For example, if slot 1 already holds a hidden instance, a visible one
                        // replaces it, but another hidden one does not.
                        if (!result.TryGetValue(slot, out var previous) || (!previous.Visible && visible))
                        {
                            result[slot] = state;
                        }
                    }
                    catch
                    {
                        // A process may exit while its window is being inspected.
                    }
                }
            }

            return result;
        }, cancellationToken);

    /// <summary>
    /// Returns the first enumerated window of the process that passes both filters, or IntPtr.Zero
    /// if none does.
    /// </summary>
    private static IntPtr FindMainWindow(int processId)
    {
        var best = IntPtr.Zero;
        NativeMethods.EnumWindows((window, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(window, out var owner);
            // Windows of other processes, and windows for which GetWindow(window, 4) returns a
            // handle, are passed over.
            if ((int)owner != processId || NativeMethods.GetWindow(window, 4) != IntPtr.Zero)
            {
                return true;
            }

            var title = new System.Text.StringBuilder(256);
            NativeMethods.GetWindowText(window, title, title.Capacity);
            // A window qualifies if it is visible or has a non-empty title, reading at most 256
            // characters. Returning false stops enumeration, so the first match wins.
            if (NativeMethods.IsWindowVisible(window) || title.Length > 0)
            {
                best = window;
                return false;
            }

            return true;
        }, IntPtr.Zero);
        return best;
    }
}
