/*
 * Turns barbarian reward codes, keyed by a (Type, SubType) pair, into definitions that carry a
 * display name, a category, a multiplier per item and a unit label. It then rolls lists of rewards
 * into per-category totals. A static dictionary is seeded by its initializer and extended by the
 * static constructor. Expand merges identical codes within one batch and scales their amounts, and
 * Totals groups the results by category and unit, sums them and sorts them. Summarize handles a
 * plain reward list, while SummarizeGathering mixes raw gathered amounts with bonus rewards
 * labeled by their source.
 */
using System.Globalization;

namespace RokAccountNotes.Services;

public static class BarbarianRewardCatalog
{
    /// <summary>
    /// Fixed culture for Quantity's digit grouping and for the final sort, so output does not
    /// depend on the machine's current culture.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Maps known reward codes to their definitions.
    /// </summary>
    private static readonly Dictionary<(int Type, int SubType), RewardDefinition> Items = new()
    {
        [(1, 9)] = new("Crystals", "Crystals", 1, ""),
        [(1, 10)] = new("Healing potions", "Healing potions", 1, ""),
        [(1, 25)] = new("Gems", "Gems", 1, ""),
        [(1, 27)] = new("Ceroli currency", "Ceroli currency", 1, ""),
        [(2, 190)] = new("Equipment Key", "Equipment keys", 1, "items"),
        [(2, 8158)] = new("Ceroli Chest", "Ceroli Chests (unopened)", 1, "items"),
        [(2, 8212)] = new("Conquest Ceroli Chest", "Conquest Ceroli Chests (unopened)", 1, "items"),
        [(2, 426)] = MaterialDefinition("Leather", MaterialQuality.Blue),
        [(2, 427)] = MaterialDefinition("Iron Ore", MaterialQuality.Blue),
        [(2, 428)] = MaterialDefinition("Animal Bone", MaterialQuality.Blue),
        [(2, 431)] = MaterialDefinition("Ebony", MaterialQuality.Blue),
        [(2, 47)] = new("Silver Key", "Silver keys", 1, "items"),
        [(2, 48)] = new("Golden Key", "Golden keys", 1, "items"),
        [(2, 147)] = new("5,000 XP tome", "XP from tomes", 5000, "XP"),
        [(2, 148)] = new("10,000 XP tome", "XP from tomes", 10000, "XP"),
        [(2, 151)] = new("5 VIP points", "VIP points", 5, ""),
        [(2, 155)] = new("100 VIP points", "VIP points", 100, ""),
        [(2, 234)] = new("Season Coins", "Season coins", 1, "items"),
        [(2, 4398)] = new("Spin Ticket", "Spin tickets", 1, "items"),
        [(2, 7283)] = new("Treasure of Shizong", "Treasure of Shizong", 1, "items"),
        [(2, 7436)] = new("Treasure of the Gleaming Helm", "Treasure of the Gleaming Helm", 1, "items"),
        [(2, 16200)] = new("William Marshal Sculpture", "William Marshal sculptures", 1, "items"),
        [(4, 1)] = new("Alliance Wooden Chest", "Alliance Wooden Chests", 1, "items"),
        [(4, 6)] = new("Alliance Golden Chest", "Alliance Golden Chests", 1, "items"),
        [(2, 26)] = new("10 Gems", "Gems", 10, ""),
        [(2, 28)] = new("100 Gems", "Gems", 100, ""),
        [(2, 34)] = new("1-minute speedup", "Speedups – Universal", 1, "minutes"),
        [(2, 58)] = new("5-minute universal speedup", "Speedups – Universal", 5, "minutes"),
        [(2, 124)] = new("100 AP bottle", "Action point recovery", 100, "AP"),
        [(2, 125)] = new("500 AP bottle", "Action point recovery", 500, "AP"),
        [(2, 126)] = new("1,000 AP bottle", "Action point recovery", 1000, "AP"),
        [(2, 36)] = new("60-minute speedup", "Speedups – Universal", 60, "minutes"),
        [(2, 37)] = new("3-hour speedup", "Speedups – Universal", 180, "minutes"),
        [(2, 64)] = new("15-minute building speedup", "Speedups – Building", 15, "minutes"),
        [(2, 74)] = new("15-minute training speedup", "Speedups – Training", 15, "minutes"),
        [(2, 77)] = new("3-hour training speedup", "Speedups – Training", 180, "minutes"),
        [(2, 84)] = new("15-minute research speedup", "Speedups – Research", 15, "minutes"),
        [(2, 76)] = new("60-minute training speedup", "Speedups – Training", 60, "minutes"),
        [(2, 1)] = new("10,000 Food", "Food", 10_000, ""),
        [(2, 3)] = new("150,000 Food", "Food", 150_000, ""),
        [(2, 7)] = new("10,000 Wood", "Wood", 10_000, ""),
        [(2, 9)] = new("150,000 Wood", "Wood", 150_000, ""),
        [(2, 8003)] = new("Level 3 Pick One Resource Chest", "Level 3 Pick One Resource Chests (unopened)", 1, "items"),
        [(2, 8001)] = new("Level 1 Pick One Resource Chest", "Level 1 Pick One Resource Chests (unopened)", 1, "items"),
        [(2, 9999)] = new("Dazzling Starlight Sculpture", "Legendary stars", 1, "items"),
        [(2, 8004)] = new("Level 4 Pick One Resource Chest", "Level 4 Pick One Resource Chests (unopened)", 1, "items"),
        [(2, 71)] = new("1-minute training speedup", "Speedups – Training", 1, "minutes"),
        [(2, 72)] = new("5-minute training speedup", "Speedups – Training", 5, "minutes"),
        [(2, 92)] = new("5-minute healing speedup", "Speedups – Healing", 5, "minutes"),
        [(2, 130)] = new("1,000 XP tome", "XP from tomes", 1000, "XP"),
        [(2, 182)] = new("50 AP recovery", "Action point recovery", 50, "AP"),
        [(2, 9998)] = new("Brand-new Starlight Sculpture (epic)", "Epic stars", 1, "items"),
        [(2, 7006)] = new("Lvl 2 Resource Pack (unopened)", "Lvl 2 resource packs (unopened)", 1, "items"),
        [(2, 141)] = new("1,000 Food", "Food", 1000, ""),
        [(2, 142)] = new("1,000 Wood", "Wood", 1000, ""),
        [(2, 143)] = new("750 Stone", "Stone", 750, ""),
        [(2, 144)] = new("500 Gold", "Gold", 500, ""),
        [(2, 412)] = MaterialDefinition("Leather", MaterialQuality.Gray),
        [(2, 413)] = MaterialDefinition("Iron Ore", MaterialQuality.Gray),
        [(2, 414)] = MaterialDefinition("Animal Bone", MaterialQuality.Gray),
        [(2, 417)] = MaterialDefinition("Ebony", MaterialQuality.Gray),
        [(2, 419)] = MaterialDefinition("Leather", MaterialQuality.Green),
        [(2, 420)] = MaterialDefinition("Iron Ore", MaterialQuality.Green),
        [(2, 421)] = MaterialDefinition("Animal Bone", MaterialQuality.Green),
        [(2, 424)] = MaterialDefinition("Ebony", MaterialQuality.Green),
        [(2, 7005)] = new("Lvl 1 Resource Pack C (unopened, random)", "Resource packs (unopened)", 1, "items"),
    };

