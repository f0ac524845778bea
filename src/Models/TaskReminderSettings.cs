/*
 * Persisted reminder settings: a global switch, a time of day, processing markers, and a
 * per-account list where each entry has an enabled flag and named task toggles.
 */
namespace RokAccountNotes.Models;

public sealed class TaskReminderSettings
{
    public bool Enabled { get; set; }
    public bool WeeklyOnly { get; set; }
    public int MinuteOfDayUtc { get; set; } = 60;
    public System.DateTimeOffset? EnabledAtUtc { get; set; }
    public System.DateOnly? LastProcessedDateUtc { get; set; }
    public System.DateOnly? LastSundayScanReminderDateUtc { get; set; }
    public System.Collections.Generic.List<TaskReminderAccount> Accounts { get; set; } = [];
}

public sealed class TaskReminderAccount
{
    public string Key { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Task keys use ordinal comparison, so "Daily" and "daily" are separate entries.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, bool> Tasks { get; set; } =
        new(System.StringComparer.Ordinal);
}
