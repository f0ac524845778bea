/*
 * Computes an account's current gem total from a saved baseline snapshot plus the gems credited
 * after it. Credits filters five report sources to the receiver and keeps the last entry per
 * report id (per report and attack for battles). It yields only gains timestamped after the
 * snapshot and no later than now. Current adds those credits, the daily chest claims in the same
 * window, and the baseline's additions, and returns null when the id has no baseline.
 */
using System.Linq;
using RokAccountNotes.Models;
namespace RokAccountNotes.Services;
public static class GemWalletBalance {
	public const string Name = "Available gems";
	/// <summary>
	/// Counts only rewards of type 1 and subtype 25 whose amount is a finite, non-negative whole
	/// number; amounts 5, 2.5 and -1 give 5.
	/// </summary>
	public static decimal Direct(IEnumerable<BarbarianReward> rewards) =>
		rewards.Where(r => r.Type == 1 && r.SubType == 25 && double.IsFinite(r.Amount) && r.Amount >= 0 && r.Amount == Math.Truncate(r.Amount)).Sum(r => (decimal)r.Amount);
	/// <summary>Raw gains after the snapshot but at/before now.</summary>
	public static IEnumerable<Credit> Credits(string id, GemWalletState baseline, DateTimeOffset now, IEnumerable<GatheringEntry> gathering, IEnumerable<OtherRewardReport> reports, IEnumerable<BarbarianEntry> battles, IEnumerable<FortReport> forts, IEnumerable<GatheringBonusEntry> bonuses) {
		// The lower bound is exclusive, so a gain stamped exactly at the capture instant is
		// treated as already in the baseline.
		bool after(DateTimeOffset at) => at > baseline.CapturedAtUtc && at <= now;
		foreach (var e in gathering.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(g => g.Last()))
			if (e.Resource == "Gems" && after(e.ReportAtUtc) && double.IsFinite(e.GatheredAmount) && e.GatheredAmount > 0)
				yield return new("gather", e.ReportId, e.ReportAtUtc, (decimal)e.GatheredAmount);
		foreach (var rp in reports.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(g => g.Last()))
			foreach (var a in rp.Attachments.GroupBy(a => a.Id).Select(g => g.Last())) {
				var at = a.CreditedAtUtc ?? rp.ReportAtUtc;
				// An attachment's own credit time, when present, replaces the report time. Only
				// claimed attachments with a positive gem sum yield a credit.
				if (a.Claimed && after(at) && Direct(a.Rewards) is { } v && v > 0) yield return new("mail", rp.ReportId, at, v);
			}
		foreach (var b in battles.Where(r => r.Receiver == id).GroupBy(r => (r.ReportId, r.AttackId)).Select(g => g.Last()))
			if (after(b.BattleAtUtc) && Direct(b.Rewards) is { } value && value > 0) yield return new("barb", b.ReportId, b.BattleAtUtc, value);
		foreach (var report in forts.Where(r => r.Receiver == id && r.Kind == "reward").GroupBy(r => r.ReportId).Select(g => g.Last()))
			foreach (var (id2, attachment) in MailRewardAttachments.Claimed(report.RawMailJson)) {
				// Uses the attachment's recorded credit time if one exists for its id, else the
				// report time.
				var at = report.AttachmentCredits.GetValueOrDefault(id2, report.ReportAtUtc);
				if (after(at) && Direct(attachment) is { } value && value > 0) yield return new("fort", report.ReportId, at, value);
			}
		foreach (var report in bonuses.Where(r => r.Receiver == id).GroupBy(r => r.ReportId).Select(g => g.Last()))
			foreach (var (id2, attachment) in MailRewardAttachments.Claimed(report.RawMailJson)) {
				var at = report.AttachmentCredits.GetValueOrDefault(id2, report.ReportAtUtc);
				if (after(at) && Direct(attachment) is { } value && value > 0) yield return new("bonus", report.ReportId, at, value);
			}
	}
	public sealed record Credit(string Family, string ReportId, DateTimeOffset AtUtc, decimal Amount);
	/// <summary>
	/// Additions are deduplicated by id, and their lower bound is inclusive, unlike the credits and
	/// chest claims, so an addition at the capture instant still counts.
	/// </summary>
	public static decimal? Current(AppConfiguration c, string id, DateTimeOffset now, IEnumerable<GatheringEntry> gathering, IEnumerable<OtherRewardReport> reports, IEnumerable<BarbarianEntry> battles, IEnumerable<FortReport> forts, IEnumerable<GatheringBonusEntry> bonuses) => c.GemWallets.TryGetValue(id, out var baseline) ? baseline.Amount + Credits(id, baseline, now, gathering, reports, battles, forts, bonuses).Sum(x => x.Amount) + DailyChestRewards.Claims(c, id).Where(x => x.ClaimedAtUtc > baseline.CapturedAtUtc && x.ClaimedAtUtc <= now).Sum(x => DailyChestRewards.Gems(x.Stage)) + baseline.Additions.GroupBy(x => x.Id).Select(g => g.Last()).Where(x => x.AtUtc >= baseline.CapturedAtUtc && x.AtUtc <= now).Sum(x => x.Amount) : null;
}
