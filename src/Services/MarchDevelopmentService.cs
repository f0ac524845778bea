/*
 * Computes, for each configured march whose set key starts with "set", an attack total and a
 * defense total from troop base stats plus bonuses, and records which inputs are missing.
 * Calculate(account) filters the visible entries and hands each one to Calculate(account, entry).
 * That overload first checks for base stats, equipment attributes and an account attack buff. If
 * any of these is missing, it returns early with only the German notes. Otherwise it takes the
 * non-skill bonuses from MarchStatsCalculator, adds passive skill gains parsed by FixedSkillStats,
 * and sums per-stat attack and defense values.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class MarchDevelopmentService
{
    /// <summary>
    /// The order is load-bearing: index 0 is Attack, 1 is Defense and 2 is Health for the baseline,
    /// the loop and the potential results, and FixedSkillStats maps parsed names onto these exact
    /// spellings.
    /// </summary>
    private static readonly string[] Stats = ["Attack", "Defense", "Health"];

    public static List<MarchDevelopmentResult> Calculate(AccountSettings account)
    {
        return MarchVisibilityService.Entries(account)
            .Where(entry => entry.SetKey.StartsWith("set", StringComparison.Ordinal)
                && PairingTooltipFormatter.IsConfigured(entry.Pairing))
            .Select(entry => Calculate(account, entry))
            .ToList();
    }

    public static MarchDevelopmentResult Calculate(AccountSettings account, MarchEntry entry)
{
    var pairing = entry.Pairing;
    var set = account.Equipment.Sets.FirstOrDefault(set => set.Key == entry.SetKey);
    var troop = MarchTroopSelection.Resolve(pairing, set);
    var baseStats = TroopBaseStatsService.Get(account, troop);
    
    var desc = new List<string>();
    // The pattern `is not > 0m` is also true for null, so an unset base value counts as missing.
    if (baseStats.Attack is not > 0m || baseStats.Defense is not > 0m || baseStats.Health is not > 0m)
    {
        desc.Add("Truppen-Basiswerte fehlen");
    }
    
    if (set is null || !set.Entries.Any(item => item.Attributes.Count > 0))
    {
        desc.Add("Equipment-Werte fehlen");
    }
    
    // Account bonuses count as entered only when a military buff named "{troop} Attack" has a
    // non-blank total.
    if (!account.Buffs.Military.Any(buff => buff.Name.Equals($"{troop} Attack", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(buff.Total)))
    {
        desc.Add("Account-Boni fehlen");
    }
    
    var commanders = string.Join(" / ", new[] { pairing.PrimaryCommander, pairing.SecondaryCommander }
        .Where(name => !string.IsNullOrWhiteSpace(name)));
    
    // The early result carries a null ratio and zero totals, so callers can tell incomplete
    // marches from computed ones.
    if (desc.Count > 0)
    {
        return new MarchDevelopmentResult(entry.Label, entry.SetKey, commanders, troop, null, 0m, 0m, string.Join(" · ", desc));
    }
    
    var state = MarchStatsCalculator.Calculate(account, new MarchChoice(entry.Label, pairing, set), true, true);
    // Bonuses sourced from skills are dropped here; passive skills come back below only as
    // unconditional gains parsed from their descriptions.
    var generic = state.Bonuses.Where(bonus => !bonus.Source.StartsWith("Skill ·", StringComparison.Ordinal)).ToList();
    
    // Primary, secondary and auxiliary selections are scanned alike, and only skills whose
    // effective type contains "Passive" contribute.
    foreach (var skills in new[] { pairing.PrimarySkillDetails, pairing.SecondarySkillDetails, AuxiliarySkills.Selections(pairing).Select(item => AuxiliarySkills.Resolve(item.Item2)).ToList() })
    {
        foreach (var skill in skills.Where(skill => skill.EffectiveType.Contains("Passive", StringComparison.OrdinalIgnoreCase)))
        {
            generic.AddRange(FixedSkillStats(MarchStartingState.SkillDescription(skill.EffectiveDescription), troop));
        }
    }
    
    decimal defense = 0m, attack = 0m;
    var defenses = new decimal[3];
    var attacks = new decimal[3];
    var baseline = new[] { baseStats.Attack ?? 0m, baseStats.Defense ?? 0m, baseStats.Health ?? 0m };
    
    for (var i = 0; i < Stats.Length; i++)
    {
        var bag = generic.Where(bonus => bonus.Stat == Stats[i]).ToArray();
        var flat = bag.Where(bonus => !bonus.Percent).Sum(bonus => bonus.Value);
        var pet = bag.Where(bonus => bonus.Percent).Sum(bonus => bonus.Value);
        // This is the subset of percent bonuses from account buffs, primary talents, fixed skills
        // and museum entries that the defense side uses.
        var defensivePct = bag.Where(bonus => bonus.Percent && (bonus.Source is "Account buffs" or "Primary talents" or "Fixed skill"
                || bonus.Source.StartsWith("Museum ·", StringComparison.Ordinal)))
            .Sum(bonus => bonus.Value);
            
        // Example: baseline 100, flat 20 and percent 50 give (100 + 20) × 1.5 = 180, with the
        // fraction truncated.
        attacks[i] = decimal.Truncate((baseline[i] + flat) * (1m + pet / 100m));
        // The defense side ignores flat bonuses, adds 10 to the base and a fixed 70 percent;
        // baseline 100 with defensivePct 30 gives 110 × 2 = 220.
        defenses[i] = decimal.Truncate((baseline[i] + 10m) * (1m + (70m + defensivePct) / 100m));
        attack += attacks[i];
        defense += defenses[i];
    }
    
    // These checks only append notes; the ratio is still returned.
    if (pairing.PrimaryTalentOverview.Lines.Count == 0) desc.Add("Talentübersicht fehlt");
    if (pairing.PrimarySkillDetails.Count(skill => !string.IsNullOrWhiteSpace(skill.EffectiveDescription)) < 4
        || pairing.SecondarySkillDetails.Count(skill => !string.IsNullOrWhiteSpace(skill.EffectiveDescription)) < 4)
    {
        desc.Add("Skillbeschreibungen unvollständig");
    }
    
    // Set is non-null here, because a null set already caused the early return above.
    if (set.Entries.Count(item => !string.IsNullOrWhiteSpace(item.Name)) < 8)
    {
        desc.Add("Equipment unvollständig erfasst");
    }
    
    if (set.Armaments.Slots.Any(slot => slot.Attributes.Count == 0))
    {
        desc.Add("Armament-Werte fehlen");
    }
    
    // The ratio is attack over defense in percent: totals of 600 and 800 give 75.
    return new MarchDevelopmentResult(entry.Label, entry.SetKey, commanders, troop, attack / defense * 100m, attack, defense, string.Join(" · ", desc))
    {
        OffensivePotential = defenses[0] > 0m ? new OffensivePotentialResult(attacks[0], defenses[0]) : null,
        DefensivePotential = defenses[1] + defenses[2] > 0m ? new DefensivePotentialResult(attacks[1], attacks[2], defenses[1], defenses[2]) : null
    };
}

    

    /// <summary>
    /// Extracts unconditional percentage gains for the given troop type from a skill description in
    /// three passes. Duplicates are merged by (stat, value), and each gain is returned as a percent
    /// bonus with source "Fixed skill".
    /// </summary>
    internal static IEnumerable<MarchBonus> FixedSkillStats(string description, string troop)
    {
        // Curly apostrophes become straight and whitespace runs collapse to one space, so the
        // patterns below can assume single spaces.
        var normalized = Regex.Replace(description.Replace('’', '\''), @"\s+", " ");
        
        normalized = Regex.Replace(normalized, @"\bTarget Type:\s*(?:Single|AoE)\s*", "", RegexOptions.IgnoreCase);

        // A set means the same stat and value found by two passes, or stated twice, counts once.
        var gains = new HashSet<(string Stat, decimal Value)>();
        
        // March Speed items are allowed in the list so they do not cut the match short, but only
        // Attack, Defense and Health are extracted later.
        const string list = @"(?<type>infantry|cavalry|archer|siege) units(?: in (?:their|this commander's) troop)?(?: also)? gain\s*:?(?<list>(?:\s*[-:]?\s*\d+(?:[.,]\d+)?%\s+(?:March Speed|Attack|Defense|Health)(?:\s+and\s+|\s*[,.;]\s*|\s*))*\s*)";
        
        foreach (Match match in Regex.Matches(normalized, list, RegexOptions.IgnoreCase))
        {
            if (!match.Groups["type"].Value.Equals(troop, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The text checked below runs from the start of the current sentence up to the match.
            var previousSentence = normalized.LastIndexOf(". ", match.Index, StringComparison.Ordinal);
            var before = normalized[(previousSentence < 0 ? 0 : previousSentence + 2)..match.Index];
            
            // Words such as chance, after or enemy mark a triggered or situational gain, which is
            // skipped.
            if (Regex.IsMatch(before, @"\b(chance|whenever|after|seconds|outside|shield|below|above|enemy|target)\b", RegexOptions.IgnoreCase))
            {
                continue;
            }
            
            // A condition word is tolerated only when it merely says the troop is in the field or
            // on the map.
            if (Regex.IsMatch(before, @"\b(if|while|when)\b", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(before, @"(?:in a field troop|in the field|on the map)", RegexOptions.IgnoreCase))
            {
                continue;
            }

            // A duration or condition directly after an unterminated list makes the gain
            // conditional.
            if (Regex.IsMatch(normalized[(match.Index + match.Length)..], @"^\s*(?:for\s+\d|when\b|while\b|if\b)", RegexOptions.IgnoreCase)
                && !match.Value.TrimEnd().EndsWith('.'))
            {
                continue;
            }
            
            // A decimal comma is accepted, and Single maps the matched name case-insensitively
            // onto the canonical spelling.
            foreach (Match gain in Regex.Matches(match.Groups["list"].Value, @"(?<value>\d+(?:[.,]\d+)?)%\s+(?<stat>Attack|Defense|Health)\b", RegexOptions.IgnoreCase))
            {
                gains.Add((Stats.Single(stat => stat.Equals(gain.Groups["stat"].Value, StringComparison.OrdinalIgnoreCase)),
                    decimal.Parse(gain.Groups["value"].Value.Replace(',', '.'), CultureInfo.InvariantCulture)));
            }
        }
        
        // This pattern accepts the "contains only X units" sentence even though the first pass
        // skips it because of its leading "If".
        foreach (Match behindShield in Regex.Matches(normalized,
            @"If (?:their|this commander's) troop contains only (?<type>infantry|cavalry|archer|siege) units, (?:they|their infantry units) also gain (?<value>\d+(?:[.,]\d+)?)% (?<stat>Attack|Defense|Health)\.", RegexOptions.IgnoreCase))
        {
            if (behindShield.Groups["type"].Value.Equals(troop, StringComparison.OrdinalIgnoreCase))
            {
                gains.Add((Stats.Single(stat => stat.Equals(behindShield.Groups["stat"].Value, StringComparison.OrdinalIgnoreCase)),
                    decimal.Parse(behindShield.Groups["value"].Value.Replace(',', '.'), CultureInfo.InvariantCulture)));
            }
        }
        
        // Each sentence or line goes through MarchStatsCalculator.TryParse, and only troop-only
        // results for one of the three stats are kept.
        foreach (var part in Regex.Split(normalized, @"[\r\n;]+|(?<=\.)\s+"))
        {
            if (MarchStatsCalculator.TryParse(part, troop, out var stat, out var value, out var troopOnly)
                && troopOnly && Stats.Contains(stat))
            {
                gains.Add((stat, value));
            }
        }
        
        return gains.Select(gain => new MarchBonus("Fixed skill", gain.Stat, gain.Value, true));
    }
}
