/*
 * Adds stock bookings to resource and speedup totals and keeps a daily speedup history.
 * CaptureMidnights walks every account that has a RokId and a baseline. It recalculates the
 * balance at each of the last seven UTC midnights through SpeedupBalanceEstimate, which itself
 * calls AddSpeedups. Only snapshots whose values differ are replaced.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class StockTransactions
{
    /// <summary>
    /// Counts non-reversed bookings in the (since, now] window that match the account, category and
    /// kind exactly. A null configuration gives 0.
    /// </summary>
    public static decimal Sum(AppConfiguration c, string id, string category, string kind, DateTimeOffset since, DateTimeOffset now) => c is null ? 0 : c.StockBookings.Where(b => b.AccountId == id && b.Category == category && b.Kind == kind && !b.Reversed && b.AtUtc > since && b.AtUtc <= now).Sum(b => b.Amount);
    public static void AddResources(FarmResourceSnapshot stock, AppConfiguration c, string id, string category, DateTimeOffset since, DateTimeOffset now)
    {
        stock.Food += Sum(c, id, category, "Food", since, now); stock.Wood += Sum(c, id, category, "Wood", since, now); stock.Stone += Sum(c, id, category, "Stone", since, now); stock.Gold += Sum(c, id, category, "Gold", since, now);
    }
    public static void AddSpeedups(SpeedupBalance s, AppConfiguration c, string id, DateTimeOffset since, DateTimeOffset now)
    {
        s.Building += Sum(c, id, "Speedups", "Building", since, now); s.Research += Sum(c, id, "Speedups", "Research", since, now); s.Training += Sum(c, id, "Speedups", "Training", since, now); s.Healing += Sum(c, id, "Speedups", "Healing", since, now); s.Universal += Sum(c, id, "Speedups", "Universal", since, now);
    }

    /// <summary>Replays the last seven UTC midnights from the given reports and updates changed snapshots.</summary>
    public static bool CaptureMidnights(AppConfiguration c, IReadOnlyList<BarbarianEntry> battles, IReadOnlyList<OtherRewardReport> reports, IReadOnlyList<FortReport> forts, DateTimeOffset now)
    {
        var changed = false;
        foreach (var account in c.Accounts.Where(a => !string.IsNullOrWhiteSpace(a.RokId)))
        {
            var id = account.RokId.Trim();
            var baseline = SpeedupBalanceEstimate.Baseline(c, id);
            if (baseline is null) continue;
            // History for an account is created on first use.
            if (!c.SpeedupHistory.TryGetValue(id, out var history)) c.SpeedupHistory[id] = history = [];
            // Midnight UTC of the current day; the loop covers it and the six days before it.
            var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
            for (var day = today.AddDays(-6); day <= today; day = day.AddDays(1))
            {
                // Days before the baseline are skipped, since no estimate exists for them.
                if (day < baseline.CapturedAtUtc) continue;
                // The result is never null here because the baseline was checked above.
                var calculated = SpeedupBalanceEstimate.Calculate(id, baseline, battles, DailyChestRewards.Claims(c, id), day, reports, WeeklyVipShopRewards.Claims(c, id), forts, c)!;
                var existing = history.FirstOrDefault(s => s.CapturedAtUtc == day);
                // A snapshot whose five values are all equal is left untouched, so an unchanged
                // replay reports no change.
                if (existing is not null && existing.Building == calculated.Building && existing.Research == calculated.Research && existing.Training == calculated.Training && existing.Healing == calculated.Healing && existing.Universal == calculated.Universal) continue;
                // A changed snapshot is replaced, keeping one entry per midnight.
                if (existing is not null) history.Remove(existing);
                history.Add(calculated);
                changed = true;
            }
        }
        // True when any account's history was added to or replaced.
        return changed;
    }
}
