/*
 * Tracks weekly VIP shop purchases as per-week claims and turns them into choice-chest counts in
 * an account's material calculator. SetClaim records or toggles a claim in a checklist state, and
 * Claims reads them back by account or farm ID. Reconcile then sums the active claims made after
 * the calculator's baseline and applies only the difference from what it applied last time.
 * Because of this, Reconcile can run repeatedly without counting the same chests twice.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class WeeklyVipShopClaim
{
    public string Key { get; set; } = "";
    public DateTimeOffset ClaimedAtUtc { get; set; }
    public bool Active { get; set; } = true;
}

public static class WeeklyVipShopRewards
{
    /// <summary>
    /// Quality is used as an index into five-slot chest arrays, so it must stay in the range 0 to
    /// 4.
    /// </summary>
    public sealed record Reward(string Key, string Text, int Quality, int Count, int UniversalMinutes = 0);
    public static readonly Reward[] All =
    [
        new("vip-shop-gray", "VIP Shop buyed", 0, 50, 250),
        new("vip-shop-blue", "VIP Shop 15 Blue Materials Chests buyed", 2, 15),
        new("vip-shop-purple", "VIP Shop 15 Purple Material Chests buyed", 3, 15),
        new("vip-shop-gold", "VIP Shop 5 Gold Material Chests Buyed", 4, 5)
    ];
    /// <summary>
    /// Matching ignores case and surrounding whitespace in the input text; it returns null when
    /// nothing matches.
    /// </summary>
    public static Reward? ForText(string text) => All.FirstOrDefault(r => string.Equals(r.Text, text.Trim(), StringComparison.OrdinalIgnoreCase));
    public static IEnumerable<DailyTaskDefinition> Definitions => All.Select(r => new DailyTaskDefinition { Key = r.Key, Text = r.Text, Recurrence = ChecklistRecurrence.Weekly, KeepCompletedVisible = true });
    /// <summary>
    /// Returns the Monday that starts the UTC week. For a Sunday, (0+6)%7 = 6, so it steps back six
    /// days; for a Wednesday, (3+6)%7 = 2.
    /// </summary>
    public static DateOnly Week(DateTimeOffset now) { var d = DateOnly.FromDateTime(now.UtcDateTime); return d.AddDays(-(((int)now.UtcDateTime.DayOfWeek + 6) % 7)); }
    public static void SetClaim(RecurringChecklistState state, string key, bool active, DateTimeOffset now)
    {
        if (!All.Any(r => r.Key == key)) return;
        // The ID combines the week start and the reward key, so each reward has at most one claim
        // per week.
        var id = $"{Week(now):yyyy-MM-dd}:{key}";
        // Turning off a claim that does not exist does nothing, so no inactive placeholder records
        // are created.
        if (!state.WeeklyVipShopClaims.TryGetValue(id, out var claim) && !active) return;
        // A new claim is stamped with now; turning an existing claim back on keeps its original
        // claim time.
        claim ??= state.WeeklyVipShopClaims[id] = new WeeklyVipShopClaim { Key = key, ClaimedAtUtc = now };
        claim.Active = active;
    }
    /// <summary>
    /// The account's RokId is trimmed but the id argument is not; farm checklists are the fallback,
    /// and an empty sequence is returned when neither matches.
    /// </summary>
    public static IEnumerable<WeeklyVipShopClaim> Claims(AppConfiguration config, string id)
        => (config.Accounts.FirstOrDefault(a => a.RokId.Trim() == id)?.RecurringChecklist ?? config.FarmRecurringChecklists.GetValueOrDefault(id))?.WeeklyVipShopClaims.Values ?? Enumerable.Empty<WeeklyVipShopClaim>();
    public static bool Reconcile(AccountSettings account, DateTimeOffset now)
    {
        var calc = account.Materials.Calculator;
        // When there is no baseline, it is set to the last scan time or to one tick before the
        // earliest claim, so that the strict greater-than filter below still counts that claim.
        if (calc.RewardBaselineUtc is null && account.RecurringChecklist.WeeklyVipShopClaims.Count > 0)
            MaterialRewardBalance.ResetBaseline(
                calc,
                calc.LastScanUtc ?? account.RecurringChecklist.WeeklyVipShopClaims.Values.Min(c => c.ClaimedAtUtc).AddTicks(-1));
        var since = calc.RewardBaselineUtc ?? calc.LastScanUtc ?? DateTimeOffset.MinValue;
        var desired = new int[5];
        // Only active claims in the window (since, now] count; checked arithmetic throws on
        // overflow instead of wrapping.
        foreach (var claim in account.RecurringChecklist.WeeklyVipShopClaims.Values.Where(c => c.Active && c.ClaimedAtUtc > since && c.ClaimedAtUtc <= now))
            if (All.FirstOrDefault(r => r.Key == claim.Key) is { } reward) desired[reward.Quality] = checked(desired[reward.Quality] + reward.Count);
        var changed = false;
        for (var quality = 0; quality < 5; quality++)
        {
            // Example: if a gray claim was applied earlier (50) and has now been deactivated,
            // desired is 0, delta is -50, and the chests drop by 50, never below zero.
            var delta = desired[quality] - calc.AppliedWeeklyChoiceChests[quality];
            calc.ChoiceChests[quality] = Math.Max(0, checked(calc.ChoiceChests[quality] + delta));
            changed |= delta != 0;
        }
        // Storing desired as the applied amount is what stops the next call from adding the same
        // chests again.
        calc.AppliedWeeklyChoiceChests = desired;
        if (changed)
            MaterialRewardBalance.NotifyChanged(account);
        return changed;
    }
}
