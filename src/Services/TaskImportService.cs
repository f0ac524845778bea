/*
 * Copies checklist tasks, recurring checklist state and task-linked alarms from an account or farm
 * onto an account or farm. A Capture overload takes a detached snapshot of a source, and an Apply
 * overload replaces the target's tasks, recurring state and task-linked alarms with it while
 * keeping the target's own daily chest and weekly VIP shop claims. During Apply each task's source
 * key is mapped to its new key, so copied alarms point at the target's tasks.
 */
using RokAccountNotes.Models;
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed record TaskTransferItem(
    string SourceKey,
    string Text,
    bool IsCompleted,
    string RecurrenceKey,
    ChecklistRecurrence Recurrence,
    bool KeepCompletedVisible);

public sealed record TaskTransferSnapshot(
    IReadOnlyList<TaskTransferItem> Tasks,
    RecurringChecklistState RecurringState,
    IReadOnlyList<AccountAlarm> LinkedAlarms);

public static class TaskImportService
{
    /// <summary>
    /// Case-insensitive matching is used for both halves of the JSON round trip in Clone.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Only alarms with a linked task key are captured; Apply matches those links against each
    /// task's SourceKey.
    /// </summary>
    public static TaskTransferSnapshot Capture(AccountSettings source) => new(
        source.Tasks.Select(task => new TaskTransferItem(
            RecurringChecklistService.TaskOrderKey(task), task.Text, task.IsCompleted,
            task.RecurrenceKey, task.Recurrence, task.KeepCompletedVisible)).ToList(),
        Clone(source.RecurringChecklist),
        source.Alarms.Where(alarm => !string.IsNullOrWhiteSpace(alarm.LinkedTaskKey))
            .Select(alarm => CloneAlarm(alarm)).ToList());

    public static TaskTransferSnapshot Capture(WebsiteFarm source, AppConfiguration configuration)
    {
        // A farm with no stored recurring state contributes an empty one.
        var recurring = configuration.FarmRecurringChecklists.TryGetValue(source.RokId, out var state)
            ? state
            : new RecurringChecklistState();
        return new TaskTransferSnapshot(
            source.Checklist.Select(task => new TaskTransferItem(
                string.IsNullOrWhiteSpace(task.RecurrenceKey) ? task.Id : task.RecurrenceKey,
                task.Text, task.IsCompleted, task.RecurrenceKey, task.Recurrence, task.KeepCompletedVisible)).ToList(),
            Clone(recurring),
            configuration.FarmAlarms.Where(item => item.FarmRokId == source.RokId && !string.IsNullOrWhiteSpace(item.Alarm.LinkedTaskKey))
                .Select(item => CloneAlarm(item.Alarm)).ToList());
    }

    /// <summary>
    /// The task menu's choices for an account: one "Copy tasks from" per other account and per farm,
    /// each applying a snapshot of that source taken when it is chosen.
    /// </summary>
    public static IEnumerable<(string Header, Action Apply)> CopyChoices(AccountSettings target, IEnumerable<AccountSettings> sources,
        IEnumerable<WebsiteFarm> farms, AppConfiguration configuration) =>
        sources.Where(source => !ReferenceEquals(source, target))
            .Select(source => ($"Copy tasks from {source.AccountName}", (Action)(() => Apply(target, Capture(source)))))
            .Concat(farms.Select(farm => ($"Copy tasks from {farm.DisplayLabel}", (Action)(() => Apply(target, Capture(farm, configuration))))));

