namespace RokAccountNotes.Models;

/// <summary>
/// Speedup minutes per category captured at a specific moment.
/// </summary>
public sealed class SpeedupBalance
{
    public DateTimeOffset CapturedAtUtc { get; set; }
    /// <summary>
    /// All categories are counted in minutes.
    /// </summary>
    public decimal Building { get; set; }
    public decimal Research { get; set; }
    public decimal Training { get; set; }
    public decimal Healing { get; set; }
    public decimal Universal { get; set; }
}
