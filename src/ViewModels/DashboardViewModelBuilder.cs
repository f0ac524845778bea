/*
 * Turns a notes snapshot into the read-only dashboard model: totals, account and farm cards, list
 * rows, attention and focus lists, resource distributions, per-kingdom resource history pages and
 * per-account march progression. Build is the single public entry point. It first drops farms
 * whose digit id matches a visible account and removes duplicate farms, then hands the same
 * account and farm lists to each private builder. The optional currentResources map is shared by
 * the resource paths: when it has an entry for an account key or a trimmed farm id, that snapshot
 * replaces the imported breakdown strings. The helpers at the end parse amount and duration
 * strings and format numbers, durations and timestamps for display.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public static partial class DashboardViewModelBuilder
{
    /// <summary>
    /// Produces one resource page per distinct kingdom among the given accounts and farms. Each
    /// page holds its own distribution and history, built only from members of that kingdom.
    /// </summary>
    private static IReadOnlyList<DashboardResourcePage> BuildResourcePages(IReadOnlyList<AccountSettings> accounts,
        IReadOnlyList<WebsiteFarm> farms, AppConfiguration configuration,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? currentResources = null)
    {
        // Kingdom values are trimmed and compared case-insensitively, so " 123" and "123" become
        // one page, and "kd1" and "KD1" become one page. Null or blank kingdoms collapse to "",
        // which sorts first and is titled "Kingdom not set".
        var kingdoms = accounts.Select(account => Kingdom(account.Kingdom))
            .Concat(farms.Select(farm => Kingdom(farm.Kingdom))).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The subtitle is passed as an empty string. Membership is re-tested with the same
        // trimmed, case-insensitive comparison used to build the kingdom list, so every account
        // and farm lands on exactly one page.
        return kingdoms.Select(kingdom => BuildResourcePage(
            kingdom.Length == 0 ? "Kingdom not set" : $"Kingdom {kingdom}", "",
            accounts.Where(account => string.Equals(Kingdom(account.Kingdom), kingdom,
                StringComparison.OrdinalIgnoreCase)).ToList(),
            farms.Where(farm => string.Equals(Kingdom(farm.Kingdom), kingdom,
                StringComparison.OrdinalIgnoreCase)).ToList(), configuration, currentResources)).ToList();
    }
    /// <summary>
    /// Pairs the per-resource distribution with the summed history for one group of accounts and
    /// farms; both use the same currentResources override.
    /// </summary>
    private static DashboardResourcePage BuildResourcePage(string header, string subtitle,
        IReadOnlyList<AccountSettings> accounts, IReadOnlyList<WebsiteFarm> farms, AppConfiguration configuration,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? currentResources) => new(
        header, subtitle, BuildResourceDistribution(accounts, farms, currentResources),
        BuildResourceHistory(accounts, farms, configuration, currentResources));
    /// <summary>
    /// Sums per-minute food, wood, stone and gold across every account and farm history, giving one
    /// point per chart moment.
    /// </summary>
    private static IReadOnlyList<DashboardResourceHistoryPoint> BuildResourceHistory(IReadOnlyList<AccountSettings> accounts,
        IReadOnlyList<WebsiteFarm> farms, AppConfiguration configuration,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? currentResources)
    {
        // Only histories that end up non-empty are kept, so members with no data at all add
        // nothing to the moment list or to the sums.
        var histories = new List<IReadOnlyList<FarmResourceSnapshot>>();
        // Merges the optional live snapshot into a stored history. Stored snapshots at or after
        // the live one's time are dropped and the live one is appended last. For example, stored
        // captures at 10:00 and 10:05 with a live capture at 10:03 give 10:00 then 10:03, and the
        // 10:05 entry is discarded.
        void Add(IReadOnlyList<FarmResourceSnapshot> history, string key)
        {
            if (currentResources != null && currentResources.TryGetValue(key, out var current))
                history = history.Where(s => s.CapturedAtUtc < current.CapturedAtUtc).Append(current).ToList();
            if (history.Count > 0) histories.Add(history);
        }
        // Account histories come from AccountResourceHistoryService and are matched to live
        // snapshots by the dashboard account key.
        foreach (var account in accounts) Add(AccountResourceHistoryService.Read(configuration, account),
            DashboardAccountFilter.Key(account));
        // Farm histories are stored under the digits of the farm id, but the live snapshot is
        // looked up by the trimmed raw id. A farm with no stored history still produces a
        // one-point history when a live snapshot exists.
        foreach (var farm in farms) Add(configuration.FarmResourceHistory
            .GetValueOrDefault(Digits(farm.RokId)) ?? new(), farm.RokId.Trim());
        // Snapshot times are grouped by minute, so several captures within one minute produce a
        // single chart point at the latest of them. At most the newest 180 minutes are kept,
        // which caps the number of points regardless of how much history exists.
        var moments = histories.SelectMany(history => history.Select(snapshot => snapshot.CapturedAtUtc))
            .GroupBy(value => new DateTimeOffset(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, TimeSpan.Zero))
            .Select(group => group.Max()).OrderBy(value => value).TakeLast(180).ToList();
        // With no snapshots anywhere, an empty array is returned rather than a list of zero
        // points.
        if (moments.Count == 0) return Array.Empty<DashboardResourceHistoryPoint>();
        var points = new List<DashboardResourceHistoryPoint>(moments.Count);
        foreach (var moment in moments)
        {
            decimal food = 0, wood = 0, stone = 0, gold = 0;
            // For each moment, every history contributes its value as of that moment, so the chart
            // is a step function per member. A member whose first capture is later than the moment
            // adds nothing at that point.
            foreach (var history in histories)
            {
                // LastOrDefault takes the last list entry at or before the moment. This equals the
                // newest such snapshot only when each history is ordered oldest first. For
                // example, captures at 10:00 (food 100) and 10:30 (food 150) give food 100 at a
                // 10:15 moment.
                var snapshot = history.LastOrDefault(value => value.CapturedAtUtc <= moment);
                if (snapshot == null) continue;
                food += snapshot.Food; wood += snapshot.Wood; stone += snapshot.Stone; gold += snapshot.Gold;
            }
            points.Add(new(moment, food, wood, stone, gold));
        }
        return points;
    }

    /// <summary>
    /// Only accounts whose mode is not Farm get a progression entry, and they keep their input
    /// order.
    /// </summary>
    private static IReadOnlyList<DashboardAccountProgression> BuildAccountProgressions(
        IReadOnlyList<AccountSettings> accounts, AppConfiguration configuration, DateTimeOffset nowUtc)
    {
        return accounts
            .Where(account => account.Mode != AccountMode.Farm)
            .Select(account => BuildAccountProgression(account, configuration, nowUtc))
            .ToList();
    }

    /// <summary>
    /// Aggregates the seven open-field march slots of one account into session percent, commander
    /// and equipment summaries and last-update stamps, and adds the recurring checklist percent.
    /// </summary>
    private static DashboardAccountProgression BuildAccountProgression(AccountSettings account,
        AppConfiguration configuration, DateTimeOffset nowUtc)
    {
        var checklist = ChecklistProgressService.ForAccount(account, configuration.GlobalDailyTasks);
        // March indexes 0 to 6 are always built, even when the account has fewer pairings or sets;
        // missing ones simply score zero.
        var marches = Enumerable.Range(0, 7)
            .Select(index => BuildMarchProgression(account, index, nowUtc))
            .ToList();
        // The session percent is the rounded mean of the seven per-march overall percents;
        // Math.Round uses round-half-to-even here.
        var sessionPercent = marches.Count == 0 ? 0
            : (int)Math.Round(marches.Average(march => march.SlotPercent));
        // Counts march slots among the first seven pairings that have both a primary and a
        // secondary commander; a pairing with only one commander does not count.
        var visibleCommanders = account.Commanders.Openfield.Take(7)
            .Count(pairing => !string.IsNullOrWhiteSpace(pairing.PrimaryCommander)
                && !string.IsNullOrWhiteSpace(pairing.SecondaryCommander));
        // Each march can hold 12 parts (8 legendary equipment plus 4 armaments), so seven marches
        // give the 84 total.
        var totalParts = marches.Sum(march => march.Parts);
        var completedSets = marches.Count(march => march.Parts == 12);
        // This sums the parts already present on marches below 12. With 5 complete marches and two
        // at 6 and 3 parts, the detail reads "5 sets · 9/24 remaining · 69/84".
        var remainingInCurrent = marches.Where(march => march.Parts < 12).Sum(march => march.Parts);
        var remainingRequired = (7 - completedSets) * 12;
        var detail = completedSets == 7
            ? "7 sets · 84/84"
            : $"{completedSets} sets · {remainingInCurrent}/{remainingRequired} remaining · {totalParts}/84";
        // march.Number is index + 1, so subtracting one maps each march back to its pairing. The
        // latest of the per-march stamps becomes the account-level commander stamp.
        var commanderProgress = marches.Select(march =>
            LastMarchUpdate(account.Commanders.Openfield.ElementAtOrDefault(march.Number - 1)));
        var equipmentProgress = Enumerable.Range(1, 7)
            .Select(index => LastEquipmentUpdate(FindFieldSet(account, index)));
        // Max over the nullable stamps yields null when no march has any stamp, which then formats
        // as "Never updated" with the oldest-age color.
        var lastCommander = commanderProgress.Where(value => value.HasValue).Max();
        var lastEquipment = equipmentProgress.Where(value => value.HasValue).Max();
        return new(account.Slot, account.AccountName, AccountIdentity(account), account.HeaderColor,
            sessionPercent, $"{sessionPercent}% Endgame-ready", checklist.Percent,
            $"{checklist.Completed}/{checklist.Total}",
            $"{visibleCommanders}/7 marches", FormatProgressUpdate(lastCommander),
            ProgressUpdateColor(lastCommander, nowUtc), detail, FormatProgressUpdate(lastEquipment),
            ProgressUpdateColor(lastEquipment, nowUtc), marches);
    }

    /// <summary>
    /// Scores one march: the commander half is 100 only when both commanders are set, and the
    /// equipment half is derived from the matching "setN" equipment set.
    /// </summary>
    private static DashboardMarchProgression BuildMarchProgression(AccountSettings account, int index,
        DateTimeOffset nowUtc)
    {
        var pairing = account.Commanders.Openfield.ElementAtOrDefault(index);
        var set = FindFieldSet(account, index + 1);
        // Missing sets count as zero legendary items and zero armaments. Legendary uses
        // IsLegendaryEquipment, which is stricter than the HasEquipment test used by the cards.
        var legendaryItems = set?.Entries.Count(IsLegendaryEquipment) ?? 0;
        var activeArmaments = set?.Armaments.Slots.Count(HasArmament) ?? 0;
        var equipmentParts = legendaryItems + activeArmaments;
        // For example, 7 legendary items and 2 armaments give 9 parts, and 9/12 × 100 = 75.
        var equipmentPercent = (int)Math.Round(equipmentParts / 12d * 100);
        // The two halves are averaged. With both commanders and 9 parts, (100 + 75) / 2 = 87.5,
        // which rounds to 88; without both commanders, 37.5 rounds to 38.
        var overallPercent = (int)Math.Round(
            ((pairing is not null && !string.IsNullOrWhiteSpace(pairing.PrimaryCommander)
                && !string.IsNullOrWhiteSpace(pairing.SecondaryCommander) ? 100 : 0) + equipmentPercent) / 2d);
        var commanderUpdate = LastMarchUpdate(pairing);
        var equipmentUpdate = LastEquipmentUpdate(set);
        // When no set exists for the slot, the label falls back to "Set N" using the one-based
        // march number.
        return new(account.Slot, index + 1, CommanderText(pairing), set?.Label ?? $"Set {index + 1}",
            legendaryItems, activeArmaments, equipmentParts, equipmentPercent, overallPercent,
            $"{legendaryItems}/8 legendary EQ · {activeArmaments}/4 AR · {equipmentParts}/12",
            FormatProgressUpdate(commanderUpdate), ProgressUpdateColor(commanderUpdate, nowUtc),
            FormatProgressUpdate(equipmentUpdate), ProgressUpdateColor(equipmentUpdate, nowUtc));
    }

    /// <summary>
    /// Field sets are found by key "set1" to "set7", compared case-insensitively; the first match
    /// wins and null means no such set.
    /// </summary>
    private static EquipmentSet? FindFieldSet(AccountSettings account, int number) => account.Equipment.Sets
        .FirstOrDefault(set => string.Equals(set.Key, $"set{number}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An entry counts as legendary when its IconicLevel text is non-blank. Otherwise it counts
    /// when any iconic attribute has a positive level or a non-blank label.
    /// </summary>
    private static bool IsLegendaryEquipment(EquipmentEntry entry) =>
        string.IsNullOrWhiteSpace(entry.IconicLevel)
            ? entry.IconicAttributes.Any(attribute => attribute.IconicLevel > 0 || !string.IsNullOrWhiteSpace(attribute.Label))
            : true;

    /// <summary>
    /// Joins the trimmed, non-blank commander names with " + ". A null pairing or two blank names
    /// both read "Not configured".
    /// </summary>
    private static string CommanderText(CommanderPairing? pairing)
    {
        if (pairing == null) return "Not configured";
        var parts = new[] { pairing.PrimaryCommander, pairing.SecondaryCommander }
            .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        return parts.Count == 0 ? "Not configured" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Returns the newest of the pairing's own stamp, its primary talent import and all primary and
    /// secondary skill imports, or null when none is set.
    /// </summary>
    private static DateTimeOffset? LastMarchUpdate(CommanderPairing? pairing)
    {
        if (pairing == null) return null;
        return new DateTimeOffset?[] { pairing.LastUpdatedUtc, pairing.PrimaryTalentOverview.LastImportUtc }
            .Concat(pairing.PrimarySkillDetails.Select(skill => skill.LastImportUtc))
            .Concat(pairing.SecondarySkillDetails.Select(skill => skill.LastImportUtc))
            .Where(value => value.HasValue).Max();
    }

    /// <summary>
    /// Returns the newest of the set import, armament import and each entry and slot import stamp,
    /// or null when the set is missing or none is set.
    /// </summary>
    private static DateTimeOffset? LastEquipmentUpdate(EquipmentSet? set)
    {
        if (set == null) return null;
        return new DateTimeOffset?[] { set.LastEquipmentImportUtc, set.Armaments.LastImportUtc }
            .Concat(set.Entries.Select(entry => entry.LastImportUtc))
            .Concat(set.Armaments.Slots.Select(slot => slot.LastImportUtc))
            .Where(value => value.HasValue).Max();
    }

    /// <summary>
    /// Shows only the date, converted to the machine's local time zone and formatted
    /// day.month.year.
    /// </summary>
    private static string FormatProgressUpdate(DateTimeOffset? value) => value.HasValue
        ? $"Updated {value.Value.ToLocalTime():dd.MM.yyyy}" : "Never updated";

    /// <summary>
    /// Picks one of three colors by age: missing or older than three calendar months, older than 28
    /// days, or newer. For example, a stamp 40 days old gets the middle color, and one 100 days old
    /// gets the first.
    /// </summary>
    private static string ProgressUpdateColor(DateTimeOffset? value, DateTimeOffset nowUtc)
    {
        if (!value.HasValue || value.Value < nowUtc.AddMonths(-3)) return "#FFFF6B6B";
        if (value.Value < nowUtc.AddDays(-28)) return "#FFFFA45B";
        return "#FFD0D0D0";
    }

    /// <summary>
    /// Entry point. nowUtc drives every alarm, staleness and age test, while the "Live" header text
    /// reads the system clock directly.
    /// </summary>
    public static DashboardViewModel Build(NotesDataSnapshot snapshot, DateTimeOffset nowUtc,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? currentResources = null)
    {
        // Slots of the snapshot's visible accounts decide whether rows and task entries show the
        // account mode or "Hidden".
        var visibleSlots = snapshot.VisibleAccounts.Select(account => account.Slot).ToHashSet();
        var visibleAccounts = snapshot.VisibleAccounts;
        // Account ids are reduced to digits, and empty results are excluded so accounts without an
        // id cannot hide farms.
        var accountIds = visibleAccounts.Select(account => Digits(account.RokId))
            .Where(value => value.Length > 0).ToHashSet(StringComparer.Ordinal);
        // Farms duplicating a visible account's digit id are dropped. Among farms sharing a digit
        // id the last one wins, and farms whose id has no digits all share the empty key, so only
        // the last of those remains.
        var farms = snapshot.Farms.Where(farm => !accountIds.Contains(Digits(farm.RokId)))
            .GroupBy(farm => Digits(farm.RokId), StringComparer.Ordinal).Select(group => group.Last()).ToList();

        // Every name yielded by RewardDashboardSummary.Resources must match one of these four
        // keys, ignoring case, or the dictionary indexer throws KeyNotFoundException.
        var resourceTotals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["Food"] = 0m, ["Wood"] = 0m, ["Stone"] = 0m, ["Gold"] = 0m
        };
        foreach (var account in visibleAccounts)
            foreach (var resource in RewardDashboardSummary.Resources)
                resourceTotals[resource] += AccountResourceAmount(account, resource, currentResources);
        foreach (var farm in farms)
            foreach (var resource in RewardDashboardSummary.Resources)
                resourceTotals[resource] += FarmResourceAmount(farm, resource, currentResources);

        var accountRows = visibleAccounts.Select(account => BuildAccountRow(account,
            visibleSlots.Contains(account.Slot))).Concat(farms.Select(BuildFarmRow)).ToList();
        // Open tasks combine unfinished regular and future tasks of each account with unfinished
        // farm checklist items.
        var openTasks = visibleAccounts.Sum(account => account.Tasks.Count(task => !task.IsCompleted)
            + account.FutureTasks.Count(task => !task.IsCompleted))
            + farms.Sum(farm => farm.Checklist.Count(task => !task.IsCompleted));
        // Only alarms strictly after nowUtc count; an alarm due exactly now is already excluded.
        var alarms = visibleAccounts.Sum(account => account.Alarms.Count(alarm => alarm.DueAtUtc > nowUtc))
            + snapshot.Configuration.FarmAlarms.Count(alarm => alarm.Alarm.DueAtUtc > nowUtc);
        var totalSpeedups = visibleAccounts.Sum(account => SpeedupSeconds(account.Resources.Speedups));
        var coveredAccounts = visibleAccounts.Count(account =>
            HasResourceData(account) && account.Troops.TotalUnits > 0);
        // Account alarms carry the key "account:slot" and farm alarms "farm:digits". When nothing
        // is upcoming, FirstOrDefault returns a default tuple whose alarm is null, which the
        // header texts below test for.
        var nextAccount = visibleAccounts.SelectMany(account => account.Alarms.Select(alarm => (alarm, $"account:{account.Slot}")))
            .Concat(snapshot.Configuration.FarmAlarms.Select(item => (alarm: item.Alarm, $"farm:{Digits(item.FarmRokId)}")))
            .Where(item => item.alarm.DueAtUtc > nowUtc).OrderBy(item => item.alarm.DueAtUtc).FirstOrDefault();
        // Hidden entries are matched against the dashboard account key for accounts and the
        // trimmed farm id for farms.
        var hiddenAccounts = snapshot.Configuration.General.DashboardHiddenAccounts;

        // Cards list visible, non-hidden accounts first and then non-hidden farms, each in input
        // order.
        var accountCards = visibleAccounts.Where(account => !hiddenAccounts.Contains(DashboardAccountFilter.Key(account)))
            .Select(account => BuildAccountCard(account, snapshot.Configuration, nowUtc))
            .Concat(farms.Where(farm => !hiddenAccounts.Contains(farm.RokId.Trim()))
                .Select(farm => BuildFarmAccountCard(farm, snapshot.Configuration)))
            .ToList();
        // Task progress ignores the hidden list, so every visible account and every deduplicated
        // farm gets an entry.
        var taskProgress = visibleAccounts
            .Select(account => BuildTaskProgress(account, snapshot.Configuration, visibleSlots.Contains(account.Slot)))
            .Concat(farms.Select(farm => BuildFarmTaskProgress(farm, snapshot.Configuration)))
            .ToList();
        // The top-level distribution uses all visible accounts and farms, while the kingdom pages
        // below use the filter's accounts and only non-hidden farms, so their totals can differ.
        var resourceDistribution = BuildResourceDistribution(visibleAccounts, farms, currentResources);
        var dashboardFilter = DashboardAccountFilter.Filter(snapshot);
        var resourcePages = BuildResourcePages(dashboardFilter.VisibleAccounts,
            farms.Where(f => !snapshot.Configuration.General.DashboardHiddenAccounts.Contains(f.RokId.Trim())).ToList(), snapshot.Configuration, currentResources);
        // OrderByDescending is stable, so items with the same priority keep the
        // account-then-concern order in which BuildFocusItems yields them.
        var focusItems = BuildFocusItems(visibleAccounts, farms, nowUtc)
            .OrderByDescending(item => FocusPriority(item.Priority))
            .ToList();
        // Farm-mode accounts are counted together with the separate farm list in the Farms figure.
        return new DashboardViewModel
        {
            UpdatedText = $"Live · {DateTimeOffset.UtcNow:HH:mm:ss}",
            AccountCountText = $"{visibleAccounts.Count(account => account.Mode == AccountMode.Normal)} Main · " +
                               $"{visibleAccounts.Count(account => account.Mode == AccountMode.Alt)} Alt · {visibleAccounts.Count(account => account.Mode == AccountMode.Filler)} Filler · " +
                $"{farms.Count + visibleAccounts.Count(account => account.Mode == AccountMode.Farm)} Farms",
            OpenTasksText = openTasks.ToString("N0", CultureInfo.CurrentCulture),
            AlarmCountText = alarms.ToString("N0", CultureInfo.CurrentCulture),
            TroopPowerText = FormatCompact(visibleAccounts.Sum(account => account.Troops.TroopPower)),
            InfantryText = FormatCompact(SumTroopType(visibleAccounts, 0)),
            CavalryText = FormatCompact(SumTroopType(visibleAccounts, 1)),
            ArcherText = FormatCompact(SumTroopType(visibleAccounts, 2)),
            SpeedupsText = totalSpeedups > 0 ? FormatDuration(totalSpeedups) : "–",
            DataCoverageText = $"{coveredAccounts} / {visibleAccounts.Count}",
            FarmStatusText = FarmStatus(snapshot),
            NextAlarmText = nextAccount.alarm == null ? "No alarms scheduled" : nextAccount.alarm.DueAtUtc.ToUniversalTime().ToString("dd.MM. · HH:mm"),
            NextAlarmAccountKey = nextAccount.alarm == null ? "" : nextAccount.Item2,
            OverviewMessage = BuildOverviewMessage(openTasks, coveredAccounts, visibleAccounts.Count),
            Resources = new List<DashboardResourceCard>
            {
                new("Food", FormatAmount(resourceTotals["Food"]), "All Notes accounts and Farms", "#FFF2D04F"),
                new("Wood", FormatAmount(resourceTotals["Wood"]), "All Notes accounts and Farms", "#FFB78355"),
                new("Stone", FormatAmount(resourceTotals["Stone"]), "All Notes accounts and Farms", "#FF9AA8B7"),
                new("Gold", FormatAmount(resourceTotals["Gold"]), "All Notes accounts and Farms", "#FFE4B84A")
            },
            KingdomResources = BuildKingdomResources(visibleAccounts, farms),
            Accounts = accountRows,
            AttentionItems = BuildAttention(snapshot, farms, nowUtc).Take(40).ToList(),
            AccountCards = accountCards,
            FocusItems = focusItems,
            TaskProgress = taskProgress,
            ResourceDistribution = resourceDistribution,
            ResourcePages = resourcePages,
            ShowResourceKingdomTabs = resourcePages.Count > 1,
            AccountProgressions = BuildAccountProgressions(visibleAccounts, snapshot.Configuration, nowUtc),
            FarmSummary = BuildFarmSummary(farms)
        };
    }

    /// <summary>
    /// Builds the detailed card for one account from its active equipment set, checklist progress,
    /// open tasks, resources, speedups and newest import stamp.
    /// </summary>
    private static DashboardAccountCard BuildAccountCard(AccountSettings account, AppConfiguration configuration,
        DateTimeOffset nowUtc)
    {
        var set = ActiveEquipment(account);
        // Cards use HasEquipment, so any named, coded or imported entry counts toward the "/8 EQ"
        // figure.
        var legendaryItems = set?.Entries.Count(HasEquipment) ?? 0;
        var activeArmaments = set?.Armaments.Slots.Count(HasArmament) ?? 0;
        var fieldPairings = account.Commanders.Openfield.Count(HasPairing);
        var checklist = ChecklistProgressService.ForAccount(account, configuration.GlobalDailyTasks);
        var showCompleted = account.RecurringChecklist.ShowCompletedTasks;
        // The open count always includes every unfinished task, while the task list itself also
        // includes completed ones when the account's ShowCompletedTasks flag is set.
        var openTasks = account.Tasks.Count(task => !task.IsCompleted)
                        + account.FutureTasks.Count(task => !task.IsCompleted);
        var ownerKey = $"account:{account.Slot}";
        // Task ids use the "N" Guid format (32 hex digits, no hyphens). Future tasks carry the
        // true flag, and reward tasks are moved to the front while keeping their relative order.
        var tasks = account.Tasks.Where(task => !task.IsCompleted || showCompleted)
            .Select(task => new DashboardOpenTask(ownerKey, task.Id.ToString("N"), task.Text, task.IsCompleted, false, task.IsRewardTask))
            .Concat(account.FutureTasks.Where(task => !task.IsCompleted || showCompleted)
                .Select(task => new DashboardOpenTask(ownerKey, task.Id.ToString("N"), task.Text, task.IsCompleted, true, task.IsRewardTask)))
            .OrderByDescending(task => task.IsRewardTask).ToList();
        var speedupSeconds = SpeedupSeconds(account.Resources.Speedups);
        var totalFood = account.Resources.Breakdown.Food.Total;
        var totalWood = account.Resources.Breakdown.Wood.Total;
        var totalStone = account.Resources.Breakdown.Stone.Total;
        var totalGold = account.Resources.Breakdown.Gold.Total;
        // The card total uses only the imported breakdown strings; currentResources is not
        // consulted here.
        var resourceTotal = Amount(totalFood) + Amount(totalWood) + Amount(totalStone) + Amount(totalGold);
        var lastUpdate = LatestAccountUpdate(account);
        return new DashboardAccountCard($"account:{account.Slot}", account.Slot, false, account.AccountName,
            AccountIdentity(account), account.Mode switch
            {
                AccountMode.Alt => "Alt",
                AccountMode.Farm => "Farm",AccountMode.Filler => "Filler",
                _ => "Main"
            }, account.HeaderColor, checklist.Percent, $"{openTasks} open",
            $"{checklist.Completed}/{checklist.Total} completed",
            account.Troops.TroopPower > 0 ? FormatCompact(account.Troops.TroopPower) : "Not imported",
            FormatAmount(resourceTotal), speedupSeconds > 0 ? FormatDuration(speedupSeconds) : "–",
            $"{fieldPairings}/{account.Commanders.Openfield.Count} field",
            $"{legendaryItems}/8 EQ · {activeArmaments}/4 AR",
            lastUpdate.HasValue ? "Latest data " + Freshness(lastUpdate.Value, nowUtc) : "No imports yet", true,
            "", ResourceIcons(Amount(totalFood), Amount(totalWood), Amount(totalStone), Amount(totalGold)),
            SpeedupIcons(account.Resources.Speedups),
            tasks.Count == 0 ? "No open tasks" : "", tasks);
    }
    /// <summary>
    /// Builds a farm card. The card key uses the raw id, while task owner keys use only its digits.
    /// </summary>
    private static DashboardAccountCard BuildFarmAccountCard(WebsiteFarm farm, AppConfiguration configuration)
    {
        // Farm checklist state is looked up by the raw, untrimmed id.
        var state = FarmState(configuration, farm.RokId);
        var checklist = ChecklistProgressService.ForFarm(farm, state, configuration.GlobalDailyTasks);
        var openTasks = farm.Checklist.Count(task => !task.IsCompleted);
        var ownerKey = "farm:" + Digits(farm.RokId);
        var tasks = farm.Checklist.Where(task => !task.IsCompleted || state.ShowCompletedTasks)
            .Select(task => new DashboardOpenTask(ownerKey, task.Id, task.Text, task.IsCompleted, false, task.IsRewardTask))
            .OrderByDescending(task => task.IsRewardTask).ToList();
        // Each resource goes through FarmAmount, which prefers the "_total" field when it is
        // positive.
        var resourceTotal = FarmAmount(farm, "food") + FarmAmount(farm, "wood") +
                            FarmAmount(farm, "stone") + FarmAmount(farm, "gold");
        // A blank kingdom leaves just the raw id as identity.
        var identity = string.IsNullOrWhiteSpace(farm.Kingdom) ? farm.RokId : $"Kd {farm.Kingdom} · {farm.RokId}";
        return new DashboardAccountCard("farm:" + farm.RokId, null, true, farm.Name, identity,
            farm.Origin == FarmOrigin.Local ? "Local Farm" : "Website Farm", farm.AccentColor,
            checklist.Percent, $"{openTasks} open", $"{checklist.Completed}/{checklist.Total} completed",
            "–", FormatAmount(resourceTotal), "–", "Farm account", "Resources & checklist",
            string.IsNullOrWhiteSpace(farm.UpdatedAt) ? "Synchronized farm" : "Website update " + FormatWebsiteUpdate(farm.UpdatedAt), false,
            FarmHistory(configuration, farm.RokId),
            ResourceIcons(FarmAmount(farm, "food"), FarmAmount(farm, "wood"),
                FarmAmount(farm, "stone"), FarmAmount(farm, "gold")), Array.Empty<DashboardIconValue>(), tasks.Count == 0 ? "No open tasks" : "", tasks);
    }
    /// <summary>
    /// Entries for hidden slots show "Hidden" in place of the mode; the checklist numbers come from
    /// the combined recurring checklist.
    /// </summary>
    private static DashboardTaskProgress BuildTaskProgress(AccountSettings account, AppConfiguration configuration,
        bool isVisible)
    {
        var unified = ChecklistProgressService.ForAccount(account, configuration.GlobalDailyTasks);
        var openTasks = account.Tasks.Count(task => !task.IsCompleted) +
                        account.FutureTasks.Count(task => !task.IsCompleted);
        return new DashboardTaskProgress(account.AccountName, isVisible ? account.Mode.ToString() : "Hidden", account.HeaderColor,
            unified.Completed, unified.Total, unified.Percent, $"{openTasks} open", account.Slot, false);
    }

    private static DashboardTaskProgress BuildFarmTaskProgress(WebsiteFarm farm, AppConfiguration configuration)
    {
        var checklist = ChecklistProgressService.ForFarm(farm, FarmState(configuration, farm.RokId), configuration.GlobalDailyTasks);
        var openTasks = farm.Checklist.Count(task => !task.IsCompleted);
        return new(farm.Name, farm.Origin == FarmOrigin.Local ? "Local Farm" : "Website Farm", farm.AccentColor,
            checklist.Completed, checklist.Total, checklist.Percent, $"{openTasks} open", null, true);
    }

    /// <summary>
    /// A farm without stored state gets a fresh default state, which is not saved back into the
    /// configuration.
    /// </summary>
    private static RecurringChecklistState FarmState(AppConfiguration configuration, string rokId) =>
        configuration.FarmRecurringChecklists.TryGetValue(rokId, out var state) ? state
            : new RecurringChecklistState();

    /// <summary>
    /// The single flag wins over any recurrence, and any recurrence besides weekly or individual
    /// reads "Daily".
    /// </summary>
    private static string TaskType(ChecklistRecurrence recurrence, bool single) =>
        single ? "Single" : recurrence switch
        {
            ChecklistRecurrence.Weekly => "Weekly",
            ChecklistRecurrence.Individual => "Individual",
            _ => "Daily"
        };

    /// <summary>
    /// Builds one distribution per resource, each listing the accounts and farms that hold a
    /// positive amount and their percentage shares.
    /// </summary>
    private static IReadOnlyList<DashboardResourceDistribution> BuildResourceDistribution(
        IReadOnlyList<AccountSettings> accounts, IReadOnlyList<WebsiteFarm> farms,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? currentResources = null)
    {
        // Each tuple holds the name, color, icon pack URI and account and farm accessors. The
        // accessors are not used below, because amounts are read through the override-aware
        // helpers by name.
        var definitions = new[]
        {
            ("Food", "#FFF2D04F", "pack://application:,,,/Resources/Dashboard/food.png",
                (Func<AccountSettings, decimal>)(a => Amount(a.Resources.Breakdown.Food.Total)),
                (Func<WebsiteFarm, decimal>)(f => FarmAmount(f, "food"))),
            ("Wood", "#FFB78355", "pack://application:,,,/Resources/Dashboard/wood.png",
                (Func<AccountSettings, decimal>)(a => Amount(a.Resources.Breakdown.Wood.Total)),
                (Func<WebsiteFarm, decimal>)(f => FarmAmount(f, "wood"))),
            ("Stone", "#FF9AA8B7", "pack://application:,,,/Resources/Dashboard/stone.png",
                (Func<AccountSettings, decimal>)(a => Amount(a.Resources.Breakdown.Stone.Total)),
                (Func<WebsiteFarm, decimal>)(f => FarmAmount(f, "stone"))),
            ("Gold", "#FFD69B28", "pack://application:,,,/Resources/Dashboard/gold.png",
                (Func<AccountSettings, decimal>)(a => Amount(a.Resources.Breakdown.Gold.Total)),
                (Func<WebsiteFarm, decimal>)(f => FarmAmount(f, "gold")))
        };
        return definitions.Select(definition =>
        {
            // The copy gives the inner lambdas a local variable to capture.
            var returnDefinition = definition;
            // Accounts and farms are merged, zero and negative amounts are dropped, and the rest
            // is sorted largest first.
            var details = accounts.Select(account => (account.AccountName,
                    AccountResourceAmount(account, returnDefinition.Item1, currentResources),
                    account.HeaderColor))
                .Concat(farms.Select(farm => (farm.Name,
                    FarmResourceAmount(farm, returnDefinition.Item1, currentResources), farm.AccentColor)))
                .Where(item => item.Item2 > 0).OrderByDescending(item => item.Item2).ToList();
            var total = details.Sum(item => item.Item2);
            // Shares are percentages of the resource total; for example, amounts 300 and 100 give
            // 75 and 25. The zero guard only matters when no member holds a positive amount.
            var shares = details.Select(item => new DashboardResourceShare(item.Item1,
                FormatAmount(item.Item2), total > 0 ? (double)(item.Item2 / total * 100m) : 0, item.Item3)).ToList();
            return new DashboardResourceDistribution(returnDefinition.Item1, FormatAmount(total),
                returnDefinition.Item2, returnDefinition.Item3, shares);
        }).ToList();
    }

    /// <summary>
    /// Summarises farms only: combined amounts, open checklist items and one row per farm, ordered
    /// by that farm's four-resource total, largest first.
    /// </summary>
    private static DashboardFarmSummary BuildFarmSummary(IReadOnlyList<WebsiteFarm> farms)
    {
        var food = farms.Sum(farm => FarmAmount(farm, "food"));
        var wood = farms.Sum(farm => FarmAmount(farm, "wood"));
        var stone = farms.Sum(farm => FarmAmount(farm, "stone"));
        var gold = farms.Sum(farm => FarmAmount(farm, "gold"));
        var total = food + wood + stone + gold;
        var openTasks = farms.Sum(farm => farm.Checklist.Count(task => !task.IsCompleted));
        var rows = farms.OrderByDescending(farm => FarmAmount(farm, "food") + FarmAmount(farm, "wood")
                + FarmAmount(farm, "stone") + FarmAmount(farm, "gold"))
            .Select(farm =>
            {
                var amount = FarmAmount(farm, "food") + FarmAmount(farm, "wood") + FarmAmount(farm, "stone") + FarmAmount(farm, "gold");
                return new DashboardFarmMiniRow(farm.Name, FormatAmount(amount),
                    $"{farm.Checklist.Count(task => !task.IsCompleted)} open", farm.AccentColor);
            })
            .ToList();
        // An empty farm list keeps the zero totals but switches the subtitle to a refresh hint.
        return new DashboardFarmSummary($"{farms.Count} synchronized Farms",
            farms.Count == 0 ? "Refresh to load linked farms" : "Combined support network",
            FormatAmount(total), $"{openTasks} open", rows);
    }

    /// <summary>
    /// Messages are checked in order: no accounts, then missing data, then open tasks. For example,
    /// 3 accounts with 2 covered reports "1 account(s) still need resource or troop data" even when
    /// tasks are open.
    /// </summary>
    private static string BuildOverviewMessage(int openTasks, int covered, int total)
    {
        if (total == 0) return "Add or synchronize an account to begin.";
        if (covered < total) return $"{total - covered} account(s) still need resource or troop data.";
        if (openTasks > 0) return $"Your active accounts have {openTasks} unfinished items across their checklists.";
        return "All active accounts are currently documented and their checklists are clear.";
    }

    /// <summary>
    /// One focus item per account and concern: missing statistics need data, stale statistics or an
    /// incomplete equipment set can be improved, and open checklist items are for today.
    /// </summary>
    private static IEnumerable<DashboardFocusItem> BuildFocusItems(IReadOnlyList<AccountSettings> accounts,
        IReadOnlyList<WebsiteFarm> farms, DateTimeOffset nowUtc)
    {
        // Missing data takes precedence over stale data, so an account yields at most one of those
        // two items.
        foreach (var account in accounts)
        {
            var key = $"account:{account.Slot}";
            if (!HasResourceData(account) || account.Troops.TotalUnits <= 0)
                yield return new DashboardFocusItem(key + ":data", account.AccountName,
                    "Import resource and troop statistics.", "Needs data", account.HeaderColor, account.Slot, false, 4);
            else if (IsOlderThan(account.Resources.LastResourceImportUtc, nowUtc, TimeSpan.FromDays(7))
                     || IsOlderThan(account.Troops.LastImportUtc, nowUtc, TimeSpan.FromDays(14)))
                yield return new DashboardFocusItem(key + ":stale", account.AccountName,
                    "Refresh the older statistics.", "Improve", account.HeaderColor, account.Slot, false, 4);
            if (ActiveEquipment(account) is { } set && set.Entries.Count(HasEquipment) < 8)
                yield return new DashboardFocusItem(key + ":equipment", account.AccountName,
                    $"Selected equipment set has {set.Entries.Count(HasEquipment)}/8 slots.", "Improve", account.HeaderColor, account.Slot, false, 3);
            // Only regular tasks count here; future tasks do not create a focus item.
            var open = account.Tasks.Count(task => !task.IsCompleted);
            if (open > 0)
                yield return new DashboardFocusItem(key + ":tasks", account.AccountName,
                    $"{open} checklist items are still open.", "Today", account.HeaderColor, account.Slot, false, 5);
        }
        // Farms only produce a task item, with no slot, the farm flag set and a null trailing
        // argument.
        foreach (var farm in farms.Where(farm => farm.Checklist.Any(task => !task.IsCompleted)))
            yield return new DashboardFocusItem($"farm:{farm.RokId.Trim()}:tasks", farm.Name,
                $"{farm.Checklist.Count(task => !task.IsCompleted)} farm checklist items are still open.", "Today", farm.AccentColor, null, true, null);
    }

    /// <summary>
    /// Maps the item label to a sort weight; unknown labels sort last.
    /// </summary>
    private static int FocusPriority(string priority) => priority switch
    {
        "Needs data" => 3,
        "Improve" => 2,
        "Today" => 1,
        _ => 0
    };

    /// <summary>
    /// Falls back to "Slot N" without a RokId and prefixes "Kd kingdom · " only when the kingdom is
    /// non-blank.
    /// </summary>
    internal static string AccountIdentity(AccountSettings account)
    {
        var id = string.IsNullOrWhiteSpace(account.RokId) ? $"Slot {account.Slot}" : account.RokId;
        return !string.IsNullOrWhiteSpace(account.Kingdom) ? $"Kd {account.Kingdom} · {id}" : id;
    }

    /// <summary>
    /// Totals the four imported resources per kingdom, counting each account or farm identity once.
    /// Accounts use their digit id or "slot:N", and farms use their digit id. Items with a blank
    /// kingdom are dropped. Within one kingdom and identity the last item wins, so an account and a
    /// farm sharing an id count once with the farm's amount. Groups merge kingdoms
    /// case-insensitively and take their label from the first item seen.
    /// </summary>
    private static IReadOnlyList<DashboardKingdomResource> BuildKingdomResources(
        IReadOnlyList<AccountSettings> accounts, IReadOnlyList<WebsiteFarm> farms) => accounts
        .Select(account => (Kingdom: account.Kingdom,
            Identity: Digits(account.RokId) is { Length: > 0 } digits ? digits : $"slot:{account.Slot}",
            Amount: Amount(account.Resources.Breakdown.Food.Total)
                    + Amount(account.Resources.Breakdown.Wood.Total)
                    + Amount(account.Resources.Breakdown.Stone.Total)
                    + Amount(account.Resources.Breakdown.Gold.Total)))
        .Concat(farms.Select(farm => (Kingdom: farm.Kingdom, Identity: Digits(farm.RokId),
            Amount: FarmAmount(farm, "food") + FarmAmount(farm, "wood")
                    + FarmAmount(farm, "stone") + FarmAmount(farm, "gold"))))
        .Where(item => !string.IsNullOrWhiteSpace(item.Kingdom))
        .GroupBy(item => $"{item.Kingdom}\n{item.Identity}", StringComparer.Ordinal)
        .Select(group => group.Last())
        .GroupBy(item => item.Kingdom, StringComparer.OrdinalIgnoreCase)
        .OrderBy(group => group.Key).Select(group =>
            new DashboardKingdomResource($"Kd {group.Key}", FormatAmount(group.Sum(item => item.Amount))))
        .ToList();

    /// <summary>
    /// Always returns four icons in food, wood, stone, gold order; zero amounts show a dash.
    /// </summary>
    private static IReadOnlyList<DashboardIconValue> ResourceIcons(decimal food, decimal wood, decimal stone, decimal gold) =>
    [
        new("pack://application:,,,/Resources/Dashboard/food.png", FormatAmount(food), "Food"),
        new("pack://application:,,,/Resources/Dashboard/wood.png", FormatAmount(wood), "Wood"),
        new("pack://application:,,,/Resources/Dashboard/stone.png", FormatAmount(stone), "Stone"),
        new("pack://application:,,,/Resources/Dashboard/gold.png", FormatAmount(gold), "Gold")
    ];

    /// <summary>
    /// Always returns five icons in the same category order as SpeedupSeconds; each shows a dash
    /// when its string parses to no time.
    /// </summary>
    private static IReadOnlyList<DashboardIconValue> SpeedupIcons(SpeedupBreakdown speedups) =>
    [
        new("pack://application:,,,/Resources/Dashboard/speedup-building.png", FormatDurationOrDash(speedups.Building), "Building speedups"),
        new("pack://application:,,,/Resources/Dashboard/speedup-research.png", FormatDurationOrDash(speedups.Research), "Research speedups"),
        new("pack://application:,,,/Resources/Dashboard/speedup-training.png", FormatDurationOrDash(speedups.Training), "Training speedups"),
        new("pack://application:,,,/Resources/Dashboard/speedup-healing.png", FormatDurationOrDash(speedups.Healing), "Healing speedups"),
        new("pack://application:,,,/Resources/Dashboard/speedup-universal.png", FormatDurationOrDash(speedups.Universal), "Universal speedups")
    ];

    private static string FormatDurationOrDash(string value)
    {
        var seconds = DurationSeconds(value);
        return seconds <= 0 ? "–" : FormatDuration(seconds);
    }

    /// <summary>
    /// Describes the change between the last two stored snapshots. For example, totals of 1,000,000
    /// and 1,500,000 two days apart read "+500 K in 2 days · Ø +500 K" … actually "· Ø +250 K /
    /// day". Fewer than two snapshots, or a zero or negative interval, give the placeholder text.
    /// </summary>
    private static string FarmHistory(AppConfiguration configuration, string rokId)
    {
        if (!configuration.FarmResourceHistory.TryGetValue(Digits(rokId), out var history) || history.Count < 2)
            return "History starts with the next resource update.";
        var previous = history[^2];
        var current = history[^1];
        var interval = current.CapturedAtUtc - previous.CapturedAtUtc;
        if (interval <= TimeSpan.Zero)
            return "History starts with the next resource update.";
        var delta = current.Total - previous.Total;
        var sign = delta >= 0 ? "+" : "−";
        // The divisor is at least 0.01 days, which bounds the per-day rate for captures taken very
        // close together.
        var perDay = Math.Abs(delta) / Math.Max(0.01m, (decimal)interval.TotalDays);
        return $"{sign}{FormatAmount(Math.Abs(delta))} in {interval.TotalDays:0.#} days · Ø {sign}{FormatAmount(perDay)} / day";
    }

    /// <summary>
    /// Each units row is indexed by troop type; null rows and rows too short for the column are
    /// skipped.
    /// </summary>
    private static long SumTroopType(IEnumerable<AccountSettings> accounts, int type) => accounts.Sum(account =>
        account.Troops.Units.Where(row => row != null && row.Length > type).Sum(row => row[type]));

    /// <summary>
    /// Ages under an hour, including negative ages from future stamps, read "just now". For
    /// example, 90 minutes gives "1h ago" and 30 hours gives "1d ago".
    /// </summary>
    private static string Freshness(DateTimeOffset value, DateTimeOffset nowUtc)
    {
        var age = nowUtc - value;
        if (age < TimeSpan.FromHours(1)) return "just now";
        if (age < TimeSpan.FromDays(1)) return $"{Math.Max(1, (int)age.TotalHours)}h ago";
        return $"{Math.Max(1, (int)age.TotalDays)}d ago";
    }

    /// <summary>
    /// Builds one list row. Speedup icons appear only for Normal and Filler accounts, and the last
    /// argument is a lowercase text of name, id and mode.
    /// </summary>
    private static DashboardAccountRow BuildAccountRow(AccountSettings account, bool isVisible)
    {
        var set = ActiveEquipment(account);
        var legendaryItems = set?.Entries.Count(HasEquipment) ?? 0;
        var activeArmaments = set?.Armaments.Slots.Count(HasArmament) ?? 0;
        var fieldPairings = account.Commanders.Openfield.Count(HasPairing);
        var rallyPairings = account.Commanders.Rally.Count(HasPairing);
        // Completion counts regular and future tasks together.
        var allTasks = account.Tasks.Concat(account.FutureTasks).ToList();
        var completedTasks = allTasks.Count(task => task.IsCompleted);
        var lastUpdate = LatestAccountUpdate(account);
        var troops = account.Troops.TotalUnits > 0
            ? $"{FormatCompact(account.Troops.TotalUnits)} units\n{FormatCompact(account.Troops.TroopPower)} power"
            : "Not imported";
        var id = string.IsNullOrWhiteSpace(account.RokId) ? $"Slot {account.Slot}" : account.RokId;
        var mode = isVisible ? account.Mode switch
        { AccountMode.Alt => "Alt", AccountMode.Farm => "Farm", AccountMode.Filler => "Filler", _ => "Main" } : "Hidden";
        return new DashboardAccountRow($"account:{account.Slot}", account.Slot, false, account.AccountName, id, mode, "", ResourceIcons(Amount(account.Resources.Breakdown.Food.Total), Amount(account.Resources.Breakdown.Wood.Total), Amount(account.Resources.Breakdown.Stone.Total), Amount(account.Resources.Breakdown.Gold.Total)), account.Mode is AccountMode.Normal or AccountMode.Filler ? SpeedupIcons(account.Resources.Speedups) : Array.Empty<DashboardIconValue>(), account.Mode is AccountMode.Normal or AccountMode.Filler ? "" : "–", troops,
            $"{completedTasks}/{allTasks.Count}",
            $"OF {fieldPairings}/{account.Commanders.Openfield.Count} · R {rallyPairings}/{account.Commanders.Rally.Count}",
            $"EQ {legendaryItems}/8 · AR {activeArmaments}/4",
            FormatUpdate(lastUpdate), account.HeaderColor,
            $"{account.AccountName} {id} {mode}".ToLowerInvariant());
    }

    /// <summary>
    /// Farm rows show a dash for speedups, troops and commanders, and report checklist completion
    /// plus the parsed website update time.
    /// </summary>
    private static DashboardAccountRow BuildFarmRow(WebsiteFarm farm)
    {
        var completed = farm.Checklist.Count(task => task.IsCompleted);
        return new DashboardAccountRow("farm:" + farm.RokId, null, true, farm.Name, farm.RokId, "Synced Farm", "", ResourceIcons(FarmAmount(farm, "food"), FarmAmount(farm, "wood"), FarmAmount(farm, "stone"), FarmAmount(farm, "gold")), Array.Empty<DashboardIconValue>(), "–", "–",
            $"{completed}/{farm.Checklist.Count}", "–", "Resources", FormatWebsiteUpdate(farm.UpdatedAt), farm.AccentColor,
            $"{farm.Name} {farm.RokId} farm".ToLowerInvariant());
    }

    /// <summary>
    /// Yields upcoming alarms first, ordered by due time across accounts and farms, then
    /// per-account items in account order, then farms with open checklists.
    /// </summary>
    private static IEnumerable<DashboardAttentionItem> BuildAttention(NotesDataSnapshot snapshot,
        IReadOnlyList<WebsiteFarm> farms, DateTimeOffset nowUtc)
    {
        var upcomingAlarms = snapshot.VisibleAccounts.SelectMany(account => account.Alarms.Where(alarm => alarm.DueAtUtc > nowUtc)
                .Select(alarm => (DueAt: alarm.DueAtUtc, Item: new DashboardAttentionItem("Alarm · " + account.AccountName,
                    alarm.Reason, alarm.DueAtUtc.ToUniversalTime().ToString("dd.MM. HH:mm"), "#FFFFB84D", account.Slot,
                    false, AlarmCountdown: true, DueAtUtc: alarm.DueAtUtc))))
            .Concat(snapshot.Configuration.FarmAlarms.Where(item => item.Alarm.DueAtUtc > nowUtc)
                .Select(item => (DueAt: item.Alarm.DueAtUtc, Item: new DashboardAttentionItem("Alarm · " + item.FarmName,
                    item.Alarm.Reason, item.Alarm.DueAtUtc.ToUniversalTime().ToString("dd.MM. HH:mm"), "#FFFFB84D", null,
                    false, AlarmCountdown: true, DueAtUtc: item.Alarm.DueAtUtc))))
            .OrderBy(item => item.DueAt);
        foreach (var item in upcomingAlarms)
            yield return item.Item;

        foreach (var account in snapshot.VisibleAccounts)
        {
            // At most three unfinished future tasks per account are listed, in their stored order.
            foreach (var task in account.FutureTasks.Where(task => !task.IsCompleted).Take(3))
                yield return new DashboardAttentionItem(account.AccountName, task.Text,
                    "Future task", "#FF65B7FF", account.Slot, false, 6);

            var openTasks = account.Tasks.Count(task => !task.IsCompleted);
            if (openTasks > 0)
                yield return new DashboardAttentionItem(account.AccountName,
                    $"{openTasks} checklist items are still open.", "Checklist", "#FF8CDBA4", account.Slot, false, 5);

            // Missing resources and stale resources are mutually exclusive for one account; the
            // troop check below follows the same pattern.
            if (!HasResourceData(account))
                yield return new DashboardAttentionItem(account.AccountName,
                    "Resource statistics have not been imported.", "Missing data", "#FFFF6B6B", account.Slot, false, 4);
            else if (IsOlderThan(account.Resources.LastResourceImportUtc, nowUtc, TimeSpan.FromDays(7)))
                yield return new DashboardAttentionItem(account.AccountName,
                    "Resource statistics are older than seven days.", "Stale data", "#FFFFA45B", account.Slot, false, 4);

            if (account.Troops.TotalUnits <= 0)
                yield return new DashboardAttentionItem(account.AccountName,
                    "Troop statistics have not been imported.", "Missing data", "#FFFF6B6B", account.Slot, false, 1);
            else if (IsOlderThan(account.Troops.LastImportUtc, nowUtc, TimeSpan.FromDays(14)))
                yield return new DashboardAttentionItem(account.AccountName,
                    "Troop statistics are older than fourteen days.", "Stale data", "#FFFFA45B", account.Slot, false, 1);

            // Only the active set is checked, so gaps in other sets raise no item.
            var set = ActiveEquipment(account);
            if (set != null && set.Entries.Count(HasEquipment) < 8)
                yield return new DashboardAttentionItem(account.AccountName,
                    $"Selected equipment set has {set.Entries.Count(HasEquipment)}/8 slots.",
                    "Equipment", "#FFC98BFF", account.Slot, false, 3);
        }

        foreach (var farm in farms)
        {
            var open = farm.Checklist.Count(task => !task.IsCompleted);
            if (open > 0)
                yield return new DashboardAttentionItem(farm.Name,
                    $"{open} farm checklist items are still open.", "Farm", farm.AccentColor, null, true);
        }
    }

    /// <summary>
    /// Uses the selected set when its key matches, ignoring case, otherwise the first set, and null
    /// when the account has no sets.
    /// </summary>
    private static EquipmentSet? ActiveEquipment(AccountSettings account) =>
        account.Equipment.Sets.FirstOrDefault(set =>
            string.Equals(set.Key, account.Equipment.SelectedSetKey, StringComparison.OrdinalIgnoreCase))
        ?? account.Equipment.Sets.FirstOrDefault();

    private static bool HasEquipment(EquipmentEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.Name) || !string.IsNullOrWhiteSpace(entry.Code) || entry.LastImportUtc.HasValue;

    /// <summary>
    /// A slot counts when it has a name, any non-blank attribute or an import stamp.
    /// </summary>
    private static bool HasArmament(ArmamentSlot slot) =>
        !string.IsNullOrWhiteSpace(slot.Name)
        || slot.Attributes.Any(value => !string.IsNullOrWhiteSpace(value))
        || slot.LastImportUtc.HasValue;

    private static bool HasPairing(CommanderPairing pairing) =>
        !string.IsNullOrWhiteSpace(pairing.PrimaryCommander) || !string.IsNullOrWhiteSpace(pairing.SecondaryCommander);

    /// <summary>
    /// Resource data exists when an import stamp is set or any of the four total strings is
    /// non-blank, even if that string parses to zero.
    /// </summary>
    private static bool HasResourceData(AccountSettings account) =>
        account.Resources.LastResourceImportUtc.HasValue
        || new[]
        {
            account.Resources.Breakdown.Food,
            account.Resources.Breakdown.Wood,
            account.Resources.Breakdown.Stone,
            account.Resources.Breakdown.Gold
        }.Any(resource => !string.IsNullOrWhiteSpace(resource.Total));

    /// <summary>
    /// Returns the newest of the account's resource, speedup, troop, material and active-set import
    /// stamps, or null when none exists.
    /// </summary>
    private static DateTimeOffset? LatestAccountUpdate(AccountSettings account)
    {
        var equipment = ActiveEquipment(account);
        return new DateTimeOffset?[]
        {
            account.Resources.LastResourceImportUtc, account.Resources.LastSpeedupImportUtc,
            account.Troops.LastImportUtc, account.Materials.LastUpdatedUtc,
            equipment?.LastEquipmentImportUtc, equipment?.Armaments.LastImportUtc
        }.Where(value => value.HasValue).Max();
    }

    /// <summary>
    /// A null value is never older, so missing stamps are reported as missing elsewhere rather than
    /// as stale.
    /// </summary>
    private static bool IsOlderThan(DateTimeOffset? value, DateTimeOffset nowUtc, TimeSpan age) =>
        value.HasValue && nowUtc - value.Value > age;

    /// <summary>
    /// Tries "key_total" first and then the plain key, returning the first one that parses to a
    /// positive amount. A missing, unparsable or non-positive "_total" value falls back to the
    /// plain key, and zero is returned when neither is positive.
    /// </summary>
    private static decimal FarmAmount(WebsiteFarm farm, string key)
    {
        foreach (var candidate in new[] { key + "_total", key })
            if (farm.Resources.TryGetValue(candidate, out var value)) { var amount = Amount(value); if (amount > 0) return amount; }
        return 0;
    }

    /// <summary>
    /// Anything VillageResourceEstimate cannot parse counts as zero.
    /// </summary>
    private static decimal Amount(string? value) =>
        VillageResourceEstimate.TryAmount(value, out var amount) ? amount : 0;

    /// <summary>
    /// A live snapshot under the account's dashboard key replaces all four imported totals. An
    /// unknown resource name reads the empty string instead of a breakdown total.
    /// </summary>
    private static decimal AccountResourceAmount(AccountSettings account, string resource,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? current) =>
        current != null && current.TryGetValue(DashboardAccountFilter.Key(account), out var snapshot)
            ? DashboardResourceBalances.Value(snapshot, resource)
            : Amount(resource switch { "Food" => account.Resources.Breakdown.Food.Total,
                "Wood" => account.Resources.Breakdown.Wood.Total,
                "Stone" => account.Resources.Breakdown.Stone.Total,
                "Gold" => account.Resources.Breakdown.Gold.Total, _ => "" });

    /// <summary>
    /// Farms match live snapshots by trimmed id, and the capitalised resource name is lowercased to
    /// match the farm's resource keys.
    /// </summary>
    private static decimal FarmResourceAmount(WebsiteFarm farm, string resource,
        IReadOnlyDictionary<string, FarmResourceSnapshot>? current) =>
        current != null && current.TryGetValue(farm.RokId.Trim(), out var snapshot)
            ? DashboardResourceBalances.Value(snapshot, resource)
            : FarmAmount(farm, resource.ToLowerInvariant());

    private static long SpeedupSeconds(SpeedupBreakdown speedups) =>
        new[] { speedups.Building, speedups.Research, speedups.Training, speedups.Healing, speedups.Universal }
            .Sum(DurationSeconds);

    /// <summary>
    /// Adds up every number-and-unit pair in the lowercased text: d counts as days, h as hours and
    /// m as minutes. For example, "2d 3h 15m" gives 172,800 + 10,800 + 900 = 184,500 seconds.
    /// Numbers that overflow long are skipped, and null reads as empty.
    /// </summary>
    private static long DurationSeconds(string value)
    {
        long seconds = 0;
        foreach (Match match in DurationRegex().Matches((value ?? "").ToLowerInvariant()))
            if (long.TryParse(match.Groups[1].Value, out var number))
                seconds += match.Groups[2].Value switch { "d" => number * 86400, "h" => number * 3600, _ => number * 60 };
        return seconds;
    }

    /// <summary>
    /// Divides by the largest matching power of a thousand and keeps up to two decimals, using the
    /// current culture's decimal separator. For example, 1,234,567 gives "1.23 M" and 999 gives
    /// "999". Zero and negative amounts give a dash.
    /// </summary>
    private static string FormatAmount(decimal value) => value switch
    {
        >= 1_000_000_000_000m => $"{value / 1_000_000_000_000m:0.##} T",
        >= 1_000_000_000m => $"{value / 1_000_000_000m:0.##} B",
        >= 1_000_000m => $"{value / 1_000_000m:0.##} M",
        >= 1_000m => $"{value / 1_000m:0.##} K",
        > 0 => value.ToString("0", CultureInfo.InvariantCulture),
        _ => "–"
    };

    /// <summary>
    /// Same scaling as FormatAmount but stops at billions. Values under 1,000, including zero and
    /// negatives, use grouped current-culture digits.
    /// </summary>
    private static string FormatCompact(long value) => value switch
    {
        >= 1_000_000_000 => $"{value / 1_000_000_000d:0.##} B",
        >= 1_000_000 => $"{value / 1_000_000d:0.##} M",
        >= 1_000 => $"{value / 1_000d:0.##} K",
        _ => value.ToString("N0", CultureInfo.CurrentCulture)
    };

    /// <summary>
    /// At least one day shows whole days and hours, otherwise hours and minutes. For example,
    /// 184,500 seconds gives "2d 3h" and 5,400 gives "1h 30m".
    /// </summary>
    private static string FormatDuration(long seconds)
    {
        var time = TimeSpan.FromSeconds(seconds);
        return time.TotalDays >= 1 ? $"{(int)time.TotalDays}d {time.Hours}h" : $"{(int)time.TotalHours}h {time.Minutes}m";
    }

    /// <summary>
    /// Shown in UTC as day.month. hour:minute.
    /// </summary>
    private static string FormatUpdate(DateTimeOffset? value) =>
        !value.HasValue ? "Never" : value.Value.ToUniversalTime().ToString("dd.MM. HH:mm");

    /// <summary>
    /// The website string is parsed with the current culture; anything unparsable, including empty
    /// text, reads "Synchronized".
    /// </summary>
    private static string FormatWebsiteUpdate(string value) =>
        DateTimeOffset.TryParse(value, out var parsed) ? parsed.ToUniversalTime().ToString("dd.MM. HH:mm") : "Synchronized";

    /// <summary>
    /// A load error takes precedence over the loaded flag.
    /// </summary>
    private static string FarmStatus(NotesDataSnapshot snapshot) => !string.IsNullOrWhiteSpace(snapshot.FarmLoadError)
        ? "Farm sync: " + snapshot.FarmLoadError : snapshot.FarmsLoaded ? "Farms synchronized" : "Farms load when needed";

    /// <summary>
    /// Null becomes "" so blank kingdoms group together.
    /// </summary>
    private static string Kingdom(string? value) => value?.Trim() ?? "";

    /// <summary>
    /// Keeps only digit characters; for example, " 12-34 " becomes "1234", and null becomes "".
    /// </summary>
    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Group 1 is the number and group 2 the unit letter; whitespace between them is allowed.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s*([dhm])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DurationRegex();
}
