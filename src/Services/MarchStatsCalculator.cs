/*
 * Builds, for one march, a list of stat bonuses and a parallel list of excluded text from the
 * account's stored notes. Choices picks the visible, configured pairings together with their
 * equipment sets. Calculate then works through role bonuses, account buffs, civilization,
 * equipment, set bonuses, armaments, inscriptions, formation, talents, museum and skills, and
 * sends most free text through the local Add. Add rejects conditional wording with the Conditional
 * regex, splits text into sentences and hands each one to TryParse. TryParse maps a single
 * sentence to a canonical stat, an amount and a percent flag for a given troop type. Skill text is
 * first tried with TryParseSkillGains, which calls TryParse once for each listed gain.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;
namespace RokAccountNotes.Services;
public static class MarchStatsCalculator
{
    /// <summary>
    /// Canonical stat names. TryParse compares the cleaned label against these case-insensitively
    /// and returns the spelling stored here, so a label outside this list is never recorded as a
    /// bonus.
    /// </summary>
    private static readonly string[] Stats = ["Attack", "Defense", "Health", "March Speed", "Skill Damage", "Skill Damage Reduction", "Normal Damage", "All Damage", "Damage Taken", "Combo Attack Damage", "Smite Damage", "Healing Received", "Enemy Defense Ignored", "Enemy Health Ignored", "Unit Capacity", "Troop Capacity", "Gathering Speed", "Load"];
    /// <summary>
    /// Only entries whose pairing is visible and passes PairingTooltipFormatter.IsConfigured become
    /// choices. The set is matched by key and is null when no set has the entry's key.
    /// </summary>
    public static List<MarchChoice> Choices(AccountSettings account)
    {
        var choices = new List<MarchChoice>();
        foreach (var entry in MarchVisibilityService.Entries(account))
        {
            var pairing = entry.Pairing;
            if (pairing.IsVisible && PairingTooltipFormatter.IsConfigured(pairing))
            {
                // Ensures BaseStats exists before MarchTroopSelection.Resolve reads its TroopType
                // during Calculate.
                pairing.BaseStats ??= new();
                choices.Add(new($"{entry.Label}: {pairing.PrimaryCommander} / {pairing.SecondaryCommander}", pairing, account.Equipment.Sets.FirstOrDefault(set => set.Key == entry.SetKey)));
            }
        }
        return choices;
    }

    /// <summary>
    /// Returns only the part added above the basis: basis 100, flat 20 and percent 10 give (100 +
    /// 20) × 1.1 − 100 = 32.
    /// </summary>
    public static decimal GreenBonus(decimal basis, decimal flat, decimal percent) => (basis + flat) * (1 + percent / 100m) - basis;

    /// <summary>
    /// Any whole-word hit, in any case, marks text as situational. Add, TryParse and
    /// TryParseSkillGains all refuse such text, so a stat line mentioning "rally" lands in Excluded
    /// instead of Bonuses.
    /// </summary>
    private static readonly Regex Conditional = new("\\b(if|when|while|after|before|chance|probability|seconds?|stacks?|rally|rallied|garrison|barbarians?|shield|surrounded|only|entering|leaving|remaining|below|above|less than|more than|at least|at most|on the map|on the field|attacking cities|normal attacks?|active skill|rage)\\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Sources are processed in a fixed order, and most of them either add MarchBonus entries or
    /// append a readable reason to Excluded.
    /// </summary>
    public static MarchStatsResult Calculate(AccountSettings account, MarchChoice march, bool useBaseTroopOnly = false, bool includeCivilizationBonuses = true)
    {
        var result = new MarchStatsResult([], []);
        result.Bonuses.AddRange(CommanderRoles.Bonuses(account, march.Pairing));
        string resolvedTroop = MarchTroopSelection.Resolve(march.Pairing, march.Equipment);
        string[] troops = MarchTroopSelection.CheckedTypes(march.Equipment);
        // When no troop filter is checked, or when only the base troop is wanted, parsing targets
        // just the pairing's resolved troop. Otherwise a sentence counts if it matches any checked
        // troop.
        if (useBaseTroopOnly || troops.Length == 0) troops = [resolvedTroop];
        // Account module totals already include account-wide buffs. Details are
        // listed for information only and are never added a second time.
        foreach (var module in account.Buffs.Military)
            Add($"Account buffs", $"{module.Name} {module.Total}", string.Join(Environment.NewLine, module.Sources.Select(s => $"{s.Name}: {s.Value} (part of the military total; not added again)")));
        if (account.Buffs.Military.Count == 0) result.Excluded.Add("Account buffs: no military buffs have been imported.");
        // The civilization id falls back to the account's civilization when no separate buff id is
        // set.
        if (includeCivilizationBonuses) CivilizationBuffSelection.ApplyMilitary(result, account.Buffs.Military, account.CivilizationBuffId ?? account.CivilizationId, troops, true, account.CivilizationBuffId ?? account.CivilizationId);
        var set = march.Equipment;
        // Everything from equipment through formation depends on the set, so a null set skips all
        // of it and leaves a single excluded note.
        if (set is null) result.Excluded.Add("No matching equipment set found."); else
        {
            foreach (var entry in set.Entries)
            {
                // Time-gated attributes (e.g. after battle start, after using an
                // Active skill, or for some seconds after using an Exclusive skill)
                // are not applied by this one-time march-start calculation.
                foreach (var attribute in entry.Attributes) AddEquipmentAttribute("Equipment · " + entry.Label + " · " + entry.Name, attribute);
                foreach (var attribute in entry.IconicAttributes) AddEquipmentAttribute("Iconic · " + entry.Label + " · " + entry.Name, attribute);
                if (!string.IsNullOrWhiteSpace(entry.Details)) result.Excluded.Add($"Equipment effect · {entry.Name}: {entry.Details} [not added automatically]");
            }
            // Pieces are grouped by set name, ignoring case. Bonuses are deduplicated by pieces,
            // label and unit, and are kept only when enough pieces are worn: three pieces activate
            // a 2-piece bonus but not a 4-piece one.
            foreach (var group in set.Entries.Where(e => e.SetName.Length > 0).GroupBy(e => e.SetName, StringComparer.OrdinalIgnoreCase))
                foreach (var bonus in group.SelectMany(e => e.SetBonuses).DistinctBy(b => $"{b.RequiredPieces}|{b.Label}|{b.Unit}").Where(b => b.RequiredPieces <= group.Count()))
                    Add("Set bonus · " + group.Key, bonus.Label + " " + bonus.Value.ToString("+0.####;-0.####;0", CultureInfo.InvariantCulture) + bonus.Unit);
            foreach (var slot in set.Armaments.Slots)
            {
                foreach (var attribute in slot.Attributes) Add("Armament · " + slot.Label, ArmamentAttributeNormalizer.Normalize(attribute));
                foreach (var inscription in slot.Inscriptions)
                {
                    // Inscriptions explicitly marked as having no bonus stay silent, while others
                    // without values get a note.
                    if (inscription.Bonuses.Count == 0 && !inscription.NoBonus)
                        result.Excluded.Add("Inscription · " + inscription.Name + ": no manual bonus values stored.");
                    foreach (var bonus in inscription.Bonuses)
                    {
                        // Unconditional bonuses on a supported stat are added directly as
                        // percentages, bypassing the text parser.
                        if (bonus.IsUnconditional && InscriptionBonusService.Stats.Contains(bonus.Stat)) result.Bonuses.Add(new("Inscription · " + slot.Label + " · " + inscription.Name, bonus.Stat, bonus.Value, true, null));
                        else result.Excluded.Add($"Inscription · {inscription.Name}: {bonus.Stat} {bonus.Value}% [conditional or unsupported]");
                    }
                }
            }
            // Strips a " Formation" suffix, so "Wedge Formation" looks up "Wedge".
            string formation = set.Armaments.Formation.Replace(" Formation", "", StringComparison.OrdinalIgnoreCase).Trim();
            var formationBonuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Arch"] = "Normal Damage +5%", ["Wedge"] = "Skill Damage +12%", ["Hollow Square"] = "Damage Taken -2%",
                ["Line"] = "Gathering Speed +10%", ["Triple Line"] = "March Speed +5%", ["Circle"] = "Healing Received +5%",
                ["Testudo"] = "Healing Received +2.5%", ["Delta"] = "Combo Attack Damage +10%", ["Delta II"] = "Combo Attack Damage +12%",
                ["Pincer"] = "Smite Damage +12%"
            };
            if (formationBonuses.TryGetValue(formation, out var formationValue)) Add("Formation · " + formation, formationValue);
            // Testudo gets its table bonus and also a note, because its other effects are not
            // numeric. Any non-empty name missing from the table gets only the note.
            if (formation == "Testudo" || (formation.Length > 0 && !formationBonuses.ContainsKey(formation))) result.Excluded.Add($"Formation · {formation}: {FormationCatalog.Describe(formation)} [conditional or nonnumeric effects excluded]");
        }
        foreach (var line in march.Pairing.PrimaryTalentOverview.Lines) Add("Primary talents", line);
        if (march.Pairing.PrimaryTalentOverview.Lines.Count == 0) result.Excluded.Add("Primary talents: no overview has been imported.");
        foreach (var side in new[]
        {
            (Commander: march.Pairing.PrimaryCommander, Museum: march.Pairing.PrimaryMuseum, Skills: march.Pairing.PrimarySkillDetails, IsPrimary: true),
            (Commander: march.Pairing.SecondaryCommander, Museum: march.Pairing.SecondaryMuseum, Skills: march.Pairing.SecondarySkillDetails, IsPrimary: false)
        })
        {
            if (!string.IsNullOrWhiteSpace(side.Commander))
            {
                var commander = CommanderProgression.Commander(march.Pairing, side.IsPrimary);
                var levels = CommanderProgression.MuseumLevels(commander);
                // A chosen museum level takes precedence over manually stored buff strings. Its
                // values are fractions, so 0.05 is shown as "5%".
                if (side.Museum.Level > 0)
                {
                    var museum = levels.FirstOrDefault(level => level.Level == side.Museum.Level);
                    if (museum is null) result.Excluded.Add($"Museum · {side.Commander}: selected museum level is unavailable.");
                    else foreach (var bonus in museum.Bonuses) Add("Museum · " + side.Commander, (bonus.Label ?? bonus.Key) + " " + (bonus.Value * 100).ToString("0.########", CultureInfo.InvariantCulture) + "%", $"Museum level {side.Museum.Level}, buff {bonus.BuffId}");
                }
                else if (side.Museum.Buffs.Count > 0) foreach (var buff in side.Museum.Buffs) Add("Museum · " + side.Commander, buff);
                else result.Excluded.Add($"Museum · {side.Commander}: no museum buffs stored.");
                // Only non-empty descriptions are parsed on the next line; a blank one just
                // produces this note.
                if (side.Skills.Any(s => string.IsNullOrWhiteSpace(s.EffectiveDescription))) result.Excluded.Add($"Skills · {side.Commander}: some skill descriptions have not been imported.");
                foreach (var skill in side.Skills.Where(s => s.EffectiveDescription.Length > 0)) AddSkillDescription(skill, $"Skill · {side.Commander} · {skill.EffectiveName}");
            }
        }
        foreach (var (day, selection) in AuxiliarySkills.Selections(march.Pairing))
        {
            var skill = AuxiliarySkills.Resolve(selection);
            // This is null when the catalog has no entry for the id, which leaves a blank name in
            // the source label.
            var commander = CommanderGameCatalog.Get(selection.CommanderId)?.OriginalName;
            string source = $"Skill · Auxiliary {day} · {commander} · {skill.EffectiveName}";
            if (skill.CatalogText is null) result.Excluded.Add(source + ": selected skill or level is unavailable.");
            else AddSkillDescription(skill, source);
        }
        return result;
        // A conditional match anywhere in value excludes the whole value before any splitting, so
        // one situational sentence drops its neighbours too. Splitting happens at line breaks, at
        // semicolons, or after a period followed by a capital letter.
        void Add(string source, string? value, string? detail = null)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (Conditional.IsMatch(value)) { result.Excluded.Add(source + ": " + value + " [conditional]"); return; }
            foreach (var sentence in Regex.Split(value, "[\\r\\n;]+|(?<=\\.)\\s+(?=[A-Z])"))
            {
                bool applied = false;
                // Troops are tried in order and the first match wins, so a sentence is counted
                // once even when several troops are checked.
                foreach (var troop in troops)
                    if (TryParse(sentence, troop, out var parsedStat, out var parsedAmount, out var parsedPercent))
                    {
                        result.Bonuses.Add(new(source, parsedStat, parsedAmount, parsedPercent, detail ?? sentence));
                        applied = true;
                        break;
                    }
                if (!applied && !string.IsNullOrWhiteSpace(sentence)) result.Excluded.Add($"{source}: {sentence} [not a clear bonus for {string.Join(", ", troops)}]");
            }
        }
        void AddEquipmentAttribute(string source, EquipmentAttribute attribute)
        {
            // The special talent value is added to the base value, so 3 and 1.5 become "+4.5"
            // followed by the unit. A zero total is skipped.
            var value = attribute.Value + attribute.SpecialTalentValue;
            if (value != 0) Add(source, attribute.Label + " " + value.ToString("+0.####;-0.####;0", CultureInfo.InvariantCulture) + attribute.Unit);
        }
        void AddSkillDescription(CommanderSkill skill, string source)
        {
            // Non-passive skills are excluded whole. Passive text prefers the catalog calculation
            // description and is split at sentence-ending punctuation.
            if (!skill.EffectiveType.Contains("Passive", StringComparison.OrdinalIgnoreCase)) { result.Excluded.Add(source + ": " + skill.EffectiveDescription + " [not confirmed passive]"); return; }
            var sentences = Regex.Split(MarchStartingState.SkillDescription(skill.CatalogText?.CalculationDescription ?? skill.EffectiveDescription), "[\\r\\n]+|(?<=[.!?])\\s+(?=[A-Z])");
            for (int index = 0; index < sentences.Length; index++)
            {
                string sentence = sentences[index];
                bool handled = false;
                foreach (var troop in troops)
                {
                    if (TryParseSkillGains(sentence, troop, out var gains))
                    {
                        result.Bonuses.AddRange(gains.Select(gain => new MarchBonus(source, gain.Stat, gain.Amount, true, sentence)));
                        handled = true;
                        break;
                    }
                }
                // Sentences that are not a "units gain" summary fall back to Add, which applies
                // the conditional check and TryParse again.
                if (!handled) Add(source, sentence);
            }
        }
    }
    /// <summary>
    /// Handles summaries such as "Cavalry units gain 10% Attack and 5% March Speed". The troop word
    /// must equal troop, and each part separated by a comma or "and" must be "N% Stat" for one of
    /// five stats.
    /// </summary>
    private static bool TryParseSkillGains(string sentence, string troop, out List<(string Stat, decimal Amount)> gains)
    {
        gains = [];
        if (Conditional.IsMatch(sentence)) return false;
        string normalized = Regex.Replace(sentence.Trim().TrimEnd('.'), @"\s+", " ");
        var summary = Regex.Match(normalized, @"^(?:This commander[’']s )?(?<troop>infantry|cavalry|archer|siege) units(?: in (?:their|this commander[’']s) troop)? gain (?<bonuses>.+)$", RegexOptions.IgnoreCase);
        if (!summary.Success || !summary.Groups["troop"].Value.Equals(troop, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var part in Regex.Split(summary.Groups["bonuses"].Value, @",\s+(?:and\s+)?|\s+and\s+", RegexOptions.IgnoreCase))
        {
            // Let the normal parser enforce priority: Base/(%) are ignored, swapped
            // percentages are excluded, and '+12.5% Normal Attack' never becomes 12.5.
            var single = Regex.Match(part.Trim(), @"^(?<value>[+-]?\d+(?:[.,]\d+)?)%\s+(?<stat>Attack|Defense|Health|March Speed|All Damage)$", RegexOptions.IgnoreCase);
            // This is all-or-nothing: one unparsable part clears the gains, so the sentence
            // returns to the ordinary path. Each part is rebuilt, for example as "Cavalry Attack
            // 10%", so that TryParse yields (Attack, 10).
            if (!single.Success || !TryParse($"{troop} {single.Groups["stat"].Value} {single.Groups["value"].Value}%", troop, out var stat, out var amount, out _)) { gains.Clear(); return false; }
            gains.Add((stat, amount));
        }
        return gains.Count > 0;
    }
    /// <summary>
    /// Accepts "Increase(s|d) Label by N%" or "Label[:] ±N[%]". Beforehand it turns the Unicode
    /// minus into a hyphen, drops a trailing period and collapses spaces. Comma decimals are read
    /// as dots, so "12,5%" gives 12.5.
    /// </summary>
    public static bool TryParse(string text, string troop, out string stat, out decimal amount, out bool percent)
    {
        stat = ""; amount = 0; percent = false;
        text = Regex.Replace(text.Trim().TrimEnd('.').Replace('−', '-'), @"\s+", " ");
        if (Conditional.IsMatch(text)) return false;
        // Rewrites "Infantry units'" to the bare troop name and "troops led by this commander" to
        // "Troop", so the label cleanup below can strip them.
        text = Regex.Replace(text, @"\b(infantry|cavalry|archer|siege) units(?:'|’)?", "$1", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(?:of |for )?(?:the )?troops led by this commander\b", "Troop", RegexOptions.IgnoreCase);
        var patternMatch = Regex.Match(text, @"^(?:Increases? |Increased )(?<label>[A-Za-z ()]+?) by (?<value>\d+(?:[.,]\d+)?)\s*(?<percent>%)$", RegexOptions.IgnoreCase);
        if (!patternMatch.Success) patternMatch = Regex.Match(text, @"^(?<label>[A-Za-z ()]+?)\s*:?\s*(?<value>[+-]?\d+(?:[.,]\d+)?)\s*(?<percent>%)?$", RegexOptions.IgnoreCase);
        if (!patternMatch.Success) return false;
        string label = patternMatch.Groups["label"].Value.Trim();
        label = Regex.Replace(label, @"\b(?:of|for)\b|\bAll (?=Troops?\b)", "", RegexOptions.IgnoreCase);
        // Ignore troop text that refers to another troop and strip the rest.
        foreach (var troopType in new[] { "Infantry", "Cavalry", "Archer", "Siege" })
        {
            // A label naming another troop rejects the sentence, so "Archer Attack +5%" fails for
            // Infantry. "Attack of Infantry" for Infantry ends as "Attack".
            if (Regex.IsMatch(label, @"\b" + troopType + @"s?\b", RegexOptions.IgnoreCase))
            {
                if (!troopType.Equals(troop, StringComparison.OrdinalIgnoreCase)) return false;
                label = Regex.Replace(label, @"\b" + troopType + @"s?\b", "", RegexOptions.IgnoreCase);
            }
        }
        // Troop words are removed except before "Capacity", so "Troop Capacity" survives and a
        // bare leftover "Capacity" becomes "Unit Capacity".
        label = Regex.Replace(label, @"\b(?:Troop|Troops|All Troops)\b(?!\s+Capacity\b)", "", RegexOptions.IgnoreCase);
        if (label.Trim().Equals("Capacity", StringComparison.OrdinalIgnoreCase)) label = "Unit Capacity";
        // For Infantry, "Infantry Base Attack +20" arrives here as "Base Attack", sets baseOnly,
        // and ends as Attack 20 with no percent. "Attack +20" without "Base" is rejected below.
        bool baseOnly = Regex.IsMatch(label, @"\bBase\b", RegexOptions.IgnoreCase);
        label = Regex.Replace(label, @"\bBase\b|[()]", "", RegexOptions.IgnoreCase).Trim();
        label = Regex.Replace(label, @"\s+", " ");
        stat = Stats.FirstOrDefault(s => s.Equals(label, StringComparison.OrdinalIgnoreCase)) ?? "";
        percent = patternMatch.Groups["percent"].Success;
        // Plain values apply to base stats. Percentages apply only to total stats.
        if (stat.Length == 0 || (baseOnly && percent) || (!baseOnly && !percent)) return false;
        return decimal.TryParse(patternMatch.Groups["value"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }
}