    /// <summary>
    /// Runs after the field initializer, so any key written here replaces the initializer's entry
    /// for the same pair.
    /// </summary>
    static BarbarianRewardCatalog()
    {
        string[] resources = { "Food", "Wood", "Stone", "Gold", "Universal", "Building", "Research", "Training", "Healing" };
        foreach (string resource in resources)
        {
            // Only the four raw resources count as amounts; every other name becomes a speedup
            // measured in minutes.
            bool minutes = resource is not ("Food" or "Wood" or "Stone" or "Gold");
            // A Training token of value 15 becomes "15-minute training speedup" in "Speedups –
            // Training" with unit "minutes". The N0 branch formats with the current culture rather
            // than the English field.
            foreach (StockToken token in StockTokenCatalog.For(resource, minutes))
                Items[(2, token.Id)] = new(
                    minutes ? $"{token.Value:0.##}-minute {resource.ToLowerInvariant()} speedup" : $"{token.Value:N0} {resource}",
                    minutes ? $"Speedups – {resource}" : resource, token.Value, minutes ? "minutes" : "");
        }

        Items[(2, 10005)] = new("Legendary Commander Sculpture (Gold head)", "Gold heads", 1, "items");
        int[] gems = { 5, 10, 50, 100, 200, 500, 1000, 2000, 10000 };
        // Fills SubTypes 25 to 33 in order, so 25 is 5 Gems and 33 is 10000 Gems. This agrees with
        // the initializer's 26 and 28 entries, and the Type 1 gem code stays separate.
        for (var i = 0; i < gems.Length; i++) Items[(2, 25 + i)] = new($"{gems[i]} Gems", "Gems", gems[i], "");
        Items[(2, 183)] = new("650 Gems", "Gems", 650, "");

        int[] vip = { 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };
        // Fills SubTypes 151 to 160, so 151 is 5 points, 155 is 100 and 160 is 5000.
        for (var i = 0; i < vip.Length; i++) Items[(2, 151 + i)] = new($"{vip[i]} VIP points", "VIP points", vip[i], "");
    }

    /// <summary>
    /// Name becomes e.g. "Leather (blue)", but the category is the bare material, so all qualities
    /// of one material total together. The amount is scaled by GrayFactor of the enum's integer
    /// value and counted in "gray units".
    /// </summary>
    public static RewardDefinition MaterialDefinition(string material, MaterialQuality quality) =>
        new(material + " (" + quality.ToString().ToLowerInvariant() + ")", material, MaterialUnits.GrayFactor((int)quality), "gray units");

