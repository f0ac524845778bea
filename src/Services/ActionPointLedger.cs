/*
 * Estimates each receiver's action points over time by replaying battle reports and dispatch
 * spending against recorded AP observations. Calculate builds one cost event per barbarian report,
 * per fort encounter and per configured dispatch. For each receiver it then walks observations and
 * events in time order. Between them AP regenerates at the observed rate up to the maximum, a 500
 * AP bonus is assumed at most once per UTC day when the balance is below 200, and each event draws
 * on the balance, with any shortfall counted as bottles.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

// Conservative estimate: observed AP is authoritative. Later AP spend/bottles are
// applied between observations; a manual update becomes the new baseline.
public static class ActionPointLedger
{
	/// <summary>
	/// Used is the event cost, and Bottles is the part of it the estimated balance could not cover.
	/// Fallback is true when no observation applied, in which case the whole cost is reported as
	/// Bottles.
	/// </summary>
	public sealed record Spend(string Receiver, string Key, DateTimeOffset AtUtc, double Used, double Free, double Bottles, bool Fallback);

	/// <summary>
	/// Current is null when the receiver has no usable observation; Maximum and SecondsPerPoint
	/// then hold the defaults 1500 and 30.
	/// </summary>
	public sealed record Balance(double? Current, double Maximum, double SecondsPerPoint, DateTimeOffset AtUtc, bool DailyGrantUsed = false);
	public sealed record JournalEntry(string Receiver, DateTimeOffset AtUtc, string Event, double? Amount, string Details);
	private sealed record Event(string Receiver, string Key, DateTimeOffset At, double Cost);
	public sealed record Result(IReadOnlyList<Spend> Spending, IReadOnlyDictionary<string, Balance> Balances) { public IReadOnlyList<JournalEntry> Journal { get; init; } = []; }
	/// <summary>
	/// The "barb:" and "fort:" prefixes let the journal label an event by its key alone.
	/// </summary>
	public static string BarbKey(BarbarianEntry entry) => "barb:" + entry.ReportId;
	public static string FortKey(FortEncounter encounter) => "fort:" + encounter.Source.ReportId;
	public static string TimeToFullText(Balance? balance)
	{
		// Returns a placeholder whenever the remaining time cannot be computed, including an
		// unknown balance or a non-positive regeneration rate.
		if (balance?.Current is not { } a || !double.IsFinite(a) || !double.IsFinite(balance.Maximum) ||
			!double.IsFinite(balance.SecondsPerPoint) || balance.SecondsPerPoint <= 0) return "Full in: —";
		if (a >= balance.Maximum) return "AP full";
		// Whole minutes, rounded up; e.g. Maximum 1000, Current 880 and 30 s/AP give 120 × 30 / 60
		// = 60, shown as "Full in 1h 0m".
		var n = Math.Ceiling((balance.Maximum - a) * balance.SecondsPerPoint / 60);
		if (!double.IsFinite(n) || n > int.MaxValue) return "Full in: —";
		var t = (int)n;
		return t < 1440 ? t < 60 ? $"Full in {t}m" : $"Full in {t / 60}h {t % 60}m" :
			$"Full in {t / 1440}d {t % 1440 / 60}h {t % 60}m";
	}

	public static Result Calculate(AppConfiguration configuration, IEnumerable<BarbarianEntry> barbs, IEnumerable<FortReport> forts, DateTimeOffset now, bool includeJournal = false)
	{
		// Duplicate rows for the same attack keep the last one, then each report becomes one event
		// priced at its earliest battle (ties broken by AttackId).
		var events = barbs.GroupBy(b => (b.Receiver, b.ReportId, b.AttackId)).Select(g => g.Last())
			.GroupBy(b => (b.Receiver, b.ReportId)).Select(g =>
		{
			var b = g.OrderBy(v => v.BattleAtUtc).ThenBy(v => v.AttackId, StringComparer.Ordinal).First();
			// The configured cost is clamped to 1..1000 before the Peacekeeping reduction of 10,
			// and the result never goes below 0.
			var ap = Math.Clamp(CombatSettings.Ap(configuration, g.Key.Receiver, b.BattleAtUtc, false), 1, 1000);
			int discount = CommanderIdentity.IsPeacekeeping(b.PrimaryCommanderId) ? 10 : 0;
			return new Event(g.Key.Receiver, BarbKey(b), b.BattleAtUtc, Math.Max(0, ap - discount));
		}).ToList();
		var encounters = FortReportMatcher.Match(forts.GroupBy(f => (f.Receiver, f.ReportId)).Select(g => g.Last()));
		// A fort encounter without a reward is dropped when a rewarded one exists for the same
		// receiver and server within 2 seconds and 0.05 in both coordinates. Encounters missing
		// coordinates are never matched this way.
		events.AddRange(encounters.Where(f => f.HasReward || !encounters.Any(r => r.HasReward && r.Source.Receiver == f.Source.Receiver && r.Source.ServerId == f.Source.ServerId &&
			Math.Abs((r.Source.ReportAtUtc - f.Source.ReportAtUtc).TotalSeconds) <= 2 && r.Source.X is { } x && f.Source.X is { } px && r.Source.Y is { } y && f.Source.Y is { } py &&
			Math.Abs(x - px) <= .05 && Math.Abs(y - py) <= .05)).Select(f =>
			new Event(f.Source.Receiver, FortKey(f), f.Battle?.ReportAtUtc ?? f.Source.ReportAtUtc,
				Math.Max(0, Math.Clamp(CombatSettings.Ap(configuration, f.Source.Receiver, f.Battle?.ReportAtUtc ?? f.Source.ReportAtUtc, true, f.Battle?.ActionPointCost ?? f.Source.ActionPointCost), 1, 1000) -
					(CommanderIdentity.IsPeacekeeping((f.Battle ?? f.Source).PrimaryCommanderId) ? 10 : 0)))));
		// Dispatch amounts are used exactly as configured, with no clamp or discount.
		events.AddRange(DispatchActionPoints.Spending(configuration).Select(e => new Event(e.Item1, e.Item2, e.Item3.AtUtc, e.Item3.Amount)));
		var spending = new List<Spend>(); var dictionary = new Dictionary<string, Balance>();
		var journal = new List<JournalEntry>();
		// Hourly regeneration totals keyed by receiver and UTC hour start; these are only filled
		// when the journal is requested.
		var recovery = new Dictionary<(string, DateTimeOffset), double>();
		void LogJournal(string id, DateTimeOffset time, string action, double? amount, string details)
		{ if (includeJournal) journal.Add(new(id, time, action, amount, details)); }
		// Receivers that only have configured AP data and no events still get a balance entry.
		foreach (var id in events.Select(e => e.Receiver).Concat(configuration.ActionPoints.Keys).Distinct())
		{
			// Unusable observations and future ones are discarded. When two share a timestamp, the
			// later entry wins.
			var observations = (configuration.ActionPoints.GetValueOrDefault(id)?.Baselines ?? [])
				.Where(b => b.AtUtc <= now && b.Maximum > 0 && double.IsFinite(b.Maximum) &&
					b.Current >= 0 && double.IsFinite(b.Current) && b.SecondsPerPoint > 0 && double.IsFinite(b.SecondsPerPoint))
				.GroupBy(b => b.AtUtc).Select(g => g.Last()).OrderBy(b => b.AtUtc).ToList();
			// baseline is the latest applied observation, balance the running estimate at time at,
			// and grantDay the UTC date the bonus was last counted.
			int i = 0; ActionPointBaseline? baseline = null; double balance = 0; DateTimeOffset at = DateTimeOffset.MinValue; DateTime grantDay = DateTime.MinValue;
			// The bonus needs an observation and at most one per UTC date of at, so repeated calls
			// on the same day add nothing.
			void Grant() { if (baseline is not null && balance < 200 && grantDay != at.UtcDateTime.Date) { balance += 500; grantDay = at.UtcDateTime.Date; LogJournal(id, at, "Daily 500 AP bonus (estimated)", 500, "Automatically assumed by the AP calculation below 200 AP; not a confirmed in-game claim."); } }
			void RecoverUntil(DateTimeOffset until)
			{
				if (includeJournal && baseline is not null && balance < baseline.Maximum)
				{
					var hourStart = at;
					var projected = balance;
					// Splits the same gain into UTC hour buckets. For example, at 10:30 to 12:15
					// with 30 s/AP gives 60 AP at 10:00, 120 at 11:00 and 30 at 12:00, stopping
					// once the maximum is reached.
					while (hourStart < until && projected < baseline.Maximum)
					{
						var start = new DateTimeOffset(hourStart.UtcDateTime.Date.AddHours(hourStart.UtcDateTime.Hour), TimeSpan.Zero);
						var end = start.AddHours(1) < until ? start.AddHours(1) : until;
						var gained = Math.Min(baseline.Maximum - projected, (end - hourStart).TotalSeconds / baseline.SecondsPerPoint);
						recovery[(id, start)] = recovery.GetValueOrDefault((id, start)) + gained;
						projected += gained;
						hourStart = end;
					}
				}
				// Regeneration only happens while below Maximum and is capped there.
				if (baseline is not null && balance < baseline.Maximum) balance = Math.Min(baseline.Maximum, balance + (until - at).TotalSeconds / baseline.SecondsPerPoint);
			}
			void AdvanceTo(DateTimeOffset until)
			{
				if (baseline is null) return;
				// Stops at every UTC midnight on the way so the bonus check runs once per day
				// crossed, not only at the target time.
				while (baseline is not null && at.UtcDateTime.Date < until.UtcDateTime.Date)
				{
					var reset = new DateTimeOffset(at.UtcDateTime.Date.AddDays(1), TimeSpan.Zero);
					RecoverUntil(reset); at = reset; Grant();
				}
				RecoverUntil(until); at = until; Grant();
			}
			void CatchUpTo(DateTimeOffset until)
			{
				while (i < observations.Count && observations[i].AtUtc <= until)
				{
					// Each observation replaces the estimate outright; the journal records the
					// difference between the calculated and recorded values.
					AdvanceTo(observations[i].AtUtc); var previous = baseline; var before = balance; baseline = observations[i++]; balance = baseline.Current; at = baseline.AtUtc;
					LogJournal(id, at, previous is null ? "Starting AP observation" : "AP observation / correction", previous is null ? null : balance - before,
						previous is null ? $"Recorded AP: {balance:0.##}. Maximum: {baseline.Maximum:0.##}. Regeneration: {baseline.SecondsPerPoint:0.###} seconds/AP."
							: $"Calculated AP {before:0.##} -> recorded {balance:0.##}; maximum {previous.Maximum:0.##} -> {baseline.Maximum:0.##}; regeneration {previous.SecondsPerPoint:0.###} -> {baseline.SecondsPerPoint:0.###} seconds/AP.");
					if (baseline.DailyGrantAlreadyUsed) LogJournal(id, at, "500 AP bonus marked as already used", null, "Included in the recorded AP observation; no additional 500 AP credited.");
					// Marks the observation's day as already granted so Grant below adds nothing
					// for that date.
					if (baseline.DailyGrantAlreadyUsed) grantDay = at.UtcDateTime.Date;
					Grant();
				}
				AdvanceTo(until);
			}
			// Events at the same instant are processed in ordinal key order so results are
			// repeatable.
			foreach (var e in events.Where(e => e.Receiver == id && e.At <= now).OrderBy(e => e.At).ThenBy(e => e.Key, StringComparer.Ordinal))
			{
				CatchUpTo(e.At);
				var action = e.Key.StartsWith("barb:") ? "Barbarian attack" : e.Key.StartsWith("fort:") ? "Fort attack" : "Dispatch";
				LogJournal(id, e.At, action, -e.Cost, e.Key + ". Configured/estimated AP cost; primary Peacekeeping discount is included where applicable.");
				if (baseline is null) { spending.Add(new(id, e.Key, e.At, e.Cost, 0, e.Cost, true)); LogJournal(id, e.At, "Bottle usage (fallback estimate)", null, $"{e.Cost:0.##} AP; no AP observation available. {e.Key}"); continue; }
				// After CatchUpTo the baseline is never later than the event, so this only
				// triggers when an observation has the same timestamp; that observation already
				// reflects the spend.
				if (e.At <= baseline.AtUtc) { spending.Add(new(id, e.Key, e.At, e.Cost, 0, e.Cost, true)); LogJournal(id, e.At, "Covered by AP observation", null, "Cost retained in report history; not deducted again from the observation. " + e.Key); continue; }
				// The balance is drawn twice with Grant in between. With balance 150, cost 200 and
				// no bonus yet today: 150 is taken, the bonus adds 500, then the remaining 50 is
				// taken, leaving 450 and zero bottles. If the bonus was already used, 50 goes to
				// bottles.
				var free = Math.Min(balance, e.Cost); balance -= free; Grant();
				var bottles = Math.Min(balance, e.Cost - free); balance -= bottles; free += bottles;
				spending.Add(new(id, e.Key, e.At, e.Cost, free, Math.Max(0, e.Cost - free), false));
				if (e.Cost > free) LogJournal(id, e.At, "AP from bottles (estimated)", e.Cost - free, "Calculated shortfall covered by bottles; not a confirmed in-game item use. " + e.Key);
			}
			// DailyGrantUsed reflects only whether the bonus date equals now's UTC date.
			CatchUpTo(now); dictionary[id] = new(baseline is null ? null : balance, baseline?.Maximum ?? 1500, baseline?.SecondsPerPoint ?? 30, now, grantDay == now.UtcDateTime.Date);
		}
		// Buckets are timestamped at the end of their hour, or at now for the hour still in
		// progress.
		foreach (var ((id, hourStart), ap) in recovery.Where(p => p.Value > 0))
			LogJournal(id, hourStart.AddHours(1) <= now ? hourStart.AddHours(1) : now, "Natural regeneration (hourly estimate)", ap,
				$"{hourStart:yyyy-MM-dd HH:mm} UTC hour; actual calculated gain capped at maximum AP. {(hourStart.AddHours(1) > now ? "Current hour so far." : "")}");
		if (includeJournal) foreach (var (id, history) in configuration.CombatHistory)
			{ CombatSettingsChange? previous = null; foreach (var h in history.Where(h => h.AtUtc <= now).OrderBy(h => h.AtUtc))
				{ if (previous is null || previous.BarbAp != h.BarbAp || previous.KvkBarbAp != h.KvkBarbAp || previous.FortAp != h.FortAp || previous.KvkFortAp != h.KvkFortAp || previous.Kvk != h.Kvk)
						LogJournal(id, h.AtUtc, "AP cost settings", null, (previous is null ? "" : Costs(previous) + " -> ") + Costs(h)); previous = h; } string Costs(CombatSettingsChange h) => $"Barbarians {h.BarbAp}/{h.KvkBarbAp}; forts {h.FortAp}/{h.KvkFortAp} AP (outside/during KvK); KvK active: {h.Kvk}"; }
		// The journal is returned newest first, while Spending stays in per-receiver event order.
		return new(spending, dictionary) { Journal = journal.OrderByDescending(e => e.AtUtc).ToArray() };
	}
}
