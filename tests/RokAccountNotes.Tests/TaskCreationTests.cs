/*
 * Tests check how TaskCreation spreads a task from the dialog over accounts and website farms.
 * Accounts builds a configuration holding only a normal, an Alt and a Farm account, and Request
 * fixes the text "Gather" while setting the targeting flags, kind, alarm and schedule. The tests
 * assert which accounts get checklist definitions, tasks and alarms, which website farms AddDaily
 * returns as changed, and that schedules and definitions are copied per account rather than
 * shared. The fixed Now makes due times comparable exactly.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.Views;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Tasks and alarms created from the task dialog: TaskCreation.</summary>
public sealed class TaskCreationTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 11, 10, 0, 0, TimeSpan.Zero);

    private static (AppConfiguration Configuration, AccountSettings Main, AccountSettings Alt, AccountSettings Farm) Accounts()
    {
        var configuration = AppConfiguration.CreateDefault();
        // Removing the default accounts leaves exactly these three, which the every-account check
        // at 142 and the targeting checks depend on.
        configuration.Accounts.Clear();
        var main = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF000000");
        var alt = AccountSettings.Create(2, RokInstanceType.Normal, null, "#FF000000");
        alt.Mode = AccountMode.Alt;
        var farm = AccountSettings.Create(3, RokInstanceType.Normal, null, "#FF000000");
        farm.Mode = AccountMode.Farm;
        configuration.Accounts.AddRange([main, alt, farm]);
        return (configuration, main, alt, farm);
    }

    /// <summary>
    /// The two false values after the farms flag and the one after kind are false in every test
    /// here.
    /// </summary>
    private static DailyTaskCreationRequest Request(DailyTaskKind kind, bool thisAccount, bool mainAndLinked, bool farms, bool alarm, TaskSchedule schedule) =>
        new("Gather", thisAccount, mainAndLinked, farms, false, false, kind, false, alarm, schedule);

    [Fact]
    public void DailyTaskWithAlarmReachesMainAndLinkedAccounts()
    {
        var (configuration, main, alt, farm) = Accounts();
        // 18 * 60 = 1080 minutes past midnight, and Now plus 8 hours is 18:00 UTC, the due time
        // the alarms are expected to carry.
        var schedule = new TaskSchedule { Kind = TaskScheduleKind.DailyAtTime, TimeOfDayMinutes = 18 * 60, NextDueUtc = Now.AddHours(8) };
        var websiteFarm = new WebsiteFarm { RokId = "99", Name = "Farm" };
        // Only mainAndLinked is set; AddDaily returns the website farms it changed, none here
        // because the farms flag is off.
        var changed = TaskCreation.AddDaily(configuration, [websiteFarm], main, Request(DailyTaskKind.Daily, false, true, false, true, schedule), Now);

        Assert.Empty(changed);
        foreach (var account in new[] { main, alt })
        {
            var definition = Assert.Single(account.RecurringChecklist.CustomDailyTasks);
            Assert.Equal(ChecklistRecurrence.Daily, definition.Recurrence);
            Assert.Contains(account.Tasks, task => task.Text == "Gather");
            var alarm = Assert.Single(account.Alarms);
            Assert.Equal(Now.AddHours(8), alarm.DueAtUtc);
            // The alarm points at the recurring definition it belongs to through the definition's
            // key.
            Assert.Equal(definition.Key, alarm.LinkedTaskKey);
            // Each account's alarm holds its own schedule object, not the request's instance.
            Assert.NotSame(schedule, alarm.RepeatSchedule);
        }
        Assert.Empty(farm.RecurringChecklist.CustomDailyTasks);
        // Each account gets its own definition object, so changing one does not change the other.
        Assert.NotSame(main.RecurringChecklist.CustomDailyTasks[0], alt.RecurringChecklist.CustomDailyTasks[0]);
    }

    [Fact]
    public void SingleTaskForFarmsIsAPlainItemWithAOneOffAlarm()
    {
        var (configuration, main, _, farm) = Accounts();
        var websiteFarm = new WebsiteFarm { RokId = "99", Name = "Farm" };
        // A Single task only needs NextDueUtc, set one day ahead.
        var schedule = new TaskSchedule { NextDueUtc = Now.AddDays(1) };
        var changed = TaskCreation.AddDaily(configuration, [websiteFarm], main, Request(DailyTaskKind.Single, false, false, true, true, schedule), Now);

        // The returned list holds the changed website farm itself.
        Assert.Same(websiteFarm, Assert.Single(changed));
        Assert.Contains(websiteFarm.Checklist, item => item.Text == "Gather");
        // The farm's alarm is kept on the configuration, keyed by the farm's RokId, and has no
        // repeat schedule because the kind is Single.
        var farmAlarm = Assert.Single(configuration.FarmAlarms);
        Assert.Equal("99", farmAlarm.FarmRokId);
        Assert.Null(farmAlarm.Alarm.RepeatSchedule);
        // The farms flag also reaches the Farm-mode account, but not main, since thisAccount is
        // false.
        Assert.Contains(farm.Tasks, task => task.Text == "Gather");
        Assert.DoesNotContain(main.Tasks, task => task.Text == "Gather");
    }

    [Fact]
    public void FutureTaskGoesToThisOrEveryAccount()
    {
        var (configuration, main, alt, _) = Accounts();
        // false limits the task to the given account; true at 141 adds it to every account in the
        // configuration.
        TaskCreation.AddFuture(configuration, main, new FutureTaskCreationRequest("Plan", false));
        Assert.Single(main.FutureTasks);
        Assert.Empty(alt.FutureTasks);
        TaskCreation.AddFuture(configuration, main, new FutureTaskCreationRequest("Plan", true));
        Assert.All(configuration.Accounts, account => Assert.Contains(account.FutureTasks, task => task.Text == "Plan"));
    }
}
