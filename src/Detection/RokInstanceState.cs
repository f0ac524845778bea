/*
 * Immutable snapshot of one detected instance's slot, process and window flags.
 */
namespace RokAccountNotes.Detection;

public sealed record RokInstanceState(int Slot, int ProcessId, System.IntPtr WindowHandle,
    bool Running, bool Minimized, bool Visible);
