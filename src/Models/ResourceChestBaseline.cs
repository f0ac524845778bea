namespace RokAccountNotes.Models;

/// <summary>A resource chest count captured at a point in time.</summary>
public sealed class ResourceChestBaseline
{
    public DateTimeOffset CapturedAtUtc { get; set; }
    /// <summary>
    /// Chest count at CapturedAtUtc.
    /// </summary>
    public long Count { get; set; }
}
