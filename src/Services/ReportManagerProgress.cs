namespace RokAccountNotes.Services;

/// <summary>Immutable import progress.</summary>
public sealed record ReportManagerProgress(int Processed, int Total, int Imported, int Existing, int Failed, string Detail);
