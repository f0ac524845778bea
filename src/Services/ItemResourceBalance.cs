/*
 * Estimates a receiver's resources as a baseline snapshot plus the gains recorded since it.
 * Baseline keeps the stored baseline unless the matching account has a newer resource import whose
 * four item amounts all parse; in that case it builds a fresh snapshot from the import. Calculate
 * adds type-2 rewards from reward reports, battles, gathering bonuses and forts after the baseline
 * time. It then adds VIP daily claims and finally applies Bag stock transactions for the same
 * window.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Keeps the inventory-heavy market portions of the item ledger without double counting local Bag/Kitchen records.</summary>
public static class ItemResourceBalance
{
    public static FarmResourceSnapshot? Baseline(AppConfiguration configuration, string receiver)
    {
        // When the receiver has no stored entry, TryGetValue leaves baseline null, and that null
        // is what gets returned on every fallback path.
        configuration.ItemResourceBaselines.TryGetValue(receiver, out var baseline);
        // Only the stored id is trimmed, so receiver must already be trimmed to match.
        var source = configuration.Accounts.FirstOrDefault(a => a.RokId.Trim() == receiver)?.Resources;
        // For example, a stored baseline captured at 10:00 against an import at 09:00 is kept;
        // with no import time at all, the stored value, possibly null, is returned.
        if (source?.LastResourceImportUtc is not { } imported || (baseline is not null && baseline.CapturedAtUtc >= imported))
            return baseline;

        var components = new[] { source.Breakdown.Food, source.Breakdown.Wood, source.Breakdown.Stone, source.Breakdown.Gold };
        var values = new decimal[4];
        for (var i = 0; i < components.Length; i++)
        {
            // If any one of the four amounts fails to parse, the stored baseline is used instead,
            // so an import is never taken in part.
            if (!VillageResourceEstimate.TryAmount(components[i].FromItems, out values[i])) return baseline;
        }

        // The fresh snapshot is returned but not written back to ItemResourceBaselines here.
        return new()
        {
            CapturedAtUtc = imported,
            Food = values[0],
            Wood = values[1],
            Stone = values[2],
            Gold = values[3]
        };
    }

    public static FarmResourceSnapshot Calculate(string receiver, FarmResourceSnapshot baseline,
        IEnumerable<OtherRewardReport> reports, IEnumerable<BarbarianEntry> battles, DateTimeOffset now,
        AppConfiguration? configuration = null, IEnumerable<GatheringBonusEntry>? bonuses = null,
        IEnumerable<FortReport>? forts = null)
    {
        // Flatten by direct resource amounts rather than display text or multiplying unit values. The
        // same reward identity can repeat within one capture, while battle totals are authoritative.
        var market = BarbarianRewardCatalog.Summarize(
            OtherRewardReport.RewardsSince(reports, receiver, baseline.CapturedAtUtc, now)
                .Concat(battles.GroupBy(b => (b.Receiver, b.ReportId, b.AttackId)).Select(g => g.Last())
                    .Where(b => b.Receiver == receiver && b.BattleAtUtc > baseline.CapturedAtUtc && b.BattleAtUtc <= now)
                    .SelectMany(b => b.Rewards))
                .Concat((bonuses ?? []).GroupBy(b => (b.Receiver, b.ReportId)).Select(g => g.Last())
                    .Where(b => b.Receiver == receiver)
                    .SelectMany(b => b.StockRewardsSince(baseline.CapturedAtUtc, now)))
                .Concat((forts ?? []).GroupBy(f => (f.Receiver, f.ReportId)).Select(g => g.Last())
                    .Where(f => f.Receiver == receiver)
                    .SelectMany(f => f.StockRewards(baseline.CapturedAtUtc, now)))
                .Where(r => r.Type == 2))
            .ToDictionary(r => r.Name, r => (decimal)r.Value);
        // Each VIP claim adds its level's fixed resources, and GetValueOrDefault starts a missing
        // key at 0 so the first claim creates it.
        foreach (var claim in VipDailyRewards.Since(configuration, receiver, baseline.CapturedAtUtc, now))
        {
            var resources = VipDailyRewards.Resources(claim.Level);
            market["Food"] = market.GetValueOrDefault("Food") + resources.Food;
            market["Wood"] = market.GetValueOrDefault("Wood") + resources.Wood;
            market["Stone"] = market.GetValueOrDefault("Stone") + resources.Stone;
            market["Gold"] = market.GetValueOrDefault("Gold") + resources.Gold;
        }
        // Each total is baseline plus gains, for example 1,000,000 Food plus 50,000 from rewards
        // gives 1,050,000, stamped at now.
        var result = new FarmResourceSnapshot
        {
            CapturedAtUtc = now,
            Food = baseline.Food + market.GetValueOrDefault("Food"),
            Wood = baseline.Wood + market.GetValueOrDefault("Wood"),
            Stone = baseline.Stone + market.GetValueOrDefault("Stone"),
            Gold = baseline.Gold + market.GetValueOrDefault("Gold")
        };
        // Bag transactions in the same window are applied to the finished totals after all reward
        // sources are summed.
        StockTransactions.AddResources(result, configuration!, receiver, "Bag", baseline.CapturedAtUtc, now);
        return result;
    }
}

/// <summary>Normalizes site text before it becomes calendar notes, purchase labels or display prose.</summary>
public static class JournalText
{
    /// <summary>
    /// Whole-word matching leaves "chestnut" untouched, while "3 CHESTS" becomes "3 Chests" and "a
    /// chest" becomes "a Chest".
    /// </summary>
    public static string Chests(string text) => System.Text.RegularExpressions.Regex.Replace(
        text, @"\bchests?\b", m => m.Value.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? "Chests" : "Chest", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Tags are stripped before entities are decoded, so "&amp;lt;b&amp;gt;" survives as the
    /// literal text "&lt;b&gt;", while "&lt;b&gt;Gold &amp;amp; Chest&lt;/b&gt;" becomes "Gold
    /// &amp; Chest".
    /// </summary>
    public static string Clean(string? text) =>
        Chests(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "")).Trim());

    public static string Purchase(string? text)
    {
        text = Clean(text);
        // For example, "You have purchased: 5 chests" becomes "Purchased: 5 Chests"; everything
        // after the first "purchased:" is kept.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"(?:you have purchased|purchased)\s*:\s*(.+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (match.Success) return $"Purchased: {match.Groups[1].Value.Trim()}";

        // The bundle label is narrative, not a reward format.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"\[History\]\s*|Bundle Successfully Purchased\s*[·:]?\s*", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        // Text that is empty after the labels are removed yields plain "Purchased".
        return text.Length == 0 ? "Purchased" : $"Purchased: {text}";
    }
}
