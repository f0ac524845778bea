namespace RokAccountNotes.Services;

/// <summary>The locally exportable data a detected report tool can supply.</summary>
public sealed record ReportArchiveDiscovery(IReadOnlyList<string> Roots, bool SharedArchive);
