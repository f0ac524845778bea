using RokAccountNotes.Models;
using RokAccountNotes.Views;

namespace RokAccountNotes.Services;

/// <summary>Applies the task dialog's requests to the chosen accounts and farms.</summary>
public static class TaskCreation
{
    /// <summary>
    /// Adds the task to this account, to the main and linked accounts (every account that is not a
    /// farm or filler) and to the farm accounts (farm and filler accounts and every known farm).
    /// From a farm's page (thisFarm given, no account) it also goes to this farm and to the farms
    /// in this farm's kingdom.
    /// Single tasks are plain checklist items; the other kinds become a custom recurring
    /// definition. With AddAlarm and a due time, each target also gets an alarm, linked to the
    /// definition so that a repeating alarm moves its schedule. Returns the farms that changed.
    /// </summary>
    public static IReadOnlyList<WebsiteFarm> AddDaily(AppConfiguration configuration, IEnumerable<WebsiteFarm> farms,
        AccountSettings? account, DailyTaskCreationRequest request, DateTimeOffset nowUtc, WebsiteFarm? thisFarm = null)
    {
        var accounts = configuration.Accounts.Where(candidate =>
            (request.ThisAccount && candidate == account)
            || (request.MainAndLinkedAccounts && candidate.Mode is AccountMode.Normal or AccountMode.Alt)
            || (request.FarmAccounts && candidate.Mode is AccountMode.Farm or AccountMode.Filler)).ToList();
        if (request.ThisAccount && account is not null && !accounts.Contains(account)) accounts.Add(account);
        var changedFarms = farms.Where(candidate => request.FarmAccounts
            || (request.ThisFarm && candidate.RokId == thisFarm?.RokId)
            || (request.FarmsInKingdom && thisFarm is not null
                && KingdomFilterService.Normalize(candidate.Kingdom) == KingdomFilterService.Normalize(thisFarm.Kingdom))).ToList();
        var single = request.Kind == DailyTaskKind.Single;
        foreach (var target in accounts)
        {
            var definition = single ? null : Definition(request);
            if (definition is null) target.Tasks.Add(new NoteTask { Text = request.Text });
            else target.RecurringChecklist.CustomDailyTasks.Add(definition);
            if (Alarm(request, definition) is { } alarm) target.Alarms.Add(alarm);
            RecurringChecklistService.EnsureTasks(target, nowUtc, configuration.GlobalDailyTasks);
        }
        foreach (var farm in changedFarms)
        {
            if (!configuration.FarmRecurringChecklists.TryGetValue(farm.RokId, out var checklist))
                configuration.FarmRecurringChecklists[farm.RokId] = checklist = new();
            var definition = single ? null : Definition(request);
            if (definition is null) farm.Checklist.Add(new WebsiteFarmChecklistItem { Text = request.Text });
            else checklist.CustomDailyTasks.Add(definition);
            if (Alarm(request, definition) is { } alarm)
                configuration.FarmAlarms.Add(new FarmAlarm { FarmRokId = farm.RokId, FarmName = farm.Name, Alarm = alarm });
            RecurringChecklistService.EnsureFarmTasks(farm, checklist, nowUtc, configuration.GlobalDailyTasks);
            RecurringChecklistService.ExportFarmState(farm.Resources, checklist);
        }
        return changedFarms;
    }

    /// <summary>A to-do goes to this account, or to every account when AllAccounts is set.</summary>
    public static void AddFuture(AppConfiguration configuration, AccountSettings account, FutureTaskCreationRequest request)
    {
        foreach (var target in request.AllAccounts ? configuration.Accounts : new List<AccountSettings> { account })
            target.FutureTasks.Add(new NoteTask { Text = request.Text });
    }

    private static DailyTaskDefinition Definition(DailyTaskCreationRequest request) => new()
    {
        Text = request.Text,
        Schedule = TaskScheduleService.Clone(request.Schedule),
        Recurrence = request.Kind switch
        {
            DailyTaskKind.Weekly => ChecklistRecurrence.Weekly,
            DailyTaskKind.Individual => ChecklistRecurrence.Individual,
            _ => ChecklistRecurrence.Daily
        },
        KeepCompletedVisible = request.KeepCompletedVisible,
        NotifyWithAlarm = request.AddAlarm
    };

    private static AccountAlarm? Alarm(DailyTaskCreationRequest request, DailyTaskDefinition? definition) =>
        request.AddAlarm && request.Schedule.NextDueUtc is { } due
            ? new AccountAlarm
            {
                DueAtUtc = due,
                Reason = request.Text,
                RepeatSchedule = definition is null ? null : TaskScheduleService.Clone(request.Schedule),
                LinkedTaskKey = definition?.Key ?? ""
            }
            : null;
}
