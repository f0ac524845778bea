using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>One source contribution detected in the value breakdown popup.</summary>
public sealed record ScannedBuffSource(string Name, string Value, decimal NumericValue);

/// <summary>One module candidate read from screenshot OCR.</summary>
public sealed record ScannedBuffModule(BuffCategory Category, string Key, string Name, string Total,
    decimal NumericTotal, IReadOnlyList<ScannedBuffSource> Sources, bool IsValidated);

/// <summary>Summary of applying scanned buff data to account settings.</summary>
public sealed record BuffImportSummary(int Updated, int HeadlinesAdded, int Rejected);
