using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>
/// Writes or removes a value under the current user's Run key, so that when enabled, Windows starts
/// this executable with the --startup argument at sign-in.
/// </summary>
public sealed class AutostartService : IAutostartService
{
    private readonly ILogService log;
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RokAccountNotes";

    public AutostartService(ILogService log) { this.log = log; }

    public void SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key for writing and creates it if it is absent, so enabling
            // works on a profile that lacks the key.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
            // The executable path is quoted so a path with spaces stays one program path. On
            // disable, DeleteValue with false does not throw when the value is missing, so
            // disabling twice is harmless.
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --startup");
            else
                key.DeleteValue(ValueName, false);
        }
        catch (Exception ex)
        {
            // The error is logged and then rethrown, so the caller still sees the failure, for
            // example when registry access is denied.
            log.Error("The Windows startup setting could not be changed.", ex);
            throw;
        }
    }
}

/// The second and third auxiliary skill of a pairing, in slot order.
public static class AuxiliarySkills
{
    /// <summary>
    /// Yields only the auxiliary slots that are set, numbered 1 and 2. A pairing with only
    /// AuxiliarySkill2 set yields just (2, b).
    /// </summary>
    public static IEnumerable<(int Slot, AuxiliarySkillSelection Selection)> Selections(CommanderPairing pairing)
    {
        if (pairing.AuxiliarySkill1 is { } a) yield return (1, a);
        if (pairing.AuxiliarySkill2 is { } b) yield return (2, b);
    }

    /// The commander skill for a confirmed auxiliary selection.
    public static CommanderSkill Resolve(AuxiliarySkillSelection selection) => new()
    {
        CatalogCommanderId = selection.CommanderId,
        Slot = selection.Slot,
        Level = selection.Level,
        SelectionConfirmed = true,
    };
}

/// The token stacks the player holds, derived from the last scan plus whatever
/// the game has credited since.
public static class BagTokenBalance
{
    /// <summary>
    /// One batch of token stacks from a single attachment or battle, with a readable source label
    /// and the time the game credited it.
    /// </summary>
    public sealed record Credit(string Source, DateTimeOffset AtUtc, List<BagTokenStack> Stacks);

    /// <summary>
    /// Gathers the credits for receiver id whose time lies in the half-open window (since, now]. A
    /// credit exactly at since is left out, and one exactly at now is kept. The sources are read in
    /// this order: reward reports, battles, fort reward mails, then gathering bonus mails.
    /// Enumeration is lazy and runs again on every pass.
    /// </summary>
    public static IEnumerable<BagTokenBalance.Credit> Credits(
        string id, DateTimeOffset since, DateTimeOffset now,
        IEnumerable<OtherRewardReport> reports, IEnumerable<BarbarianEntry> battles,
        IEnumerable<FortReport> forts, IEnumerable<GatheringBonusEntry>? bonuses = null)
    {
        // Reports that share a ReportId collapse to the last one seen, and so do attachments that
        // share an id, so a report stored twice counts once. Only claimed attachments count, dated
        // by their credit time or else by the report time.
        foreach (var r in reports.Where(r => r.Receiver == id)
            .GroupBy(r => r.ReportId).Select(g => g.Last()))
            foreach (var a in r.Attachments.GroupBy(a => a.Id).Select(g => g.Last()))
                if (a.Claimed && (a.CreditedAtUtc ?? r.ReportAtUtc) > since
                    && (a.CreditedAtUtc ?? r.ReportAtUtc) <= now)
                    yield return new($"{r.ReportId} / {a.Id}", a.CreditedAtUtc ?? r.ReportAtUtc, Tokens(a.Rewards));

        // Battles are deduplicated on report id plus attack id, so several attacks inside one
        // report each stay.
        foreach (var r in battles.Where(r => r.Receiver == id && r.BattleAtUtc > since && r.BattleAtUtc <= now)
            .GroupBy(r => (r.ReportId, r.AttackId)).Select(g => g.Last()))
            yield return new($"{r.ReportId} / battle {r.AttackId}", r.BattleAtUtc, Tokens(r.Rewards));

        // Fort reward mails only.
        foreach (var r in forts.Where(r => r.Receiver == id && r.Kind == "reward")
            .GroupBy(r => r.ReportId).Select(g => g.Last()))
            foreach (var (uid, rewards) in MailRewardAttachments.Claimed(r.RawMailJson))
            {
                // An attachment with no recorded credit time uses the mail's report time.
                var at = r.AttachmentCredits.GetValueOrDefault(uid, r.ReportAtUtc);
                if (at > since && at <= now)
                    yield return new($"{r.ReportId} / fort {uid}", at, Tokens(rewards));
            }

        // Gathering bonus mails.
        foreach (var r in (bonuses ?? []).Where(r => r.Receiver == id)
            .GroupBy(r => r.ReportId).Select(g => g.Last()))
            foreach (var (uid, rewards) in MailRewardAttachments.Claimed(r.RawMailJson))
            {
                var at = r.AttachmentCredits.GetValueOrDefault(uid, r.ReportAtUtc);
                if (at > since && at <= now)
                    yield return new($"{r.ReportId} / gathering bonus {uid}", at, Tokens(rewards));
            }
    }

