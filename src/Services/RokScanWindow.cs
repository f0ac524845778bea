using Tesseract;

namespace RokAccountNotes.Services;

/// <summary>A live Rise of Kingdoms window that scans can target.</summary>
public sealed record RokScanWindow(nint Handle, int ProcessId, string Title, string ProcessName, bool IsEmulator)
{
    /// <summary>
    /// The PID keeps apart windows whose title and process name are the same.
    /// </summary>
    public string DisplayName => $"{Title} · {ProcessName} · PID {ProcessId}";
}
