/*
 * Counters and waiting flags reported while a capture-and-scan run progresses.
 */
namespace RokAccountNotes.Services;

public sealed record ScanCaptureProgress(int Captured, int Processed, int Skipped, bool WaitingForWindow, bool Draining = false, int Queued = 0);
