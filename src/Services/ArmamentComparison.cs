/*
 * Turns one armament attribute line into a display row with text, an ARGB color and an
 * explanation, comparing its percentage with reference battle armaments. Compare parses a label
 * and value and flags labels naming another troop type or a non-combat effect as useless. It then
 * maps the attribute to a stat id via MarchStatsCalculator.TryParse and sums the matching
 * reference buff percentages. ArmamentComparisonRow splits its Text back into label, own value,
 * bracketed reference and marker.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public sealed record ArmamentComparisonRow(string Text, string Color, string Explanation)
{
    /// <summary>
    /// Re-evaluated on each access; "Cavalry Attack: 3 % (2.5 %) · USELESS" gives label "Cavalry
    /// Attack", own "3 %", reference "(2.5 %)", marker "USELESS".
    /// </summary>
    private Match Parts => Regex.Match(Text, @"^(?<label>.*?): (?<own>[^%]+%)\s*(?<reference>\([^)]*\))?(?: · (?<marker>.*))?$");
    /// <summary>
    /// When Text does not match, the whole text becomes the label and the other parts are empty.
    /// </summary>
    public string Label => Parts.Success ? Parts.Groups["label"].Value + ":" : Text;
    public string Own => Parts.Groups["own"].Value;
    public string Reference => Parts.Groups["reference"].Value;
    public string Marker => Parts.Groups["marker"].Value;
}

public static class ArmamentComparison
{
    public static ArmamentComparisonRow? Compare(string text, string troop, List<BattleArmament>? reference, string? slotKey = null, bool notesObservations = false)
    {
        // Only slot-specific comparisons run the text through the normalizer.
        string normalized = slotKey is null ? text : ArmamentAttributeNormalizer.Normalize(text);
        var match = Regex.Match(normalized, @"^(?<label>.+?)\s*:?\s*(?<value>[+-]?\d+(?:[.,]\d+)?)\s*%$");
        if (!match.Success) return new(text, "#FFF2F2F2", "No comparable percentage identified.");
        string label = match.Groups["label"].Value.Trim().TrimEnd(':');
        // The comma is swapped so "2,5" and "2.5" both parse as 2.5; the prefix is then rendered
        // in the current culture.
        decimal value = decimal.Parse(match.Groups["value"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        string prefix = label + ": " + value.ToString("0.##", CultureInfo.CurrentCulture) + " %";
        string[] troops = ["Infantry", "Cavalry", "Archer", "Siege"];
        // An empty troop skips the other-troop test, leaving only the non-combat keyword test;
        // with troop "Infantry", a label such as "Cavalry Attack" is useless.
        if ((troop.Length > 0 && troops.Any(t => !t.Equals(troop, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(label, @"\b" + t + @"\b", RegexOptions.IgnoreCase))) ||
            Regex.IsMatch(label, "barbarian|barb damage|gather|troop load|resource|building|city|stronghold", RegexOptions.IgnoreCase))
            return new(prefix + " · USELESS", "#FFFF6464", "USELESS for this troop type in open-field combat; other game modes may differ.");

        // matchingTroop is the 1-based troop index, 0 for unknown troops, so Cavalry Attack maps
        // to 3002 and All Damage to 10002 for any troop, matching ArmamentRollCatalog.Name's ids.
        int matchingTroop = Array.FindIndex(troops, t => t.Equals(troop, StringComparison.OrdinalIgnoreCase)) + 1, id = 0;
        if (MarchStatsCalculator.TryParse(normalized, troop, out string baseMetric, out _, out bool applies) && applies)
            id = baseMetric switch { "Attack" when matchingTroop > 0 => 3000 + matchingTroop, "Defense" when matchingTroop > 0 => 4000 + matchingTroop, "Health" when matchingTroop > 0 => 5000 + matchingTroop, "March Speed" when matchingTroop > 0 => 6000 + matchingTroop, "All Damage" => 10002, _ => 0 };
        if (id == 0) return new(prefix, "#FFF2F2F2", "No matching benchmark for this attribute; this does not automatically mean useless.");
        int slotId = slotKey?.ToLowerInvariant() switch
        {
            "scroll" => 1,
            "flag" => 2,
            "instrument" => 3,
            "emblem" => 4,
            _ => 0
        };
        // Picks, from each reference armament (limited to the slot when one is given), the buff
        // with this id and positive Periods; SingleOrDefault throws if one armament holds two.
        var referenceValues = reference?.Where(s => slotKey is null || s.Slot == slotId).Select(s => s.Buffs.SingleOrDefault(b => b.Id == id && b.Periods > 0)).ToList();
        string method = slotKey is null
            ? "Brackets: sum of four slot averages. Formation and inscription bonuses excluded."
            : "Brackets: average roll of the same attribute in this slot. Each observation containing this attribute counts equally.";
        method += " ROK Notes · this pairing · open field · all collected observations. Green: higher; red: lower; equal displayed values: neutral.";
        // The full-set comparison needs exactly four values and the slot comparison exactly one;
        // any armament lacking the buff leaves a null and no baseline.
        if (referenceValues is null || referenceValues.Count != (slotKey is null ? 4 : 1) || referenceValues.Any(v => v is null))
            return new(prefix + " (—)", "#FFF2F2F2", method + (slotKey is null ? " No complete reference available." : " No recorded observation contains this attribute in this slot. Your own value is entered locally and is not automatically a report observation."));
        // Both sides are rounded to two decimals first, so 2.5 against a baseline of 2.504 gives
        // delta 0 and stays neutral.
        decimal baseline = (decimal)referenceValues.Sum(v => v!.Percent), delta = decimal.Round(value, 2) - decimal.Round(baseline, 2);
        return new(prefix + " (" + baseline.ToString("0.##", CultureInfo.CurrentCulture) + " %)", delta > 0 ? "#FF46D58A" : delta < 0 ? "#FFFF6464" : "#FFF2F2F2", method);
    }
}
