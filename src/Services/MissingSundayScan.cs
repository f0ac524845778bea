namespace RokAccountNotes.Services;

/// <summary>
/// Identifies a Sunday alliance report that has not been imported.
/// </summary>
/// <param name="Alliance">The alliance whose Sunday report is missing from Notes.</param>
/// <param name="Kind">The report type.</param>
public sealed record MissingSundayScan(string Alliance, string Kind);
