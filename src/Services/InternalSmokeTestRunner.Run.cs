/*
 * Runs the app's internal smoke checks in a fixed order. The grouped test methods run first.
 * Inline scenarios follow for museum-buff OCR parsing, farm cache refresh and migration, recurring
 * checklist completion, deletion and UTC rollover, notification grouping, material calculation,
 * schedules, dashboards, resource history, buff import and several WPF templates. Most scenarios
 * build their own configuration, MemorySettings and FakeAuthentication. Some later steps reuse
 * earlier objects such as configuration, settingsModel and buffAccount, so the order of steps
 * matters. Every check goes through Assert with a message naming the rule it protects.
 */
using System.Windows;
using System.Windows.Controls;
using RokAccountNotes.Models;
using RokAccountNotes.ViewModels;
using RokAccountNotes.Views;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    /// <summary>
    /// Only the farm refresh calls are awaited, and windows and controls are created after those
    /// awaits. WPF objects need an STA thread, so the caller must run this on a context whose
    /// continuations return to such a thread, such as the WPF dispatcher.
    /// </summary>
    public static async Task RunAsync()
    {
        // These grouped checks take no arguments from this method and run before any of the inline
        // scenarios below.
        TestNestedMouseWheel();
        TestWorkspacePlacement();
        TestInscriptionCategories();
        TestEquipmentImport();
        TestCommanderCatalog();
        TestTroopBaseStats();
        TestMarchVisibility();
        TestFutureTodoGroups();
        TestPreviewLevels();
        TestCommanderMoves();
        TestEquipmentTransfers();
        TestChestAvailability();
        TestMarchStats();
        TestMarchDevelopment();
        TestMarchTroopSelection();
        TestInscriptionBonuses();
        TestAccountDataHints();

        // Two well-formed lines, each a label followed by a signed percentage, must come back
        // unchanged and in input order. The multiword label must stay whole rather than being
        // shortened.
        Assert(CommanderScreenshotScanner.ParseMuseumBuffs("""
            Cavalry Defense +5%
            Skill Damage Reduction +3%
            """).SequenceEqual(new[] { "Cavalry Defense +5%", "Skill Damage Reduction +3%" }),
            "museum scanner must preserve Attila's full damage-reduction label");
        // The first value has no leading plus sign (45% instead of +45%), so it counts as
        // unreadable and that buff is dropped. The following line must still parse on its own,
        // with no part of the dropped label joined to it.
        Assert(CommanderScreenshotScanner.ParseMuseumBuffs("""
            Cavalry Defense 45%
            Skill Damage Reduction +3%
            """).SequenceEqual(new[] { "Skill Damage Reduction +3%" }),
            "an unreadable museum value must not swallow the next buff or merge its label");
        // The leading line carries no value and yields no buff. A label split over two lines is
        // rejoined with a single space. The flat value +100 keeps its form without a percent sign,
        // so exactly two entries result.
        Assert(CommanderScreenshotScanner.ParseMuseumBuffs("""
            William I
            Counterattack Damage
            Reduction +3%
            Active Skill Damage Factor
            +100
            """).SequenceEqual(new[] { "Counterattack Damage Reduction +3%", "Active Skill Damage Factor +100" }),
            "museum buffs must join wrapped labels and preserve flat values without adding percent");
        // Here the value sits alone on the line after its label. It must attach to that label,
        // giving two entries in input order.
        Assert(CommanderScreenshotScanner.ParseMuseumBuffs("""
            Troop Health +20%
            Skill Damage Reduction
            +20%
            """).SequenceEqual(new[] { "Troop Health +20%", "Skill Damage Reduction +20%" }),
            "museum buffs must join wrapped values");
        // The expected count is zero, so even the last line, which is shaped like a label plus a
        // percentage, must be rejected. Line shape alone is therefore not enough for the parser to
        // accept a buff.
        Assert(CommanderScreenshotScanner.ParseMuseumBuffs("""
            w= Heducion +3%
            COUT ttack Damage
            Reduction +3%
            Formal Damage +10%
            """).Count == 0,
            "museum OCR fragments must not be saved as invented or shortened bonus names");

        // Farm refresh scenario. Each Cached call passes a connection, an owner ID, a farm RokId
        // and a name, matching how WebsiteFarmOwner and the RokId checks below read them. Site-a
        // holds two owners (1001 and 1002), and site-b holds one farm.
        var configuration = AppConfiguration.CreateDefault();
        configuration.FarmCache = new List<FarmCacheEntry>
        {
            Cached("site-a", "1001", "101", "A1 old"),
            Cached("site-a", "1002", "102", "A2 preserved"),
            Cached("site-b", "1003", "103", "B preserved")
        };
        var settings = new MemorySettings(configuration);
        var authentication = new FakeAuthentication
        {
            FarmResult = new FarmSyncResult(
                true,
                new[] { Farm("site-a", "1001", "101", "A1 new") },
                "")
            {
                // Only site-a and owner 1001 are reported as synced. The assertions below require
                // farms outside that owner, RokId 102 on site-a and 103 on site-b, to survive this
                // partial refresh.
                SuccessfulWebsiteConnectionIds = new[] { "site-a" },
                SuccessfulFarmOwners = new[] { new WebsiteFarmOwner("site-a", "1001") }
            }
        };
        var store = new NotesDataStore(settings, authentication);
        // The result is named warning, but it is checked through Success, so it carries the
        // outcome as well as any message.
        var warning = await store.RefreshFarmsAsync();
        Assert(warning.Success, "refresh should succeed");
        Assert(store.Farms.Count == 3, "partial owner refresh must preserve unrelated farms");
        // The response contains RokId 101 under a new name, yet the old name must remain. By this
        // point the farms count as local, and a website response must not overwrite local farms.
        Assert(store.Farms.Single(item => item.RokId == "101").Name == "A1 old", "local farm must not be overwritten by a website response");
        // After construction and refresh, every farm must have Origin Local and FarmCache must be
        // empty, meaning the cached entries were moved into local storage.
        Assert(store.Farms.All(item => item.Origin == FarmOrigin.Local) && configuration.FarmCache.Count == 0, "cached farms must migrate to local storage");
        Assert(store.Farms.Any(item => item.RokId == "102"), "other login on same website must be preserved");
        Assert(store.Farms.Any(item => item.RokId == "103"), "other website must be preserved");

        // This reuses the same configuration object, whose FarmCache was emptied by the migration
        // above. The three farms therefore come from the migrated local data, and a failed
        // response marked offline must leave all three in place.
        var offlineSettings = new MemorySettings(configuration);
        var offlineAuthentication = new FakeAuthentication
        {
            FarmResult = new FarmSyncResult(false, Array.Empty<WebsiteFarm>(), "offline")
        };
        var offlineStore = new NotesDataStore(offlineSettings, offlineAuthentication);
        await offlineStore.RefreshFarmsAsync();
        Assert(offlineStore.Farms.Count == 3, "failed refresh must preserve the complete cache");

        // Legacy scenario: the cached farm and the website response both have an empty owner ID,
        // while the successful owner used for the request is 1001.
        var emptyOwnerConfiguration = AppConfiguration.CreateDefault();
        emptyOwnerConfiguration.FarmCache = [Cached("site-a", "", "201", "Legacy farm")];
        var emptyOwnerSettings = new MemorySettings(emptyOwnerConfiguration);
        var emptyOwnerAuthentication = new FakeAuthentication
        {
            FarmResult = new FarmSyncResult(
                true,
                new[] { Farm("site-a", "", "201", "Legacy farm") },
                "")
            {
                SuccessfulWebsiteConnectionIds = new[] { "site-a" },
                SuccessfulFarmOwners = new[] { new WebsiteFarmOwner("site-a", "1001") }
            }
        };
        var emptyOwnerStore = new NotesDataStore(emptyOwnerSettings, emptyOwnerAuthentication);
        // Refreshing twice checks that the second pass matches the farm the first pass produced,
        // rather than adding a second entry for the same RokId 201.
        await emptyOwnerStore.RefreshFarmsAsync();
        await emptyOwnerStore.RefreshFarmsAsync();
        Assert(emptyOwnerStore.Farms.Count == 1, "repeated legacy refresh without main ID must not duplicate farms");
        // ResolveFarmOwner prefers the owner in the response and falls back to the request owner.
        // An empty owner with request 1001 yields 1001, while a returned 2002 wins over 1001.
        Assert(WebsiteAuthenticationService.ResolveFarmOwner("", "1001") == "1001",
            "legacy farm responses without a main account ID must inherit the owner used for the request");
        Assert(WebsiteAuthenticationService.ResolveFarmOwner("2002", "1001") == "2002",
            "an explicit farm owner returned by the website must take precedence over the request fallback");

        // EnsureTasks turns the custom definition into a task whose RecurrenceKey equals the
        // definition's Key. The Single lookup below relies on exactly one such task existing.
        var settingsModel = AccountSettings.Create(9, RokInstanceType.Normal, null, "#FFFFFFFF");
        var hidden = new DailyTaskDefinition { Text = "Visible completed" };
        settingsModel.RecurringChecklist.CustomDailyTasks.Add(hidden);
        RecurringChecklistService.EnsureTasks(settingsModel, DateTimeOffset.UtcNow);
        var dailyTask = settingsModel.Tasks.Single(task => task.RecurrenceKey == hidden.Key);
        // IsCompleted is set before calling Complete, the way a checkbox has already toggled.
        // Complete must return true when it records the completion.
        dailyTask.IsCompleted = true;
        Assert(RecurringChecklistService.Complete(settingsModel, dailyTask, DateTimeOffset.UtcNow), "recurring task should complete");
        // A completed task must stay in Tasks with its state, not be removed, so an account-level
        // toggle can show or hide it.
        Assert(settingsModel.Tasks.Single(task => task.RecurrenceKey == hidden.Key).IsCompleted, "completed task state must remain available for the account-level visibility toggle");

        // Unchecking goes through SetCompletion with false. The following EnsureTasks call must
        // not restore the completion, and the key must be absent from CompletedDailyKeys under a
        // case-insensitive comparison.
        dailyTask.IsCompleted = false;
        RecurringChecklistService.SetCompletion(
            settingsModel.RecurringChecklist,
            dailyTask.RecurrenceKey,
            dailyTask.Recurrence,
            false,
            DateTimeOffset.UtcNow);
        RecurringChecklistService.EnsureTasks(settingsModel, DateTimeOffset.UtcNow);
        Assert(!dailyTask.IsCompleted && !settingsModel.RecurringChecklist.CompletedDailyKeys.Contains(dailyTask.RecurrenceKey, StringComparer.OrdinalIgnoreCase),
            "a visible completed daily task must be reactivated for the current day when unchecked");

        // The golden chest task exists without any custom definition, so EnsureTasks creates it as
        // a built-in task under this fixed key.
        var goldenChest = settingsModel.Tasks.Single(task => task.RecurrenceKey == "golden-equipment-chest");
        goldenChest.IsCompleted = true;
        RecurringChecklistService.SetCompletion(
            settingsModel.RecurringChecklist,
            goldenChest.RecurrenceKey,
            goldenChest.Recurrence,
            true,
            DateTimeOffset.UtcNow);
        // Recording the golden chest as completed must set GoldenChestTimerStarted. The steps
        // below then check that unchecking it on the same day clears that flag again.
        Assert(settingsModel.RecurringChecklist.GoldenChestTimerStarted, "checking the golden chest task must start its countdown");
        goldenChest.IsCompleted = false;
        RecurringChecklistService.SetCompletion(
            settingsModel.RecurringChecklist,
            goldenChest.RecurrenceKey,
            goldenChest.Recurrence,
            false,
            DateTimeOffset.UtcNow);
        RecurringChecklistService.EnsureTasks(settingsModel, DateTimeOffset.UtcNow);
        Assert(!goldenChest.IsCompleted && !settingsModel.RecurringChecklist.GoldenChestTimerStarted,
            "unchecking a visible golden chest task must reactivate it and cancel the accidental countdown");

        dailyTask.IsCompleted = true; // Make the recorded completion explicit for the progress contract below.
        RecurringChecklistService.SetCompletion(settingsModel.RecurringChecklist, dailyTask.RecurrenceKey, dailyTask.Recurrence, true, DateTimeOffset.UtcNow);
        // ForAccount is given an empty list of extra definitions, so progress comes from the
        // account's own tasks and checklist state. Completed must be positive because the daily
        // task was just recorded again.
        var progress = ChecklistProgressService.ForAccount(settingsModel, Array.Empty<DailyTaskDefinition>());
        Assert(progress.Completed > 0 && progress.Total >= progress.Completed,
            "dashboard progress must include completion state after a task is checked again");

        var imported = AccountSettings.Create(10, RokInstanceType.Normal, null, "#FFFFFFFF");
        // Capture takes a snapshot of settingsModel's tasks, and Apply writes it into a fresh
        // account. Clearing the imported list afterwards must leave the source populated, so the
        // import must not share the source list instance.
        var taskSnapshot = TaskImportService.Capture(settingsModel);
        TaskImportService.Apply(imported, taskSnapshot);
        Assert(imported.Tasks.Count == settingsModel.Tasks.Count, "task import must copy the current task state");
        Assert(imported.Tasks.Any(task => task.IsCompleted), "task import must preserve completion state");
        imported.Tasks.Clear();
        Assert(settingsModel.Tasks.Count > 0, "imported account must remain independent from its source");

        var deletionAccount = AccountSettings.Create(11, RokInstanceType.Normal, null, "#FFFFFFFF");
        var deletableDefinition = new DailyTaskDefinition { Text = "Delete permanently" };
        deletionAccount.RecurringChecklist.CustomDailyTasks.Add(deletableDefinition);
        // Running EnsureTasks one day later is the case that regenerates recurring tasks. The
        // check compares task text case-insensitively, so any recreated copy with the same text
        // fails.
        RecurringChecklistService.EnsureTasks(deletionAccount, DateTimeOffset.UtcNow);
        var deletableTask = deletionAccount.Tasks.Single(task => task.RecurrenceKey == deletableDefinition.Key);
        RecurringChecklistService.DeletePermanently(deletionAccount, deletableTask);
        RecurringChecklistService.EnsureTasks(deletionAccount, DateTimeOffset.UtcNow.AddDays(1));
        Assert(deletionAccount.Tasks.All(task => !string.Equals(task.Text, deletableDefinition.Text, StringComparison.OrdinalIgnoreCase)),
            "red X deletion must prevent a recurring task from returning");

        // The two items have the same text and no recurrence key. ForFarm on this farm must equal
        // ForFarm on an empty farm, and that total is nonzero because the recurring definitions
        // contribute tasks by themselves.
        var farmState = new RecurringChecklistState();
        var farmWithDuplicateTasks = new WebsiteFarm
        {
            RokId = "farm-delete-test",
            Checklist = new List<WebsiteFarmChecklistItem>
            {
                new() { Text = "Canyon Attacks" },
                new() { Text = "Canyon Attacks" }
            }
        };
        var duplicateProgress = ChecklistProgressService.ForFarm(farmWithDuplicateTasks, farmState, Array.Empty<DailyTaskDefinition>());
        var uniqueProgress = ChecklistProgressService.ForFarm(new WebsiteFarm(), new RecurringChecklistState(), Array.Empty<DailyTaskDefinition>());
        Assert(uniqueProgress.Total > 0 && duplicateProgress.Total == uniqueProgress.Total,
            "farm tasks without recurrence keys must not be counted again beside their recurring definitions");

        // Deleting the first duplicate must remove both copies, and EnsureFarmTasks a day later
        // must not bring the text back. The deletion is also stored in the farm's Resources under
        // a hidden key holding the slug, so "Canyon Attacks" becomes canyon-attacks.
        RecurringChecklistService.DeletePermanently(farmWithDuplicateTasks, farmState, farmWithDuplicateTasks.Checklist[0]);
        RecurringChecklistService.EnsureFarmTasks(farmWithDuplicateTasks, farmState, DateTimeOffset.UtcNow.AddDays(1));
        Assert(farmWithDuplicateTasks.Checklist.All(task => !string.Equals(task.Text, "Canyon Attacks", StringComparison.OrdinalIgnoreCase)),
            "red X deletion must remove duplicate farm tasks and prevent them from returning");
        Assert(farmWithDuplicateTasks.Resources.TryGetValue("_hidden_recurring_task_keys", out var pendingSummaryKeys)
               && pendingSummaryKeys.Contains("canyon-attacks", StringComparison.OrdinalIgnoreCase),
            "permanent farm deletion must be exported before a website refresh can restore the task");

        // Grouping depends only on the message text. Two notifications share "Same message" and
        // the third differs, so three notifications give two cards even though their IDs and
        // titles all differ.
        Assert(NotificationCenterControl.CountDisplayGroups(new[]
        {
            new WebsiteNotification(1, "100", "One", "alarm", "Same message", "", "", ""),
            new WebsiteNotification(2, "200", "Two", "alarm", "Same message", "", "", ""),
            new WebsiteNotification(3, "300", "Three", "alarm", "Different message", "", "", "")
        }) == 2, "only notifications with exactly matching messages may share a card");

        // Required holds one count per material. Only the first entry is nonzero, and the checks
        // below read that entry as Leather, so Leather is the only material with a crafting row
        // above zero.
        var materialState = new MaterialCalculatorState { Required = [1, 0, 0, 0] };
        var materialResult = MaterialCalculatorService.Calculate(materialState);
        Assert(materialResult.Rows.Single(row => row.Material == MaterialKind.Leather).Craftings > 0,
            "material calculator must retain a per-material crafting-pack breakdown");
        var materialChecks = new MaterialChecks();
        var completionTime = new DateTimeOffset(2026, 9, 9, 12, 0, 0, TimeSpan.Zero);
        // The duration argument is in seconds per pack. With 18 Leather packs at 9820 seconds
        // each, the ready time is 176,760 seconds (49.1 hours) after completionTime.
        MaterialCalculatorService.ApplyToChecklist(materialChecks, materialResult, 9820, completionTime);
        Assert(materialChecks.Leather && !materialChecks.Iron && !materialChecks.Ebony && !materialChecks.AnimalBone,
            "only materials still requiring crafting must be checked");
        Assert(materialChecks.CraftingsByMaterial.AsSpan().SequenceEqual([18L, 0L, 0L, 0L]) && materialChecks.TotalCraftingsRequired == 18L,
            "all per-material packs and total must be saved together");
        Assert(materialChecks.EstimatedReadyUtc == completionTime.AddSeconds(18 * 9820),
            "ready estimate must use the current pack duration");
        // A duration of 0 counts as unknown. The Leather check and the 18 packs are still saved,
        // but EstimatedReadyUtc becomes null.
        MaterialCalculatorService.ApplyToChecklist(materialChecks, materialResult, 0, completionTime);
        Assert(materialChecks.Leather && materialChecks.TotalCraftingsRequired == 18 && materialChecks.EstimatedReadyUtc == null,
            "unknown duration must not prevent saving crafting requirements");
        // A default state needs no crafting. Applying it over the earlier values must reset the
        // Leather check, the total and every per-material count to zero.
        MaterialCalculatorService.ApplyToChecklist(materialChecks, MaterialCalculatorService.Calculate(new MaterialCalculatorState()), 9820, completionTime);
        Assert(!materialChecks.Leather && materialChecks.TotalCraftingsRequired == 0 && materialChecks.CraftingsByMaterial.All(value => value == 0),
            "completed requirements must clear old checks and packs");

        // Two readings of 359 at confidence 0.90 and 0.80 must outweigh a single 1359 reading at
        // 0.50, so one extra leading digit does not win.
        Assert(MaterialScreenshotScanner.SelectBestNumber([("359", 0.90f), ("359", 0.80f), ("1359", 0.50f)]) == 359,
            "one spurious leading digit must not replace the consensus");
        // "1,878" and "1878" must count as the same value once the group separator is removed.
        // Those two agreeing readings must beat one 878 reading, even though 878 matches the top
        // confidence of 0.90.
        Assert(MaterialScreenshotScanner.SelectBestNumber([("1,878", 0.90f), ("1878", 0.80f), ("878", 0.90f)]) == 1878,
            "consistent full grouped numbers must retain their leading digits");

        // TimeOfDayMinutes 1080 means 18:00. Starting from 16:30 UTC, the next due time is 18:00
        // on the same UTC day, with no local offset applied.
        Assert(TaskScheduleService.NextDue(new TaskSchedule
        {
            Kind = TaskScheduleKind.DailyAtTime,
            TimeOfDayMinutes = 18 * 60
        }, new DateTimeOffset(2026, 8, 29, 16, 30, 0, TimeSpan.Zero))
            == new DateTimeOffset(2026, 8, 29, 18, 0, 0, TimeSpan.Zero),
            "task schedule times must be interpreted as UTC and remain independent of the Windows time zone");

        // The cached farm's owner 9001 matches the first account's RokId, but its connection ID
        // differs from the account's. Its kingdom is empty, so the farm must take the account's
        // kingdom 3841.
        var mainLinkedConfiguration = AppConfiguration.CreateDefault();
        mainLinkedConfiguration.Accounts[0].RokId = "9001";
        mainLinkedConfiguration.Accounts[0].Kingdom = "3841";
        mainLinkedConfiguration.Accounts[0].WebsiteConnectionId = "main-site";
        mainLinkedConfiguration.FarmCache = [Cached("different-cache-site", "9001", "9002", "Inherited kingdom")];
        mainLinkedConfiguration.FarmCache[0].Kingdom = "";
        // The check runs directly after the store is constructed, so this linking must already be
        // done by the constructor, with no refresh involved.
        var mainLinkedStore = new NotesDataStore(new MemorySettings(mainLinkedConfiguration), new FakeAuthentication());
        Assert(mainLinkedStore.Farms.Single().Kingdom == "3841",
            "a linked farm must inherit its main account kingdom even when legacy connection metadata differs");

        // AccountCount 1 leaves only the first account active, and that account is marked Filler.
        // The task added to the second account must not reach the open-task total, which stays
        // "0".
        var dashboardConfiguration = AppConfiguration.CreateDefault();
        dashboardConfiguration.General.AccountCount = 1;
        dashboardConfiguration.Accounts[0].Mode = AccountMode.Filler;
        dashboardConfiguration.Accounts[1].Tasks.Add(new NoteTask { Text = "Hidden task" });
        var dashboardStore = new NotesDataStore(new MemorySettings(dashboardConfiguration), new FakeAuthentication());
        var dashboard = DashboardViewModelBuilder.Build(dashboardStore.Capture(), DateTimeOffset.UtcNow);
        Assert(dashboard.AccountCards.Count == 1 && dashboard.OpenTasksText == "0",
            "inactive account slots must not appear in dashboard lists or totals");
        Assert(dashboard.AccountCountText.StartsWith("0 Main · 0 Alt · 1 Filler", StringComparison.Ordinal),
            "dashboard account summary must distinguish main, filler and farm accounts");
        // The single active account must produce one progression with seven march rows. The
        // resource dashboard must still produce exactly one page, the All page.
        Assert(dashboard.AccountProgressions.Count == 1 && dashboard.AccountProgressions[0].Marches.Count == 7,
            "account progression must expose seven Open Field march-to-set rows and hide only resource-only farms");
        Assert(dashboard.ResourcePages.Count == 1, "resource dashboard must always provide an All page even when no Kingdom switch is needed");
        // This builds the real DashboardWindow with no-op callbacks to prove its XAML loads.
        // CloseForExit then closes it so no window stays open after the check.
        var dashboardWindow = new DashboardWindow(dashboardStore, _ => { }, () => { });
        Assert(dashboardWindow.Content is not null, "the real dashboard XAML must load without runtime conversion errors");
        dashboardWindow.CloseForExit();

        // The food total is written as the text "1 M". NotifyConfigurationChanged must add one
        // history entry under AccountResourceHistoryService.Key, with "1 M" parsed as 1,000,000.
        dashboardConfiguration.Accounts[0].Resources.Breakdown.Food.Total = "1 M";
        dashboardStore.NotifyConfigurationChanged();
        Assert(dashboardConfiguration.AccountResourceHistory[AccountResourceHistoryService.Key(dashboardConfiguration.Accounts[0])].Single().Food == 1_000_000m,
            "Notes account resource changes must be captured for the dashboard history chart");

        var localFarmConfiguration = AppConfiguration.CreateDefault();
        localFarmConfiguration.LocalFarms =
        [
            new LocalFarmSettings
            {
                RokId = "777",
                Name = "History farm",
                Kingdom = "3841",
                Resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["food"] = "1 M" }
            }
        ];
        // The farm starts with food "1 M" and is changed to "2 M" before notifying. The history
        // under RokId 777 must then hold two snapshots, one for the starting stock and one for the
        // changed stock.
        var localFarmStore = new NotesDataStore(new MemorySettings(localFarmConfiguration), new FakeAuthentication());
        var localFarm = localFarmStore.Farms.Single();
        localFarm.Resources["food"] = "2 M";
        localFarmStore.NotifyFarmChanged(localFarm);
        Assert(localFarmConfiguration.FarmResourceHistory["777"].Count == 2,
            "farm resource history must record a new snapshot only when the stock changes");

        var buffAccount = AccountSettings.Create(13, RokInstanceType.Normal, null, "#FFFFFFFF");
        // The sources add up to the stated total (20 + 20 + 50 = 90), and this module is marked
        // validated. The military module below is not validated.
        var economic = new ScannedBuffModule(
            BuffCategory.Economic,
            "healing-speed",
            "Healing Speed",
            "+90%",
            90,
            new[]
            {
                new ScannedBuffSource("Alliance Technology", "+20%", 20),
                new ScannedBuffSource("Holy Site", "+20%", 20),
                new ScannedBuffSource("VIP", "+50%", 50)
            },
            true);
        var militaryAuto = new ScannedBuffModule(
            BuffCategory.Military,
            "infantry-attack",
            "Infantry Attack",
            "+110.5%",
            110.5m,
            new[] { new ScannedBuffSource("Technology", "+70%", 70) },
            false);
        // Apply must update only the validated module. For the rejected module it adds just the
        // headline, with an empty total that stays open to manual editing.
        var buffImport = BuffImportService.Apply(
            buffAccount,
            [economic, militaryAuto],
            DateTimeOffset.UtcNow);
        Assert(buffImport.Updated == 1 && buffImport.HeadlinesAdded == 1,
            "buff import must apply validated modules and retain only the headline of rejected modules");
        Assert(buffAccount.Buffs.Economic.Single().Total == "+90%" && buffAccount.Buffs.Economic.Single().Sources.Count == 3,
            "a validated buff module must retain its checked total and every source value");
        Assert(buffAccount.Buffs.Military.Single().Name == "Infantry Attack" && buffAccount.Buffs.Military.Single().Total.Length == 0,
            "a rejected buff module must remain manually editable with an empty total");
        // A copy of the economic module marked not validated must leave the stored +90% and its
        // three sources in place.
        BuffImportService.Apply(buffAccount, [economic with { IsValidated = false }], DateTimeOffset.UtcNow);
        Assert(buffAccount.Buffs.Economic.Single().Total == "+90%",
            "an invalid later buff scan must not overwrite previously validated data");

        // The document is built from the account and then given an empty BuffSetup, as a legacy
        // remote would send it. ApplyTo must return true to report that local buffs were kept, and
        // the total must remain +90%.
        var remoteWithoutBuffs = NotesAccountDocument.FromAccount(buffAccount);
        remoteWithoutBuffs.Buffs = new BuffSetup();
        Assert(remoteWithoutBuffs.ApplyTo(buffAccount),
            "a legacy remote document without buffs must report that local buff data was preserved");
        Assert(buffAccount.Buffs.Economic.Single().Total == "+90%",
            "a legacy remote document without the new field must never erase valid local buff data");

        // Adding four modules to the one already there gives five economic modules. Split across
        // three columns they must come out as 2, 2 and 1.
        buffAccount.Buffs.Economic.AddRange(
        [
            new BuffModule { Key = "test-2", Name = "Test 2" },
            new BuffModule { Key = "test-3", Name = "Test 3" },
            new BuffModule { Key = "test-4", Name = "Test 4" },
            new BuffModule { Key = "test-5", Name = "Test 5" }
        ]);
        var buffViewModel = new NoteViewModel(buffAccount, new List<DailyTaskDefinition>(), () => { });
        Assert(buffViewModel.EconomicBuffsFirst.Count() == 2
               && buffViewModel.EconomicBuffsSecond.Count() == 2
               && buffViewModel.EconomicBuffsThird.Count() == 1,
            "each buff category must split its modules across three balanced display columns");

        // The control is built with no-op callbacks and a FakeAuthentication that is disposed when
        // the block ends.
        using (var taskMutationAuthentication = new FakeAuthentication())
        {
            var accountControl = new AccountNotesControl(
                buffAccount,
                new List<DailyTaskDefinition>(),
                static () => { },
                static _ => Task.CompletedTask,
                static (_, _, _) => { },
                static (_, _) => { },
                static (_, _) => Task.CompletedTask,
                static (_, _) => { },
                taskMutationAuthentication);
            // SelectSection(0) must return true, and the section at index 0 must be Buffs, with
            // Economic and Military as the two tabs.
            Assert(accountControl.SelectSection(0), "the Buffs page must load as the first account section before Troops");
            var buffTabs = accountControl.FindName("BuffCategoryTabs") as System.Windows.Controls.TabControl;
            Assert(buffTabs is not null && buffTabs.Items.Count == 2, "the Buffs page must expose separate Economic and Military tabs");
            // Loading the template content directly tests the item layout without a list. The
            // card's child must be an Expander that starts collapsed.
            var buffTemplate = (DataTemplate)accountControl.FindResource("BuffModuleTemplate");
            var buffCard = (System.Windows.Controls.Border)buffTemplate.LoadContent();
            var buffExpander = buffCard.Child as System.Windows.Controls.Expander;
            Assert(buffExpander is not null && !buffExpander.IsExpanded,
                "buff modules must show only their headline until the user expands the details");
            // Measuring and arranging at 500 by 80 gives ActualWidth a real value. The header grid
            // must span at least 450 of the 500 pixels so that totals align at the right edge.
            buffCard.Width = 500;
            buffCard.DataContext = new BuffModule { Name = "Building Speed", Total = "+108%" };
            buffCard.Measure(new Size(500, 80));
            buffCard.Arrange(new Rect(0, 0, 500, 80));
            buffCard.UpdateLayout();
            var header = (System.Windows.Controls.Grid)((System.Windows.Controls.Expander)buffCard.Child).Header;
            Assert(header.ActualWidth >= 450,
                "buff module totals must use the full tile width so every value aligns at the right edge");

            // The daily task template must give the card a top margin of 2 and centre both the
            // CheckBox and the TextBox vertically within the row grid.
            var dailyTemplate = (DataTemplate)((System.Windows.Controls.ListBox)accountControl.FindName("DailyTaskList")!).ItemTemplate;
            var dailyCard = (System.Windows.Controls.Border)dailyTemplate.LoadContent();
            var dailyRow = (Grid)dailyCard.Child;
            Assert(dailyCard.Margin.Top == 2 && dailyRow.Children.OfType<CheckBox>().Single().VerticalAlignment == VerticalAlignment.Center
                   && dailyRow.Children.OfType<TextBox>().Single().VerticalAlignment == VerticalAlignment.Center,
                "normal account checklist controls must share the same centered row geometry as farm checklist controls");
        }

        // The farm list template's root StackPanel must contain exactly one Button, fixed at 20 by
        // 20 and centred vertically.
        var farmRemoveTemplate = (DataTemplate)((System.Windows.Controls.ListBox)new FarmSyncControl().FindName("FarmList")!).ItemTemplate;
        var farmRemoveButton = ((StackPanel)farmRemoveTemplate.LoadContent()).Children.OfType<Button>()
            .Single();
        Assert(farmRemoveButton.Width == 20 && farmRemoveButton.Height == 20 && farmRemoveButton.VerticalAlignment == VerticalAlignment.Center,
            "farm remove icons must remain compact instead of stretching across the complete farm tab height");

        // Tasks are created at 23:55 UTC and completed at 23:56. EnsureTasks at 00:00 UTC the next
        // day must clear every daily task except the golden chest, which keeps its own countdown
        // state.
        var rolloverAccount = AccountSettings.Create(12, RokInstanceType.Normal, null, "#FFFFFFFF");
        RecurringChecklistService.EnsureTasks(rolloverAccount, new DateTimeOffset(2026, 8, 29, 23, 55, 0, TimeSpan.Zero));
        foreach (var task in rolloverAccount.Tasks.Where(task => task.Recurrence == ChecklistRecurrence.Daily
                                                                 && task.RecurrenceKey != "golden-equipment-chest"))
        {
            task.IsCompleted = true;
            RecurringChecklistService.Complete(rolloverAccount, task, new DateTimeOffset(2026, 8, 29, 23, 56, 0, TimeSpan.Zero));
        }
        RecurringChecklistService.EnsureTasks(rolloverAccount, new DateTimeOffset(2026, 8, 30, 0, 0, 0, TimeSpan.Zero));
        Assert(rolloverAccount.Tasks.Where(task => task.Recurrence == ChecklistRecurrence.Daily
                                                   && task.RecurrenceKey != "golden-equipment-chest")
                   .All(task => !task.IsCompleted),
            "every active account daily checklist must reset at the UTC date boundary");

        // Farm tasks are only marked IsCompleted, with no Complete call. A pass at 23:56 runs on
        // the same UTC day before the midnight pass, and the midnight pass must clear every
        // completed daily farm task through the service alone, with no farm view involved.
        var farm = Farm("site-a", "1001", "888", "Rollover farm");
        var rolloverFarmState = new RecurringChecklistState();
        RecurringChecklistService.EnsureFarmTasks(farm, rolloverFarmState, new DateTimeOffset(2026, 8, 29, 23, 55, 0, TimeSpan.Zero));
        foreach (var task in farm.Checklist.Where(task => task.Recurrence == ChecklistRecurrence.Daily
                                                          && task.RecurrenceKey != "golden-equipment-chest"))
        {
            task.IsCompleted = true;
        }
        RecurringChecklistService.EnsureFarmTasks(farm, rolloverFarmState, new DateTimeOffset(2026, 8, 29, 23, 56, 0, TimeSpan.Zero));
        RecurringChecklistService.EnsureFarmTasks(farm, rolloverFarmState, new DateTimeOffset(2026, 8, 30, 0, 0, 0, TimeSpan.Zero));
        Assert(farm.Checklist.Where(task => task.Recurrence == ChecklistRecurrence.Daily
                                             && task.RecurrenceKey != "golden-equipment-chest")
                   .All(task => !task.IsCompleted),
            "every farm daily checklist must reset at the UTC date boundary without opening the Farms tab");
    }
}
