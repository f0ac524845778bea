/*
 * Counts alarms that are due after a given moment, either for one account slot, for one farm, or
 * in total together with a notification count.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class AlarmBadgeCounter
{
    public static int ForAccount(AppConfiguration configuration, int slot, DateTimeOffset now)
    {
        var account = configuration.Accounts.FirstOrDefault(account => account.Slot == slot);
        // An unknown slot gives zero, and alarms due exactly at now are not counted.
        return account?.Alarms.Count(alarm => alarm.DueAtUtc > now) ?? 0;
    }

    public static int ForFarm(AppConfiguration configuration, string rokId, DateTimeOffset now) =>
        configuration.FarmAlarms.Count(item => item.FarmRokId == rokId && item.Alarm.DueAtUtc > now);

    public static int Total(AppConfiguration configuration, int notificationCount, DateTimeOffset now) =>
        notificationCount
        + configuration.Accounts.Sum(account => account.Alarms.Count(alarm => alarm.DueAtUtc > now))
        + configuration.FarmAlarms.Count(item => item.Alarm.DueAtUtc > now);
}
