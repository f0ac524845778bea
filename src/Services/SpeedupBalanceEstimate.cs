/*
 * Works out an account's current speedup minutes per category. Baseline picks a starting balance:
 * either the manual entry in the configuration or the OCR-imported account speedups, whichever is
 * newer. Calculate takes that balance and adds every known gain dated after it and no later than a
 * cutoff. Gains come from battle rewards, other reward reports, fort stock rewards, daily chest
 * claims, weekly VIP Shop claims and stock bookings. TryMinutes turns the imported text into
 * minutes.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Estimates speedups from a trusted balance plus known universal gains, without cross-account fallback.</summary>
public static class SpeedupBalanceEstimate
{
    public static SpeedupBalance? Baseline(AppConfiguration configuration, string rokId)
    {
        var manual = configuration.SpeedupBaselines.GetValueOrDefault(rokId);
        // The stored RokId is trimmed but the argument is not, so callers must pass an already
        // trimmed id for the account to be found.
        var resources = configuration.Accounts.FirstOrDefault(a => a.RokId.Trim() == rokId)?.Resources;
        // With no OCR import time the manual baseline is returned as is, which may be null.
        if (resources?.LastSpeedupImportUtc is not { } ocr) return manual;
        // On equal timestamps the manual baseline wins.
        if (manual is not null && manual.CapturedAtUtc >= ocr) return manual;
        var s = resources.Speedups;
        // If any of the five texts fails to parse, the OCR snapshot is dropped as a whole and the
        // manual baseline is used, even if it is older.
        if (!TryMinutes(s.Building, out var building) || !TryMinutes(s.Research, out var research) ||
            !TryMinutes(s.Training, out var training) || !TryMinutes(s.Healing, out var healing) ||
            !TryMinutes(s.Universal, out var universal))
            return manual;
        return new SpeedupBalance { CapturedAtUtc = ocr, Building = building, Research = research, Training = training, Healing = healing, Universal = universal };
    }

    public static SpeedupBalance? Calculate(string rokId, SpeedupBalance? baseline, IEnumerable<BarbarianEntry> battles, IEnumerable<DailyChestClaim> claims, DateTimeOffset now, IEnumerable<OtherRewardReport>? reports = null, IEnumerable<WeeklyVipShopClaim>? weeklyClaims = null, IEnumerable<FortReport>? forts = null, AppConfiguration? configuration = null)
    {
        if (baseline is null) return null;
        // Duplicate battle rows with the same receiver, report and attack keep only the last one.
        // The window excludes the baseline instant and includes now, so a gain is never counted
        // into both the baseline and the estimate.
        var matchingBattles = battles
            .GroupBy(b => (b.Receiver, b.ReportId, b.AttackId)).Select(g => g.Last())
            .Where(b => b.Receiver == rokId && b.BattleAtUtc > baseline.CapturedAtUtc && b.BattleAtUtc <= now).SelectMany(b => b.Rewards);
        var matchingReports = OtherRewardReport.RewardsSince(reports ?? [], rokId, baseline.CapturedAtUtc, now);
        var matchingForts = (forts ?? []).Where(f => f.Receiver == rokId)
            .GroupBy(f => (f.Receiver, f.ReportId, f.Kind)).Select(g => g.Last()).SelectMany(f => f.StockRewards(baseline.CapturedAtUtc, now));
        // Summed rewards are looked up by exact name, with an en dash, in the initializer below; a
        // name that is absent adds 0.
        var values = BarbarianRewardCatalog.Summarize(matchingBattles.Concat(matchingReports).Concat(matchingForts))
            .ToDictionary(t => t.Name, t => (decimal)t.Value);
        var result = new SpeedupBalance
        {
            CapturedAtUtc = now,
            Building = baseline.Building + values.GetValueOrDefault("Speedups – Building"),
            Research = baseline.Research + values.GetValueOrDefault("Speedups – Research"),
            Training = baseline.Training + values.GetValueOrDefault("Speedups – Training"),
            Healing = baseline.Healing + values.GetValueOrDefault("Speedups – Healing"),
            Universal = baseline.Universal + values.GetValueOrDefault("Speedups – Universal")
        };
        // Inactive claims are skipped, and the same (baseline, now] window applies.
        foreach (var claim in claims.Where(c => c.Active && c.ClaimedAtUtc > baseline.CapturedAtUtc && c.ClaimedAtUtc <= now))
        {
            var gain = DailyChestRewards.Speedups(claim.Stage);
            result.Building += gain.Building; result.Research += gain.Research;
            result.Training += gain.Training; result.Healing += gain.Healing; result.Universal += gain.Universal;
        }
        // Weekly VIP Shop: universal speedup items.
        foreach (var claim in (weeklyClaims ?? []).Where(c => c.Active && c.ClaimedAtUtc > baseline.CapturedAtUtc && c.ClaimedAtUtc <= now))
            result.Universal += WeeklyVipShopRewards.All.FirstOrDefault(r => r.Key == claim.Key)?.UniversalMinutes ?? 0;
        // Stock bookings are added only when a configuration is supplied.
        if (configuration is not null)
            StockTransactions.AddSpeedups(result, configuration, rokId, baseline.CapturedAtUtc, now);
        return result;
    }

    public static bool TryMinutes(string? text, out decimal minutes)
    {
        minutes = 0;
        // Lowercasing lets "2D" or "3H" parse the same as "2d" or "3h".
        var t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return false;
        // A bare number counts as minutes, with a comma read as a decimal point: "90" gives 90 and
        // "1,5" gives 1.5.
        if (decimal.TryParse(t.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out minutes))
            return minutes >= 0;
        var parts = Regex.Matches(t, @"(\d+(?:[.,]\d+)?)\s*([dhm])");
        // Any text left after the d/h/m tokens are removed rejects the input, so "2d x" fails
        // while "2d 3h" passes.
        if (parts.Count == 0 || Regex.Replace(t, @"(\d+(?:[.,]\d+)?)\s*([dhm])", "").Trim().Length > 0) return false;
        minutes = 0;
        foreach (Match part in parts)
        {
            if (!decimal.TryParse(part.Groups[1].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)) return false;
            // Example: "2d 3h 15m" gives 2×1440 + 3×60 + 15 = 3075. A repeated unit adds up, and
            // overflow returns false.
            try { minutes += amount * (part.Groups[2].Value == "d" ? 1440 : part.Groups[2].Value == "h" ? 60 : 1); }
            catch (OverflowException) { return false; }
        }
        return true;
    }
}
