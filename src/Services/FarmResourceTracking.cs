/*
 * Splits a farm's reported resource totals into an in-bag part and a village part, and stores each
 * as a per-farm baseline. Rows later rebuilds current bag and village amounts from those baselines
 * and the supplied reports, and pairs each baseline with its current value for food, wood, stone
 * and gold.
 */
using System;
using System.Collections.Generic;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Captures and calculates separate state-farm resource counters.</summary>
public static class FarmResourceTracking
{
	public static bool Capture(AppConfiguration config, WebsiteFarm farm, DateTimeOffset at, bool replace = false)
	{
		// Array positions follow the keys order below: food, wood, stone, gold.
		FarmResourceSnapshot Snapshot(decimal[] a) => new() { CapturedAtUtc = at, Food = a[0], Wood = a[1], Stone = a[2], Gold = a[3] };
		var id = farm.RokId.Trim();
		if (id.Length == 0) return false;
		var item = new decimal[4];
		var village = new decimal[4];
		string[] keys = ["food", "wood", "stone", "gold"];
		for (var i = 0; i < keys.Length; i++)
		{
			decimal total;
			// The bag comes from "<key>_bag" and the total from "<key>_total", falling back to
			// "<key>". A failed parse, or a total below the bag, returns false before any baseline
			// is written; for example, bag 300 and total 1000 give a village value of 700.
			if (!VillageResourceEstimate.TryAmount(farm.Resources.GetValueOrDefault(keys[i] + "_bag"), out item[i]) || !VillageResourceEstimate.TryAmount(farm.Resources.GetValueOrDefault(keys[i] + "_total", farm.Resources.GetValueOrDefault(keys[i], "")), out total) || total < item[i]) return false;
			village[i] = total - item[i];
		}
		var changed = false;
		// Existing baselines are kept unless replace is set; the result is true only when at least
		// one baseline was written.
		if (replace || !config.ItemResourceBaselines.ContainsKey(id)) { config.ItemResourceBaselines[id] = Snapshot(item); changed = true; }
		if (replace || !config.VillageResourceBaselines.ContainsKey(id)) { config.VillageResourceBaselines[id] = Snapshot(village); changed = true; }
		return changed;
	}

	public static IReadOnlyList<ResourceCounterRow> Rows(AppConfiguration config, string id, IEnumerable<GatheringEntry> gathering, IEnumerable<BarbarianEntry> battles, IEnumerable<OtherRewardReport> reports, IEnumerable<GatheringBonusEntry> bonuses, IEnumerable<FortReport> forts, DateTimeOffset now, IEnumerable<TradeReport>? trades = null)
	{
		var bagBase = ItemResourceBalance.Baseline(config, id);
		var cityBase = VillageResourceEstimate.Baseline(config, id);
		// Each side is computed only when its baseline exists, so a farm captured on one side
		// alone still yields the other column.
		var bag = bagBase is null ? null : ItemResourceBalance.Calculate(id, bagBase, reports, battles, now, config, bonuses, forts);
		var city = cityBase is null ? null : VillageResourceEstimate.Calculate(id, cityBase, gathering, now, DailyChestRewards.Claims(config, id), trades, config).Current;
		// A cell is null when either its baseline or its current value is missing.
		ResourceCounterRow Row(string name, Func<FarmResourceSnapshot, decimal> value) =>
			new(name, bagBase is null || bag is null ? null : ResourceCounter.From(value(bagBase), value(bag)), cityBase is null || city is null ? null : ResourceCounter.From(value(cityBase), value(city)));
		return [
			Row("Food", s => s.Food),
			Row("Wood", s => s.Wood),
			Row("Stone", s => s.Stone),
			Row("Gold", s => s.Gold)];
	}
}
