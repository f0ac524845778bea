/*
 * Values one receiver's gathering, bonus, barbarian and fort reports in gems for a day, week or
 * month. Calculate filters each report list to that receiver, keeps the last copy of each report,
 * drops reports outside the period, and prices amounts through ResourceGems and Reward. The
 * ActivityValueResult collects gems per source and per category, plus raw totals for display, and
 * its Gems, Money and Tooltip are derived from those sums. Optional healing costs are subtracted
 * last, as a negative "Healing" source.
 */
using System.Text.Json;

namespace RokAccountNotes.Services;

internal static class ActivityText
{
    /// <summary>
    /// Blank or whitespace-only text becomes "none", and any other text is returned unchanged.
    /// </summary>
    public static string DefaultIfEmptyText(this string text) => string.IsNullOrWhiteSpace(text) ? "none" : text;
}
/// <summary>
/// Start and End bound the period; every other member starts empty or zero and is filled by
/// ActivityValue.Calculate through Add and the internal setters.
/// </summary>
public sealed class ActivityValueResult(DateTimeOffset start, DateTimeOffset end)
{
    public DateTimeOffset Start { get; } = start;
    public DateTimeOffset End { get; } = end;
    public Dictionary<string, decimal> Sources { get; } = [];
    public Dictionary<string, decimal> Categories { get; } = [];
    public HashSet<string> Unvalued { get; } = [];
    public int Reports { get; internal set; }
    public decimal GemsFarmed { get; internal set; }
    public decimal GemsFromBarbs { get; internal set; }
    public decimal ResourcesFarmed { get; internal set; }
    public decimal ResourcesFromBarbs { get; internal set; }
    public decimal ResourcesFromForts { get; internal set; }
    public decimal MaterialsGray { get; internal set; }
    public decimal SpeedupMinutes { get; internal set; }
    public decimal HealingResources { get; internal set; }
    /// <summary>
    /// Sums every source, so the negative healing entry lowers the total.
    /// </summary>
    public decimal Gems => Sources.Values.Sum();
    /// <summary>
    /// Example: 30,000 gems gives 0.9999.
    /// </summary>
    public decimal Money => Gems * 0.9999m / 30000m;
    /// <summary>
    /// Adds the value under both its source and its category, so the two dictionaries keep the same
    /// grand total; a missing key starts from zero.
    /// </summary>
    internal void Add(string source, string category, decimal value)
    {
        Sources[source] = Sources.GetValueOrDefault(source) + value;
        Categories[category] = Categories.GetValueOrDefault(category) + value;
    }

    /// <summary>
    /// Amounts below one billion are shown in millions, so 250,000 becomes "0.25 M".
    /// </summary>
    public static string ResourceAmount(decimal amount) => amount >= 1_000_000_000
        ? (amount / 1_000_000_000m).ToString("N2") + " B"
        : (amount / 1_000_000m).ToString("N2") + " M";

    /// <summary>
    /// Optional lines become null when their value is not above zero and are filtered out, while
    /// the empty strings stay as blank lines.
    /// </summary>
    public string Tooltip => string.Join("\n", new[]
    {
        $"Gems farmed: {GemsFarmed:N0}",
        $"Gems from Barbs: {GemsFromBarbs:N0}",
        "Resources farmed: " + ResourceAmount(ResourcesFarmed),
        ResourcesFromBarbs > 0 ? "Resources from Barbs: " + ResourceAmount(ResourcesFromBarbs) : null,
        "Respacks from Forts: " + ResourceAmount(ResourcesFromForts),
        $"Materials (gray): {MaterialsGray:N0}",
        SpeedupMinutes > 0 ? $"Speedups: {SpeedupMinutes:N0} min" : null,
        HealingResources > 0 ? $"Healing deducted: {HealingResources:N0} resources (28.5 gems per 100,000)" : null,
        "",
        $"Total Value: $ {Money:N2}",
        "",
        "Estimated reward value using the agreed resource, crystal and item rates."
    }.Where(s => s is not null));
}

