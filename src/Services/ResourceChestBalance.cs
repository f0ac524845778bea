using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Estimates unopened resource chests from a counted baseline plus later report rewards.</summary>
public static class ResourceChestBalance
{
    public sealed record Estimate(long Current);

    /// <summary>
    /// The baseline count plus item rewards (type 2) whose subtype is the chest's report item id,
    /// received in (baseline time, now] from battles, gathering bonuses, forts and other reports.
    /// Repeated imports of one battle or report count once. For item 7005 the assumed Trophy
    /// Hunter adds 15 per defeated barbarian with a primary Peacekeeping commander.
    /// </summary>
    public static Estimate Calculate(string rokId, int key, ResourceChestBaseline baseline, IEnumerable<BarbarianEntry> battles,
        IEnumerable<GatheringBonusEntry> bonuses, DateTimeOffset now, IEnumerable<OtherRewardReport>? reports = null, IEnumerable<FortReport>? forts = null)
    {
        if (ResourceChestCatalog.All.FirstOrDefault(d => d.Key == key)?.ReportItemId is not { } item) return new(baseline.Count);
        var since = baseline.CapturedAtUtc;
        var defeats = battles.GroupBy(b => (b.Receiver, b.ReportId, b.AttackId)).Select(g => g.Last())
            .Where(b => b.Receiver == rokId && b.BattleAtUtc > since && b.BattleAtUtc <= now).ToArray();
        var rewards = defeats.SelectMany(b => b.Rewards)
            .Concat(OtherRewardReport.RewardsSince(reports ?? [], rokId, since, now))
            .Concat(bonuses.GroupBy(b => (b.Receiver, b.ReportId)).Select(g => g.Last())
                .Where(b => b.Receiver == rokId).SelectMany(b => b.StockRewardsSince(since, now)))
            .Concat((forts ?? []).GroupBy(f => (f.Receiver, f.ReportId)).Select(g => g.Last())
                .Where(f => f.Receiver == rokId).SelectMany(f => f.StockRewards(since, now)));
        var gained = (long)rewards.Where(r => r.Type == 2 && r.SubType == item).Sum(r => r.Amount);
        if (item == 7005)
            gained += 15L * defeats.Count(b => RewardDashboardSummary.HasDefeatReward(b) && CommanderIdentity.IsPeacekeeping(b.PrimaryCommanderId));
        return new(baseline.Count + gained);
    }
}