    /// <summary>
    /// Never returns null. An unmapped code gets its own category built from reward.Code, with
    /// multiplier 1 and unit "items", so each unknown code totals separately.
    /// </summary>
    public static RewardDefinition Describe(BarbarianReward reward) =>
        Items.GetValueOrDefault((reward.Type, reward.SubType)) ?? new($"Unknown item ({reward.Code})", $"Unknown item ({reward.Code})", 1, "items");

    /// <summary>
    /// Needed to tell catalog hits apart, because Describe always returns something.
    /// </summary>
    public static bool IsKnown(BarbarianReward reward) => Items.ContainsKey((reward.Type, reward.SubType));

    /// <summary>
    /// Expand drops rewards for which this returns true; as written it returns false for every
    /// reward.
    /// </summary>
    public static bool IsIgnored(BarbarianReward reward) => false;
    /// <summary>
    /// With en-US, 12345.678 gives "12,345.68" and 5000 gives "5,000"; trailing zero decimals are
    /// dropped.
    /// </summary>
    public static string Quantity(double amount) => amount.ToString("#,0.##", English);
    /// <summary>
    /// Amount 3 of code (2, 47) gives "3 × Silver Key".
    /// </summary>
    public static string Detail(BarbarianReward reward) => Quantity(reward.Amount) + " × " + Describe(reward).Name;

    /// <summary>
    /// One summed line before totaling. Nothing in this class sets Estimated, so EstimatedValue
    /// comes out 0 on these paths.
    /// </summary>
    private sealed record Contribution(
        string Category,
        string Unit,
        double Value,
        string Detail,
        bool Estimated = false);

    /// <summary>
    /// Sums repeated identical codes inside one reward/bonus event before
    /// applying its valuation.
    /// </summary>
    private static IEnumerable<Contribution> Expand(IEnumerable<BarbarianReward> rewards, string source = "")
    {
        foreach (IGrouping<(int Type, int SubType), BarbarianReward> group in rewards
            .Where(r => !IsIgnored(r))
            .GroupBy(r => (r.Type, r.SubType)))
        {
            // The with-copy keeps the first reward's other fields, including the Code used in
            // unknown-item labels. Two (2, 147) rewards of 2 and 1 give amount 3.
            BarbarianReward aggregate = group.First() with { Amount = group.Sum(r => r.Amount) };
            // SummarizeGathering passes a source, giving details like "Source: 3 × Silver Key";
            // Summarize uses the empty default and gets no prefix.
            string prefix = source.Length == 0 ? "" : source + ": ";
            RewardDefinition definition = Describe(aggregate);
            // Continuing the example, 3 × 5000 gives 15000 in category "XP from tomes" with unit
            // "XP".
            yield return new(definition.Category, definition.Unit,
                aggregate.Amount * (double)definition.Units, prefix + Detail(aggregate));
        }
    }

    public static IReadOnlyList<RewardTotal> Summarize(IEnumerable<BarbarianReward> rewards) => Totals(Expand(rewards));

    public static IReadOnlyList<RewardTotal> SummarizeGathering(IEnumerable<GatheringEntry> entries,
        IEnumerable<GatheringBonusEntry> bonuses)
    {
        // One contribution per resource, with an empty unit. Totals therefore merges it with
        // catalog rewards whose category is that resource name and whose unit is also empty, such
        // as the (2, 1) Food entry.
        IEnumerable<Contribution> gathered = entries.GroupBy(e => e.Resource).Select(g =>
            new Contribution(g.Key, "", g.Sum(e => e.GatheredAmount), "Gathering reports: " + Quantity(g.Sum(e => e.GatheredAmount))));
        // All reward lists from one source are pooled before Expand, so identical codes across
        // that source's entries merge into one detail.
        IEnumerable<Contribution> damage = bonuses.GroupBy(e => e.Source).SelectMany(g =>
            Expand(g.SelectMany(e => e.Rewards), g.Key));
        return Totals(gathered.Concat(damage));
    }

    /// <summary>
    /// Contributions sharing category and unit are summed into one RewardTotal; the same category
    /// with different units yields separate totals.
    /// </summary>
    private static IReadOnlyList<RewardTotal> Totals(IEnumerable<Contribution> contributions) =>
        contributions.GroupBy(r => (r.Category, r.Unit)).Select(group =>
        {
            double total = group.Sum(r => r.Value);
            // 15000 with unit "XP" gives "15,000 XP"; an empty unit adds no trailing space.
            string label = Quantity(total) + (group.Key.Unit.Length == 0 ? "" : " " + group.Key.Unit);
            // The detail joins each contribution's text in input order with " + ".
            return new RewardTotal(group.Key.Category, label, string.Join(" + ", group.Select(r => r.Detail)))
            {
                Value = total,
                EstimatedValue = group.Where(r => r.Estimated).Sum(r => r.Value),
            };
        }).OrderBy(r => r.Name, StringComparer.Create(English, false)).ToList();
}

/// <summary>
/// Positional record pairing a label with a 64-bit count, with value equality from the record type.
/// </summary>
public sealed record BattleSlice(string Label, long Count);
