/*
 * Estimates average Severely Wounded and healing cost for encampment battles. Calculate matches
 * rewards with encampment battles through FortReportMatcher, takes each encounter's wounded figure
 * from Wounded, and averages it and the HealingResourceCosts result over the same samples.
 * ReadBattles and ReadBattlesForRewards turn account and UTC-day pairs into store queries through
 * ReadAccountDays.
 */
using System.IO;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

public static class CampCareEstimates
{
    // A battle whose per-player Severely Wounded was never revealed becomes an estimate from its damage percent.
    public static long? Wounded(FortEncounter camp) =>
        camp.HasReward && camp.Source.IsEncampment && (camp.Battle?.PersonalSeverelyWounded is not null || camp.Source.DamagePercent is not null)
            ? camp.Battle?.PersonalSeverelyWounded ?? camp.WoundedEstimate?.EstimatedWounded
            : null;

    public sealed record Average(int Samples, double? WoundedAverage, double? HealingAverage);

    public static Average Calculate(IEnumerable<FortReport> rewards, IEnumerable<FortReport> battles, AppConfiguration configuration) =>
        Calculate(FortReportMatcher.Match(rewards.Concat(battles.Where(b => b.IsEncampment))), configuration);

    public static Average Calculate(IEnumerable<FortEncounter> camps, AppConfiguration configuration)
    {
        // Encounters without a wounded figure are dropped, so both averages share one sample
        // count; for example, 1000 and 3000 give Samples 2 and WoundedAverage 2000.
        var healings = camps
            .Select(r => (Camp: r, Wounded: Wounded(r)))
            .Where(r => r.Wounded is not null)
            .ToList();
        return healings.Count is 0
            ? new Average(0, null, null)
            : new Average(healings.Count, healings.Average(r => r.Wounded!.Value),
                (double)(healings.Sum(r => HealingResourceCosts.Calculate(r.Wounded!.Value, configuration, r.Camp.Source.Receiver, r.Camp.Source.ReportAtUtc)) / healings.Count));
    }

    // Reads the battle reports behind each camp day (same account,
    // UTC day).
    public static List<FortReport> ReadBattles(GatheringStore store, IEnumerable<CampRewardSync.DayContribution> days, IReadOnlySet<string> accounts, CancellationToken token)
    {
        // Day contributions carry a digested player token, so each known account is digested to
        // map tokens back; days with unknown tokens are skipped.
        var owners = accounts.ToDictionary(BattleObservations.Digest, a => a, StringComparer.Ordinal);
        return ReadAccountDays(store,
            days.Where(d => owners.ContainsKey(d.player_token)).Select(d => (owners[d.player_token],
                DateTime.ParseExact(d.day_utc, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))), token);
    }

    // Every camp reward fetches the battle reports of its own account and UTC day.
    public static List<FortReport> ReadBattlesForRewards(GatheringStore store, IEnumerable<OtherRewardReport> rewards, CancellationToken token) =>
        ReadAccountDays(store, rewards.Select(FortReport.EncampmentReward).OfType<FortReport>().Select(r => (r.Receiver, r.ReportAtUtc.UtcDateTime.Date)), token);

    private static List<FortReport> ReadAccountDays(GatheringStore store, IEnumerable<(string Account, DateTime Day)> days, CancellationToken token)
    {
        var battles = new List<FortReport>();
        // Distinct issues one query per account and day even when several rewards share them.
        foreach (var (account, day) in days.Distinct())
        {
            // window widened by 2 s on both edges
            var from = new DateTimeOffset(day, TimeSpan.Zero).AddSeconds(-2);
            // The window runs from 2 s before UTC midnight to 2 s after the next one, passed to
            // the store in microseconds.
            var to = new DateTimeOffset(day, TimeSpan.Zero).AddDays(1).AddSeconds(2);
            // Pages hold 500 rows; a short page ends the loop, so an exactly full last page costs
            // one extra empty read.
            for (var offset = 0; ; offset += 500)
            {
                token.ThrowIfCancellationRequested();
                var page = store.ReadBattleReports(account, null, offset, 500,
                    from.ToUnixTimeMilliseconds() * 1000.0, to.ToUnixTimeMilliseconds() * 1000.0, false);
                foreach (var row in page)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var revision = store.ReadBattleRevision(row.Receiver, row.ReportId, row.Revision);
                        if (revision is null)
                        {
                            continue;
                        }
                        var battle = FortReport.EncampmentBattle(MailCacheReader.Read(revision.OriginalBytes));
                        if (battle is not null)
                        {
                            battles.Add(battle);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
                    {
                    }
                }
                if (page.Count < 500)
                {
                    break;
                }
            }
        }
        // Widened windows overlap neighbouring days, so the same report can be read twice; the
        // first copy per receiver and report id is kept.
        return battles.DistinctBy(b => (b.Receiver, b.ReportId)).ToList();
    }

}
