/*
 * Loads each embedded game catalog through its reading class and checks a few known entries:
 * formations and armament rolls, a battle report imported into an equipment set, equipment,
 * talents, civilizations, commanders, token and VIP reward tables, and impact references.
 */
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>The embedded catalogs, each loaded through the class that reads it.</summary>
public sealed class CatalogTests
{
    [Fact]
    public void ArmamentCatalogRollsAndWarbooks()
    {
        // Assert.Single with a predicate requires exactly one selectable formation with this name.
        var wedge = Assert.Single(CatalogSelection.SelectableFormations(), f => CatalogSelection.Text(f, "NameText") == "Wedge Formation");
        Assert.Equal("Skill damage +12%.", CatalogSelection.FormationDescription(wedge));

        var scroll = CatalogSelection.Entries("Armaments").First(a => CatalogSelection.Text(a, "Class") == "101");
        // Takes the first roll option of the first armament with Class "101", with 1 as the second
        // argument.
        var roll = ArmamentRollCatalog.Options(scroll, 1)[0];
        Assert.Equal(("Infantry Attack", "1.5%~3%", 0.4m), (roll.Name, roll.Range, roll.Chance));

        // Minimal report in which the self character's HWBs entry carries one id, one buff and one
        // affix. The assertions expect these to resolve to the Arch formation, a scroll with 2.5%
        // infantry attack, and the Fearless inscription.
        const string report = """{"body":{"content":{"SelfChar":{"PId":"1001","HFMs":"1","HWBs":{"1":{"Id":"20101_7","Buffs":"3001_0.025","Affix":"1001;-1"}}}}}}""";
        var summary = new BattleArchiveSummary("1001", "r1", 1, "", null, "1001", "", "", "", DateTimeOffset.UtcNow);
        var preview = BattleSetImporter.Prepare(new EquipmentSet { Key = "a" }, "1001", summary, report, equipment: false);
        var slot = preview.Set.Armaments.Slots.Single(s => s.Key == "scroll");
        Assert.Equal("Arch Formation", preview.Set.Armaments.Formation);
        Assert.Equal(("Scroll of the Arch", "Infantry Attack: 2.5%", "Fearless"), (slot.Name, slot.Attributes.Single(), slot.Inscriptions.Single().Name));
    }

    [Fact]
    public void EquipmentTalentAndCivilizationCatalogs()
    {
        // EquipmentGameCatalog and CatalogSelection.Equipment also load WPF bitmaps, so here the entries
        // are read as EquipmentGameCatalog reads them.
        using var equipment = JsonDocument.Parse(typeof(EquipmentGameCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.EquipmentCatalog")!);
        // Single fails if id 10101 appears zero times or more than once.
        var sword = equipment.RootElement.GetProperty("Entries").EnumerateArray().Single(e => e.GetProperty("Id").GetInt32() == 10101);
        Assert.Equal(("Sword of the Eternal Emperor", CatalogSelection.Slot("weapon")), (CatalogSelection.Text(sword, "Name"), CatalogSelection.Text(sword, "Slot")));
        // The season 4 Normal iconic value is read as a decimal.
        Assert.Equal(0.03m, sword.GetProperty("Iconic").EnumerateArray().Single(i => i.GetProperty("Season").GetInt32() == 4).GetProperty("Normal").GetProperty("Value").GetDecimal());

        Assert.Equal([8, 10, 9], TalentCatalog.CommanderTrees(17));
        Assert.Equal("Infantry health +2%.", TalentCatalog.Description(101, 2));

        Assert.Equal("Training speed +10%. Cavalry attack +5%.", CivilizationCatalog.Get(2).DisplayDescription);
        // With useSpecial the unit is named Legionary; the call without it is checked only for its
        // Health of 440.
        Assert.Equal("Legionary", CivilizationCatalog.Unit("Infantry", 5, 1, useSpecial: true)?.Name);
        Assert.Equal(440m, CivilizationCatalog.Unit("Infantry", 5)?.Health);
    }

    [Fact]
    public void CommanderCatalogAndGameData()
    {
        Assert.Equal("Boudica Prime", CommanderCatalog.ById("146")?.Name);
        // The name "Scippy" with a null second argument resolves to id 140.
        Assert.Equal(140, CommanderIdentity.Resolve("Scippy", null));
        Assert.Equal("This commander's troop gains 10% Attack.", CommanderSkillCatalog.Get(17, 2, 5)?.Description);
        Assert.Equal(2, CommanderGameCatalog.Get(146)?.Museum?.Count);
        var portrait = CommanderCatalog.GetPortrait(AppConfiguration.CreateDefault(), "17");
        // Only the first eight bytes of the portrait are compared, against a fixed header.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, portrait[..8]);
        Assert.NotNull(CommanderGameCatalog.SkillImage(3, 1));
    }

    [Fact]
    public void TokenRewardAndReferenceTables()
    {
        Assert.Equal(["10,000", "50,000", "150,000"], StockTokenCatalog.For("Food", false).Select(t => t.Label));
        // For amount 2 of subtype 426 the value works out to 2 * 16 * 0.009375 = 0.3 under
        // "Materials".
        Assert.Equal(("Materials", 2 * 16 * 0.009375m), ActivityValue.Reward(new BarbarianReward(2, 426, 2)));

        Assert.Equal(1, VipDailyRewards.GoldHeads(8));
        Assert.Equal(10000m, VipDailyRewards.Resources(0).Food);
        Assert.Equal((3, 2), VipDailyRewards.Materials(15));

        var references = ImpactReferences.Get();
        // Reads the first entry of SOC_RAGE_TABLE under "rage" and expects an average cycle of 9.5
        // seconds.
        Assert.Equal(9.5, references.GetProperty("rage").GetProperty("tables").GetProperty("SOC_RAGE_TABLE")[0].GetProperty("averageCycleSeconds").GetDouble());
        Assert.Equal(300, references.GetProperty("assist").GetProperty("commanders").EnumerateArray().Single(c => c.GetProperty("commanderId").GetInt32() == 140).GetProperty("assistValue").GetInt32());

        // BagTokenScanner reads its AP signatures only inside an OCR scan, so they are read here as it reads them.
        using var stream = typeof(BagTokenScanner).Assembly.GetManifestResourceStream("RokAccountNotes.BagTokens.ap-signatures.json")!;
        // Every AP signature in the resource has to be exactly 360 bytes long.
        Assert.All(JsonSerializer.Deserialize<byte[][]>(stream)!, signature => Assert.Equal(360, signature.Length));
    }
}
