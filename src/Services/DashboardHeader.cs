/*
 * Builds the header's event, alarm and chest texts from one snapshot and a caller-supplied time.
 * Each pick is the earliest entry strictly after now. When no alarm is pending, the local text
 * falls back to the next daily task check.
 */
using System.Globalization;
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>One-line dashboard header.</summary>
public sealed record DashboardHeader(string Alliance, string Local, string LocalKey, string Chests)
{
    /// <summary>Next event, next alarm or task check, and running chest timer in the visible account scope.</summary>
    public static DashboardHeader Build(NotesDataSnapshot snapshot, IEnumerable<AllianceCalendarEvent> events, DateTimeOffset now)
    {
        var config = snapshot.Configuration;
        // Events starting exactly at now are excluded, and equal start times go to the
        // alphabetically first account name.
        var @event = events.Where(e => e.StartsAtUtc > now).OrderBy(e => e.StartsAtUtc).ThenBy(e => e.AccountName).FirstOrDefault();
        // Account and farm alarms are merged, each tagged with an account:slot or farm:id key that
        // becomes LocalKey. If none lies in the future, the default tuple leaves Alarm null.
        var alarm = snapshot.VisibleAccounts
            .SelectMany(a => a.Alarms.Select(x => (Alarm: x, Owner: a.AccountName, Key: $"account:{a.Slot}")))
            .Concat(config.FarmAlarms.Select(a => (a.Alarm, Owner: a.FarmName, Key: $"farm:{a.FarmRokId}")))
            .Where(a => a.Alarm.DueAtUtc > now)
            .OrderBy(a => a.Alarm.DueAtUtc)
            .FirstOrDefault();
        var local = alarm.Alarm is null ? "No Alarms" : $"{alarm.Owner} · {Date(alarm.Alarm.DueAtUtc)} · {alarm.Alarm.Reason}";
        if (alarm.Alarm is null && config.General.TaskReminders is { Enabled: true } reminders
            && reminders.MinuteOfDayUtc is >= 0 and < 1440)
        {
            var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddMinutes(reminders.MinuteOfDayUtc);
            var due = today;
            // Steps forward whole days until the slot is after now, after the last processed date
            // and not before reminders were enabled. For example, at 10:00 with minute 600,
            // today's 10:00 slot is not after now, so tomorrow's slot is shown.
            while (due <= now || reminders.LastProcessedDateUtc >= DateOnly.FromDateTime(due.UtcDateTime)
                || reminders.EnabledAtUtc is { } enabled && enabled > due)
                due = due.AddDays(1);
            local = $"Task check · {Date(due)}";
        }
        var checklist = snapshot.VisibleAccounts
            .Select(a => (Checklist: a.RecurringChecklist, Owner: a.AccountName))
            .Concat(snapshot.Farms.Where(f => !snapshot.VisibleAccounts.Any(a => a.RokId == f.RokId))
                .Where(f => config.FarmRecurringChecklists.ContainsKey(f.RokId))
                .Select(f => (Checklist: config.FarmRecurringChecklists[f.RokId], Owner: f.Name)))
            .Where(x => x.Checklist.GoldenChestTimerStarted && x.Checklist.GoldenChestNextDueUtc > now)
            .OrderBy(x => x.Checklist.GoldenChestNextDueUtc)
            .FirstOrDefault();
        var age = checklist.Checklist?.GoldenChestNextDueUtc is { } next ? next - now : (TimeSpan?)null;
        var nextEvent = @event is null ? "No upcoming events"
            : $"{@event.AccountName} · {Date(@event.StartsAtUtc)} · {@event.Title}{(string.IsNullOrWhiteSpace(@event.Info) ? "" : $" · {@event.Info}")}";
        // Hours are total hours and not capped at 24, so 26 h 5 min prints 26:05:00. LocalKey
        // stays empty unless an alarm supplied the text.
        return new DashboardHeader(nextEvent, local, alarm.Alarm is null ? "" : alarm.Key,
            age is { } rem ? $"{checklist.Owner} in {(int)rem.TotalHours:00}:{rem.Minutes:00}:{rem.Seconds:00}" : "No running timers");
    }

    /// <summary>
    /// Invariant culture keeps weekday names and separators fixed whatever the user's locale.
    /// </summary>
    private static string Date(DateTimeOffset time) => time.UtcDateTime.ToString("ddd dd.MM. HH:mm 'UTC'", CultureInfo.InvariantCulture);
}
