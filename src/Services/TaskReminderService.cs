/*
 * Evaluate builds a daily reminder batch, and optionally a Sunday scan reminder, from the
 * configuration and the current UTC time. The batch groups each selected account's pending tasks,
 * and Message renders those groups as bulleted text. Complete later maps one item of a batch back
 * to the live account and task to mark it done. AccountKey and TaskKey give the string keys that
 * the reminder settings use to find account and task selections.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed record TaskReminderItem(Guid Id, string Text, string? RecurrenceKey);
public sealed record TaskReminderGroup(string Account, string AccountKey, string RokId, IReadOnlyList<TaskReminderItem> Items)
{
    public IReadOnlyList<string> Tasks => Items.Select(t => t.Text).ToList();
}
public sealed record TaskReminderBatch(DateOnly DateUtc, IReadOnlyList<TaskReminderGroup> Accounts, bool IncludesDailyCheck = true, bool IncludesScanCheck = false)
{
    /// <summary>
    /// Each group is its account name followed by one "• " line per task, and groups are separated
    /// by a blank line.
    /// </summary>
    public string Message => string.Join("\n\n", Accounts.Select(a => a.Account + "\n" + string.Join("\n", a.Tasks.Select(t => "• " + t))));
}

public static class TaskReminderService
{
    /// <summary>
    /// A batch dated D expires at D 23:59 UTC, so Complete rejects it during the last minute of
    /// that day as well.
    /// </summary>
    public static DateTimeOffset ExpiresAt(TaskReminderBatch batch) => new(batch.DateUtc.ToDateTime(new TimeOnly(23, 59)), TimeSpan.Zero);
    /// <summary>
    /// A non-blank SyncId takes priority; otherwise the key combines slot and RokId, giving e.g.
    /// "slot:2:rok:123".
    /// </summary>
    public static string AccountKey(AccountSettings account) => string.IsNullOrWhiteSpace(account.SyncId) ? $"slot:{account.Slot}:rok:{account.RokId}" : "sync:" + account.SyncId;
    /// <summary>
    /// All tasks that share a RecurrenceKey share one selection key; other tasks are keyed by their
    /// Id as 32 hex digits without hyphens.
    /// </summary>
    public static string TaskKey(NoteTask task) => string.IsNullOrWhiteSpace(task.RecurrenceKey) ? "task:" + task.Id.ToString("N") : "recurring:" + task.RecurrenceKey;
    public static TaskReminderBatch? Evaluate(AppConfiguration config, DateTimeOffset now, string scanReminder = "") {
        var s = config.General.TaskReminders; now = now.ToUniversalTime(); var today = DateOnly.FromDateTime(now.UtcDateTime);
        // A minute outside 0..1439 disables reminders entirely rather than being clamped.
        if (!s.Enabled || s.MinuteOfDayUtc is < 0 or >= 1440) return null;
        var dueToday = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddMinutes(s.MinuteOfDayUtc);
        // Daily is due once per UTC day, at or after the configured minute (e.g. 540 gives 09:00
        // UTC), and only if reminders were enabled no later than that moment.
        bool dailyDue = (s.LastProcessedDateUtc is null || s.LastProcessedDateUtc.Value < today) && now >= dueToday && (s.EnabledAtUtc is null || s.EnabledAtUtc.Value <= dueToday);
        bool scanSundayDue = now.DayOfWeek == DayOfWeek.Sunday && now.Hour >= 23 && !string.IsNullOrWhiteSpace(scanReminder)
            && (s.LastSundayScanReminderDateUtc is null || s.LastSundayScanReminderDateUtc.Value < today);
        if (!dailyDue && !scanSundayDue) return null;
        List<TaskReminderGroup> accounts = [];
        // When only the scan reminder is due, the dailyDue filter removes every account, so the
        // batch carries no accounts. Take runs before the Enabled filter, so disabled accounts
        // still use up places in the first AccountCount accounts.
        foreach(var account in config.Accounts.Where(a=>dailyDue).OrderBy(a=>a.DisplayOrder).ThenBy(a=>a.Slot).Take(config.General.AccountCount).Where(a=>a.Enabled)){
            var selection = s.Accounts.FirstOrDefault(a=>a.Key == AccountKey(account)); if(selection is null || !selection.Enabled) continue;
            // A task with no stored selection counts as selected only when it is a reward task.
            // Weekly tasks are listed only on Sunday.
            var matching = account.Tasks.Where(t=>!t.IsCompleted && !(t.Recurrence == ChecklistRecurrence.Weekly && now.DayOfWeek != DayOfWeek.Sunday) && selection.Tasks.GetValueOrDefault(TaskKey(t), t.IsRewardTask)).Select(t=>new TaskReminderItem(t.Id,t.Text,t.RecurrenceKey)).ToList();
            if(matching.Count == 0) continue;
            accounts.Add(new TaskReminderGroup(account.AccountName, AccountKey(account), account.RokId, matching));
        }
        return new(today, accounts, dailyDue, scanSundayDue);
    }
    public static void Complete(AppConfiguration config, TaskReminderBatch batch, TaskReminderGroup group, TaskReminderItem item, DateTimeOffset now) {
        if (now >= ExpiresAt(batch)) throw new InvalidOperationException("This reminder expired at 23:59 UTC. Open the current account checklist.");
        // Both membership checks use Contains, so they depend on how the records compare for
        // equality.
        if (!batch.Accounts.Contains(group) || !group.Items.Contains(item)) throw new InvalidOperationException("This task is not part of this reminder.");
        var account = config.Accounts.SingleOrDefault(a => AccountKey(a) == group.AccountKey && a.RokId == group.RokId);
        if (account is null || !account.Enabled) throw new InvalidOperationException("This account is no longer available. Open its checklist to continue.");
        // Recurring items can only be completed on the batch's own UTC day. One-off items stay
        // valid until the batch expires.
        if (!string.IsNullOrWhiteSpace(item.RecurrenceKey) && DateOnly.FromDateTime(now.UtcDateTime) != batch.DateUtc) throw new InvalidOperationException("This reminder is from an earlier UTC day. Open the current account checklist to complete this task.");
        var task = account.Tasks.SingleOrDefault(t => t.Id == item.Id && t.RecurrenceKey == item.RecurrenceKey);
        if (task is null) throw new InvalidOperationException("This task has changed or is no longer available. Open the current account checklist.");
        // Already completed tasks are left untouched, so repeating a completion does nothing.
        if (!task.IsCompleted) AccountTaskCompletion.SetCompletion(config, account, task, true, now);
    }
}
