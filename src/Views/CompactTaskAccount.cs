namespace RokAccountNotes.Views;

/// <summary>One account or farm of the quick checklist, with the tasks it shows.</summary>
public sealed record CompactTaskAccount(string Id, string Name, string Detail, IReadOnlyList<CompactTask> Tasks);

/// <summary>One task row of the quick checklist; Complete writes the new state back to its owner.</summary>
public sealed record CompactTask(string Id, string Text, bool Completed, Action<bool> Complete);
