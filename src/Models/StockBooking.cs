namespace RokAccountNotes.Models;

/// <summary>
/// A manual correction to one account's counts.
/// </summary>
public sealed class StockBooking
{
    /// <summary>
    /// Defaults to a fresh GUID in 32-digit "N" form, so every new booking gets a distinct id
    /// without a caller assigning one.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    public string AccountId { get; set; } = "";

    public System.DateTimeOffset AtUtc { get; set; } = System.DateTimeOffset.UtcNow;

    public string Category { get; set; } = "Bag";
    public string Kind { get; set; } = "Food";

    /// <summary>
    /// Decimal keeps fractional counts and values exact; Amount is their product, e.g. 3 × 1.5 =
    /// 4.5.
    /// </summary>
    public decimal Count { get; set; }
    public decimal UnitValue { get; set; }

    public string Reason { get; set; } = "";
    /// <summary>
    /// A reversed booking is only flagged here; Amount still returns its product whatever this flag
    /// holds.
    /// </summary>
    public bool Reversed { get; set; }

    public decimal Amount => Count * UnitValue;

    /// <summary>The form of a ROK id that AccountId holds: the id without surrounding spaces.</summary>
    public static string CleanRokId(string rokId) => rokId.Trim();
}
