/*
 * Holds a named, read-only list of account data hints for display.
 */
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public sealed class DataHintGroup(string name, IReadOnlyList<AccountDataHint> hints)
{
    public string Name { get; } = name;

    public IReadOnlyList<AccountDataHint> Hints { get; } = hints;

    /// <summary>
    /// Computed on each read, so name "Farms" with 3 hints gives "Farms (3)".
    /// </summary>
    public string Header => $"{Name} ({Hints.Count})";

    public bool IsExpanded { get; set; }
}
