using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.Views;

namespace RokAccountNotes.ViewModels;

public sealed partial class NoteViewModel
{
    /// <summary>Raised for each checklist task that opens again while its definition asks to notify with an alarm.</summary>
    public event Action<NoteTask>? TaskDesktopNotificationRequested;

    /// <summary>Key of the selected equipment set; a change is raised whenever a set is selected.</summary>
    public string ActiveEquipmentSelectionKey => Account.Equipment.SelectedSetKey;
    public string RokId => Account.RokId.Trim();
    public IReadOnlyList<InventoryItem> StockCatalog { get; private set; } = [];

    public long? SeriouslyInjured { get => Account.Statistics.SeriouslyInjured; set => SetStatistic(() => Account.Statistics.SeriouslyInjured = value); }
    public long? SeriouslyInjuredExtra { get => Account.Statistics.SeriouslyInjuredExtra; set => SetStatistic(() => Account.Statistics.SeriouslyInjuredExtra = value); }
    public long? Walls { get => Account.Statistics.Walls; set => SetStatistic(() => Account.Statistics.Walls = value); }
    public ChestCounts Chests { get => Account.Statistics.Chests; set => SetStatistic(() => Account.Statistics.Chests = value); }
    public int? ScienceLevel { get => Account.Statistics.ScienceLevel; set => SetStatistic(() => Account.Statistics.ScienceLevel = value); }
    public int? TechLevel { get => Account.Statistics.TechLevel; set => SetStatistic(() => Account.Statistics.TechLevel = value); }
    public long? Contribution { get => Account.Statistics.Contribution; set => SetStatistic(() => Account.Statistics.Contribution = value); }
    public int? CityCenterUpgradesToGo { get => Account.Statistics.CityCenterUpgradesToGo; set => SetStatistic(() => Account.Statistics.CityCenterUpgradesToGo = value); }

    /// <summary>Resources and Speedups go to their own import times; every other screen is kept by name.</summary>
    public void SetLastImported(string screen, DateTimeOffset importedAt)
    {
        if (screen == "Resources") Account.Resources.LastResourceImportUtc = importedAt.ToUniversalTime();
        else if (screen == "Speedups") Account.Resources.LastSpeedupImportUtc = importedAt.ToUniversalTime();
        else Account.Statistics.LastImportedUtc[screen] = importedAt.ToUniversalTime();
        Raise(nameof(LastResourceImportText)); Raise(nameof(LastSpeedupImportText)); Raise(nameof(ResourceLastRead));
        // The balances count rewards since the import time, so they are recomputed from the new one.
        if (screen is "Resources" or "Speedups") RefreshRewardBalances();
        changed();
    }

    /// <summary>Only amounts that were read replace the stored ones, so a partial read keeps earlier values.</summary>
    public void ApplyResources(ResourceBreakdown parsed)
    {
        var stored = Account.Resources.Breakdown;
        foreach (var (target, source) in new[] { (stored.Food, parsed.Food), (stored.Wood, parsed.Wood), (stored.Stone, parsed.Stone), (stored.Gold, parsed.Gold), (stored.Crystals, parsed.Crystals) })
        {
            if (source.FromItems.Length > 0) target.FromItems = source.FromItems;
            if (source.Total.Length > 0) target.Total = source.Total;
        }
        Refresh();
        ResourcesChanged();
    }

    /// <summary>Only durations that were read replace the stored ones.</summary>
    public void ApplySpeedups(SpeedupBreakdown parsed)
    {
        var stored = Account.Resources.Speedups;
        if (parsed.Building.Length > 0) stored.Building = parsed.Building;
        if (parsed.Research.Length > 0) stored.Research = parsed.Research;
        if (parsed.Training.Length > 0) stored.Training = parsed.Training;
        if (parsed.Healing.Length > 0) stored.Healing = parsed.Healing;
        if (parsed.Universal.Length > 0) stored.Universal = parsed.Universal;
        Refresh();
        ResourcesChanged();
    }

    /// <summary>Values read from General Information replace the stored value of the same label.</summary>
    public void ApplyStatistics(IReadOnlyDictionary<string, long> parsed)
    {
        foreach (var (label, value) in parsed) Account.Statistics.GeneralInfo[label] = value;
        changed();
    }

    /// <summary>
    /// Adds an alarm due after the H:M:S duration on the clipboard, for example a march time copied
    /// from the game. Returns false and adds nothing when the clipboard holds no such duration.
    /// </summary>
    public Task<bool> AddAlarmFromClipboardAsync()
    {
        var text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText().Trim() : "";
        if (!RecurringChecklistService.TryParseGoldenChestDuration(text, out var seconds)) return Task.FromResult(false);
        Account.Alarms.Add(new AccountAlarm { DueAtUtc = DateTimeOffset.UtcNow.AddSeconds(seconds), Reason = "Timer " + text });
        changed();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The requests that apply checklist tasks to this account, each in its own recurrence. A task
    /// the account already holds, with the same text and recurrence, is left out, so applying never
    /// gives the account a second copy.
    /// </summary>
    public IEnumerable<DailyTaskCreationRequest> DailyTaskRequests(IEnumerable<NoteTask> templates) => templates
        .Where(template => !Account.Tasks.Any(task => task.Recurrence == template.Recurrence && string.Equals(task.Text, template.Text, StringComparison.OrdinalIgnoreCase)))
        .Select(template => new DailyTaskCreationRequest(template.Text, true, false, false, false, false,
            template.Recurrence switch { ChecklistRecurrence.Weekly => DailyTaskKind.Weekly, ChecklistRecurrence.Individual => DailyTaskKind.Individual, _ => DailyTaskKind.Daily },
            template.KeepCompletedVisible, false, new TaskSchedule()));

    public void UpdateStockCatalog(IReadOnlyList<InventoryItem> items)
    {
        StockCatalog = items;
        Raise(nameof(StockCatalog));
        changed();
    }

    void SetStatistic(Action write, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        write();
        Raise(name);
        changed();
    }

    /// <summary>
    /// Tasks that were open before a checklist update are not announced again, so each reopening
    /// raises one notification.
    /// </summary>
    void NotifyReopenedTasks(HashSet<Guid> openBefore)
    {
        var notifying = Account.RecurringChecklist.CustomDailyTasks.Concat(globalDailyTasks)
            .Where(definition => definition.NotifyWithAlarm).Select(definition => definition.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var task in Account.Tasks.Where(task => !task.IsCompleted && !openBefore.Contains(task.Id) && notifying.Contains(task.RecurrenceKey)).ToList())
            TaskDesktopNotificationRequested?.Invoke(task);
    }
}
