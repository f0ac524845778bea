/*
 * Checks TaskScheduleService.NextDue, Advance and Describe against a fixed Friday 10:00 UTC. The
 * cases cover daily, weekly, interval, none and indefinite schedules, and show that Advance writes
 * NextDueUtc on the schedule it receives.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Task due times: TaskScheduleService.</summary>
public sealed class ScheduleTests
{
    /// <summary>
    /// A Friday at 10:00 UTC; the weekly case counts forward from this weekday.
    /// </summary>
    private static readonly DateTimeOffset Friday = new(2026, 12, 11, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void DailyDueIsStrictlyLater()
    {
        var schedule = new TaskSchedule { Kind = TaskScheduleKind.DailyAtTime, TimeOfDayMinutes = 10 * 60 };
        // A daily time equal to now is not due now; it moves to the next day.
        Assert.Equal(Friday.AddDays(1), TaskScheduleService.NextDue(schedule, Friday));
        schedule.TimeOfDayMinutes = 18 * 60;
        // 18:00 on the same day is eight hours ahead.
        Assert.Equal(Friday.AddHours(8), TaskScheduleService.NextDue(schedule, Friday));
    }

    [Fact]
    public void WeeklyDueFindsTheWeekday()
    {
        var schedule = new TaskSchedule { Kind = TaskScheduleKind.WeeklyAtTime, Weekday = 1, TimeOfDayMinutes = 9 * 60 };
        // Weekday 1 lands on the following Monday at 09:00, three days later.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero), TaskScheduleService.NextDue(schedule, Friday));
    }

    [Fact]
    public void AdvanceSkipsMissedOccurrencesAndNoneClears()
    {
        var schedule = new TaskSchedule { Kind = TaskScheduleKind.Interval, IntervalValue = 2, IntervalUnit = TaskIntervalUnit.Days, NextDueUtc = Friday.AddDays(-5) };
        // Stepping two days from five days back gives minus three, minus one, then plus one, the
        // first occurrence after now.
        TaskScheduleService.Advance(schedule, Friday);
        Assert.Equal(Friday.AddDays(1), schedule.NextDueUtc);

        schedule.Kind = TaskScheduleKind.None;
        // With kind None, Advance clears the due time.
        TaskScheduleService.Advance(schedule, Friday);
        Assert.Null(schedule.NextDueUtc);
    }

    [Fact]
    public void IndefiniteDoesNotRepeat()
    {
        var schedule = new TaskSchedule { Kind = TaskScheduleKind.Indefinite, NextDueUtc = Friday };
        TaskScheduleService.Advance(schedule, Friday);
        Assert.Null(schedule.NextDueUtc);
        // An indefinite task is due once and is described that way.
        Assert.Equal("Once", TaskScheduleService.Describe(schedule));
    }
}
