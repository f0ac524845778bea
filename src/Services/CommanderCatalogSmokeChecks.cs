/*
 * Self-checks that throw InvalidOperationException with a message at the first failed condition.
 * The catalog check compares the embedded commander list with the bundled game data and portraits.
 * It then tests renaming, JSON round trips and ID-first resolution on fresh default
 * configurations. The skill checks walk every commander's skill text and icons and confirm that
 * skill choices stay per pairing, survive reload and reset when the commander changes. The
 * portrait check covers name and ID resolution and embedded portraits.
 */
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

internal static class CommanderCatalogSmokeChecks
{
    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    public static void TestCommanderCatalog()
    {
        IReadOnlyList<CommanderCatalogEntry> entries = CommanderCatalog.Entries;
        Assert(entries.Count > 0, "commander catalog must not be empty");
        Assert(entries.Select(e => e.Id).Distinct().Count() == entries.Count, "duplicate commander catalog IDs");
        Assert(entries.All(e => e.Id == e.SkillCommanderId?.ToString(System.Globalization.CultureInfo.InvariantCulture)), "catalog IDs must equal original game IDs");
        // Compares as sets, so the bundled game data must hold exactly the catalog's commander
        // IDs, with no extras on either side.
        Assert(entries.Select(e => e.SkillCommanderId!.Value).ToHashSet().SetEquals(CommanderGameCatalog.Entries.Select(e => e.CommanderId)),
            "commander catalog and bundled game data must cover the same identities");
        AppConfiguration configuration = AppConfiguration.CreateDefault();
        foreach (var entry in entries)
        {
            GameCommander? original = CommanderGameCatalog.Get(entry.SkillCommanderId);
            Assert(original is not null && original.OriginalName == entry.Name && original.Rarity == entry.Rarity, "game identity or rarity mismatch: " + entry.Id);
            byte[] portrait = CommanderCatalog.GetPortrait(configuration, entry.Id);
            // Besides being longer than 100 bytes, the portrait must begin with a fixed eight-byte
            // signature. A null portrait makes the length comparison false, so the check fails.
            Assert(portrait?.Length > 100 && portrait.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }), "missing or invalid portrait: " + entry.Id);
        }

        CommanderCatalogEntry original2 = entries.First();
        CommanderPairing pairing = configuration.Accounts[0].Commanders.Openfield[0];
        // ApplyName links the slot to the entry first. SaveEntry then sees a matching ID and the
        // old display name and follows the rename, and the skills text set in between must
        // survive.
        CommanderCatalog.ApplyName(pairing, true, original2.Id, configuration);
        pairing.PrimarySkills = "keep skills";
        CommanderCatalog.SaveEntry(configuration, original2.Id, "Test nickname", original2.Rarity);
        Assert(pairing.PrimaryCommander == "Test nickname" && pairing.PrimaryCatalogId == original2.Id && pairing.PrimarySkills == "keep skills", "rename must preserve identity and pairing data");
        // This name no longer equals the display name, so it counts as a local nickname that the
        // second rename must leave untouched.
        pairing.PrimaryCommander = "Local nickname";
        CommanderCatalog.SaveEntry(configuration, original2.Id, "Second nickname", original2.Rarity);
        Assert(pairing.PrimaryCommander == "Local nickname", "rename must preserve local nicknames");
        // The JSON round trip confirms that the override persists in the configuration while ById
        // still reports the embedded name.
        string json = JsonSerializer.Serialize(configuration);
        AppConfiguration serialized = JsonSerializer.Deserialize<AppConfiguration>(json)!;
        Assert(CommanderCatalog.GetEntries(serialized).Single(e => e.Id == original2.Id).Name == "Second nickname" && CommanderCatalog.ById(original2.Id)!.Name == original2.Name, "saved display names must not change original game identities");
        // An ID not in the catalog gives null even though the name matches a real entry.
        Assert(CommanderCatalog.ResolveEntry(configuration, original2.Name, "removed-id") is null,
            "removed explicit IDs must not resolve by name");
        try
        {
            // SaveEntry must throw ArgumentException for a null ID. Reaching the next line means
            // it did not, and the InvalidOperationException thrown there is not caught by the
            // handler below.
            CommanderCatalog.SaveEntry(configuration, null, "Invented commander", "Epic");
            throw new InvalidOperationException("unknown identity accepted");
        }
        catch (ArgumentException) { }
    }

    public static void TestSkillCatalog()
    {
        TestSharedSkillImages();
        foreach (CommanderCatalogEntry commander in CommanderCatalog.Entries)
        {
            // Every commander needs non-empty text for skill groups 1 to 4 at levels 1 to 5.
            for (int group = 1; group <= 4; group++)
                for (int level = 1; level <= 5; level++)
                {
                    CatalogSkill? skill = CommanderSkillCatalog.Get(commander.SkillCommanderId, group, level);
                    Assert(skill?.Description?.Length > 0, $"missing skill: {commander.Id}/{group}/{level}");
                }
            foreach (GameCommanderSkill skill in CommanderGameCatalog.Get(commander.SkillCommanderId).Skills)
            {
                byte[] image = CommanderGameCatalog.Image(skill.IconPath);
                Assert(image?.Length > 0, "missing skill image: " + commander.Id);
            }
        }
        // An unknown commander and a level-zero request must both return null instead of
        // placeholder text.
        Assert(CommanderSkillCatalog.Get(999999, 1, 1) is null && CommanderSkillCatalog.Get(17, 1, 0) is null, "unknown or unassigned skills must not invent text");
        Assert(CommanderCatalog.ById("17")?.Name == "Boudica" && CommanderCatalog.ById("146")?.Name == "Boudica Prime", "normal and Prime identities must remain distinct");
    }

    public static void TestSharedSkillImages()
    {
        AppConfiguration configuration = AppConfiguration.CreateDefault();
        // The same commander goes into pairings of two different accounts, as primary in one and
        // secondary in the other, so the two skill states can be compared.
        CommanderPairing a = configuration.Accounts[0].Commanders.Openfield[0], b = configuration.Accounts[1].Commanders.Openfield[0];
        CommanderCatalog.ApplyName(a, true, "575", configuration);
        CommanderCatalog.ApplyName(b, false, "575", configuration);
        a.PrimarySkillDetails[0] = CommanderSkillImages.ExistingSkill(a, true, 1, 5, configuration);
        b.SecondarySkillDetails[0] = CommanderSkillImages.ExistingSkill(b, false, 1, 2, configuration);
        CommanderSkill isaac = b.SecondarySkillDetails[0];
        // Fake leftover import data; Attach must clear it so the effective image and text come
        // from game data.
        isaac.ImagePngBase64 = "obsolete import";
        isaac.Description = "obsolete text";
        isaac.UseImportedDescription = true;
        CommanderSkillCatalog.Attach(b, configuration);
        Assert(isaac.IsAssigned && isaac.Level == 2 && a.PrimarySkillDetails[0].Level == 5, "skill levels must remain independent across accounts");
        Assert(isaac.ImagePngBase64 == "" && isaac.Description == "" && !isaac.UseImportedDescription && isaac.EffectiveImagePngBase64.Length > 0 && isaac.EffectiveDescription.Length > 0, "skills must use game images and text instead of obsolete imports");
        Assert(!b.SecondarySkillDetails[4].IsAssigned, "expertise must not unlock from another account");
        // Serialize, deserialize and reinitialize, then compare the restored level and text with
        // the live object.
        AppConfiguration restored = JsonSerializer.Deserialize<AppConfiguration>(JsonSerializer.Serialize(configuration))!;
        CommanderSkillImages.Initialize(restored);
        CommanderSkill restoredSkill = restored.Accounts[1].Commanders.Openfield[0].SecondarySkillDetails[0];
        Assert(restoredSkill.IsAssigned && restoredSkill.Level == 2 && restoredSkill.EffectiveDescription == isaac.EffectiveDescription, "confirmed skill identity and level must survive reload");
        // Switching the secondary commander must clear the earlier skill object, which is still
        // held in a variable.
        CommanderCatalog.ApplyName(b, false, "198", configuration);
        Assert(!isaac.IsAssigned && isaac.Level == 0, "changing commander must clear the old selection");
        // A level-zero skill keeps its icon but stays unassigned with no description.
        CommanderSkill zero = CommanderSkillImages.ExistingSkill(b, false, 1, 0, configuration);
        Assert(!zero.IsAssigned && zero.EffectiveDescription == "" && zero.EffectiveImagePngBase64.Length > 0, "level zero must retain its icon without activating the skill");
    }

    public static void TestPortraitImport()
    {
        AppConfiguration configuration = AppConfiguration.CreateDefault();
        Assert(CommanderCatalog.ResolveEntry(configuration, "Unknown commander", null) is null, "unknown names must not receive unrelated portraits");
        // The name points to one commander and the ID to another, and the ID must win.
        Assert(CommanderCatalog.ResolveEntry(configuration, "Boudica", "146")?.Id == "146", "explicit game identity must take precedence over display name");
        foreach (CommanderCatalogEntry entry in CommanderCatalog.Entries)
        {
            // GetPortrait reads the embedded resource, so this checks each catalog entry has its
            // own bundled portrait.
            byte[] entryPortrait = CommanderCatalog.GetPortrait(configuration, entry.Id);
            Assert(entryPortrait?.Length > 0, "game catalog must provide its own portraits");
        }
    }
}
