/*
 * Smoke checks for the derived account-data hints, the inscription bonus rules and two preview
 * renderers, all run against freshly created accounts. Each test builds an account with
 * AccountSettings.Create, changes one field at a time and calls AccountDataHints.Create,
 * MarchStatsCalculator or NoteViewModel again, so each assertion sees the state left by the steps
 * before it. Assert takes a condition and the message that describes the broken rule. The preview
 * methods run a related smoke test first, then fill one pairing or equipment set and pass it to
 * RenderAccountPreview.
 */
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    /// <summary>
    /// Walks one account through a sequence of edits and checks after each edit which hints appear
    /// or disappear, so the order of the steps below matters.
    /// </summary>
    private static void TestAccountDataHints()
    {
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var task = new NoteTask { Text = "Keep my personal task" };
        account.FutureTasks.Add(task);
        account.Buffs.Economic.Add(new BuffModule { Name = "Gold Gathering Speed" });
        account.Buffs.Economic.Add(new BuffModule { Name = "’ or" });
        account.Buffs.Military.Add(new BuffModule
        {
            Name = "Rallied Army Damage",
            Total = "+5%",
            Sources = [new BuffSourceValue { Name = "Civilization Feature", Value = "+5%" }]
        });

        // No commander is configured yet, so march and equipment sections are expected to produce
        // nothing at this point.
        var hints = AccountDataHints.Create(account);
        Assert(!hints.Any(hint => hint.Text.Contains("Rallied Army Damage")),
               "valid rallied army damage must not produce a review hint");
        Assert(hints.Any(hint => hint.Text == "Add Gold Gathering Speed in Economic Buffs"),
               "missing buff value needs a hint");
        Assert(hints.Any(hint => hint.Text.Contains("'’ or'")),
               "unknown OCR label needs a check hint");
        Assert(!hints.Any(hint => hint.Section is 3 or 4),
               "unused marches and empty equipment sets must stay quiet");

        // Giving the first buff a total and removing the odd label should clear both earlier
        // hints, while the personal task list stays untouched.
        account.Buffs.Economic[0].Total = "+175%";
        account.Buffs.Economic.RemoveAt(1);
        hints = AccountDataHints.Create(account);
        Assert(!hints.Any(hint => hint.Text.Contains("Gold Gathering Speed") || hint.Text.Contains("'’ or'")),
               "corrected hints must disappear");
        Assert(account.FutureTasks.Count == 1
               && ReferenceEquals(account.FutureTasks[0], task)
               && !task.IsCompleted,
               "derived hints must never modify personal tasks");

        // One unit in the fifth inner list (the T5 row, per the message) matches a TotalUnits of
        // 10, so no section-2 hint other than a base-stats one is allowed.
        account.Troops.Units[4][0] = 10;
        account.Troops.TotalUnits = 10;
        account.Troops.TroopPower = 100;
        Assert(!AccountDataHints.Create(account).Any(hint => hint.Section == 2 && !hint.Text.Contains("base stats")),
               "consistent T5 troop values must be accepted");
        // The units still sum to 10 while the total now says 11, which must raise the mismatch
        // hint.
        account.Troops.TotalUnits = 11;
        Assert(AccountDataHints.Create(account).Any(hint => hint.Text.Contains("do not match Total Units")),
               "troop mismatch needs a hint");

        account.Commanders.Openfield[0].PrimaryCommander = "Test commander";
        hints = AccountDataHints.Create(account);
        Assert(hints.Any(hint => hint.Text.Contains("talent tree")),
               "configured commander without talents needs a hint");
        // With both commanders set, exactly one talent-tree hint is expected, for the primary,
        // while skill-description hints still cover the secondary.
        var pairing = account.Commanders.Openfield[0];
        pairing.SecondaryCommander = "Second commander";
        hints = AccountDataHints.Create(account);
        Assert(hints.Count(hint => hint.Text.Contains("talent tree")) == 1
               && hints.Any(hint => hint.Text.StartsWith("Add Test commander talent tree")),
               "only the primary commander needs a talent tree hint");
        Assert(hints.Any(hint => hint.Text.StartsWith("Add Second commander skill descriptions")),
               "secondary commander skill checks must remain active");
        pairing.PrimaryTalentOverview.Lines.Add("Cavalry Health +1%");
        Assert(!AccountDataHints.Create(account).Any(hint => hint.Text.Contains("talent tree")),
               "a completed primary talent tree clears the hint even when secondary talents are empty");
        // After the lines are cleared and the two names swapped, the single talent-tree hint must
        // name "Second commander", because the rule follows the primary slot and not a name.
        pairing.PrimaryTalentOverview.Lines.Clear();
        (pairing.PrimaryCommander, pairing.SecondaryCommander)
            = (pairing.SecondaryCommander, pairing.PrimaryCommander);
        hints = AccountDataHints.Create(account);
        Assert(hints.Count(hint => hint.Text.Contains("talent tree")) == 1
               && hints.Any(hint => hint.Text.StartsWith("Add Second commander talent tree")),
               "talent tree hints must follow commander position rather than name");
        // The configured pairing now makes march 1 active, so its formation hint carries the key
        // of equipment set "set1".
        Assert(hints.Any(hint => hint.Text.StartsWith("Add formation") && hint.EquipmentSetKey == "set1"),
               "march hint must target its equipment set");
        account.Equipment.Sets.First(set => set.Key == "set1").Armaments.Formation = "Wedge";
        Assert(!AccountDataHints.Create(account).Any(hint => hint.Text.StartsWith("Add formation")
                                                         && hint.EquipmentSetKey == "set1"),
               "formation hint disappears after entry");

        // Tier 5 with only a short attribute label counts as incomplete even though Details
        // already holds a base description.
        var accessory = account.Equipment.Sets.First(set => set.Key == "set1")
                               .Entries.First(entry => entry.Key == "accessory1");
        accessory.Name = "Horn of Fury";
        accessory.IconicLevel = "5";
        accessory.Details = "Whenever the troop attacks, gain extra Rage.";
        accessory.IconicAttributes = [new EquipmentAttribute { IconicLevel = 5, Label = "Divine Might" }];
        // Enumerable.Single throws if zero or several hints match, so this also enforces exactly
        // one Iconic V hint.
        var importHint = Enumerable.Single(
            AccountDataHints.Create(account),
            hint => hint.Text.StartsWith("Add Iconic V effect description"));
        Assert(importHint.Section == 4
               && importHint.EquipmentSetKey == "set1"
               && importHint.Group == "March 1"
               && importHint.Text.Contains("Horn of Fury"),
               "name-only Iconic V needs a hint linked to the correct march and equipment, regardless of the accessory base description");
        // Each of these bare labels, the truncated "Vengeful Strik" included, must still leave the
        // hint in place.
        string[] legacyEffectNames = ["Wily", "Perplexing Ploy", "Vengeful Strik", "Divine Might"];
        for (var index = 0; index < legacyEffectNames.Length; index++)
        {
            var label = legacyEffectNames[index];
            accessory.IconicAttributes[0].Label = label;
            Assert(AccountDataHints.Create(account).Any(hint => hint.Text.StartsWith("Add Iconic V effect description")),
                   "legacy effect names must remain incomplete");
        }

        // Appending a description to the effect name marks the entry as imported and clears the
        // hint.
        accessory.IconicAttributes[0].Label =
            "Divine Might Whenever the wearer's troop attacks, it has a 10% chance to gain a bonus for 2 seconds.";
        Assert(!AccountDataHints.Create(account).Any(hint => hint.Text.StartsWith("Add Iconic V effect description")),
               "importing the description must remove the hint");
        // With no attribute entries but IconicLevel still "5", the hint returns; dropping the
        // level to "4" removes the requirement.
        accessory.IconicAttributes.Clear();
        Assert(AccountDataHints.Create(account).Any(hint => hint.Text.StartsWith("Add Iconic V effect description")),
               "declared tier V without its entry needs a hint");
        accessory.IconicLevel = "4";
        Assert(!AccountDataHints.Create(account).Any(hint => hint.Text.StartsWith("Add Iconic V effect description")),
               "tier IV must not require an Iconic V description");
        Assert(account.FutureTasks.Count == 1 && ReferenceEquals(account.FutureTasks[0], task),
               "Iconic hints must not mutate personal to-dos");
    }
    /// <summary>
    /// Runs TestCommanderMoves first, then fills the first open-field pairing with a scanned museum
    /// image and one talent line and renders it with preview argument 2.
    /// </summary>
    public static void RenderPairingPreview(string museumImage, string output)
    {
        TestCommanderMoves();
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var pairing = account.Commanders.Openfield[0];
        pairing.PrimaryCommander = "Yi Seong-Gye"; pairing.SecondaryCommander = "Attila";
        // The scan must return exactly these two buffs, in this order, before rendering continues.
        pairing.PrimaryMuseum = CommanderScreenshotScanner.ScanMuseum(museumImage);
        Assert(pairing.PrimaryMuseum.Buffs.SequenceEqual(["Archer Defense +20%", "Skill Damage +12%"]),
               "museum example must read both buffs correctly");
        pairing.PrimaryTalentOverview.Lines = ["Archer Attack +10%"];
        RenderAccountPreview(account, output, 2);
    }
    /// <summary>
    /// Runs TestEquipmentTransfers first, then writes the given formation into the first set,
    /// selects that set and renders with preview argument 3.
    /// </summary>
    public static void RenderEquipmentPreview(string formation, string output)
    {
        TestEquipmentTransfers();
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        account.Equipment.Sets[0].Armaments.Formation = formation;
        account.Equipment.SelectedSetKey = account.Equipment.Sets[0].Key;
        RenderAccountPreview(account, output, 3);
    }
    /// <summary>
    /// Covers the inscription stat menu, how bonuses are counted, reimport matching, copying, JSON
    /// saving and the view-model summaries, all on one account changed step by step.
    /// </summary>
    private static void TestInscriptionBonuses()
    {
        // The first five stats must keep this exact order, both damage types must be offered and
        // no stat may repeat.
        Assert(InscriptionBonusService.Stats.Take(5).SequenceEqual(
                   ["Attack", "Defense", "Health", "March Speed", "All Damage"])
               && InscriptionBonusService.Stats.Contains("Normal Damage")
               && InscriptionBonusService.Stats.Contains("Skill Damage")
               && InscriptionBonusService.Stats.Distinct().Count() == InscriptionBonusService.Stats.Count,
               "inscription menu must preserve the core order and offer distinct supported damage types");

        // Inscription bonuses are counted once in the selected set.
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        account.Commanders.Openfield[0].PrimaryCommander = "Commander";
        // Only pairing 0 has a commander, so exactly one march choice is expected.
        var choice = MarchStatsCalculator.Choices(account).Single();
        var emblem = choice.Equipment.Armaments.Slots[3];
        emblem.Name = "Emblem";
        emblem.Inscriptions.Add(new ArmamentInscription { Name = "Spiked", Bonuses =
        [
            new InscriptionBonus { Stat = "Attack", Value = 3.5m },
            new InscriptionBonus { Stat = "Health", Value = 2m },
            new InscriptionBonus { Stat = "Defense", Value = 99m, IsUnconditional = false }
        ] });
        // Attack 3.5 and Health 2 each appear once; the Defense 99 bonus is conditional and must
        // not appear at all.
        var totals = MarchStatsCalculator.Calculate(account, choice, false, true);
        Assert(totals.Bonuses.Single(bonus => bonus.Stat == "Attack").Value == 3.5m
               && totals.Bonuses.Single(bonus => bonus.Stat == "Health").Value == 2m,
               "multiple inscription bonuses must count exactly once");
        Assert(totals.Bonuses.All(bonus => bonus.Stat != "Defense"),
               "conditional inscription bonuses must be excluded");

        // Reimport keeps the manual bonuses only when both the armament name and the inscription
        // name match; the new image is still taken from the import.
        var sameIdentity = InscriptionBonusService.Reimport(emblem, "Emblem",
            [new ArmamentInscription { Name = "Spiked", ImagePngBase64 = "new-image" }]);
        Assert(sameIdentity[0].Bonuses.Count == 3 && sameIdentity[0].ImagePngBase64 == "new-image",
               "same inscription reimport must preserve manual bonuses");
        var differentIdentity = InscriptionBonusService.Reimport(emblem, "Different Emblem",
            [new ArmamentInscription { Name = "Spiked" }]);
        Assert(differentIdentity[0].Bonuses.Count == 0,
               "different armament must not inherit stale bonuses");

        // Transfer copies are independent.
        var target = account.Equipment.Sets.Single(set => set.Key == "set2");
        EquipmentTransferService.Transfer(choice.Equipment, target, EquipmentTransferKind.Armament, false, "emblem");
        Assert(target.Armaments.Slots[3].Inscriptions[0].Bonuses.Count == 3,
               "copy must retain all inscription bonuses");
        target.Armaments.Slots[3].Inscriptions[0].Bonuses[0].Value = 9m;
        Assert(emblem.Inscriptions[0].Bonuses[0].Value == 3.5m,
               "copied bonuses must be independent");
        // Bonuses[2] is the conditional Defense entry, so its false IsUnconditional flag must
        // survive a serialize and deserialize round trip.
        var roundTrip = JsonSerializer.Deserialize<ArmamentSlot>(JsonSerializer.Serialize(emblem))!;
        Assert(roundTrip.Inscriptions[0].Bonuses.Count == 3
               && !roundTrip.Inscriptions[0].Bonuses[2].IsUnconditional,
               "bonus values and conditions must survive saving");

        // Manual values keep their decimal precision; imported equipment totals do
        // not include them.
        emblem.Inscriptions[0].Bonuses.Add(new InscriptionBonus { Stat = "All Damage", Value = 12.5m });
        // The view is built before the later edits, and the assertions below expect its summaries
        // to show changes made after construction.
        var view = new NoteViewModel(account, [], () => { });
        view.SelectEquipmentSet("set1");
        // 12.5 must appear exactly as "+12.5%", not altered by OCR digit correction.
        Assert(view.ArmamentBonusSummary.Any(bonus => bonus.Text == "All Damage +12.5%"),
               "manual bonus values must not pass through OCR digit correction");
        Assert(!view.ImportedArmamentBonusSummary.Any(),
               "manual bonuses must not appear in imported armament totals");

        // Multiple manual bonuses across every practical slot are grouped by stat;
        // an imported equipment total is kept in its own totals section.
        emblem.Attributes.Add("Cavalry Attack +2%");
        // The summed Attack is 3.5 + 3.5 from the emblem plus 4 from slot 0, giving 11, and it
        // must be reported as a single "Attack +11%" line.
        emblem.Inscriptions[0].Bonuses.Add(new InscriptionBonus { Stat = "Attack", Value = 3.5m });
        var inherit = choice.Equipment.Armaments.Slots[0];
        inherit.Inscriptions.Add(new ArmamentInscription { Name = "Other", Bonuses = [new InscriptionBonus { Stat = "Attack", Value = 4m }] });
        Assert(view.InscriptionBonusSummary.Count(bonus => bonus.Text.StartsWith("Attack ")) == 1
               && view.InscriptionBonusSummary.Any(bonus => bonus.Text == "Attack +11%"),
               "manual bonuses across armaments must be grouped by stat");
        // Checks for the missing-bonus hint text for the emblem in set 1; every use below expects
        // it to be absent.
        bool HasMissingBonusHint() => AccountDataHints.Create(account)
            .Any(hint => hint.Text == "Add Emblem inscription bonuses — Set 1");
        // Only the attribute line counts as imported, so manual bonuses stay out of the imported
        // totals.
        Assert(view.ImportedArmamentBonusSummary.Single().Text == "Cavalry Attack +2%",
               "imported totals must remain separate");

        // An inscription with no bonuses must raise no hint, whether NoBonus is set or not.
        var noBonus = new ArmamentInscription { Name = "No additional stats" };
        emblem.Inscriptions.Add(noBonus);
        Assert(!HasMissingBonusHint(), "manual inscription-bonus reminders have been retired");
        noBonus.NoBonus = true;
        Assert(!HasMissingBonusHint(), "No Bonus must suppress the missing-bonus hint");
        // NoBonus follows the same matching rule as bonuses: it is kept for the same armament name
        // and dropped for a different one.
        var noBonusReimport = InscriptionBonusService.Reimport(emblem, "Emblem",
            [new ArmamentInscription { Name = noBonus.Name }]);
        Assert(noBonusReimport[0].NoBonus, "matching reimport must preserve No Bonus");
        var differentReimport = InscriptionBonusService.Reimport(emblem, "Different",
            [new ArmamentInscription { Name = noBonus.Name }]);
        Assert(!differentReimport[0].NoBonus, "different armament must not inherit No Bonus");
        // A second transfer into set2 must carry the NoBonus flag along on the copied last
        // inscription.
        EquipmentTransferService.Transfer(choice.Equipment, target, EquipmentTransferKind.Armament, false, "emblem");
        Assert(target.Armaments.Slots[3].Inscriptions.Last().NoBonus,
               "copy and serialization must retain No Bonus");
        // Clearing the flag again must still leave the missing-bonus hint absent.
        noBonus.NoBonus = false;
        Assert(!HasMissingBonusHint(), "unchecking No Bonus must not restore retired reminders");
    }
}