public static class ActivityValue
{
    private sealed record MaterialItem(int Id, int GrayUnits);

    /// <summary>
    /// Reads an embedded JSON array and maps each material id to its gray-unit count; it runs once,
    /// through the static initializer below.
    /// </summary>
    private static IReadOnlyDictionary<int, int> LoadMaterials()
    {
        using var stream = typeof(ActivityValue).Assembly.GetManifestResourceStream("RokAccountNotes.ActivityMaterials")!;
        return JsonSerializer.Deserialize<MaterialItem[]>(stream)!.ToDictionary(i => i.Id, i => i.GrayUnits);
    }

    private static readonly IReadOnlyDictionary<int, int> Materials = LoadMaterials();
    private static readonly IReadOnlyDictionary<int, StockToken> Tokens = new[] { "Food", "Wood", "Stone", "Gold" }
        .SelectMany(k => StockTokenCatalog.For(k, false))
        .Concat(new[] { "Universal", "Building", "Research", "Training", "Healing" }.SelectMany(k => StockTokenCatalog.For(k, true)))
        .ToDictionary(t => t.Id);
    /// <summary>
    /// Returns the UTC midnight that opens the period containing now: today for daily, the current
    /// week's Monday for weekly, and the first of the month for monthly.
    /// </summary>
    public static DateTimeOffset Start(ActivityValuePeriod period, DateTimeOffset now)
    {
        var utc = now.UtcDateTime;
        var today = utc.Date;
        // (DayOfWeek + 6) % 7 counts the days since Monday, so Monday gives 0 and Sunday gives 6.
        var start = period switch
        {
            ActivityValuePeriod.Weekly => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
            ActivityValuePeriod.Monthly => new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            _ => today
        };
        return new DateTimeOffset(start, TimeSpan.Zero);
    }

    /// <summary>
    /// Converts an amount of one kind into gems, and unknown kinds are worth zero. Example: 150,000
    /// Food gives 27 gems, and 50,000 Gold also gives 27.
    /// </summary>
    public static decimal ResourceGems(string kind, decimal amount) => kind switch
    {
        "Food" or "Wood" => amount * 27 / 150000,
        "Stone" => amount * 27 / 112500,
        "Gold" => amount * 27 / 50000,
        "Individual Credits" => amount * 10000 / 2000000,
        "Crystals" => amount * 3000 / 1000000,
        "Gems" or "VIP points" => amount,
        _ => 0
    };

    /// <summary>
    /// Averages the gem values of the four resources, so each argument counts for a quarter.
    /// </summary>
    private static decimal Pack(decimal food, decimal wood, decimal stone, decimal gold) =>
        (ResourceGems("Food", food) + ResourceGems("Wood", wood) + ResourceGems("Stone", stone) + ResourceGems("Gold", gold)) / 4;

    /// <summary>
    /// Prices each healing resource at the average rate of one unit of each kind: (0.00018 +
    /// 0.00018 + 0.00024 + 0.00054) / 4 = 0.000285 gems, which is the 28.5 per 100,000 shown in the
    /// tooltip.
    /// </summary>
    public static decimal HealingGems(decimal resources) =>
        resources * (ResourceGems("Food", 1) + ResourceGems("Wood", 1) + ResourceGems("Stone", 1) + ResourceGems("Gold", 1)) / 4;

