/*
 * Replays each receiver's barbarian and fort battles and stock observations in time order to track
 * a healing-potion stock. For each battle it records the potions received, the potions spent
 * healing wounded units and the resource cost of the wounded left over. Stock only accumulates
 * while the receiver's combat history marks Kvk as active, and any change of that flag empties it.
 * Calculate returns the per-battle entries and each receiver's final stock.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services
{
    public static class HealingPotionLedger
    {
        public sealed record Entry(string Receiver, string Key, DateTimeOffset AtUtc, decimal Received, decimal Used, decimal? Wounded, decimal Resources);
        public sealed record Result(IReadOnlyDictionary<(string Receiver, string Key), Entry> Entries, IReadOnlyDictionary<string, decimal> Stock);
        /// <summary>
        /// Potions consumed to heal one wounded unit; stock is only ever spent in whole multiples
        /// of this.
        /// </summary>
        public const int PotionsPerUnit = 100;

        public static string Key(BarbarianEntry b) => "barb:" + b.ReportId + ":" + b.AttackId;

        public static string Key(FortEncounter f) => "fort:" + f.Source.ReportId;

        /// <summary>
        /// Only rewards of type 1 and subtype 10 with a finite, positive amount are counted.
        /// </summary>
        public static decimal Potions(IEnumerable<BarbarianReward> rewards) => rewards.Where(static r => r.Type == 1 && r.SubType == 10 && double.IsFinite(r.Amount) && r.Amount > 0).Sum(static r => (decimal)r.Amount);

        public static Result Calculate(AppConfiguration configuration, IEnumerable<BarbarianEntry> barbs, IEnumerable<FortReport> forts, DateTimeOffset now)
        {
            // Duplicate barbarian reports for the same receiver, report and attack collapse to the
            // last one in input order.
            var events = barbs.GroupBy(static b => (b.Receiver, b.ReportId, b.AttackId)).Select(static g => g.Last()).Select(static b => new Event(b.Receiver, Key(b), b.BattleAtUtc, Potions(b.Rewards), BarbarianHealingCosts.Wounded(b))).ToList();
            var encounters = FortReportMatcher.Match(forts.GroupBy(static f => (f.Receiver, f.ReportId)).Select(static g => g.Last()));
            // An unrewarded encounter is dropped when a rewarded one from the same receiver and
            // server, at the same known coordinates, lies within two seconds. Wounded falls back
            // from battle to report to estimate.
            events.AddRange(encounters.Where(f => f.HasReward || !encounters.Any(r => r.HasReward && r.Source.Receiver == f.Source.Receiver && r.Source.ServerId == f.Source.ServerId && Math.Abs((r.Source.ReportAtUtc - f.Source.ReportAtUtc).TotalSeconds) <= 2 && r.Source.X != null && r.Source.Y != null && r.Source.X == f.Source.X && r.Source.Y == f.Source.Y)).Select(f => new Event(f.Source.Receiver, Key(f), f.Source.ReportAtUtc, Potions(f.Source.Rewards), f.Battle?.PersonalSeverelyWounded ?? f.Source.PersonalSeverelyWounded ?? f.WoundedEstimate?.EstimatedWounded)));
            var entries = new Dictionary<(string, string), Entry>();
            var stocks = new Dictionary<string, decimal>();
            // Negative observations are ignored, and the last one per timestamp wins. The key
            // sorts after "barb:" and "fort:" ordinally, so an observation is applied after
            // battles at the same instant.
            events.AddRange(configuration.HealingPotionObservations.SelectMany(static pair => pair.Value.Where(static o => o.Stock >= 0).GroupBy(static o => o.AtUtc).Select(static g => g.Last()).Select(o => new Event(pair.Key, "~observation", o.AtUtc, 0m, null, o.Stock))));
            // A receiver with combat history but no events still gets a stock entry, which ends at
            // zero.
            foreach (var id in events.Select(static e => e.Id).Concat(configuration.CombatHistory.Keys).Distinct())
            {
                var changes = configuration.CombatHistory.GetValueOrDefault(id, []).Where(s => s.AtUtc <= now).OrderBy(static s => s.AtUtc).ToList();
                var index = 0;
                var active = false;
                var stock = 0m;
                // Applies history changes up to the given time; a change of the Kvk flag in either
                // direction resets the stock to zero.
                void Advance(DateTimeOffset at) { while (index < changes.Count && changes[index].AtUtc <= at) { var change = changes[index++]; if (change.Kvk != active) stock = 0; active = change.Kvk; } }
                foreach (var action in events.Where(e => e.Id == id && e.At <= now).OrderBy(static e => e.At).ThenBy(static e => e.Key, StringComparer.Ordinal))
                {
                    Advance(action.At);
                    if (action.ObservedStock is { } observed)
                    {
                        // An observation overwrites the running stock but produces no entry.
                        stock = active ? observed : 0;
                        continue;
                    }
                    var received = active ? action.Potions : 0;
                    stock += received;
                    // Heals as many wounded as whole units of stock allow. With stock 280 and 5
                    // wounded, floor(2.8) = 2 are healed, 200 potions are spent and 80 remain.
                    var used = active && action.Wounded != null ? Math.Min(action.Wounded.Value, decimal.Floor(stock / PotionsPerUnit)) : 0;
                    var potionUse = used * PotionsPerUnit;
                    stock -= potionUse;
                    // Resources are charged for the wounded left unhealed, even outside Kvk where
                    // none are healed.
                    var units = action.Wounded is { } w ? HealingResourceCosts.Calculate(w - used, configuration, id, action.At) : 0m;
                    entries[(id, action.Key)] = new(id, action.Key, action.At, received, potionUse, action.Wounded, units);
                }
                // Applies changes after the last event, so a flag change before now still resets
                // the final stock.
                Advance(now);
                stocks[id] = stock;
            }
            return new(entries, stocks);
        }

        private sealed record Event(string Id, string Key, DateTimeOffset At, decimal Potions, decimal? Wounded, decimal? ObservedStock = null);
    }
}
