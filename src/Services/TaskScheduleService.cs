/*
 * Computes the next UTC due time for a task schedule and renders a short label for it. Advance is
 * the stateful entry point. It clamps the fields, then repeatedly steps NextDueUtc through NextDue
 * until it is strictly after now, which skips any missed occurrences. NextDaily and NextWeekly
 * work from the UTC calendar date, while interval schedules simply add a fixed duration.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class TaskScheduleService
{
    public static DateTimeOffset NextDue(TaskSchedule schedule, DateTimeOffset afterUtc)
    {
        var after = afterUtc.ToUniversalTime();
        return schedule.Kind switch
        {
            TaskScheduleKind.DailyAtTime => NextDaily(schedule, after),
            TaskScheduleKind.WeeklyAtTime => NextWeekly(schedule, after),
            TaskScheduleKind.Interval => afterUtc.Add(Interval(schedule)),
            _ => afterUtc
        };
    }
    /// <summary>
    /// Weekday uses DayOfWeek numbering, so 0 is Sunday and 6 is Saturday.
    /// </summary>
    public static void Normalize(TaskSchedule schedule)
    {
        schedule.Weekday = Math.Clamp(schedule.Weekday, 0, 6);
        schedule.TimeOfDayMinutes = Math.Clamp(schedule.TimeOfDayMinutes, 0, 1439);
        schedule.IntervalValue = Math.Clamp(schedule.IntervalValue, 1, 999);
    }
    public static TaskSchedule Clone(TaskSchedule? source) => source is null ? new() : new TaskSchedule
    {
        Kind = source.Kind,
        Weekday = source.Weekday,
        TimeOfDayMinutes = source.TimeOfDayMinutes,
        IntervalValue = source.IntervalValue,
        IntervalUnit = source.IntervalUnit,
        NextDueUtc = source.NextDueUtc
    };
    public static void Advance(TaskSchedule schedule, DateTimeOffset nowUtc)
    {
        Normalize(schedule);
        // None and Indefinite have no due time.
        if (schedule.Kind is TaskScheduleKind.None or TaskScheduleKind.Indefinite) { schedule.NextDueUtc = null; return; }
        var next = schedule.NextDueUtc ?? nowUtc;
        // With an 8-hour interval, a NextDueUtc of 01:00 and a now of 20:00, the loop steps to
        // 09:00, then 17:00, then 01:00 the next day, and stores that last value.
        do next = NextDue(schedule, next); while (next <= nowUtc);
        schedule.NextDueUtc = next;
    }
    public static string Describe(TaskSchedule? schedule) => schedule is null || schedule.Kind == TaskScheduleKind.None ? "Once" : schedule.Kind switch
    {
        TaskScheduleKind.DailyAtTime => "Daily", TaskScheduleKind.WeeklyAtTime => "Every " + ((DayOfWeek)schedule.Weekday).ToString()[..3],
        TaskScheduleKind.Interval => $"Every {schedule.IntervalValue} " + (schedule.IntervalUnit == TaskIntervalUnit.Hours ? schedule.IntervalValue == 1 ? "hour" : "hours" : schedule.IntervalUnit == TaskIntervalUnit.Weeks ? schedule.IntervalValue == 1 ? "week" : "weeks" : schedule.IntervalValue == 1 ? "day" : "days"),
        _ => "Once"
    };
    static DateTimeOffset NextDaily(TaskSchedule schedule, DateTimeOffset utcAfter)
    {
        var next = new DateTimeOffset(utcAfter.Year,utcAfter.Month,utcAfter.Day,schedule.TimeOfDayMinutes/60,schedule.TimeOfDayMinutes%60,0,TimeSpan.Zero);
        // If the time today is not strictly after utcAfter, the result is tomorrow, e.g. 09:00
        // checked at 10:00 gives 09:00 the next day.
        return next > utcAfter ? next : next.AddDays(1);
    }
    static DateTimeOffset NextWeekly(TaskSchedule schedule, DateTimeOffset utcAfter)
    {
        // With Weekday 3 (Wednesday) and a Friday (5), ahead is (3-5+7)%7 = 5 days.
        int ahead = (schedule.Weekday - (int)utcAfter.DayOfWeek + 7) % 7;
        var next = new DateTimeOffset(utcAfter.Year,utcAfter.Month,utcAfter.Day,schedule.TimeOfDayMinutes/60,schedule.TimeOfDayMinutes%60,0,TimeSpan.Zero).AddDays(ahead);
        // When the target is the same weekday but the time has already passed, the result moves a
        // full week ahead.
        return next > utcAfter ? next : next.AddDays(7);
    }
    /// <summary>
    /// Any unit other than Hours or Weeks is treated as days.
    /// </summary>
    static TimeSpan Interval(TaskSchedule schedule) => schedule.IntervalUnit switch
    {
        TaskIntervalUnit.Hours => TimeSpan.FromHours(schedule.IntervalValue),
        TaskIntervalUnit.Weeks => TimeSpan.FromDays(7*schedule.IntervalValue),
        _ => TimeSpan.FromDays(schedule.IntervalValue)
    };
}