    /// <summary>
    /// Type 2 rewards are matched against tokens, material ids, the 8011–8015 range and the pack
    /// table, in that order. Unmatched rewards fall back to the catalog description, which is
    /// valued only for the gem-like categories; otherwise the result is null.
    /// </summary>
    public static (string Category, decimal Gems)? Reward(BarbarianReward reward)
    {
        // Rejects NaN, infinities, zero, negatives and values too large for decimal, so the cast
        // below cannot throw.
        if (!double.IsFinite(reward.Amount) || reward.Amount <= 0 || reward.Amount > (double)decimal.MaxValue) return null;
        var amount = (decimal)reward.Amount;
        if (reward.Type == 2)
        {
            // Speedup tokens are scored as amount × value × 600 / 1440; Calculate reverses this to
            // get the minutes back.
            if (Tokens.TryGetValue(reward.SubType, out var token))
                return token.Speedups ? ("Speedups", amount * token.Value * 600 / 1440) : (token.Kind, ResourceGems(token.Kind, amount * token.Value));
            // Calculate divides by this same factor to recover the gray units.
            if (Materials.TryGetValue(reward.SubType, out var units)) return ("Materials", amount * units * 0.009375m);
            if (reward.SubType is >= 8011 and <= 8015) return ("Materials", amount * MaterialUnits.GrayFactor(reward.SubType - 8011) * 0.009375m);
            var pack = reward.SubType switch
            {
                7005 => 0.20m,
                7006 => Pack(10000, 10000, 7500, 5000),
                8001 => Pack(10000, 10000, 7500, 3000),
                8002 => Pack(50000, 50000, 37500, 15000),
                8003 => Pack(150000, 150000, 112500, 50000),
                8004 => Pack(500000, 500000, 375000, 200000),
                8005 => Pack(1500000, 1500000, 1125000, 600000),
                _ => (decimal?)null
            };
            // Example: two 8002 packs give 2 × (9 + 9 + 9 + 8.1) / 4 = 17.55 gems.
            if (pack is not null) return ("Resource packs", amount * pack.Value);
        }
        var described = BarbarianRewardCatalog.Describe(reward);
        return described.Category is "Gems" or "Crystals" or "Individual Credits" or "VIP points"
            ? (described.Category, ResourceGems(described.Category, amount * described.Units))
            : null;
    }

