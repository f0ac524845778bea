/*
 * Clears cached commander images and imported skill data and drops selections that no longer match
 * the commander catalog. Initialize empties the image and custom-commander caches, removes
 * overrides and pairing sides whose catalog id is not found, and then runs
 * CommanderSkillCatalog.Attach on every pairing, which calls back into Attach here. Attach resets
 * each skill's display and import fields, zeroes levels when the selected commander has changed,
 * and enforces the slot-5 and museum-level rules. AvailableImage and ExistingSkill build values on
 * demand from the game catalog and do not modify the pairing.
 */
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Keeps old skill-image cache keys away from current per-slot assets.</summary>
public static class CommanderSkillImages
{
    public static void Initialize(AppConfiguration configuration)
    {
        configuration.CustomCommanders.Clear();
        configuration.CommanderPortraitsPngBase64.Clear();
        configuration.HiddenCommanderPortraits.Clear();
        configuration.CommanderPortraitImportAttempts.Clear();
        configuration.CommanderSkillImagesPngBase64.Clear();
        // The keys are copied with ToArray before removal, because removing entries from the
        // dictionary while enumerating its live key collection would throw.
        foreach (var key in configuration.CommanderCatalogOverrides.Keys
            .Where(key => CommanderCatalog.ById(key) is null).ToArray())
            configuration.CommanderCatalogOverrides.Remove(key);
        foreach (var account in configuration.Accounts)
            foreach (var entry in MarchVisibilityService.Entries(account))
            {
                var pairing = entry.Pairing;
                // A side whose catalog id is not found is fully reset: name, skill string, fresh
                // skill slots, museum and talent overview.
                if (CommanderCatalog.ById(pairing.PrimaryCatalogId) is null)
                {
                    pairing.PrimaryCatalogId = null;
                    pairing.PrimaryCommander = "";
                    pairing.PrimarySkills = "";
                    pairing.PrimarySkillDetails = CommanderSkill.CreateSlots();
                    pairing.PrimaryMuseum = new CommanderMuseum();
                    pairing.PrimaryTalentOverview = new CommanderTalentOverview();
                }
                if (CommanderCatalog.ById(pairing.SecondaryCatalogId) is null)
                {
                    pairing.SecondaryCatalogId = null;
                    pairing.SecondaryCommander = "";
                    pairing.SecondarySkills = "";
                    pairing.SecondarySkillDetails = CommanderSkill.CreateSlots();
                    pairing.SecondaryMuseum = new CommanderMuseum();
                    pairing.SecondaryTalentOverview = new CommanderTalentOverview();
                }
                CommanderSkillCatalog.Attach(pairing, configuration);
            }
    }

    /// <summary>Clears selections from an older catalog layout and applies current game images.</summary>
    public static void Attach(CommanderPairing pairing, AppConfiguration configuration)
    {
        foreach (var primary in new[] { true, false })
        {
            var catalog = CommanderCatalog.ById(primary ? pairing.PrimaryCatalogId : pairing.SecondaryCatalogId);
            // The selection key ties each skill to one catalog entry, as in "commander:" followed
            // by the entry id; it is null when the side has no valid commander.
            var selected = catalog is null ? null : "commander:" + catalog.Id;
            foreach (var skill in primary ? pairing.PrimarySkillDetails : pairing.SecondarySkillDetails)
            {
                // A skill keeps its level if it was never stamped (null key) or was stamped with
                // the same commander; a different commander, or no commander, unconfirms it and
                // zeroes its level.
                if (selected is null ||
                    skill.SelectedCommanderKey is not null && skill.SelectedCommanderKey != selected)
                {
                    skill.SelectionConfirmed = false;
                    skill.Level = 0;
                }
                skill.SelectedCommanderKey = selected;
                skill.CatalogCommanderId = catalog?.SkillCommanderId;
                // All imported text, images and timestamps are cleared on every call, so only the
                // current per-slot assets from the game catalog are shown.
                skill.ImagePngBase64 = "";
                skill.Name = "";
                skill.Description = "";
                skill.Type = "";
                skill.Requirement = "";
                skill.UpgradePreview = "";
                skill.UseImportedDescription = false;
                skill.LastImportUtc = null;
            }
            var skills = primary ? pairing.PrimarySkillDetails : pairing.SecondarySkillDetails;
            // Slot 5 stays set only if every skill in slots up to 4 is assigned at level 5;
            // otherwise each slot-5 skill is unconfirmed and zeroed.
            if (!skills.Where(s => s.Slot <= 4).All(s => s.IsAssigned && s.Level == 5))
                foreach (var skill in skills.Where(s => s.Slot == 5))
                {
                    skill.SelectionConfirmed = false;
                    skill.Level = 0;
                }
            var museum = primary ? pairing.PrimaryMuseum : pairing.SecondaryMuseum;
            // The museum level is kept only if it appears among the levels CommanderProgression
            // lists for this commander; otherwise it becomes 0.
            if (!CommanderProgression.MuseumLevels(CommanderGameCatalog.Get(catalog?.SkillCommanderId))
                .Any(level => level.Level == museum.Level)) museum.Level = 0;
            museum.ImagePngBase64 = "";
            museum.Buffs.Clear();
            museum.LastImportUtc = null;
        }
    }

    /// <summary>Provides the current full-size skill asset for slots 1-4.</summary>
    public static string AvailableImage(CommanderPairing pairing, bool primary, int slot,
        AppConfiguration configuration)
    {
        // Returns an empty string rather than null when the game catalog has no image for this
        // commander and slot.
        var catalog = CommanderCatalog.ById(primary ? pairing.PrimaryCatalogId : pairing.SecondaryCatalogId);
        var bytes = CommanderGameCatalog.SkillImage(catalog?.SkillCommanderId, slot);
        return bytes is null ? "" : Convert.ToBase64String(bytes);
    }

    /// <summary>Reports whether the displayed skill still belongs to the stored commander and slot.</summary>
    public static CommanderSkill? ExistingSkill(CommanderPairing pairing, bool primary, int slot,
        int level, AppConfiguration configuration)
    {
        var catalog = CommanderCatalog.ById(primary ? pairing.PrimaryCatalogId : pairing.SecondaryCatalogId);
        // Slot 5 allows levels 0 to 1 and other slots allow 0 to 5, so slot 5 at level 2 returns
        // null.
        if (catalog is null || slot is < 1 or > 5 || level < 0 || level > (slot == 5 ? 1 : 5))
            return null;
        // Level 0 is accepted without catalog text and yields an unconfirmed skill; a positive
        // level also needs skill text from CommanderSkillCatalog.Get.
        if (level > 0 && CommanderSkillCatalog.Get(catalog.SkillCommanderId, slot, level) is null)
            return null;
        return new CommanderSkill { Slot = slot, Level = level,
            SelectionConfirmed = level > 0, SelectedCommanderKey = "commander:" + catalog.Id,
            CatalogCommanderId = catalog.SkillCommanderId };
    }

    /// <summary>Retained for call sites during the asset refresh.</summary>
    public static void Publish(CommanderPairing pairing, bool primary, CommanderSkill skill,
        AppConfiguration configuration) => Attach(pairing, configuration);
}
