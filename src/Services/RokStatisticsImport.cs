using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Seriously injured troops of the first two hospital groups; Troops counts every group.</summary>
public sealed record SeriouslyInjuredImport(long Group1, long Group2, long Troops, int GroupCount);

/// <summary>Values read from the Goals screen; null when a value was not found.</summary>
public sealed record GoalsImport(int? ScienceLevel, int? TechLevel, long? Contribution, int? CityCenterUpgradesToGo);

/// <summary>Reads the statistics screens from the text that Ocr returns, one text per screenshot.</summary>
public static partial class RokStatisticsImport
{
    private static readonly string[] GeneralInfoLabels =
    [
        "Highest Power", "Power", "Kill Points", "Victory", "Defeat", "Dead", "Scout Times",
        "Resources Gathered", "Resource Assistance", "Alliance Help Times"
    ];

    public static SeriouslyInjuredImport ParseSeriouslyInjured(IReadOnlyList<string> texts)
    {
        // The same hospital group captured twice shows the same count, so equal counts are one
        // group. For example, 1,200 / 1,200 / 800 gives two groups and 2,000 troops.
        var groups = texts.SelectMany(text => Values(text, "Seriously Injured")).Distinct().ToList();
        if (groups.Count == 0) throw new InvalidOperationException("No Seriously Injured value was found.");
        return new(groups[0], groups.ElementAtOrDefault(1), groups.Sum(), groups.Count);
    }

    public static long ParseTrap(IReadOnlyList<string> texts) =>
        texts.SelectMany(text => Values(text, "Trap")).Cast<long?>().FirstOrDefault()
        ?? throw new InvalidOperationException("No Trap value was found.");

    public static ChestCounts ParseChests(IReadOnlyList<string> texts)
    {
        long Count(string label) => texts.SelectMany(text => Values(text, label)).FirstOrDefault();
        var chests = new ChestCounts { Bronze = Count("Bronze"), Silver = Count("Silver"), Gold = Count("Gold"), RedElite = Count("Red Elite"), Purple = Count("Purple") };
        if (chests.Bronze + chests.Silver + chests.Gold + chests.RedElite + chests.Purple == 0)
            throw new InvalidOperationException("No chest counts were found.");
        return chests;
    }

    public static GoalsImport ParseGoals(IReadOnlyList<string> texts)
    {
        long? Value(string label) => texts.SelectMany(text => Values(text, label)).Cast<long?>().FirstOrDefault();
        var goals = new GoalsImport((int?)Value("Science Level"), (int?)Value("Tech Level"), Value("Contribution"), (int?)Value("City Center"));
        if (goals is { ScienceLevel: null, TechLevel: null, Contribution: null, CityCenterUpgradesToGo: null })
            throw new InvalidOperationException("No goal values were found.");
        return goals;
    }

    /// <summary>
    /// A resource row reads "From items" first and "Total" last, for example "Food 1.2M 5.6M". A
    /// row with one amount fills Total only; a resource that is not found stays "".
    /// </summary>
    public static ResourceBreakdown ParseResources(IReadOnlyList<string> texts)
    {
        var result = new ResourceBreakdown();
        foreach (var (name, amount) in new[] { ("Food", result.Food), ("Wood", result.Wood), ("Stone", result.Stone), ("Gold", result.Gold), ("Crystals", result.Crystals) })
        {
            var amounts = Lines(texts, name).Select(line => AmountRegex().Matches(line).Select(match => match.Value.Replace(" ", "").ToUpperInvariant()).ToList())
                .FirstOrDefault(found => found.Count > 0);
            if (amounts is null) continue;
            amount.Total = amounts[^1];
            if (amounts.Count > 1) amount.FromItems = amounts[0];
        }
        if (result.Food.Total + result.Wood.Total + result.Stone.Total + result.Gold.Total + result.Crystals.Total == "")
            throw new InvalidOperationException("No resource amounts were found.");
        return result;
    }

    /// <summary>A speedup row such as "Building 12d 3h 4m" gives "12d 3h 4m"; a kind that is not found stays "".</summary>
    public static SpeedupBreakdown ParseSpeedups(IReadOnlyList<string> texts)
    {
        string Duration(string name) => Lines(texts, name)
            .Select(line => string.Join(' ', DurationRegex().Matches(line).Select(match => match.Groups[1].Value + match.Groups[2].Value.ToLowerInvariant())))
            .FirstOrDefault(value => value.Length > 0) ?? "";
        var result = new SpeedupBreakdown { Building = Duration("Building"), Research = Duration("Research"), Training = Duration("Training"), Healing = Duration("Healing"), Universal = Duration("Universal") };
        if (result.Building + result.Research + result.Training + result.Healing + result.Universal == "")
            throw new InvalidOperationException("No speedup durations were found.");
        return result;
    }