    public static void Apply(AccountSettings target, TaskTransferSnapshot snapshot)
    {
        // The target's claims are held here before its recurring state is replaced and restored
        // afterwards, so the source's claims never come across.
        var chests = target.RecurringChecklist.DailyChestClaims;
        var vip = target.RecurringChecklist.WeeklyVipShopClaims;
        var keyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        target.Tasks = snapshot.Tasks.Select(item =>
        {
            // A recurring task keeps its recurrence key as order key, e.g. "daily" maps to
            // "daily"; a task without one gets a fresh "task-" plus 32 hex digits.
            var key = string.IsNullOrWhiteSpace(item.RecurrenceKey) ? $"task-{Guid.NewGuid():N}" : item.RecurrenceKey;
            // Keys compare case-insensitively, and a repeated source key is overwritten, so the
            // last task wins the mapping.
            keyMap[item.SourceKey] = key;
            return new NoteTask
            {
                Id = Guid.NewGuid(), Text = item.Text, IsCompleted = item.IsCompleted, RecurrenceKey = item.RecurrenceKey,
                OrderKey = key, Recurrence = item.Recurrence, KeepCompletedVisible = item.KeepCompletedVisible
            };
        }).ToList();
        target.RecurringChecklist = Clone(snapshot.RecurringState);
        target.RecurringChecklist.DailyChestClaims = chests;
        target.RecurringChecklist.WeeklyVipShopClaims = vip;
        // Runs with the copied state and restored claims already on the target.
        RecurringChecklistService.EnsureTasks(target, DateTimeOffset.UtcNow, null);
        // Only task-linked alarms are replaced; the target's other alarms stay.
        target.Alarms.RemoveAll(alarm => !string.IsNullOrWhiteSpace(alarm.LinkedTaskKey));
        target.Alarms.AddRange(snapshot.LinkedAlarms.Select(alarm => CloneAlarm(alarm, keyMap)));
    }

    public static void Apply(WebsiteFarm target, AppConfiguration configuration, TaskTransferSnapshot snapshot)
    {
        // A farm with no stored state starts with new empty claim collections.
        var chests = configuration.FarmRecurringChecklists.GetValueOrDefault(target.RokId)?.DailyChestClaims ?? new();
        var vip = configuration.FarmRecurringChecklists.GetValueOrDefault(target.RokId)?.WeeklyVipShopClaims ?? new();
        var keyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        target.Checklist = snapshot.Tasks.Select(item =>
        {
            var id = Guid.NewGuid().ToString("N");
            // Unlike the account version, a task without a recurrence key maps to its new Id
            // rather than a "task-" key.
            keyMap[item.SourceKey] = string.IsNullOrWhiteSpace(item.RecurrenceKey) ? id : item.RecurrenceKey;
            return new WebsiteFarmChecklistItem
            {
                Id = id, Text = item.Text, IsCompleted = item.IsCompleted, RecurrenceKey = item.RecurrenceKey,
                Recurrence = item.Recurrence, KeepCompletedVisible = item.KeepCompletedVisible
            };
        }).ToList();
        // The state is stored before the claims are set on it, because the next two lines reach it
        // through the dictionary.
        configuration.FarmRecurringChecklists[target.RokId] = Clone(snapshot.RecurringState);
        configuration.FarmRecurringChecklists[target.RokId].DailyChestClaims = chests;
        configuration.FarmRecurringChecklists[target.RokId].WeeklyVipShopClaims = vip;
        RecurringChecklistService.EnsureFarmTasks(target, configuration.FarmRecurringChecklists[target.RokId], DateTimeOffset.UtcNow, null);
        // Only this farm's task-linked alarms are removed; other farms' alarms and unlinked ones
        // stay.
        configuration.FarmAlarms.RemoveAll(item => item.FarmRokId == target.RokId && !string.IsNullOrWhiteSpace(item.Alarm.LinkedTaskKey));
        configuration.FarmAlarms.AddRange(snapshot.LinkedAlarms.Select(alarm => new FarmAlarm
        {
            FarmRokId = target.RokId, FarmName = target.Name, Alarm = CloneAlarm(alarm, keyMap)
        }));
    }

    /// <summary>
    /// Deep copy by JSON round trip, so snapshot and target hold separate objects; a null result
    /// falls back to a new state.
    /// </summary>
    private static RecurringChecklistState Clone(RecurringChecklistState source) =>
        JsonSerializer.Deserialize<RecurringChecklistState>(JsonSerializer.Serialize(source, Json), Json) ?? new();

    /// <summary>
    /// Each clone gets a new Id and creation time; with no map, as in Capture, or a link missing
    /// from it, the original key is kept.
    /// </summary>
    private static AccountAlarm CloneAlarm(AccountAlarm source, IReadOnlyDictionary<string, string>? keyMap = null) => new()
    {
        Id = Guid.NewGuid(), DueAtUtc = source.DueAtUtc, Reason = source.Reason, CreatedAtUtc = DateTimeOffset.UtcNow,
        LinkedTaskKey = keyMap != null && keyMap.TryGetValue(source.LinkedTaskKey, out var key) ? key : source.LinkedTaskKey,
        RepeatSchedule = source.RepeatSchedule is null ? null : TaskScheduleService.Clone(source.RepeatSchedule)
    };
}
