using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>
/// Conservatively projects optional material reward sources forward by day.
/// </summary>
public static class MaterialForecast
{
    /// <summary>Predicted dates by which the current snapshot and all continuing sources reach the target.</summary>
    public sealed record Estimate(DateTimeOffset? CurrentSupply, DateTimeOffset? PermanentSupply);

    /// <summary>Evaluates immediate supply and every selected continuing source over day boundaries.</summary>
    public static Estimate Calculate(AccountSettings account, DateTimeOffset now)
    {
        // Keep the materialized supply and all enabled continuing sources in one
        // calculation. Each queryable source is therefore counted exactly once
        // by the shared reward balance before closed-form arithmetic projects it.
        var state = account.Materials.Calculator; var settings = account.Materials;
        // A zero or negative packet duration yields no daily packs, so any remaining crafting
        // makes a day unreachable.
        var dailyPacks = settings.ForecastProduction ? MaterialProduction.DailyPacks(state.PacketDurationSeconds) : 0;
        var vip = VipDailyRewards.Materials(account.VipLevel ?? 0);
        var supplyDays = settings.ForecastSupply && settings.DailySupportEnabled
            ? Math.Max(0, settings.DailySupportDaysRemaining) : 0;

        bool Reaches(bool permanent, int days)
        {
            // Every array is copied so each trial day starts from the unchanged snapshot and
            // trials cannot add to each other.
            var projected = new MaterialCalculatorState
            {
                TargetQuality = state.TargetQuality,
                Required = state.Required.ToArray(),
                WishlistGray = state.WishlistGray.ToArray(),
                Owned = state.Owned.Select(materials => materials.ToArray()).ToArray(),
                RandomChests = state.RandomChests.ToArray(),
                ChoiceChests = state.ChoiceChests.ToArray()
            };
            if (settings.ForecastVip) projected.ChoiceChests[vip.ChestIndex] += checked(days * vip.Amount);
            // In the permanent estimate daily support never runs out; otherwise it stops after the
            // remaining support days.
            projected.ChoiceChests[1] += checked(20 * (permanent && settings.ForecastSupply ? days : Math.Min(days, supplyDays)));
            if (settings.ForecastDailyChests)
            {
                projected.RandomChests[0] += checked(4 * days);
                projected.RandomChests[1] += checked(5 * days);
            }

            var anchor = WeeklyVipShopRewards.Week(now).AddDays(7);
            // For example, with now on a Wednesday and a week anchor of the following Monday, day
            // 5 is before the anchor and counts no shop, while day 12 counts two.
            var target = DateOnly.FromDateTime(now.UtcDateTime).AddDays(days);
            // The first shop cycle begins one week after the calendar week.
            var completedShops = target < anchor ? 0 : (target.DayNumber - anchor.DayNumber) / 7 + 1;
            foreach (var reward in WeeklyVipShopRewards.All)
            {
                var enabled = reward.Quality switch
                {
                    0 => settings.ForecastWeeklyGray,
                    2 => settings.ForecastWeeklyBlue,
                    3 => settings.ForecastWeeklyPurple,
                    4 => settings.ForecastWeeklyGold,
                    _ => false
                };
                if (enabled) projected.ChoiceChests[reward.Quality] += checked(completedShops * reward.Count);
            }

            // The target is reached once the crafting the calculator still
            // requires can be covered by the production of the elapsed days.
            if (MaterialCalculatorService.Calculate(projected).Rows.Sum(r => r.Craftings) > dailyPacks * (long)days)
                return false;

            return true;
        }

        return new(Earliest(false), Earliest(true));

        DateTimeOffset? Earliest(bool permanent)
        {
            // Already reachable with no extra days reports now itself, which Refresh relies on to
            // recognise "still reached".
            if (Reaches(permanent, 0)) return now;
            // Expand until feasible, then narrow down to the first feasible day.
            var high = 1;
            while (high < 36500 && !Reaches(permanent, high)) high = Math.Min(36500, high * 2);
            if (!Reaches(permanent, high)) return null;
            var low = 0;
            // Binary search assumes reaching is monotonic in days: once reached, every later day
            // also reaches.
            while (high - low > 1)
            {
                var middle = low + (high - low) / 2;
                if (Reaches(permanent, middle)) high = middle; else low = middle;
            }
            // Results other than now are midnight UTC of the day found, not now plus whole days.
            return new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddDays(high);
        }
    }

    /// <summary>Stores predictions, keeping an earlier reached date while the target is still reached now.</summary>
    public static void Refresh(AccountSettings account, DateTimeOffset now)
    {
        // An earlier stored date is kept only while the target is still reached today, so the
        // first time it was reached is not overwritten each refresh.
        DateTimeOffset? Stable(DateTimeOffset? previous, DateTimeOffset? next) =>
            next == now && previous is { } previousDate && previousDate <= now ? previousDate : next;
        var estimate = Calculate(account, now);
        account.Materials.EstimatedReadyUtc = Stable(account.Materials.EstimatedReadyUtc, estimate.CurrentSupply);
        account.Materials.PermanentSupplyReadyUtc = Stable(account.Materials.PermanentSupplyReadyUtc, estimate.PermanentSupply);
    }
}