    /// <summary>
    /// Keeps only type 2 rewards that are gems, VIP points, or AP recovery items of 50, 100, 500 or
    /// 1000 units, and only whole, finite, non-negative amounts. For example, amount 3 of a
    /// 100-unit AP item becomes ("AP", 100, 3). The checked casts throw on overflow instead of
    /// wrapping.
    /// </summary>
    private static List<BagTokenStack> Tokens(IEnumerable<BarbarianReward> rewards) =>
        rewards.Where(r => r.Type == 2)
            .Select(r => (R: r, D: BarbarianRewardCatalog.Describe(r)))
            .Where(p => p.D.Category is "Gems" or "VIP points"
                        || p.D.Category == "Action point recovery" && p.D.Units is 50 or 100 or 500 or 1000)
            .Where(p => double.IsFinite(p.R.Amount) && p.R.Amount >= 0 && p.R.Amount == Math.Truncate(p.R.Amount))
            .Select(p => new BagTokenStack(p.D.Category == "Gems" ? "Gems"
                                                          : p.D.Category == "VIP points" ? "VIP" : "AP",
                                           checked((int)p.D.Units), checked((long)p.R.Amount)))
            .ToList();

    /// <summary>
    /// Returns null when id has no baseline scan. Otherwise it appends three sets of stacks without
    /// merging equal ones: the baseline stacks, the credited stacks, and the AP bottles from daily
    /// chest claims made after the AP scan. The credited stacks come from the baseline overload,
    /// which fetches everything after EarliestScan and then drops each stack that is not later than
    /// its own kind's scan. For example, with gems scanned at 10:00 and AP at 12:00, an 11:00
    /// credit keeps its gems and loses its AP.
    /// </summary>
    public static BagTokenSnapshot? Current(AppConfiguration c, string id, DateTimeOffset now,
                                            IEnumerable<OtherRewardReport> reports,
                                            IEnumerable<BarbarianEntry> battles,
                                            IEnumerable<FortReport> forts,
                                            IEnumerable<GatheringBonusEntry>? bonuses = null)
    {
        if (!c.BagTokens.TryGetValue(id, out var baseline)) return null;
        // Daily chest AP: every claim after the baseline AP scan.
        var chest = DailyChestRewards.Claims(c, id)
            .Where(claim => claim.ClaimedAtUtc > baseline.ScannedAt("AP") && claim.ClaimedAtUtc <= now)
            .SelectMany(claim => DailyChestRewards.ApBottles(claim.Stage));
        // Keeps the baseline's ScannedUtc, so the snapshot is still dated by the scan even though
        // it includes later credits.
        return new BagTokenSnapshot
        {
            ScannedUtc = baseline.ScannedUtc,
            Stacks = baseline.Stacks.Concat(Credits(id, baseline, now, reports, battles, forts, bonuses)
                .SelectMany(c => c.Stacks))
                .Concat(chest).ToList(),
        };
    }

    /// The credits after the last reading of each token, cut at the kind's own
    /// reading rather than the most recent one.
    public static IEnumerable<BagTokenBalance.Credit> Credits(
        string id, BagTokenSnapshot baseline, DateTimeOffset now,
        IEnumerable<OtherRewardReport> reports, IEnumerable<BarbarianEntry> battles,
        IEnumerable<FortReport> forts, IEnumerable<GatheringBonusEntry>? bonuses = null)
        => Credits(id, baseline.EarliestScan, now, reports, battles, forts, bonuses)
            .Select(credit => credit with
            {
                Stacks = credit.Stacks
                    .Where(s => credit.AtUtc > baseline.ScannedAt(s.Kind)).ToList(),
            })
            .Where(credit => credit.Stacks.Count > 0);
}
