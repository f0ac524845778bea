/*
 * Restores a saved window position and size on start-up and records the current bounds while the
 * window is in use. Remember rejects unusable bounds and reports whether anything changed, so the
 * caller saves only when the value differs. ApplyKnown keeps a restored window partly within the
 * virtual screen.
 */
using RokAccountNotes.Models;
using System.Windows;

namespace RokAccountNotes.Services;

internal static class WorkspacePlacementService
{
    /// <summary>
    /// Does nothing when there is no saved placement or it was never set, so the window keeps its
    /// default layout.
    /// </summary>
    internal static void Apply(Window window, DashboardWindowPlacement? saved)
    {
        if (saved is { IsSet: true })
            ApplyKnown(window, saved);
    }

    internal static bool Remember(DashboardWindowPlacement saved, Rect bounds, WindowState state)
    {
        // Minimized, empty, non-finite or zero-size bounds would restore an invisible or broken
        // window, so they are not stored.
        if (state == WindowState.Minimized || bounds.IsEmpty || !double.IsFinite(bounds.Left)
            || !double.IsFinite(bounds.Top) || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
            || bounds.Width <= 0 || bounds.Height <= 0)
            return false;
        var maximized = state == WindowState.Maximized;
        // A false return here means nothing changed, so the caller can skip saving.
        if (saved.IsSet && saved.Left == bounds.Left && saved.Top == bounds.Top
            && saved.Width == bounds.Width && saved.Height == bounds.Height && saved.IsMaximized == maximized)
            return false;
        saved.IsSet = true;
        saved.IsMaximized = maximized;
        saved.Left = bounds.Left;
        saved.Top = bounds.Top;
        saved.Width = bounds.Width;
        saved.Height = bounds.Height;
        return true;
    }

    private static void ApplyKnown(Window window, DashboardWindowPlacement saved)
    {
        // A non-finite saved size falls back to a default, and a finite one is raised to the
        // window's minimum.
        window.Width = double.IsFinite(saved.Width) ? Math.Max(window.MinWidth, saved.Width) : 1080;
        window.Height = double.IsFinite(saved.Height) ? Math.Max(window.MinHeight, saved.Height) : 620;
        var left = SystemParameters.VirtualScreenLeft;
        var top = SystemParameters.VirtualScreenTop;
        // The clamp keeps at least 120 units horizontally (80 vertically) of the window's origin
        // region inside the virtual screen; Math.Max(0, …) keeps the upper bound at or above the
        // lower one, so Clamp never gets an inverted range.
        window.Left = double.IsFinite(saved.Left)
            ? Math.Clamp(saved.Left, left, left + Math.Max(0, SystemParameters.VirtualScreenWidth - 120))
            : left;
        window.Top = double.IsFinite(saved.Top)
            ? Math.Clamp(saved.Top, top, top + Math.Max(0, SystemParameters.VirtualScreenHeight - 80))
            : top;
        // Manual placement stops WPF from replacing the restored Left and Top.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.WindowState = saved.IsMaximized ? WindowState.Maximized : WindowState.Normal;
    }
}
