/*
 * Estimates an account's current village resources. It picks a starting snapshot, then adds
 * gathering reports, daily chest rewards and trades dated after that snapshot and no later than
 * now. Baseline chooses the starting snapshot, Calculate runs it forward, and TryAmount reads the
 * imported text amounts.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class VillageResourceEstimate
{
    /// <summary>
    /// A manual baseline is used unless an import is newer. Only then is one derived from the
    /// import, and any unreadable import falls back to the manual value, which may be null.
    /// </summary>
    public static FarmResourceSnapshot? Baseline(AppConfiguration configuration, string rokId)
    {
        configuration.VillageResourceBaselines.TryGetValue(rokId, out FarmResourceSnapshot? manual);
        // Only the stored RokId is trimmed, so rokId must already be trimmed to match.
        AccountSettings? account = configuration.Accounts.FirstOrDefault(a => a.RokId.Trim() == rokId);
        DateTimeOffset? imported = account?.Resources.LastResourceImportUtc;
        if (manual != null && (!imported.HasValue || manual.CapturedAtUtc >= imported.Value))
        {
            return manual;
        }
        if (account == null || !imported.HasValue)
        {
            return manual;
        }
        ResourceAmount[] amounts = [account.Resources.Breakdown.Food, account.Resources.Breakdown.Wood, account.Resources.Breakdown.Stone, account.Resources.Breakdown.Gold];
        List<decimal> village = [];
        foreach (ResourceAmount amount in amounts)
        {
            // The village part is the total minus the amount held in items: a total of "1.5M" with
            // "200K" from items gives 1,300,000.
            if (!TryAmount(amount.Total, out decimal total) || !TryAmount(amount.FromItems, out decimal items) || items > total)
            {
                return manual;
            }
            village.Add(total - items);
        }
        return new FarmResourceSnapshot { CapturedAtUtc = imported.Value, Food = village[0], Wood = village[1], Stone = village[2], Gold = village[3] };
    }

    public static Estimate Calculate(string rokId, FarmResourceSnapshot baseline, IEnumerable<GatheringEntry> entries, DateTimeOffset now, IEnumerable<DailyChestClaim>? claims = null, IEnumerable<TradeReport>? trades = null, AppConfiguration? configuration = null)
    {
        // Duplicate reports sharing receiver and ReportId collapse to the last one. Types 1 to 4
        // map to food, wood, stone and gold.
        List<GatheringEntry> reports = entries
            .GroupBy(e => (e.Receiver, e.ReportId))
            .Select(g => g.Last())
            .Where(e => e.Receiver == rokId && e.ReportAtUtc > baseline.CapturedAtUtc && e.ReportAtUtc <= now &&
                e.ResourceType is >= 1 and <= 4)
            .ToList();
        decimal Sum(int type) => reports.Where(e => e.ResourceType == type).Sum(e => (decimal)e.GatheredAmount);
        FarmResourceSnapshot gathered = new()
        {
            CapturedAtUtc = now,
            Food = Sum(1),
            Wood = Sum(2),
            Stone = Sum(3),
            Gold = Sum(4)
        };
        FarmResourceSnapshot current = new()
        {
            CapturedAtUtc = now,
            Food = baseline.Food + gathered.Food,
            Wood = baseline.Wood + gathered.Wood,
            Stone = baseline.Stone + gathered.Stone,
            Gold = baseline.Gold + gathered.Gold
        };
        // Each active claim in the window adds the fixed reward for its stage.
        foreach (DailyChestClaim claim in (claims ?? []).Where(c => c.Active && c.ClaimedAtUtc > baseline.CapturedAtUtc && c.ClaimedAtUtc <= now))
        {
            FarmResourceSnapshot reward = DailyChestRewards.Resources(claim.Stage);
            current.Food += reward.Food;
            current.Wood += reward.Wood;
            current.Stone += reward.Stone;
            current.Gold += reward.Gold;
        }
        // Trades are deduplicated the same way as reports. Outgoing trades subtract and incoming
        // trades add.
        foreach (TradeReport trade in (trades ?? []).GroupBy(t => (t.Receiver, t.ReportId)).Select(g => g.Last()).Where(t => t.Receiver == rokId && t.ReportAtUtc > baseline.CapturedAtUtc && t.ReportAtUtc <= now))
        {
            decimal sign = trade.Outgoing ? -1 : 1;
            current.Food += sign * trade.Food;
            current.Wood += sign * trade.Wood;
            current.Stone += sign * trade.Stone;
            current.Gold += sign * trade.Gold;
        }
        // The adjusted snapshot, configuration and the same time window are passed on under the
        // "City" label. Reports counts only gathering reports.
        StockTransactions.AddResources(current, configuration, rokId, "City", baseline.CapturedAtUtc, now);
        return new Estimate(baseline, gathered, current, reports.Count);
    }

    public sealed record Estimate(FarmResourceSnapshot Baseline, FarmResourceSnapshot Gathered, FarmResourceSnapshot Current, int Reports);

    public static bool TryAmount(string? text, out decimal result)
    {
        result = default;
        string input = (text ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        // The multiplier comes from the last character only, so "2.5M" becomes 2.5 × 1,000,000.
        bool suffixed = input.EndsWith('K') || input.EndsWith('M') || input.EndsWith('B');
        decimal multiplier = input.EndsWith('B') ? 1000000000m : input.EndsWith('M') ? 1000000m : input.EndsWith('K') ? 1000m : 1m;
        input = input.TrimEnd('K', 'M', 'B');
        // Without a suffix, digits grouped in threes are read as thousands separators, so "1.234"
        // and "1,234" both give 1234.
        if (!suffixed && Regex.IsMatch(input, @"^\d{1,3}([,.]\d{3})+$"))
        {
            input = input.Replace(",", "").Replace(".", "");
        }
        else
        {
            // Otherwise a comma is a decimal point: "1,5K" gives 1500.
            input = input.Replace(',', '.');
        }
        if (!decimal.TryParse(input, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal n) || n < 0)
        {
            return false;
        }
        // Multiplying a large value by a billion can exceed decimal's range, and that case returns
        // false.
        try
        {
            result = n * multiplier;
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
