/*
 * Builds a list of hints about account data that is missing or looks wrong, each tagged with a
 * section number (1 buffs, 2 troops, 3 commanders, 4 equipment, 5 resources), an optional
 * equipment set key, an optional buff category and a group. Create runs its checks in this order:
 * buffs, troop base stats, troop details, each march choice (both commanders and its equipment
 * set), other visible sets that hold data, and then resources and speedups. The local Add function
 * reads the shared currentGroup, which the march loop sets and later steps reset to null.
 * Duplicate hints are removed before the list is returned.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class AccountDataHints
{
    /// <summary>
    /// True when the text has a trigger or effect word followed by another token, such as
    /// "Increases attack", or a number followed by a percent sign, such as "3,5 %".
    /// </summary>
    private static bool HasIconicEffectDescription(string text)
    {
        return !string.IsNullOrWhiteSpace(text) &&
               Regex.IsMatch(
                   text,
                   @"\b(?:whenever|when|while|after|before|if|increases?|reduces?|decreases?|grants?|takes?|deals?|gains?|immune|cannot)\b\s+\S+|\d+(?:[.,]\d+)?\s*%",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static IReadOnlyList<AccountDataHint> Create(AccountSettings account)
    {
        var hints = new List<AccountDataHint>();
        // Shared with Add: it is set per march choice below and must be null for hints that belong
        // to no march.
        string? currentGroup = null;

        // Keeps the full text for the hint but shortens DisplayText by removing every " — suffix"
        // occurrence. The suffix is the current group, or for set-scoped hints the label of the
        // set with that key. For example, with group "March 1", "Add primary commander — March 1"
        // is shown as "Add primary commander". If no set has the given key, the suffix is null and
        // the text is left as it is.
        void Add(
            string text,
            int section,
            string? set = null,
            BuffCategory? category = null)
        {
            var displayText = text;

            if (currentGroup != null)
            {
                // Set-scoped messages end with the set label rather than the group, so the set
                // label is what gets removed.
                var suffix = set == null
                    ? currentGroup
                    : account.Equipment.Sets
                        .FirstOrDefault(item => item.Key == set)?.Label;

                if (!string.IsNullOrWhiteSpace(suffix))
                {
                    displayText = text.Replace(
                        " — " + suffix,
                        "",
                        StringComparison.Ordinal);
                }
            }

            // Hints added while no march is current are grouped under "General".
            hints.Add(new AccountDataHint(
                text,
                section,
                set,
                category,
                currentGroup ?? "General")
            {
                DisplayText = displayText
            });
        }

        void Buffs(List<BuffModule> modules, BuffCategory category)
        {
            var name = $"{category} Buffs";

            // Names are normalised with BuffImportService.Key and then compared
            // case-insensitively.
            var known = BuffScreenshotScanner
                .KnownModuleNames(category)
                .Select(BuffImportService.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // An empty list gives a single "Add … Buffs" hint, and the per-name hints below are
            // skipped.
            if (modules.Count == 0)
                Add($"Add {name}", 1, null, category);

            // There are 12 economic names; any category other than Economic uses the 14 military
            // names.
            var expectedNames =
                category == BuffCategory.Economic
                ? new[]
                  {
                      "Building Speed",
                      "Research Speed",
                      "Training Speed",
                      "Healing Speed",
                      "Food Production",
                      "Wood Production",
                      "Stone Production",
                      "Gold Production",
                      "Food Gathering Speed",
                      "Wood Gathering Speed",
                      "Stone Gathering Speed",
                      "Gold Gathering Speed"
                  }
                : new[]
                  {
                      "Infantry Attack",
                      "Infantry Defense",
                      "Infantry Health",
                      "Cavalry Attack",
                      "Cavalry Defense",
                      "Cavalry Health",
                      "Archer Attack",
                      "Archer Defense",
                      "Archer Health",
                      "Siege Unit Attack",
                      "Siege Unit Defense",
                      "Siege Unit Health",
                      "March Speed",
                      "Unit Capacity"
                  };

            if (modules.Count > 0)
            {
                // Inside this lambda, name is the expected buff name and not the outer "… Buffs"
                // label. Both sides pass through Key before they are compared.
                foreach (var missing in expectedNames.Where(name =>
                    !modules.Any(module =>
                        BuffImportService.Key(module.Name)
                        ==
                        BuffImportService.Key(name))))
                {
                    Add($"Add {missing} in {name}", 1, null, category);
                }
            }

            // The checks form an else-if chain, so an unknown name gets no value hints. Source
            // rows are checked for every module.
            foreach (var module in modules)
            {
                var moduleName = string.IsNullOrWhiteSpace(module.Name)
                    ? "unnamed entry"
                    : module.Name.Trim();

                if (!known.Contains(BuffImportService.Key(moduleName)))
                {
                    Add(
                        $"Unknown buff name: '{moduleName}' in {name} — check spelling or delete an OCR error",
                        1,
                        null,
                        category);
                }
                else if (string.IsNullOrWhiteSpace(module.Total))
                {
                    Add($"Add {moduleName} in {name}", 1, null, category);
                }
                else if (!IsNumber(module.Total))
                {
                    Add($"To check: {moduleName} value '{module.Total}' in {name}", 1, null, category);
                }

                if (module.Sources.Any(source => string.IsNullOrWhiteSpace(source.Name) || !IsNumber(source.Value)))
                    Add($"To check: {moduleName} source values in {name}", 1, null, category);
            }
        }

        void Commander(string name, string levels, List<CommanderSkill> skills, CommanderTalentOverview talents, string march, string role)
        {
            if (string.IsNullOrWhiteSpace(name)) { Add($"Add {role} commander — {march}", 3); return; }

            // Removes whitespace, slashes, hyphens, dots and commas, so "5/5/5/5" becomes "5555".
            var digits = Regex.Replace(levels ?? "", @"[\s/\-.,]", "");

            // Requires four digits from 1 to 5, plus an optional fifth that is 0–5 or '?'. For
            // example, "5-5-5-5-0" becomes "55550", which is valid.
            var hasValidLevels = Regex.IsMatch(digits, "^[1-5]{4}[0-5?]?$");
            var missingSkillLevels = Enumerable.Range(1, 4).Where(slot => !skills.Any(skill => skill.Slot == slot && skill.Level is >= 1 and <= 5)).ToList();

            // Fires only when the level string is invalid and at least one of slots 1–4 lacks a
            // stored level from 1 to 5, so either source is enough.
            if (!hasValidLevels && missingSkillLevels.Count > 0)
                Add($"Set {name} skill levels ({string.Join(", ", missingSkillLevels)}) — {march}: no valid level stored; right-click each skill → Set level", 3);
            // Slots above 4 are only checked for negative levels.
            if (skills.Any(skill => skill.Level < 0 || (skill.Slot <= 4 && skill.Level > 5)))
                Add($"To check: {name} skill levels — {march}", 3);

            var missingSkillDescriptions = Enumerable.Range(1, 4).Where(slot =>
                !skills.Any(skill => skill.Slot == slot && !string.IsNullOrWhiteSpace(skill.EffectiveDescription))).ToList();
            if (missingSkillDescriptions.Count > 0)
                Add($"Add {name} skill descriptions ({string.Join(", ", missingSkillDescriptions)}) — {march}", 3);

            // Only the primary commander is expected to have a talent tree.
            if (role == "primary" && !talents.Lines.Any(line => !string.IsNullOrWhiteSpace(line)))
                Add($"Add {name} talent tree — {march}", 3);
        }

        void EquipmentSet(EquipmentSet set)
        {
            // An expected entry counts as present if it has a name, code, image or any attribute.
            // All missing labels are joined into one hint.
            var missingEquipment = EquipmentSetup.CreateEntries()
                .Where(expected => !set.Entries.Any(entry =>
                    entry.Key == expected.Key &&
                    (!string.IsNullOrWhiteSpace(entry.Name) ||
                     !string.IsNullOrWhiteSpace(entry.Code) ||
                     !string.IsNullOrWhiteSpace(entry.ImagePngBase64) ||
                     entry.Attributes.Count > 0)))
                .Select(entry => entry.Label)
                .ToList();

            if (missingEquipment.Count > 0)
                Add("Add equipment: " + string.Join(", ", missingEquipment) + " — " + set.Label, 4, set.Key);

            // An item counts as Iconic V through either its own level string "5" or any attribute
            // at level 5.
            var equipmentAtIconicV = set.Entries.Where(entry =>
                entry.IconicLevel == "5" ||
                entry.IconicAttributes.Any(attribute => attribute.IconicLevel == 5));

            foreach (var equipment in equipmentAtIconicV)
            {
                // An item marked "5" that has no level-5 attribute always gets this hint.
                var hasEffectDescription = equipment.IconicAttributes.Any(attribute =>
                    attribute.IconicLevel == 5 &&
                    HasIconicEffectDescription(attribute.Label));

                if (!hasEffectDescription)
                    Add($"Add Iconic V effect description: {equipment.Label} ({equipment.Name}) — {set.Label}", 4, set.Key);
            }

            if (string.IsNullOrWhiteSpace(set.Armaments.Formation))
            {
                Add("Add formation — " + set.Label, 4, set.Key);
            }
            else
            {
                var description = FormationCatalog.Describe(set.Armaments.Formation);

                // Relies on Describe returning exactly this text for an unknown formation.
                if (description == "No stored bonus for this formation.")
                    Add($"To check: formation '{set.Armaments.Formation}' — {set.Label}", 4, set.Key);
            }

            foreach (var expectedSlot in ArmamentSet.CreateSlots())
            {
                var slot = set.Armaments.Slots.FirstOrDefault(item => item.Key == expectedSlot.Key);

                // A slot that is absent, or has no name, no non-blank attribute and no
                // inscription, gets one "Add" hint, and its other checks are skipped.
                if (slot == null ||
                    (string.IsNullOrWhiteSpace(slot.Name) &&
                     !slot.Attributes.Any(value => !string.IsNullOrWhiteSpace(value)) &&
                     slot.Inscriptions.Count == 0))
                {
                    Add($"Add {expectedSlot.Label} armament — {set.Label}", 4, set.Key);
                    continue;
                }

                var attributeCount = slot.Attributes.Count(value => !string.IsNullOrWhiteSpace(value));

                if (attributeCount < 3)
                    Add($"Add {expectedSlot.Label} armament attributes — {set.Label}", 4, set.Key);

                // The pattern is not anchored, so any signed percentage anywhere in the value
                // passes, for example "Attack +2.5%".
                if (slot.Attributes.Any(value =>
                        !string.IsNullOrWhiteSpace(value) &&
                        !Regex.IsMatch(value, @"[+\-]?\d+(?:[.,]\d+)?\s*%")))
                {
                    Add($"To check: {expectedSlot.Label} armament values — {set.Label}", 4, set.Key);
                }
            }
        }

        Buffs(account.Buffs.Economic, BuffCategory.Economic);
        Buffs(account.Buffs.Military, BuffCategory.Military);

        foreach (var type in TroopBaseStatsService.Types)
        {
            var stats = TroopBaseStatsService.Get(account, type);
            var missing = new[] { ("Attack", stats.Attack), ("Defense", stats.Defense), ("Health", stats.Health), ("March Speed", stats.MarchSpeed) }
                .Where(value => !value.Item2.HasValue).Select(value => value.Item1).ToList();
            if (missing.Count > 0)
                Add($"Add {type} base stats: {string.Join(", ", missing)} — Troops", 2);
        }

        var troops = account.Troops;

        // Treated as never entered only when no import is recorded and every total and cell is
        // zero. All() is also true for an empty Units array.
        if (troops.LastImportUtc is null &&
            troops.TotalUnits == 0 &&
            troops.TroopPower == 0 &&
            troops.Units.All(row => row.All(value => value == 0)))
        {
            Add("Add Troop Details", 2);
        }
        else if (troops.Units.Length != 5 || troops.Units.Any(row => row.Length != 4))
        {
            Add("To check: incomplete troop tiers/types", 2);
        }
        else
        {
            // Sums are taken in decimal. Row index 0 is tier 1, so a row [10, 0, 0, 0] adds 10 ×
            // PowerFactor(1).
            var rowsTotal = troops.Units.Sum(row => row.Sum(value => (decimal)value));
            var powerTotal = troops.Units.Select((row, tier) => row.Sum(value => (decimal)value) * TroopScanResult.PowerFactor(tier + 1)).Sum();

            // The mismatch checks still run after a negative value is found, so up to three hints
            // can appear.
            if (troops.TotalUnits < 0 || troops.TroopPower < 0 ||
                troops.Units.Any(row => row.Any(value => value < 0)))
            {
                Add("To check: negative troop values", 2);
            }
            if (rowsTotal != troops.TotalUnits)
                Add("To check: troop rows do not match Total Units", 2);
            if (powerTotal != troops.TroopPower)
                Add("To check: troop rows do not match Troop Power", 2);
        }

        // Set keys are case-insensitive. A set shared by several marches is checked once, under
        // the group of the first march that uses it.
        var checkedSets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var choice in MarchStatsCalculator.Choices(account))
        {
            var packet = choice.Pairing;
            // The group is the label text before the first colon, or the whole label if it has no
            // colon.
            var group = choice.Label.Split(':')[0];

            // This must be set before Commander and EquipmentSet run, so that their hints are
            // grouped and shortened for this march.
            currentGroup = group;

            Commander(
                packet.PrimaryCommander,
                packet.PrimarySkills,
                packet.PrimarySkillDetails,
                packet.PrimaryTalentOverview,
                group,
                "primary");

            Commander(
                packet.SecondaryCommander,
                packet.SecondarySkills,
                packet.SecondarySkillDetails,
                packet.SecondaryTalentOverview,
                group,
                "secondary");

            if (choice.Equipment == null)
            {
                Add("Add equipment set — " + group, 4);
            }
            else if (checkedSets.Add(choice.Equipment.Key))
            {
                EquipmentSet(choice.Equipment);
            }
        }

        // Visible sets that were not yet checked are included only if they hold data. An entry
        // with only an image does not count here, although the completeness check treats an image
        // as present.
        foreach (var set in account.Equipment.Sets.Where(set =>
                     MarchVisibilityService.IsSetVisible(account, set.Key) &&
                     !checkedSets.Contains(set.Key) &&
                     (set.Entries.Any(entry =>
                          !string.IsNullOrWhiteSpace(entry.Name) ||
                          !string.IsNullOrWhiteSpace(entry.Code) ||
                          entry.Attributes.Count > 0) ||
                      !string.IsNullOrWhiteSpace(set.Armaments.Formation) ||
                      set.Armaments.Slots.Any(slot =>
                          !string.IsNullOrWhiteSpace(slot.Name) ||
                          slot.Attributes.Any(value => !string.IsNullOrWhiteSpace(value))))))
        {
            // Null group, so these hints fall under "General" and keep their full text.
            currentGroup = null;
            EquipmentSet(set);
        }

        // Without this reset, the resource hints would take the group of the last march.
        currentGroup = null;

        var resources = account.Resources.Breakdown;

        foreach (var resource in new[]
                 {
                     ("Food", resources.Food),
                     ("Wood", resources.Wood),
                     ("Stone", resources.Stone),
                     ("Gold", resources.Gold)
                 })
        {
            var (name, amount) = resource;

            foreach (var field in new[]
                     {
                         ("From Items / Bag", amount.FromItems),
                         ("Total", amount.Total)
                     })
            {
                var (label, value) = field;

                // A blank value gets an "Add" hint and is not parsed.
                if (string.IsNullOrWhiteSpace(value))
                {
                    Add($"Add {name} {label} — Resources", 5);
                    continue;
                }

                if (!TryAmount(value, out _))
                    Add($"To check: {name} {label} value '{value}' — Resources", 5);
            }

            // The comparison runs only when both values parse.
            if (TryAmount(amount.FromItems, out var fromItems) &&
                TryAmount(amount.Total, out var total) &&
                fromItems > total)
            {
                Add($"To check: {name} From Items / Bag exceeds Total", 5);
            }
        }

        var speedups = account.Resources.Speedups;

        foreach (var speed in new[]
                 {
                     ("Building", speedups.Building),
                     ("Research", speedups.Research),
                     ("Training", speedups.Training),
                     ("Healing", speedups.Healing),
                     ("Universal", speedups.Universal)
                 })
        {
            var (name, value) = speed;

            // Accepts "0" or day, hour, minute and second parts in that order, for example "3d 4h
            // 15m". "4h 3d" fails. Blank values are handled first, although the pattern would also
            // match an empty string.
            if (string.IsNullOrWhiteSpace(value))
                Add($"Add {name} Speedups", 5);
            else if (!Regex.IsMatch(
                         value.Trim(),
                         @"^(?:0|(?:\d+\s*d\s*)?(?:\d+\s*h\s*)?(?:\d+\s*m\s*)?(?:\d+\s*s\s*)?)$",
                         RegexOptions.IgnoreCase))
            {
                Add($"To check: {name} Speedups '{value}'", 5);
            }
        }

        // Duplicates are removed using the equality of AccountDataHint.
        return hints.Distinct().ToList();
    }

    /// <summary>
    /// Accepts an optional +, - or Unicode minus, digits, an optional fraction after '.' or ',',
    /// and an optional '%'. So "12,5 %" passes, but "1,234,567" does not.
    /// </summary>
    private static bool IsNumber(string value) =>
        Regex.IsMatch(value.Trim(), @"^[+\-−]?\d+(?:[.,]\d+)?\s*%?$");

    /// <summary>
    /// Parses amounts with an optional K, M or B suffix after removing spaces and uppercasing. For
    /// example, "2.5m" becomes 2.5 × 1,000,000 = 2,500,000, and "12 500" becomes 12500. Blank or
    /// unmatched text returns false with amount 0.
    /// </summary>
    private static bool TryAmount(string value, out decimal amount)
    {
        amount = 0;
        var text = value.Trim().Replace(" ", "").ToUpperInvariant();

        if (!Regex.IsMatch(text, @"^\d+(?:[.,]\d+)?[KMB]?$")) return false;

        var suffix = text[^1];
        var multiplier = suffix == 'B' ? 1_000_000_000m : suffix == 'M' ? 1_000_000m : suffix == 'K' ? 1_000m : 1m;
        if (suffix is 'B' or 'K' or 'M') text = text[..^1];
        else if (Regex.IsMatch(text, @"^\d+[,.]\d{3}$")) text = text.Replace(",", "").Replace(".", "");

        // A comma is read as the decimal point. Values that would overflow decimal after
        // multiplying are rejected.
        if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) || number > decimal.MaxValue / multiplier)
            return false;
        amount = number * multiplier;
        return true;
    }
}
