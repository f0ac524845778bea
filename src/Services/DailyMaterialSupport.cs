/*
 * Credits 20 green choice material chests a day for a limited number of days, extended by 7 days
 * per supply purchase. RegisterPurchase and Configure both call Tick first so elapsed days are
 * credited under the old settings before anything changes. Tick adds chests to the calculator and
 * per-day stock credits, skips days the calculator's scan baseline already covers, then refreshes
 * the material checklist and signals a change.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Adds seven days of material chests from one verified supply purchase.</summary>
public static class DailyMaterialSupport
{
    public const int GreenChoiceChestsPerDay = 20;

    public static bool RegisterPurchase(AccountSettings account, MaterialSupplyPurchase purchase, DateTimeOffset now)
    {
        var materials = account.Materials;
        // A purchase is rejected if it was for a different account, is dated after now, or its
        // report id was already counted.
        if (account.RokId.Trim() != purchase.Receiver || purchase.PurchasedAtUtc > now ||
            materials.DailySupportPurchaseIds.Contains(purchase.ReportId)) return false;
        Tick(account, now);
        // checked makes an overflowing day count throw OverflowException instead of wrapping.
        var days = checked(materials.DailySupportDaysRemaining + 7);
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // When support is off and today was not already started by an earlier purchase, today's
        // chests are credited at once and one of the 7 days is used: from 0 days remaining, 7 days
        // becomes 6 and today is the last credited day.
        if (!materials.DailySupportEnabled && (materials.DailySupportPurchaseIds.Count == 0 ||
                materials.DailySupportLastDayUtc != today))
        {
            materials.DailySupportLastDayUtc = DateOnly.FromDateTime(now.UtcDateTime);
            var calculator = materials.Calculator;
            calculator.ChoiceChests[1] = checked(calculator.ChoiceChests[1] + GreenChoiceChestsPerDay);
            MaterialStockCredit.Add(account, "support-purchase:" + purchase.ReportId, now,
                "Daily material supply", "Choice material chests (Green)", GreenChoiceChestsPerDay);
            days--;
            MaterialCalculatorService.ApplyToChecklist(materials, MaterialCalculatorService.Calculate(calculator),
                calculator.PacketDurationSeconds, now);
        }
        materials.DailySupportDaysRemaining = days;
        materials.DailySupportEnabled = true;
        materials.DailySupportPurchaseIds.Add(purchase.ReportId);
        MaterialRewardBalance.NotifyChanged(account);
        return true;
    }

    public static void Configure(AccountSettings account, bool enabled, int days, DateTimeOffset now)
    {
        // Enabling needs at least one day; disabling ignores days and keeps the remaining count.
        if (enabled && days < 1) throw new ArgumentOutOfRangeException(nameof(days));
        Tick(account, now);
        var materials = account.Materials;
        if (!enabled)
        {
            materials.DailySupportEnabled = false;
            return;
        }
        // Turning support back on starts counting from today, so days spent disabled are never
        // credited.
        if (!materials.DailySupportEnabled)
            materials.DailySupportLastDayUtc = DateOnly.FromDateTime(now.UtcDateTime);
        materials.DailySupportDaysRemaining = days;
        materials.DailySupportEnabled = true;
    }

    /// <summary>Adds elapsed days before expiry, including a resume at cap after a process was closed.</summary>
    public static bool Tick(AccountSettings account, DateTimeOffset now)
    {
        var materials = account.Materials;
        // Returns false without changes when support is off or no days remain.
        if (!materials.DailySupportEnabled || materials.DailySupportDaysRemaining <= 0) return false;
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // The first tick with no recorded day only records today and credits nothing.
        if (materials.DailySupportLastDayUtc is not { } lastDay)
        {
            materials.DailySupportLastDayUtc = today;
            return true;
        }
        // Credited days are limited by the remaining days: last day D, today D+3 and 5 remaining
        // gives 3 eligible days.
        var eligibleDays = Math.Min(materials.DailySupportDaysRemaining, today.DayNumber - lastDay.DayNumber);
        if (eligibleDays <= 0) return false;
        var calculator = materials.Calculator;
        var baseline = calculator.RewardBaselineUtc ?? calculator.LastScanUtc;
        // Days up to the calculator's baseline are assumed to be in the scanned chest count
        // already: with baseline D+1 one day is skipped, so 40 chests are added and credits are
        // written for D+2 and D+3.
        var alreadyModeled = baseline is null ? 0 :
            Math.Clamp(DateOnly.FromDateTime(baseline.Value.UtcDateTime).DayNumber - lastDay.DayNumber,
                0, eligibleDays);
        var modeled = checked(calculator.ChoiceChests[1] + (eligibleDays - alreadyModeled) * GreenChoiceChestsPerDay);
        calculator.ChoiceChests[1] = modeled;
        for (var offset = alreadyModeled + 1; offset <= eligibleDays; offset++)
        {
            var chestDay = lastDay.AddDays(offset);
            MaterialStockCredit.Add(account, $"support:{chestDay:yyyy-MM-dd}",
                new DateTimeOffset(chestDay.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
                "Daily material supply", "Choice material chests (Green)", GreenChoiceChestsPerDay);
        }
        // Remaining days drop by every eligible day, including days already counted in the scan;
        // support switches off when they reach 0.
        materials.DailySupportDaysRemaining -= eligibleDays;
        materials.DailySupportLastDayUtc = lastDay.AddDays(eligibleDays);
        materials.DailySupportEnabled = materials.DailySupportDaysRemaining > 0;
        MaterialCalculatorService.ApplyToChecklist(materials, MaterialCalculatorService.Calculate(calculator),
            calculator.PacketDurationSeconds, now);
        MaterialRewardBalance.NotifyChanged(account);
        return true;
    }
}
