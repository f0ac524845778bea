/*
 * Resolves commander skill text from the in-game game catalog and attaches game identities and
 * levels to both sides of each commander pairing. Attach first delegates to
 * CommanderSkillImages.Attach, which resets stale selections and imported skill data, and then
 * runs Side for the primary and then the secondary commander. Side overwrites the commander id
 * that CommanderSkillImages.Attach stamped on each skill and fills missing levels from the
 * pairing's skill string.
 */
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Effect text extracted from the in-game commander skill-name table.</summary>
public sealed record CatalogSkill(int CommanderId, int Slot, int Level, string Name, string Description)
{
    /// <summary>
    /// Only commander 179, slot 2 is rewritten: a leading "archer units gain 10% Health and deal 5%
    /// more damage." becomes a Health sentence plus a separate "Archer Damage +5%." line, so the
    /// two values are listed separately; \A means the text must start with that sentence.
    /// </summary>
    public string CalculationDescription =>
        CommanderId == 179 && Slot == 2
            ? Regex.Replace(
                Description,
                @"\AThis commander's archer units gain (?<health>\d+)% Health and deal (?<damage>\d+)% more damage\.",
                "This commander's archer units gain ${health}% Health.\nArcher Damage +${damage}%.")
            : Description;
}

/// <summary>Maps app-owned commander skill descriptions to existing in-game skill slots.</summary>
public static class CommanderSkillCatalog
{
    public static CatalogSkill? Get(int? commander, int slot, int level)
    {
        // Slots and levels outside 1 to 5 are rejected before any lookup.
        if (commander is null || slot < 1 || slot > 5 || level < 1 || level > 5)
            return null;
        var game = CommanderGameCatalog.Get(commander);
        if (game is not null)
        {
            // Several parsed entries can share a slot and level; the first one supplies the name
            // and decides whether any text exists.
            var parsedEntries = game.Skills.Where(s => s.Slot == slot && s.Level == level).ToArray();
            var entry = parsedEntries.FirstOrDefault();
            if (entry is null || string.IsNullOrWhiteSpace(entry.Description))
                return null;
            // Distinct descriptions are joined with a blank line, and the Replace then removes
            // every angle-bracket tag, so "<b>Gain</b> 5%" becomes "Gain 5%".
            var description = string.Join("\n\n", parsedEntries.Select(
                    s => s.Description).Distinct());
            return new CatalogSkill(commander.Value, slot, level, entry.Name,
                Regex.Replace(description, "<[^>]+>", ""));
        }
        return null;
    }

    /// <summary>Attaches every commander, including duplicate selections, to the correct game identity.</summary>
    public static void Attach(AccountSettings account, AppConfiguration configuration)
    {
        foreach (var entry in MarchVisibilityService.Entries(account))
            Attach(entry.Pairing, configuration);
    }

    /// <summary>
    /// CommanderSkillImages.Attach must run before Side, because it sets CatalogCommanderId from
    /// SkillCommanderId and zeroes stale levels, and Side then refines both.
    /// </summary>
    public static void Attach(CommanderPairing pairing, AppConfiguration configuration)
    {
        void Side(bool primary)
        {
            var catalog = CommanderCatalog.ResolveEntry(configuration, primary
                ? pairing.PrimaryCommander : pairing.SecondaryCommander, primary
                ? pairing.PrimaryCatalogId : pairing.SecondaryCatalogId);
            var id = catalog?.SkillCommanderId;
            // When the entry has no SkillCommanderId, the id is resolved from the entry's name and
            // id instead, so skills can still find catalog text.
            if (id is null && catalog is not null)
                id = CommanderIdentity.Resolve(catalog.Name, catalog.Id, configuration);
            var skills = primary ? pairing.PrimarySkillDetails : pairing.SecondarySkillDetails;
            var compatibility = primary ? pairing.PrimarySkills : pairing.SecondarySkills;
            foreach (var skill in skills.Where(skill => skill.Slot is >= 1 and <= 5))
            {
                if (!skill.IsAssigned)
                    skill.Level = 0;
                skill.CatalogCommanderId = id;
                // An assigned skill with no level takes its level from the matching character of
                // the skill string: with "5531", slot 3 reads '3' and gets level 3; any other
                // character leaves level 0.
                if (skill.IsAssigned && skill.Level == 0 && compatibility.Length >= skill.Slot &&
                        compatibility[skill.Slot - 1] is >= '1' and <= '5')
                    skill.Level = compatibility[skill.Slot - 1] - '0';
            }
        }
        CommanderSkillImages.Attach(pairing, configuration);
        Side(true);
        Side(false);
    }
}
