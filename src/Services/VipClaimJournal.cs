/*
 * Holds the shapes for VIP daily rewards. The journal keeps the last known level and one claim
 * record per UTC day.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed record VipRewardItem(int ItemId, int Count, int UnitValue);
public sealed record VipRewardLevel(int Level, VipRewardItem[] Rewards);

/// <summary>
/// Each claim records when it was credited, at which level, and separate flags for material,
/// gold-heads and confirmation.
/// </summary>
public sealed class VipDailyClaim
{
    public DateOnly DayUtc { get; set; }
    public DateTimeOffset CreditedAtUtc { get; set; }
    public int Level { get; set; }
    public bool MaterialApplied { get; set; }
    public bool GoldHeadsApplied { get; set; }
    public bool Confirmed { get; set; }
}

public sealed class VipDailyJournal
{
    public int LastLevel { get; set; }
    public List<VipDailyClaim> Claims { get; set; } = [];
}