    /// <summary>
    /// Gathering, bonus and fort reports are deduplicated by report id, and barbarian reports by
    /// report id and attack id, keeping the last one in input order. Each kept report inside the
    /// period raises Reports, even when it adds no value.
    /// </summary>
    public static ActivityValueResult Calculate(string receiver, ActivityValuePeriod period, DateTimeOffset now,
        IEnumerable<GatheringEntry> gathering, IEnumerable<BarbarianEntry> barbs, IEnumerable<FortReport> forts, IEnumerable<GatheringBonusEntry>? bonuses = null, HealingPotionLedger.Result? healing = null)
    {
        now = now.ToUniversalTime();
        var result = new ActivityValueResult(Start(period, now), now);
        // A blank receiver yields an empty result that still carries the period bounds.
        if (string.IsNullOrWhiteSpace(receiver)) return result;
        // Both ends are inclusive, and reports stamped after now fall outside.
        bool InPeriod(DateTimeOffset at) => at >= result.Start && at <= now;

        foreach (var entry in gathering.Where(r => r.Receiver == receiver)
            .GroupBy(r => r.ReportId)
            .Select(g => g.Last()))
        {
            if (!InPeriod(entry.ReportAtUtc)) continue;
            result.Reports++;
            // A non-finite or non-positive amount still counts as a report but adds no value.
            if (double.IsFinite(entry.GatheredAmount) && entry.GatheredAmount > 0)
            {
                result.Add("Gathering", entry.Resource, ResourceGems(entry.Resource, (decimal)entry.GatheredAmount));
                if (entry.Resource == "Gems") result.GemsFarmed += (decimal)entry.GatheredAmount;
                else if (entry.Resource is "Food" or "Wood" or "Stone" or "Gold") result.ResourcesFarmed += (decimal)entry.GatheredAmount;
            }
        }

        // Valued rewards update the gem sums and the matching raw display totals. Unvalued rewards
        // with a positive amount are recorded by name in Unvalued.
        void AddRewards(string source, IEnumerable<BarbarianReward> rewards)
        {
            foreach (var reward in rewards)
            {
                if (Reward(reward) is { } yield)
                {
                    result.Add(source, yield.Category, yield.Gems);
                    // Divides out the factor Reward applied, giving back the gray units.
                    if (yield.Category == "Materials") result.MaterialsGray += yield.Gems / 0.009375m;
                    if (yield.Category == "Speedups") result.SpeedupMinutes += yield.Gems * 1440 / 600;
                    if (yield.Category == "Gems")
                    {
                        if (source == "Gathering") result.GemsFarmed += yield.Gems;
                        if (source == "Barbarians") result.GemsFromBarbs += yield.Gems;
                    }
                    // A resource reward recovers its raw amount by dividing its gems by the
                    // one-unit rate. Packs use PackResourceAmount, and other categories add
                    // nothing to the resource totals.
                    var amount = yield.Category switch
                    {
                        "Food" or "Wood" or "Stone" or "Gold" => yield.Gems / ResourceGems(yield.Category, 1),
                        "Resource packs" => (decimal)reward.Amount * PackResourceAmount(reward.SubType),
                        _ => 0m
                    };
                    if (source == "Gathering") result.ResourcesFarmed += amount;
                    if (source == "Barbarians") result.ResourcesFromBarbs += amount;
                    if (source == "Forts") result.ResourcesFromForts += amount;
                }
                else if (reward.Amount > 0)
                    result.Unvalued.Add(BarbarianRewardCatalog.Describe(reward).Name);
            }
        }

        // Bonus rewards go under the "Gathering" source, so their gems count toward GemsFarmed.
        foreach (var entry in (bonuses ?? Array.Empty<GatheringBonusEntry>()).Where(r => r.Receiver == receiver)
            .GroupBy(r => r.ReportId)
            .Select(g => g.Last()))
        {
            if (!InPeriod(entry.ReportAtUtc)) continue;
            result.Reports++;
            AddRewards("Gathering", entry.Rewards);
        }

        foreach (var entry in barbs.Where(r => r.Receiver == receiver)
            .GroupBy(r => (r.ReportId, r.AttackId))
            .Select(g => g.Last()))
        {
            if (!InPeriod(entry.BattleAtUtc)) continue;
            result.Reports++;
            AddRewards("Barbarians", entry.Rewards);
        }

        foreach (var entry in forts.Where(r => r.Receiver == receiver)
            .GroupBy(r => r.ReportId)
            .Select(g => g.Last()))
        {
            // Fort reports of any other kind are skipped and not counted.
            if (entry.Kind != "reward" || !InPeriod(entry.ReportAtUtc)) continue;
            result.Reports++;
            AddRewards("Forts", entry.Rewards);
        }

        if (healing is not null)
        {
            // Healing entries are filtered only by receiver and period.
            result.HealingResources = healing.Entries.Values.Where(e => e.Receiver == receiver && InPeriod(e.AtUtc)).Sum(e => e.Resources);
            // Stored as a negative value so that it lowers Gems and Money.
            if (result.HealingResources > 0) result.Add("Healing", "Healing costs", -HealingGems(result.HealingResources));
        }
        return result;
    }

    /// <summary>
    /// Gives the average raw resource count of one pack, using the same figures as Pack; unknown
    /// ids add zero. Example: 8002 gives (50,000 + 50,000 + 37,500 + 15,000) / 4 = 38,125.
    /// </summary>
    private static decimal PackResourceAmount(int id) => id switch
    {
        7005 => 812.5m,
        7006 => (10_000 + 10_000 + 7_500 + 5_000) / 4,
        8001 => (10_000 + 10_000 + 7_500 + 3_000) / 4,
        8002 => (50_000 + 50_000 + 37_500 + 15_000) / 4,
        8003 => (150_000 + 150_000 + 112_500 + 50_000) / 4,
        8004 => (500_000 + 500_000 + 375_000 + 200_000) / 4,
        8005 => (1_500_000 + 1_500_000 + 1_125_000 + 600_000) / 4,
        _ => 0
    };
}
