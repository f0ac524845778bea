/*
 * Keeps token stacks by category (VIP, Gems, AP), a scan time for each category that falls back to
 * ScannedUtc when it has no entry, and totals derived from the stacks; ReplaceCategories merges a
 * new scan into the previous one category by category.
 */
namespace RokAccountNotes.Models;

/// <summary>
/// Latest bag token quantities, with the scan time of each category.
/// </summary>
public sealed class BagTokenSnapshot
{
    public DateTimeOffset ScannedUtc { get; set; }
    public Dictionary<string, DateTimeOffset> CategoryScannedUtc { get; set; } = new(StringComparer.Ordinal);
    public DateTimeOffset ScannedAt(string kind)
        => CategoryScannedUtc.GetValueOrDefault(kind, ScannedUtc);
    /// <summary>
    /// Any of the three categories without its own entry counts as ScannedUtc here.
    /// </summary>
    public DateTimeOffset EarliestScan
        => new[] { "VIP", "Gems", "AP" }.Select(ScannedAt).Min();
    /// <summary>
    /// Each category present in incoming replaces all previous stacks of that kind, and the others
    /// keep their old stacks and times; for example, a previous VIP+Gems snapshot merged with an
    /// AP-only scan keeps VIP and Gems and takes the AP stacks and AP time from incoming. A null
    /// previous returns incoming itself, and an incoming scan with no stacks keeps the previous
    /// ScannedUtc.
    /// </summary>
    public static BagTokenSnapshot? ReplaceCategories(BagTokenSnapshot? previous, BagTokenSnapshot incoming)
    {
        var kinds = incoming.Stacks.Select(s => s.Kind).ToHashSet(StringComparer.Ordinal);
        if (previous == null) return incoming;
        return new BagTokenSnapshot
        {
            ScannedUtc = kinds.Count > 0 ? incoming.ScannedUtc : previous.ScannedUtc,
            Stacks = previous.Stacks.Where(s => !kinds.Contains(s.Kind)).Concat(incoming.Stacks).ToList(),
            CategoryScannedUtc = new[] { "VIP", "Gems", "AP" }.ToDictionary(
                kind => kind,
                kind => kinds.Contains(kind) ? incoming.ScannedAt(kind) : previous.ScannedAt(kind))
        };
    }
    public List<BagTokenStack> Stacks { get; set; } = new();
    public decimal VipTotal => Stacks.Where(s => s.Kind == "VIP").Sum(s => (decimal)s.Value * s.Count);
    public decimal GemsTotal => Stacks.Where(s => s.Kind == "Gems").Sum(s => (decimal)s.Value * s.Count);
    /// <summary>
    /// Only stacks with one of the four AP values and a non-negative count are summed; for example,
    /// Value 500 with Count 3 adds 1500.
    /// </summary>
    public decimal ApTotal => Stacks.Where(s => s.Kind == "AP" && IsApValue(s.Value) && s.Count >= 0)
        .Sum(s => (decimal)s.Value * s.Count);

    /// <summary>
    /// VIP and Gems accept 1 to 1,000,000, and any other kind is invalid.
    /// </summary>
    public static bool IsValidValue(string kind, int value)
        => kind == "AP" ? IsApValue(value)
            : kind is "VIP" or "Gems" && value > 0 && value <= 1_000_000;
    public static bool IsApValue(int value) => value is 50 or 100 or 500 or 1000;
}

public sealed record BagTokenStack(string Kind, int Value, long Count);
