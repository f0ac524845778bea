namespace RokAccountNotes.Models;

/// <summary>One dispatch that spent action points.</summary>
public sealed class DispatchActionPointSpend
{
    public DateTimeOffset AtUtc { get; set; }
    /// <summary>
    /// Defaults to 800 points per dispatch.
    /// </summary>
    public double Amount { get; set; } = 800;
    /// <summary>
    /// Inactive spends stay on record.
    /// </summary>
    public bool Active { get; set; } = true;
}
