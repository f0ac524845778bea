/*
 * Exercises the view-model and service calls behind the account page on one account with RokId
 * "42": editing a chest count, applying a resources screenshot, recomputing speedup balances after
 * a new import, and adding daily tasks. Each test wires a NoteViewModel or a service to a fresh
 * AppConfiguration and checks what lands in the account or the configuration.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>What the account page calls: NoteViewModel, RokStatisticsImport.ApplyScreenshot, TaskCreation.</summary>
public sealed class AccountPageTests
{
    /// <summary>
    /// Fresh account for each test, with id "42", the key under which baselines and bookings are
    /// stored in these tests.
    /// </summary>
    private static AccountSettings Account()
    {
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF000000");
        account.RokId = "42";
        return account;
    }

    [Fact]
    public void ChestCountEditReachesTheAccount()
    {
        var account = Account();
        var configuration = new AppConfiguration { Accounts = [account] };
        var saves = 0;
        // The callback counts saves, so the test can show that one edit triggers exactly one save.
        var note = new NoteViewModel(account, [], () => saves++);
        // This call runs before ResourceChests is read here.
        note.UpdateRewardBalances(configuration, [], [], []);

        // The text "1,200" with a thousands separator is expected to parse to 1200 and to be
        // written both to the configuration's baseline for id 42 and to the chest row.
        note.ResourceChests.Single(chest => chest.Definition.Key == 7006).CountText = "1,200";

        Assert.Equal(1200, configuration.ResourceChestBaselines["42"][7006].Count);
        Assert.Equal(1200, note.ResourceChests.Single(chest => chest.Definition.Key == 7006).Count);
        Assert.Equal(1, saves);
    }

    [Fact]
    public void ResourcesScreenshotKeepsTheValuesItDidNotRead()
    {
        var account = Account();
        account.Resources.Breakdown.Food.FromItems = "1M";
        account.Resources.Breakdown.Food.Total = "5M";
        var result = new RokScreenshotImportResult { ScreenType = RokStatisticsScreenType.Resources };
        result.Values["Food.FromItems"] = "2M";
        // An empty value counts as not read, so Total keeps "5M" while FromItems takes the new
        // "2M".
        result.Values["Food.Total"] = "";
        var now = new DateTimeOffset(2026, 12, 11, 10, 0, 0, TimeSpan.Zero);

        RokStatisticsImport.ApplyScreenshot(account, result, now);

        Assert.Equal(("2M", "5M"), (account.Resources.Breakdown.Food.FromItems, account.Resources.Breakdown.Food.Total));
        Assert.Equal(now, account.Resources.LastResourceImportUtc);
    }

    [Fact]
    public void SpeedupBalanceCountsFromTheNewImportTime()
    {
        var account = Account();
        var speedups = account.Resources.Speedups;
        speedups.Building = speedups.Research = speedups.Training = speedups.Healing = speedups.Universal = "100";
        var now = DateTimeOffset.UtcNow;
        // The last import was two hours ago and the booking one hour ago, so the booking falls
        // after the import and is added: 100 + 30 = 130.
        account.Resources.LastSpeedupImportUtc = now.AddHours(-2);
        var configuration = new AppConfiguration { Accounts = [account] };
        configuration.StockBookings.Add(new StockBooking { AccountId = "42", Category = "Speedups", Kind = "Training", Count = 30, UnitValue = 1, AtUtc = now.AddHours(-1) });
        var note = new NoteViewModel(account, [], () => { });
        note.UpdateRewardBalances(configuration, [], [], []);
        Assert.Equal(130, note.TrainingSpeedupMinutes);

        // The new screenshot already holds the booked 30 minutes.
        speedups.Training = "130";
        note.ResourcesChanged();
        // Moving the import time to now puts the booking before it, so its 30 minutes are not
        // added again and the balance stays 130 rather than 160.
        note.SetLastImported("Speedups", now);

        Assert.Equal(130, note.TrainingSpeedupMinutes);
    }

    [Fact]
    public void ApplyingSelectedTasksTwiceAddsNoCopy()
    {
        var now = new DateTimeOffset(2026, 12, 11, 10, 0, 0, TimeSpan.Zero);
        var account = Account();
        var configuration = new AppConfiguration { Accounts = [account] };
        account.RecurringChecklist.CustomDailyTasks.Add(new DailyTaskDefinition { Text = "Forge", Recurrence = ChecklistRecurrence.Weekly });
        // Tasks are created from the custom weekly task and the global tasks before the snapshot
        // is taken.
        RecurringChecklistService.EnsureTasks(account, now, configuration.GlobalDailyTasks);
        var note = new NoteViewModel(account, configuration.GlobalDailyTasks, () => { });
        var before = account.Tasks.Select(task => (task.Text, task.Recurrence)).ToList();

        // Two rounds: requests built from tasks the account already has should add nothing, so the
        // list still matches the snapshot.
        for (var round = 0; round < 2; round++)
            foreach (var request in note.DailyTaskRequests(account.Tasks.ToList()))
                TaskCreation.AddDaily(configuration, [], account, request, now);

        Assert.Equal(before, account.Tasks.Select(task => (task.Text, task.Recurrence)));
    }
}
