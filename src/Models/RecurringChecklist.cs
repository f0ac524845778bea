using System.Text.Json.Serialization;

namespace RokAccountNotes.Models;

/// <summary>Per-account recurring state that lets the app restore itself after
/// being closed without duplicating live daily or weekly check-offs.</summary>
public sealed class RecurringChecklistState
{
    /// <summary>
    /// Ordinal keys make lookups case-sensitive and independent of culture.
    /// </summary>
    public Dictionary<string, DispatchActionPointSpend> DispatchActionPointSpending { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, RokAccountNotes.Services.WeeklyVipShopClaim> WeeklyVipShopClaims { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, DailyChestClaim> DailyChestClaims { get; set; } = new(StringComparer.Ordinal);
    public bool ShowCompletedTasks { get; set; }
    public List<string> CompletedDailyKeys { get; set; } = new();
    public List<string> CompletedWeeklyKeys { get; set; } = new();
    /// <summary>Completion stamps for custom interval tasks, identifying the due occurrence.</summary>
    public List<string> CompletedCustomKeys { get; set; } = new();
    public bool GoldenChestTimerStarted { get; set; }
    public int GoldenChestIntervalHours { get; set; } = 48;
    /// <summary>
    /// Default of 48 hours is 172800 seconds, matching GoldenChestIntervalHours.
    /// </summary>
    public int GoldenChestIntervalSeconds { get; set; } = 48 * 60 * 60;
    public DateTimeOffset? GoldenChestNextDueUtc { get; set; }
    public List<DailyTaskDefinition> CustomDailyTasks { get; set; } = new();
    public DateOnly? LastDailyGenerationUtc { get; set; }
    /// <summary>Player-chosen relative order of every visible task key.</summary>
    public List<string> TaskOrderKeys { get; set; } = new();
    public DateOnly? DailyCompletionDateUtc { get; set; }
    public DateOnly? WeeklyCompletionWeekUtc { get; set; }
    /// <summary>Recurring task templates the player has removed.</summary>
    public List<string> HiddenRecurringTaskKeys { get; set; } = new();
}

public sealed class DailyTaskDefinition
{
    /// <summary>
    /// A fresh GUID in "N" form (32 hex digits, no dashes) keeps every new custom task key unique.
    /// </summary>
    public string Key { get; set; } = $"custom-daily-{Guid.NewGuid():N}";
    public string Text { get; set; } = "";
    public TaskSchedule Schedule { get; set; } = new();
    [JsonConverter(typeof(JsonStringEnumConverter<ChecklistRecurrence>))]
    public ChecklistRecurrence Recurrence { get; set; }
    public bool KeepCompletedVisible { get; set; }
    public bool NotifyWithAlarm { get; set; }
}