    /// <summary>
    /// Each line is matched to the longest label it starts with, so "Highest Power" is not read
    /// as "Power". The first value found for a label is kept.
    /// </summary>
    public static Dictionary<string, long> ParseGeneralInfo(IReadOnlyList<string> texts)
    {
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in texts.SelectMany(text => text.Split('\n')).Select(line => line.Trim()))
        {
            var label = GeneralInfoLabels.OrderByDescending(item => item.Length).FirstOrDefault(item => line.StartsWith(item, StringComparison.OrdinalIgnoreCase));
            if (label is null || result.ContainsKey(label) || Number(line[label.Length..]) is not { } value) continue;
            result[label] = value;
        }
        if (result.Count == 0) throw new InvalidOperationException("No General Information values were found.");
        return result;
    }

    /// <summary>Writes what a Resources or Speedups screenshot read to the account and moves that screen's import time.</summary>
    public static void ApplyScreenshot(AccountSettings account, RokScreenshotImportResult result, DateTimeOffset nowUtc)
    {
        // Any screen type other than Resources is treated as a speed-up screen.
        if (result.ScreenType == RokStatisticsScreenType.Resources)
        {
            // Each resource reads two keys, "<Name>.FromItems" and "<Name>.Total". For example,
            // "Food.Total" goes to the Food amount's Total.
            ApplyResource(result, "Food", account.Resources.Breakdown.Food);
            ApplyResource(result, "Wood", account.Resources.Breakdown.Wood);
            ApplyResource(result, "Stone", account.Resources.Breakdown.Stone);
            ApplyResource(result, "Gold", account.Resources.Breakdown.Gold);
            ApplyResource(result, "Crystals", account.Resources.Breakdown.Crystals);
            // The import timestamp is set even when no resource key was found.
            account.Resources.LastResourceImportUtc = nowUtc;
        }
        else
        {
            ApplyDetectedValue(result, "Building", value => account.Resources.Speedups.Building = value);
            ApplyDetectedValue(result, "Research", value => account.Resources.Speedups.Research = value);
            ApplyDetectedValue(result, "Training", value => account.Resources.Speedups.Training = value);
            ApplyDetectedValue(result, "Healing", value => account.Resources.Speedups.Healing = value);
            ApplyDetectedValue(result, "Universal", value => account.Resources.Speedups.Universal = value);
            account.Resources.LastSpeedupImportUtc = nowUtc;
        }
    }

    private static void ApplyResource(RokScreenshotImportResult result, string key, ResourceAmount target)
    {
        ApplyDetectedValue(result, key + ".FromItems", value => target.FromItems = value);
        ApplyDetectedValue(result, key + ".Total", value => target.Total = value);
    }

    private static void ApplyDetectedValue(RokScreenshotImportResult result, string key, Action<string> apply)
    {
        // A key missing from the result, or read as "", leaves the stored field as it was, so a
        // partial read never blanks earlier values.
        if (result.Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            apply(value.Trim());
        }
    }

    /// <summary>
    /// Counts each catalog equipment name in an inventory screenshot. A name found replaces the
    /// stored quantity of that name for the account. Returns the number of names found.
    /// </summary>
    public static int ImportEquipmentInventory(string rokId, string path, EquipmentInventory inventory) =>
        EquipmentInventoryManager.Count(inventory, Ocr.GetText([path])[0], EquipmentGameCatalog.Entries.Select(entry => CatalogSelection.Text(entry, "Name")), rokId);

    /// <summary>
    /// The reference for the active set's march: its troop type and the armaments and formations
    /// that battle observations show for its two commanders. Empty until those observations are
    /// loaded.
    /// </summary>
    public static (string Troops, List<BattleArmament> Armaments, BattleFormationUsage FormationUsage) ArmamentReferenceText(AccountSettings account, AppConfiguration configuration)
    {
        var set = account.Equipment.Sets.FirstOrDefault(item => item.Key == account.Equipment.SelectedSetKey) ?? account.Equipment.Sets.First();
        var pairing = MarchVisibilityService.Entries(account).FirstOrDefault(entry => entry.SetKey == set.Key)?.Pairing;
        if (pairing is null) return ("", [], new BattleFormationUsage(0, []));
        var primary = CommanderIdentity.Resolve(pairing.PrimaryCommander, pairing.PrimaryCatalogId, configuration);
        var secondary = CommanderIdentity.Resolve(pairing.SecondaryCommander, pairing.SecondaryCatalogId, configuration);
        var insights = primary is { } first && secondary is { } second ? NotesLoadoutInsights.Get(first, second) : null;
        return (MarchTroopSelection.Resolve(pairing, set), insights?.Armaments ?? [], insights?.FormationUsage ?? new BattleFormationUsage(0, []));
    }

    private static IEnumerable<string> Lines(IReadOnlyList<string> texts, string label) =>
        texts.SelectMany(text => text.Split('\n')).Where(line => line.Contains(label, StringComparison.OrdinalIgnoreCase));

    /// <summary>The first number after the label on each line that holds the label.</summary>
    private static IEnumerable<long> Values(string text, string label) =>
        text.Split('\n').Select(line => line.IndexOf(label, StringComparison.OrdinalIgnoreCase) is var index and >= 0 ? Number(line[(index + label.Length)..]) : null)
            .Where(value => value is not null).Select(value => value!.Value);

    /// <summary>Reads the first whole number, with "," "." or a space as thousands separators, so "12,345" gives 12345.</summary>
    private static long? Number(string text) =>
        NumberRegex().Match(text) is { Success: true } match && long.TryParse(Regex.Replace(match.Value, @"[,.\s]", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    [GeneratedRegex(@"\d{1,3}(?:[,. ]\d{3})+(?!\d)|\d+")]
    private static partial Regex NumberRegex();
    [GeneratedRegex(@"\d+(?:[.,]\d+)?\s?[KMBkmb]?(?![A-Za-z])")]
    private static partial Regex AmountRegex();
    [GeneratedRegex(@"(\d+)\s*([dhmDHM])(?![A-Za-z])")]
    private static partial Regex DurationRegex();
}
