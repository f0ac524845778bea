/*
 * Computes checklist completion for an account or a farm as completed and total counts with a
 * rounded percentage. Both entry points turn each visible task into a key, taken from its
 * recurrence key or else looked up from its text, plus its completion flag, and hand them to one
 * shared calculation that reads completion from the recurring checklist state.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed record ChecklistProgress(int Completed, int Total)
{
    /// <summary>
    /// An empty checklist reads as 100; Math.Round rounds halves to even here, so 1 of 8 (12.5)
    /// gives 12 and 3 of 8 (37.5) gives 38.
    /// </summary>
    public int Percent => Total == 0 ? 100 : (int)Math.Round(100d * Completed / Total);
}

public static class ChecklistProgressService
{
    public static ChecklistProgress ForAccount(AccountSettings account, IEnumerable<DailyTaskDefinition> globalTasks) => Calculate(
        account.Tasks.Select(task => (TaskKey(task.Text, task.RecurrenceKey, account.RecurringChecklist, globalTasks), task.IsCompleted)).ToList(),
        account.RecurringChecklist, globalTasks);

    public static ChecklistProgress ForFarm(WebsiteFarm farm, RecurringChecklistState state, IEnumerable<DailyTaskDefinition> globalTasks) => Calculate(
        farm.Checklist.Select(task => (TaskKey(task.Text, task.RecurrenceKey, state, globalTasks), task.IsCompleted)).ToList(),
        state, globalTasks);

    private static string TaskKey(string text, string? key, RecurringChecklistState state, IEnumerable<DailyTaskDefinition> globalTasks) =>
        string.IsNullOrWhiteSpace(key) ? RecurringChecklistService.KeyForTaskText(text, state, globalTasks) : key;

    private static ChecklistProgress Calculate(
        IReadOnlyList<(string? Key, bool Completed)> visibleTasks,
        RecurringChecklistState state,
        IEnumerable<DailyTaskDefinition> globalTasks)
    {
        // Built-in, then custom, then global definitions are merged; blank or hidden keys are
        // dropped and duplicate keys keep the first case-insensitively, so a built-in key wins.
        // Individual tasks count only when a visible task carries their key or they are already
        // completed.
        var definitions = RecurringChecklistService.DailyTasks
            .Select(item => new DailyTaskDefinition { Key = item.Key, Text = item.Text })
            .Concat(state.CustomDailyTasks ?? [])
            .Concat(globalTasks ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !state.HiddenRecurringTaskKeys.Contains(item.Key!, StringComparer.OrdinalIgnoreCase))
            .GroupBy(item => item.Key!, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Where(definition => definition.Recurrence != ChecklistRecurrence.Individual ||
                visibleTasks.Any(task => string.Equals(task.Key, definition.Key, StringComparison.OrdinalIgnoreCase)) ||
                state.CompletedCustomKeys.Contains(definition.Key!, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var total = definitions.Count;
        // Weekly and individual definitions read their own completion sets, and every other
        // recurrence reads the daily set.
        var completed = definitions.Count(definition => definition.Recurrence switch
        {
            ChecklistRecurrence.Weekly => state.CompletedWeeklyKeys.Contains(definition.Key!, StringComparer.OrdinalIgnoreCase),
            ChecklistRecurrence.Individual => state.CompletedCustomKeys.Contains(definition.Key!, StringComparer.OrdinalIgnoreCase),
            _ => state.CompletedDailyKeys.Contains(definition.Key!, StringComparer.OrdinalIgnoreCase)
        });
        var definitionKeys = definitions.Select(definition => definition.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Visible tasks with a blank key or a key no definition claims count as extra items using
        // their own flag; the golden equipment chest is skipped here because it is counted below.
        var custom = visibleTasks
            .Where(task => !string.Equals(task.Key, "golden-equipment-chest", StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(task.Key) || !definitionKeys.Contains(task.Key!)))
            .ToList();
        total += custom.Count;
        completed += custom.Count(task => task.Completed);
        // The chest adds one to the total unless hidden, and counts as done only through the
        // custom completion set.
        if (!state.HiddenRecurringTaskKeys.Contains("golden-equipment-chest", StringComparer.OrdinalIgnoreCase))
        {
            total++;
            if (state.CompletedCustomKeys.Contains("golden-equipment-chest", StringComparer.OrdinalIgnoreCase)) completed++;
        }
        return new ChecklistProgress(completed, total);
    }
}
