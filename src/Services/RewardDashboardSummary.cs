/*
 * Turns barbarian, gathering and fort reward entries into dashboard totals. The barbarian methods
 * first keep only the last entry for each (Receiver, ReportId, AttackId), so a repeated attack
 * counts once. They then group the entries by report or by level group. Reward sums come from
 * BarbarianRewardCatalog, and commander experience is added under its own key.
 */
using System.Text.Json;

namespace RokAccountNotes.Services;

public static class RewardDashboardSummary
{
    public static readonly string[] Resources = ["Food", "Wood", "Stone", "Gold"];
    /// <summary>
    /// Used both as the AP cost of one report and as the bottle size in Bottles50Equivalent.
    /// </summary>
    public const int EstimatedApPerReport = 50;

    /// <summary>
    /// Counts rewarded attacks that are not the first attack of their report. The first attack has
    /// the earliest BattleAtUtc, with ties broken by ordinal AttackId. Without reportHistory, the
    /// deduplicated entries themselves define the first attacks. If the history has no matching
    /// report, the attack is not counted. Example: rewarded attacks A at 10:00 and B at 10:05 in
    /// one report give one free barbarian.
    /// </summary>
    public static BarbarianChainSavings ChainSavings(
        IEnumerable<BarbarianEntry> entries,
        IEnumerable<BarbarianEntry>? reportHistory = null)
    {
        var final = entries.GroupBy(e => (e.Receiver, e.ReportId, e.AttackId)).Select(g => g.Last()).ToList();
        var firstAttacks = (reportHistory ?? final).GroupBy(e => (e.Receiver, e.ReportId, e.AttackId)).Select(g => g.Last())
            .GroupBy(e => (e.Receiver, e.ReportId))
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.BattleAtUtc).ThenBy(e => e.AttackId, StringComparer.Ordinal).First().AttackId);
        return new(final.Count(e => HasDefeatReward(e) && firstAttacks.TryGetValue((e.Receiver, e.ReportId), out var first) && first != e.AttackId));
    }

    public static BarbarianApSummary BarbarianAp(IEnumerable<BarbarianEntry> entries)
    {
        var final = entries.GroupBy(e => (e.Receiver, e.ReportId, e.AttackId)).Select(g => g.Last()).ToList();
        var byReport = final.GroupBy(e => (e.Receiver, e.ReportId)).ToList();
        var reports = byReport.Count;
        // Each report is either single or a chain, so single plus chains equals reports.
        var single = byReport.Count(g => g.Count() == 1);
        var chains = byReport.Count(g => g.Count() > 1);
        // The cast to long keeps a large report count from overflowing int arithmetic.
        var ap = reports * (long)EstimatedApPerReport;
        return new(reports, single, chains, ap,
            ap == 0 ? new() : Barbs(final).ToDictionary(p => p.Key, p => p.Value / ap));
    }

    /// <summary>
    /// Groups are ordered by ascending level. Averages divide by the rewarded count only, and the
    /// Max guards a group without rewarded entries.
    /// </summary>
    public static IReadOnlyList<BarbarianLevelAverage> BarbarianLevelAverages(IEnumerable<BarbarianEntry> entries) =>
        entries.GroupBy(e => (e.Receiver, e.ReportId, e.AttackId)).Select(g => g.Last()).GroupBy(e => e.LevelGroup).OrderBy(g => g.Key)
            .Select(g => new BarbarianLevelAverage(
                g.Key,
                g.Count(HasDefeatReward),
                g.Count(e => HasDefeatReward(e) && e.RewardLimited),
                Barbs(g.Where(HasDefeatReward)).ToDictionary(p => p.Key, p => p.Value / Math.Max(1, g.Count(HasDefeatReward))))).ToList();

    /// <summary>
    /// An entry counts as a defeat when it gives commander experience or any positive reward
    /// amount.
    /// </summary>
    public static bool HasDefeatReward(BarbarianEntry entry) => entry.CommanderExperience > 0 || entry.Rewards.Any(r => r.Amount > 0);
    /// <summary>
    /// Unlike the other barbarian methods, this does not deduplicate repeated attacks.
    /// </summary>
    public static int BarbarianCount(IEnumerable<BarbarianEntry> entries) => entries.Count(HasDefeatReward);

    public static Dictionary<string, double> Gathering(
        IEnumerable<GatheringEntry> entries,
        IEnumerable<GatheringBonusEntry> bonuses) =>
        BarbarianRewardCatalog.SummarizeGathering(entries, bonuses).ToDictionary(r => r.Name, r => r.Value);

    public static Dictionary<string, double> Barbs(IEnumerable<BarbarianEntry> entries)
    {
        var entryList = entries.ToList();
        var totals = BarbarianRewardCatalog.Summarize(entryList.SelectMany(r => r.Rewards)).ToDictionary(r => r.Name, r => r.Value);
        // Overwrites any catalog total that already carries this key.
        totals["Commander XP"] = entryList.Sum(r => r.CommanderExperience);
        return totals;
    }

    /// <summary>
    /// Fort reports, the camp rewards among the other reward mails and the camp battles are matched
    /// together. A battle that fits a reward is counted with that reward only.
    /// </summary>
    public static IReadOnlyList<FortEncounter> FortEncounters(
        IEnumerable<FortReport> forts,
        IEnumerable<OtherRewardReport> other,
        IEnumerable<FortReport> campBattles) =>
        FortReportMatcher.MatchForCounting(forts
            .Concat(other.Select(FortReport.EncampmentReward).OfType<FortReport>())
            .Concat(campBattles));

    /// <summary>
    /// Rewarded encounters count as forts or camps; battles without a reward yet are counted
    /// apart and add no rewards.
    /// </summary>
    public static FortTotal Forts(IEnumerable<FortEncounter> encounters)
    {
        var list = encounters.ToList();
        var rewarded = list.Where(e => e.HasReward).ToList();
        return new(rewarded.Count(e => !e.Source.IsEncampment), rewarded.Count(e => e.Source.IsEncampment),
            list.Count - rewarded.Count, rewarded.Sum(e => e.Source.AwardedAp),
            BarbarianRewardCatalog.Summarize(rewarded.SelectMany(e => e.Source.Rewards)));
    }

    public static double ResourceAmount(IReadOnlyDictionary<string, double> totals, string resource) =>
        resource == "All resources" ? Resources.Sum(r => totals.GetValueOrDefault(r)) : totals.GetValueOrDefault(resource);

    public sealed record BarbarianChainSavings(int FreeBarbarians)
    {
        /// <summary>
        /// Each free barbarian saves 30 AP. Example: 5 free gives 150 AP, which is 3 bottles of 50.
        /// </summary>
        public long SavedAp => FreeBarbarians * 30L;
        public decimal Bottles50Equivalent => SavedAp / (decimal)EstimatedApPerReport;
    }
    public sealed record BarbarianApSummary(int ReportCount, int SingleReports, int ChainReports, long EstimatedAp,
        Dictionary<string, double> RewardsPerAp);
    public sealed record FortTotal(int Forts, int Camps, int AwaitingReward, double AwardedAp, IReadOnlyList<RewardTotal> Rewards);
    public sealed record BarbarianLevelAverage(int Level, int Count, int RewardLimitedCount, Dictionary<string, double> Rewards);
}
