namespace RokAccountNotes.Models;

/// <summary>A daily chest stage and when it was claimed.</summary>
public sealed class DailyChestClaim
{
    /// <summary>
    /// Inactive claims are kept rather than removed.
    /// </summary>
    public int Stage { get; set; }
    public DateTimeOffset ClaimedAtUtc { get; set; }
    public bool Active { get; set; }
}
