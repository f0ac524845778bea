/*
 * Lets a user pick a commander for one pairing slot and record progression as a four-digit skill
 * code, an expertise flag and a museum level checked against game data. Select resets progression
 * on a new catalog entry; SetSkillLevel rebuilds the code from stored details and routes through
 * Apply, which validates before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class CommanderProgression
{
    public static IReadOnlyList<CommanderCatalogEntry> Search(AppConfiguration configuration, string query)
    {
        // An empty or blank query matches every entry, since every string starts with the empty
        // string.
        query = query.Trim();
        return CommanderCatalog.GetEntries(configuration)
            .Where(e => e.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ||
                        CommanderCatalog.OriginalName(e).StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(CommanderCatalog.OriginalName).ToArray();
    }

    public static GameCommander? Commander(CommanderPairing pairing, bool primary)
    {
        // Null when the slot's catalog entry or its game commander is missing.
        var id = CommanderCatalog.ById(primary ? pairing.PrimaryCatalogId : pairing.SecondaryCatalogId)?.SkillCommanderId;
        return CommanderGameCatalog.Get(id);
    }

    public static IReadOnlyList<GameMuseumLevel> MuseumLevels(GameCommander? commander, DateTimeOffset? now = null)
        => (commander?.Museum ?? [])
            .Where(m => DateTimeOffset.TryParse(m.DisplayTime, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var unlock) && unlock <= (now ?? DateTimeOffset.UtcNow))
            .OrderBy(m => m.Level).ToArray();

    public static bool ValidCode(string code) => code.Length == 4 && code.All(c => c is >= '0' and <= '5');

    public static string Code(CommanderPairing pairing, bool primary)
    {
        var details = primary ? pairing.PrimarySkillDetails : pairing.SecondarySkillDetails;
        // Slots 1 to 4 in order, unassigned as '0' and levels clamped, so a stored level 7 shows
        // as '5'.
        return string.Concat(details.Where(s => s.Slot <= 4).OrderBy(s => s.Slot).Select(s => s.IsAssigned
            ? Math.Clamp(s.Level, 0, 5).ToString(CultureInfo.InvariantCulture) : "0"));
    }

    public static void Select(CommanderPairing pairing, bool primary, CommanderCatalogEntry entry, AppConfiguration configuration)
    {
        // Only a change of catalog entry wipes skills, museum and talent; reselecting the same
        // entry keeps progression.
        if ((primary ? pairing.PrimaryCatalogId : pairing.SecondaryCatalogId) != entry.Id)
        {
            if (primary) (pairing.PrimarySkillDetails, pairing.PrimaryMuseum, pairing.PrimarySkills, pairing.PrimaryTalentOverview) =
                (CommanderSkill.CreateSlots(), new(), "0000", new());
            else (pairing.SecondarySkillDetails, pairing.SecondaryMuseum, pairing.SecondarySkills, pairing.SecondaryTalentOverview) =
                (CommanderSkill.CreateSlots(), new(), "0000", new());
        }
        CommanderCatalog.ApplyName(pairing, primary, entry.Id, configuration);
        pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
    }

    public static void Apply(CommanderPairing pairing, bool primary, string code, bool expertise, int museumLevel, AppConfiguration configuration)
    {
        // All checks run before any change, so a rejected call leaves the pairing untouched.
        if (Commander(pairing, primary) is not { } commander) throw new ArgumentException("Select a commander first.");
        if (!ValidCode(code)) throw new ArgumentException("Enter four digits from 0 to 5, for example 5511.");
        if (expertise && (code != "5555" || !commander.Skills.Any(s => s.Slot == 5)))
            throw new ArgumentException("Expertise requires all four skills at level 5.");
        // Level 0 is always allowed; any other level must be unlocked now.
        if (museumLevel != 0 && !MuseumLevels(commander).Any(m => m.Level == museumLevel))
            throw new ArgumentException("This museum level is not available.");
        foreach (var skill in primary ? pairing.PrimarySkillDetails : pairing.SecondarySkillDetails)
        {
            // Slot 5 holds expertise as 0 or 1; slots 1 to 4 take their code digit, e.g. code
            // "5511" gives slot 3 level 1.
            skill.Level = skill.Slot == 5 ? expertise ? 1 : 0 : code[skill.Slot - 1] - '0';
            skill.SelectionConfirmed = skill.Level > 0;
            skill.SelectedCommanderKey = "commander:" + commander.CommanderId;
        }
        if (primary) pairing.PrimarySkills = code; else pairing.SecondarySkills = code;
        var museum = primary ? pairing.PrimaryMuseum : pairing.SecondaryMuseum;
        museum.Level = museumLevel; museum.ImagePngBase64 = ""; museum.Buffs.Clear(); museum.LastImportUtc = null;
        CommanderSkillCatalog.Attach(pairing, configuration);
        pairing.LastUpdatedUtc = DateTimeOffset.UtcNow;
    }

    public static void SetSkillLevel(CommanderPairing pairing, bool primary, int slot, int level, AppConfiguration configuration)
    {
        if (slot is < 1 or > 5 || level < 0 || level > (slot == 5 ? 1 : 5)) throw new ArgumentException("Invalid skill level.");
        var code = Code(pairing, primary).ToCharArray();
        var details = primary ? pairing.PrimarySkillDetails : pairing.SecondarySkillDetails;
        // Editing slots 1 to 4 keeps the current expertise flag, but Apply drops it unless the new
        // code is still 5555, e.g. lowering slot 2 of "5555" to 4 gives "5455" without expertise.
        var expertise = slot == 5 ? level == 1 : details.Any(s => s.Slot == 5 && s.IsAssigned);
        if (slot <= 4) code[slot - 1] = (char)('0' + level);
        var newCode = new string(code);
        if (slot == 5 && level == 1 && newCode != "5555")
            throw new ArgumentException("Expertise requires 5555.");
        var museum = primary ? pairing.PrimaryMuseum : pairing.SecondaryMuseum;
        // The stored museum level is revalidated, so a level no longer unlocked makes this throw.
        Apply(pairing, primary, newCode, newCode == "5555" && expertise, museum.Level, configuration);
    }

    public static string MuseumDescription(GameMuseumLevel? level)
    {
        if (level is null) return "Museum not unlocked";
        // Bonus values are fractions shown as signed percents: 0.05 becomes "+5%", -0.1 "-10%", 0
        // "0%"; a missing label falls back to the key.
        var parts = level.Bonuses.Select(b => (b.Label ?? b.Key) + ": " + (b.Value * 100).ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "%").ToList();
        if (level.SkillParameterAddition != 0) parts.Add("Active Skill Damage Factor: +" + level.SkillParameterAddition.ToString("0.##", CultureInfo.InvariantCulture));
        return $"Museum level {level.Level}\n" + string.Join("\n", parts);
    }
}
