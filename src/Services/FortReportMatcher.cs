/*
 * Pairs fort reward reports with their battle reports and estimates a player's share of rally
 * wounded. Match removes duplicate reports. It links a reward to a battle only when Fits finds
 * exactly one battle for it and that battle fits no other reward. Leftover battles become their
 * own encounters, and MatchForCounting drops those that sit next to a reward. FortWoundedEstimate
 * turns rally wounded into a personal figure, by damage share or by an even split.
 */
namespace RokAccountNotes.Services;

public sealed record FortEncounter(FortReport Source, FortReport? Battle, string LinkStatus)
{
    public bool HasReward => Source.Kind == "reward";
    /// <summary>
    /// Counts distinct participant ids of the linked battle, or of the source when it is itself a
    /// battle; an unlinked reward gives 0.
    /// </summary>
    public int ParticipantCount =>
        (Battle ?? (Source.Kind == "battle" ? Source : null))?.ParticipantIds.Distinct().Count() ?? 0;
    /// <summary>
    /// Uses the damage percentage of the source report when present (method
    /// damage-share-v2); otherwise falls back to the equal-allocation estimate.
    /// </summary>
    public FortWoundedEstimate? WoundedEstimate
    {
        get
        {
            var report = Battle ?? (Source.Kind == "battle" ? Source : null);
            // Without battle data or a rally wounded figure there is no estimate; with 0
            // participants the equal split also returns null.
            if (report?.RallySeverelyWounded is not { } wounded) return null;
            return Source.DamagePercent is { } percent
                ? FortWoundedEstimate.Calculate(ParticipantCount, percent, wounded)
                : FortWoundedEstimate.EqualAllocation(ParticipantCount, wounded);
        }
    }
}

public sealed record FortWoundedEstimate(
    int Participants,
    double DamagePercent,
    long RallyWounded,
    double EstimatedPercent,
    long EstimatedWounded)
{
    /// <summary>
    /// Healing cost per estimated wounded, so 333 wounded give 133200 resources.
    /// </summary>
    public const int ResourcesPerWounded = 400;

    /// <summary>
    /// Equal allocation (v1): the rally total is split evenly across all participants.
    /// </summary>
    public static FortWoundedEstimate? EqualAllocation(int participants, long wounded) =>
        participants <= 0 || wounded < 0 ? null : new(
            Participants: participants,
            DamagePercent: 100d / participants,
            RallyWounded: wounded,
            EstimatedPercent: 100d / participants,
            EstimatedWounded: (long)Math.Round(
                (decimal)wounded / participants,
                MidpointRounding.AwayFromZero)) { UsesEqualAllocation = true };
    /// <summary>
    /// Set only by EqualAllocation, which rounds half away from zero: 3 participants and 1000
    /// wounded give 33.33 percent and 333 wounded each.
    /// </summary>
    public bool UsesEqualAllocation { get; init; }
    public string Method => UsesEqualAllocation
        ? "equal-allocation-v1"
        : "damage-share-v2";

    public decimal EstimatedHealingResources =>
        (decimal)EstimatedWounded * ResourcesPerWounded;

    /// <summary>
    /// Participants is stored but not used here; 12345 wounded at 40 percent give 4938. NaN,
    /// infinite or out-of-range damage, or negative wounded, give null, and a result beyond long
    /// throws OverflowException.
    /// </summary>
    public static FortWoundedEstimate? Calculate(int participants, double damage, long wounded) =>
        double.IsFinite(damage) && damage >= 0 && damage <= 100 && wounded >= 0
            ? new(participants, damage, wounded, damage,
                checked((long)Math.Round(wounded * damage / 100, MidpointRounding.AwayFromZero)))
            : null;
}

public static class FortReportMatcher
{
    /// <summary>
    /// Reports fit when encampment flag, receiver and server match, times differ by at most 2
    /// seconds, and both have coordinates within 0.05 per axis; missing coordinates never fit.
    /// </summary>
    private static bool Fits(FortReport r, FortReport b) =>
        r.IsEncampment == b.IsEncampment && r.Receiver == b.Receiver &&
        r.ServerId == b.ServerId &&
        Math.Abs((r.ReportAtUtc - b.ReportAtUtc).TotalSeconds) <= 2 &&
        r.X is not null && r.Y is not null && b.X is not null && b.Y is not null &&
        Math.Abs(r.X.Value - b.X.Value) <= 0.05 && Math.Abs(r.Y.Value - b.Y.Value) <= 0.05;

    public static IReadOnlyList<FortEncounter> MatchForCounting(IEnumerable<FortReport> reports)
    {
        var encounters = Match(reports);
        // Keeps every reward encounter, plus only those encounters whose source fits no reward, so
        // an unlinked battle lying next to a reward is left out.
        return encounters.Where(encounter => encounter.HasReward ||
            !encounters.Any(reward => reward.HasReward && Fits(reward.Source, encounter.Source)))
            .ToList();
    }

    public static IReadOnlyList<FortEncounter> Match(IEnumerable<FortReport> reports)
    {
        // Of reports sharing receiver and report id, the first is kept.
        var all = reports.DistinctBy(r => (r.Receiver, r.ReportId)).ToList();
        var rewards = all.Where(r => r.Kind == "reward").ToList();
        var battles = all.Where(r => r.Kind == "battle").ToList();
        var used = new HashSet<(string Receiver, string ReportId)>();
        var results = new List<FortEncounter>();
        foreach (var reward in rewards)
        {
            var candidates = battles.Where(b => Fits(reward, b)).ToList();
            // Uniqueness is required both ways; otherwise the reward stays unlinked and its status
            // tells whether any candidate existed.
            var selected = candidates.Count == 1 &&
                rewards.Count(r => Fits(r, candidates[0])) == 1 ? candidates[0] : null;
            if (selected is not null) used.Add((selected.Receiver, selected.ReportId));
            results.Add(new(reward, selected, selected is not null ? "Matched by time / position" : candidates.Count > 0 ? "Ambiguous match" : "Waiting for battle report"));
        }
        // Unlinked battles serve as both source and battle.
        results.AddRange(battles.Where(b => !used.Contains((b.Receiver, b.ReportId))).Select(b => new FortEncounter(b, b, "Waiting for reward / unresolved match")));
        return results.OrderByDescending(r => r.Source.ReportAtUtc).ToList();
    }
}
