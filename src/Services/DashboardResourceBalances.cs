/*
 * Produces one current Food/Wood/Stone/Gold balance per chart key, visible accounts first and then
 * farms. It also reads a single resource back out by name, returning 0 for unknown names.
 */
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Current resource balances for the dashboard chart.</summary>
public static class DashboardResourceBalances
{
    /// <summary>One resource from a stored balance snapshot.</summary>
    public static decimal Value(FarmResourceSnapshot snapshot, string resource) => resource switch
    {
        "Food" => snapshot.Food,
        "Wood" => snapshot.Wood,
        "Stone" => snapshot.Stone,
        "Gold" => snapshot.Gold,
        _ => 0
    };

    /// <summary>Battle/gathering/report plus manual bag/city counts per chart key.</summary>
    public static IReadOnlyDictionary<string, FarmResourceSnapshot> Capture(
        NotesDataSnapshot snapshot,
        IEnumerable<GatheringEntry> gathering,
        IEnumerable<BarbarianEntry> battles,
        IEnumerable<OtherRewardReport> reports,
        IEnumerable<GatheringBonusEntry> bonuses,
        IEnumerable<FortReport> forts,
        IEnumerable<TradeReport> trades,
        DateTimeOffset now)
    {
        var result = new Dictionary<string, FarmResourceSnapshot>(StringComparer.Ordinal);
        void Add(string key, string id, string[] fallback)
        {
            // The first entry for a key wins, so a farm whose trimmed id matches an earlier key is
            // skipped.
            if (result.ContainsKey(key)) return;
            var rows = FarmResourceTracking.Rows(snapshot.Configuration, id, gathering, battles, reports, bonuses, forts, now, trades);
            // Each row uses bag plus city main and remainder when both counts exist. Otherwise it
            // parses the fallback text at the same index, using 0 if parsing fails. Rows must come
            // in Food, Wood, Stone, Gold order to match n[0] to n[3].
            var n = rows.Select((row, i) => row.Bag is not { } bag || row.City is not { } city
                ? VillageResourceEstimate.TryAmount(fallback[i], out var value) ? value : 0m
                : bag.Main + bag.Remainder + city.Main + city.Remainder).ToArray();
            result[key] = new FarmResourceSnapshot { CapturedAtUtc = now, Food = n[0], Wood = n[1], Stone = n[2], Gold = n[3] };
        }
        foreach (var account in snapshot.VisibleAccounts)
            Add(DashboardAccountFilter.Key(account), account.RokId.Trim(),
                [account.Resources.Breakdown.Food.Total, account.Resources.Breakdown.Wood.Total,
                    account.Resources.Breakdown.Stone.Total, account.Resources.Breakdown.Gold.Total]);
        // Farm fallbacks prefer the entry with a _total suffix, then the plain resource name.
        foreach (var farm in snapshot.Farms)
            Add(farm.RokId.Trim(), farm.RokId.Trim(), new[] { "food", "wood", "stone", "gold" }
                .Select(key => farm.Resources.GetValueOrDefault(key + "_total", farm.Resources.GetValueOrDefault(key, ""))).ToArray());
        return result;
    }
}
