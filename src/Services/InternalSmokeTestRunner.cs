/*
 * Runs in-memory smoke checks of commander identity resolution, fixed skill bonus parsing, march
 * development scoring and equipment screenshot import, each ending in an Assert call whose message
 * states the rule under test. The march test builds one cavalry account from base stats, buffs and
 * equipment. It then checks that the computed totals and potentials fit those inputs and that the
 * account is left unchanged. The import test feeds synthetic OCR lines and small drawn bitmaps to
 * the screenshot scanner to exercise page merging, tier parsing and replacement validation.
 * RenderAnalysisPreview writes PNG snapshots and a score dump of the march analysis view for an
 * account file.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;
using RokAccountNotes.Models;
using RokAccountNotes.ViewModels;
using Sd = System.Drawing;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    /// <summary>
    /// Checks run in this order: the battle insights checks, commander identity, skill text
    /// parsing, then scoring of one account. The final part clears that account's base stats to
    /// confirm that no score or potential is produced without them.
    /// </summary>
    private static void TestMarchDevelopment()
    {
        // These base values are saved for cavalry below and are the starting point of every
        // asserted stat figure in this test.
        const int newSetAttack = 227;
        const int newSetDefense = 212;
        const int newSetHp = 222;
        TestBattleInsights();
        var config = AppConfiguration.CreateDefault();
        // The entry is created from catalog id "140" with a custom display name; the next assert
        // requires the stored serialized name to stay the catalog name rather than the edited one.
        var scippy = CommanderCatalog.SaveEntry(config, "140", "My Scippy", "Legendary");
        Assert(scippy.RokBattlesName == "Scipio Africanus Prime",
            "display edits must preserve the legacy serialized name");
        // Clearing the serialized name and round-tripping the configuration through JSON imitates
        // an override stored without that name, which must still resolve.
        config.CommanderCatalogOverrides[scippy.Id] = scippy with { RokBattlesName = null };
        var reloaded = JsonSerializer.Deserialize<AppConfiguration>(
            JsonSerializer.Serialize(config))!;
        // Both lookups are required: one by stored id and one by display name alone with a null
        // id.
        Assert(CommanderIdentity.Resolve("My Scippy", scippy.Id, reloaded) == 140
               && CommanderIdentity.Resolve("My Scippy", null, reloaded) == 140,
            "old overrides and renamed display names must resolve after reload");
        var lc = CommanderCatalog.SaveEntry(config, "185", "Liu Che", "Legendary");
        // Saving again under the existing id renames the entry, and the identity must stay 185.
        CommanderCatalog.SaveEntry(config, lc.Id, "My LC", "Legendary");
        Assert(CommanderIdentity.Resolve("My LC", lc.Id, config) == 185,
            "custom commander renames must retain the initial identity");
        // A null configuration still has to resolve these short forms, so they cannot depend on
        // saved overrides.
        Assert(CommanderIdentity.Resolve("Scippy", null, null) == 140
               && CommanderIdentity.Resolve("LC", null, null) == 185,
            "legacy shorthand must resolve locally");
        Assert(CommanderIdentity.Resolve("Sun Tzu", null, null) == 3
               && CommanderIdentity.Resolve("Sun Tzu Prime", null, null) == 595,
            "Game catalog must distinguish original and Prime commanders");
        Assert(CommanderIdentity.Resolve("Unknown Commander", null, null) is null,
            "unknown names must not produce guessed links");
        // The expected sum of 50 is 20 March Speed plus 30 Defense, so the 20% Health gated behind
        // the archer-only condition must not count, and the 100 Rage clause adds nothing.
        const string qin =
"Whenever this commander's troop launches a basic attack, it spends 100 Rage. This commander's archer units gain 20% March Speed and 30% Defense. If their troop contains only archer units, they also gain 20% Health.";
        var qinBonuses = MarchDevelopmentService.FixedSkillStats(qin, "Archer").ToList();
        Assert(qinBonuses.Sum(g => g.Value) == 50m && qinBonuses.Any(g => g.Stat == "Defense" && g.Value == 30m),
            "persistent Qin gains must survive adjacent rage mechanics");
        // The same paragraph appears twice behind an OCR header, yet Single requires exactly one
        // result: 30 Health counted once, with the 5% damage clause ignored.
        Assert(MarchDevelopmentService.FixedSkillStats(
            "Target Type: Single This commander's archer units gain 30% Health and deal 5% more damage. If their troop is on the map, whenever it is inflicted with a control effect it deals damage. " +
            "Target Type: Single This commander's archer units gain 30% Health and deal 5% more damage. If their troop is on the map, whenever it is inflicted with a control effect it deals damage. ",
            "Archer").Single().Value == 30m, "OCR headers and duplicate skill paragraphs must count health exactly once");
        Assert(!MarchDevelopmentService.FixedSkillStats(qin, "Cavalry").Any(), "wrong troop skills must not contribute");
        Assert(!MarchDevelopmentService.FixedSkillStats(
            "Whenever their troop attacks, cavalry units gain 50% Attack for 3 seconds.", "Cavalry").Any(),
            "temporary proc gains must remain excluded");
        Assert(!MarchDevelopmentService.FixedSkillStats("Cavalry units gain 40% Attack when shielded.", "Cavalry").Any(),
            "trailing conditions must not become fixed bonuses");
        // Both items of the dash list after the colon count, 20 Health plus 30 Attack, giving 50.
        Assert(MarchDevelopmentService.FixedSkillStats(
            "If this commander is in a field troop their infantry units gain: - 20% Health. - 30% Attack.",
            "Infantry").Sum(g => g.Value) == 50m, "openfield stat lists must count in full");
        // Slot 1 is used, and the first openfield march is set to cavalry so that it matches the
        // saved cavalry base stats and the cavalry buffs below.
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var standard = account.Commanders.Openfield[0];
        standard.PrimaryCommander = "Primary";
        standard.SecondaryCommander = "Secondary";
        standard.BaseStats.TroopType = "Cavalry";
        TroopBaseStatsService.Save(account, new MarchBaseStats
        {
            TroopType = "Cavalry", Attack = newSetAttack, Defense = newSetDefense, Health = newSetHp,
        });
        account.Buffs.Military = new(3)
        {
            new BuffModule { Name = "Cavalry Attack", Total = "+222%" },
            new BuffModule { Name = "Cavalry Defense", Total = "+129%" },
            new BuffModule { Name = "Cavalry Health", Total = "+77%" },
        };
        var newSet = account.Equipment.Sets.Single(s => s.Key == "set1");
        var pants = newSet.Entries[0];
        pants.Attributes = new(3)
        {
            new() { Label = "Cavalry Attack", Value = 41.4m },
            new() { Label = "Cavalry Defense", Value = 26.8m },
            new() { Label = "Cavalry Health", Value = 70.8m },
        };
        // overlay is the same object as pants, so the flat base bonuses and the percentage
        // attributes sit on one equipment entry of set1.
        var overlay = newSet.Entries[0];
        overlay.IconicAttributes = new(3)
        {
            new() { Label = "Cavalry Base Attack", Value = 7m, Unit = "" },
            new() { Label = "Cavalry Base Defense", Value = 7m, Unit = "" },
            new() { Label = "Cavalry Base Health", Value = 16m, Unit = "" },
        };
        // The serialized snapshot taken before Calculate is compared afterwards to prove the
        // calculation writes nothing back into the account.
        var before = JsonSerializer.Serialize(account);
        var result = MarchDevelopmentService.Calculate(account).Single();
        // The inputs fit these figures: health (222+16)×(1+0.77+0.708) is 589.76 and counts as
        // 589, attack (227+7)×3.634 gives 850 and defense (212+7)×2.558 gives 560. These sum to
        // 1999. The reference total 2165 is 929 plus twice 618, and 1999/2165 gives 92.33%.
        Assert(result.ActualTotal == 1999m && result.ReferenceTotal == 2165m
               && decimal.Round(result.Percent!.Value, 2) == 92.33m,
            "Reference formula must truncate individual end values before summing and dividing");
        Assert(before == JsonSerializer.Serialize(account), "analysis must not mutate captured account data");
        var defense = result.DefensivePotential!;
        var offense = result.OffensivePotential!;
        Assert(offense is not null && offense.Attack == 850m && offense.Target == 929m
               && decimal.Round(offense.Percent, 2) == 91.50m,
            "offensive potential must compare final attack with its own reference");
        // A percentage above 100 must be kept as it is and not capped.
        Assert(new OffensivePotentialResult(950m, 929m).Percent > 100m,
            "above-reference attack must retain its actual percentage");
        // 560/618 gives 90.61% and 589/618 gives 95.31%. Defense is further behind, which is why
        // the next assert expects defense to be prioritized.
        Assert(defense.Target == 618m && defense.Defense == 560m && defense.Health == 589m
               && decimal.Round(defense.DefensePercent, 2) == 90.61m
               && decimal.Round(defense.HealthPercent, 2) == 95.31m,
            "defensive potential must compare each actual stat with the average reference target");
        Assert(defense.Recommendation == "Prioritize Defense", "lower defense must receive priority");
        // In these constructors the last two values, 663 and 573, average to 618, the same target
        // as above. Here health 550 is below target while defense 650 is above it.
        Assert(
            new DefensivePotentialResult(650m, 550m, 663m, 573m).Recommendation == "Prioritize Health",
            "health deficit must not be hidden by excess defense");
        Assert(new DefensivePotentialResult(600m, 600m, 663m, 573m).Recommendation == "Develop Defense and Health equally",
            "equal deficits need a balanced recommendation");
        Assert(new DefensivePotentialResult(650m, 650m, 663m, 573m).DefensePercent > 100m
               && new DefensivePotentialResult(650m, 650m, 663m, 573m).Recommendation == "Both target values reached",
            "above-target stats retain their actual percentages");
        // With no base stats stored, each of the three results below must be absent rather than
        // computed from zeros.
        account.Troops.BaseStatsByType.Clear();
        Assert(!MarchDevelopmentService.Calculate(account).Single().Percent.HasValue,
            "missing bases must not yield a fabricated score");
        Assert(MarchDevelopmentService.Calculate(account).Single().DefensivePotential is null,
            "missing bases must not yield defensive targets");
        Assert(MarchDevelopmentService.Calculate(account).Single().OffensivePotential is null,
            "missing bases must not yield offensive targets");
    }

    /// <summary>
    /// Reads a JSON list of accounts from input and renders the account overview to output plus
    /// ".accounts.png". It then selects march set1 of the account named "Sample Account" and
    /// renders that to output itself. Last, it writes that account's calculated scores as indented
    /// JSON beside it. First throws if no account has that name.
    /// </summary>
    public static void RenderAnalysisPreview(string input, string output)
    {
        var accounts = JsonSerializer.Deserialize<List<AccountSettings>>(File.ReadAllText(input))!;
        var view = new Views.MarchAnalysisControl
        {
            Width = 1000, Height = 650, Background = System.Windows.Media.Brushes.Black
        };
        view.Configure(accounts);
        Render(output + ".accounts.png");
        var first = accounts.First(a => a.AccountName == "Sample Account");
        view.SelectMarch(first.Slot, "set1");
        Render(output);
        File.WriteAllText(output + ".scores.json",
            JsonSerializer.Serialize(MarchDevelopmentService.Calculate(first),
                new JsonSerializerOptions { WriteIndented = true }));
        // Local helper that captures view, so each call snapshots whatever the control currently
        // shows.
        void Render(string path)
        {
            // Layout is forced first so that ActualWidth and ActualHeight hold the 1000 by 650
            // size before the bitmap is sized from them; at 96 DPI one pixel equals one
            // device-independent unit.
            view.UpdateLayout();
            var source = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)view.ActualWidth, (int)view.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            source.Render(view);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var file = File.Create(path);
            encoder.Save(file);
        }
    }
    /// <summary>
    /// Uses synthetic OCR lines and small drawn bitmaps to check continuation detection, page
    /// merging, iconic tier parsing, description normalization, marker reading and the rules
    /// ValidateReplacement applies before an import may overwrite saved equipment.
    /// </summary>
    private static void TestEquipmentImport()
    {
        // Text touching the clipping edge requests a continuation page; the fixed footer does not.
        using var continuationPage = new Bitmap(1681, 946);
        using (var graphics = Graphics.FromImage(continuationPage)) graphics.Clear(Sd.Color.White);
        // The box spans y 785 to 799 on a 946-pixel-high page, near the bottom, while the footer
        // case below sits at y 826.
        var clippedDescription = new EquipmentScreenshotScanner.OcrLine(
            "damage and takes 5%", new Rectangle(70, 785, 250, 14));
        Assert(EquipmentScreenshotScanner.NeedsContinuation(
            continuationPage, [clippedDescription]), "text at clipping edge must request continuation even without arrows");
        Assert(!EquipmentScreenshotScanner.NeedsContinuation(
            continuationPage, [clippedDescription with
        {
            Text = "Equipment exclusive to Season of Conquest.",
            Box = new Rectangle(45, 826, 300, 14)
        }]), "fixed footer must not be mistaken for overflowing description");

        // Overlapping page 2 must retain page-1 headers and the page-2 footer once,
        // while replacing page 1's clipped description row.
        var overlap1 = new EquipmentScreenshotScanner.OcrLine(
            "Whenever the wearer's troop launches a basic attack,", new Rectangle(65, 510, 250, 15));
        // On page 2 both overlap lines reappear higher up, at y 270 and 295, which is how the
        // merge finds where the pages join.
        var overlap2 = new EquipmentScreenshotScanner.OcrLine(
            "it has a 10% chance to gain one of the following effects.", new Rectangle(65, 535, 250, 15));
        var prefix = new EquipmentScreenshotScanner.OcrLine(
            "Equipment Attributes", new Rectangle(45, 260, 200, 15));
        var suffix = new EquipmentScreenshotScanner.OcrLine(
            "Special Talent (Cavalry)", new Rectangle(45, 400, 250, 15));
        var merged = EquipmentScreenshotScanner.MergePages(
        [
            prefix, overlap1, overlap2, clippedDescription,
        ],
        [
            overlap1 with { Box = new Rectangle(65, 270, 250, 15) },
            overlap2 with { Box = new Rectangle(65, 295, 250, 15) }, suffix,
        ], 946);
        // Four rows means the header, the two overlap lines once each and the footer; the clipped
        // description from page 1 is dropped.
        Assert(merged.Count == 4 && merged[0] == prefix && merged[^1] == suffix
               && merged.Count(row => row.Text == overlap1.Text) == 1,
            "overlapping pages must preserve initial headers, append the footer and replace the clipped tail without duplicates");

        // Misread tier markers, including Vv, are normalized by source order.
        using var iconicPage = new Bitmap(300, 180);
        using (var graphics = Graphics.FromImage(iconicPage)) graphics.Clear(Sd.Color.Black);
        // The marker text is deliberately misread ("|", "Il", "Vv"). The line at y 80 is the
        // wrapped number row of tier IV, and the line at y 120 is the effect text of tier V.
        var rows = new[]
        {
            Line("| Cavalry Base Health +3 +1", 5), Line("Il Cavalry Health +2% +1%", 25),
            Line("III Unit Capacity +500 +150", 45), Line("IV Damage to Troops on the Map", 65),
            Line("+1% +0.5%", 80), Line("Vv Wily", 100),
            Line("10% chance to reduce damage by 5% (+1.5%). Cooldown: 5 seconds.", 120),
        };
        // Passing hasSpecialTalent: true reads a tier's second number as its special talent value,
        // which the tier III and IV checks below rely on.
        var attributes = EquipmentScreenshotScanner.ParseIconicAttributes(rows, iconicPage, hasSpecialTalent: true);
        // Tier levels 1 to 5 must come out in source order even though only some markers read as
        // proper numerals.
        Assert(attributes.Select(a => a.IconicLevel).SequenceEqual([1, 2, 3, 4, 5]),
            "normalized markers and Vv must retain all five iconic tiers");
        Assert(attributes[2].Value == 500m && attributes[2].SpecialTalentValue == 150m,
            "tier III capacity must not disappear");
        Assert(attributes[3].Value == 1m && attributes[3].SpecialTalentValue == 0.5m,
            "wrapped tier IV bonus must remain intact");
        // Tier V is a named effect: its percentages describe a proc, so both values must be zero,
        // with the description kept in the label.
        Assert(attributes[4].Value == 0m && attributes[4].SpecialTalentValue == 0m
               && attributes[4].Label.Contains("Cooldown: 5 seconds"),
            "named iconic effects must preserve descriptions without turning proc chances into flat bonuses");
        Assert(JsonSerializer.Deserialize<List<EquipmentAttribute>>(JsonSerializer.Serialize(attributes))![4].Label == attributes[4].Label,
            "iconic effect descriptions must survive serialization");
        // Only InvalidOperationException counts as a rejection; any other exception escapes and
        // fails the whole run.
        void MustReject(Action action, string message)
        {
            var rejected = false;
            try { action(); }
            catch (InvalidOperationException) { rejected = true; }
            Assert(rejected, message);
        }
        // Neither page shares a line with the other, so there is no join point and the merge must
        // throw.
        MustReject(() => EquipmentScreenshotScanner.MergePages(
                [new EquipmentScreenshotScanner.OcrLine("Equipment Attributes", new Rectangle(45, 260, 200, 15))],
                [new EquipmentScreenshotScanner.OcrLine("Special Talent (Cavalry)", new Rectangle(45, 400, 250, 15))],
                946),
            "unmatched continuation must not be concatenated blindly");
        MustReject(() => EquipmentScreenshotScanner.ValidateReplacement(
                new EquipmentEntry(), new EquipmentScanResult { RequiresContinuation = true }, false),
            "an unfinished multi-page import must never be saved");

        MustReject(() => EquipmentScreenshotScanner.ParseIconicAttributes(
            [rows[0], Line("III Unit Capacity +500", 45)], iconicPage, hasSpecialTalent: true),
            "a genuinely missing tier must reject the scan, not return a truncated success");

        MustReject(() => EquipmentScreenshotScanner.ParseIconicAttributes(
            [rows[0], Line("II Cavalry Health unreadable", 25)], iconicPage, hasSpecialTalent: true),
            "unreadable numeric attributes must reject the scan");

        // The grey band from y 41 to 61 covers the tier III row at y 45, marking that tier as
        // locked.
        using (var graphics = Graphics.FromImage(iconicPage))
            graphics.FillRectangle(Brushes.LightGray, 0, 41, 300, 20);
        Assert(EquipmentScreenshotScanner.ParseIconicAttributes(rows[..3], iconicPage, hasSpecialTalent: true).Count == 2,
            "locked grey tier III must not be imported");
        // With the full rows, locked tier III is followed by unlocked tiers IV and V, which must
        // throw.
        MustReject(() => EquipmentScreenshotScanner.ParseIconicAttributes(rows, iconicPage, hasSpecialTalent: true),
            "unreadable tier followed by unlocked tiers must fail");

        // A partial manual scan is data loss even after explicit acknowledgement.
        var target = new EquipmentEntry { Name = "Ash of the Dawn", IconicAttributes = attributes };
        // Same item name with fewer tiers and no confirmation: this must throw, and the next
        // assert checks that the saved entry still has all five tiers.
        MustReject(() => EquipmentScreenshotScanner.ValidateReplacement(target, new EquipmentScanResult
        {
            Name = target.Name, IconicAttributes = attributes.Take(2).ToList()
        }, confirmUncertain: false), "partial reimport must preserve the previous item");
        Assert(target.IconicAttributes.Count == 5, "rejected replacement must not mutate saved data");

        // A complete continuation scan may still be saved after the user finishes
        // OCR cleanup manually; it is not automatically an interrupted import.
        EquipmentScreenshotScanner.ValidateReplacement(target, new EquipmentScanResult
        {
            Name = target.Name, IconicAttributes = attributes, RequiresContinuation = true
        }, confirmUncertain: true);

        // Even with confirmation, a same-name scan with fewer tiers than the saved entry must be
        // rejected.
        MustReject(() => EquipmentScreenshotScanner.ValidateReplacement(target, new EquipmentScanResult
        {
            Name = target.Name, IconicAttributes = attributes.Take(2).ToList(),
            RequiresContinuation = true
        }, confirmUncertain: true), "manual finish may dismiss continuation hints but must not erase saved higher tiers");

        MustReject(() => EquipmentScreenshotScanner.ValidateReplacement(
            new EquipmentEntry(), new EquipmentScanResult { RequiresContinuation = true }, confirmUncertain: true),
            "manual finish must not save an empty scan");

        // This page is plain white, yet the lines carry the grey-banded iconicPage in their Page
        // property. Two tiers are expected because each line's own image, not the passed page,
        // decides whether a tier is locked.
        using var corruptedFirstHeader = new Bitmap(300, 180);
        using (var graphics = Graphics.FromImage(corruptedFirstHeader)) graphics.Clear(Sd.Color.White);
        Assert(EquipmentScreenshotScanner.ParseIconicAttributes(
                [rows[0] with { Page = iconicPage }, rows[1] with { Page = iconicPage }], corruptedFirstHeader, hasSpecialTalent: true).Count == 2,
            "merged iconic headers must retain the screenshot used for unlocked-tier detection");

        // A different item name with only two tiers is expected to pass without confirmation,
        // since it does not reimport the saved item.
        EquipmentScreenshotScanner.ValidateReplacement(
            target, new EquipmentScanResult
            {
                Name = "Different pants",
                IconicAttributes = attributes.Take(2).ToList()
            }, confirmUncertain: false);

        // A complete same-name scan is expected to pass without confirmation.
        EquipmentScreenshotScanner.ValidateReplacement(target, new EquipmentScanResult
        {
            Name = target.Name, IconicAttributes = attributes
        }, confirmUncertain: false);

        // Verified "50% (+15%)" must never become 500% after OCR/marker repair.
        const string canonicalDescription =
            "Whenever the troop launches any type of basic attack, it can gain a 50% (+15%) bonus.";
        // The description is already correct, so normalization must leave "50% (+15%)" as it is
        // and not turn it into 500%.
        var canonical = EquipmentScreenshotScanner.NormalizeDescription(
        [
            Line(canonicalDescription, 5)
        ]);
        Assert(canonical.Contains("50% (+15%)") && !canonical.Contains("500%"),
            "ring description must not multiply a valid damage bonus by ten");

        // Marker tiers are read from the drawn strokes, not from the OCR text.
        using var markerPage = new Bitmap(400, 946);
        // Each tier row y = tier×25 gets as many 3-pixel black bars, 5 pixels apart from x 50, as
        // its tier number: one bar for I, two for II, three for III.
        using (var graphics = Graphics.FromImage(markerPage))
        {
            graphics.Clear(Sd.Color.White);
            for (var tier = 1; tier <= 3; tier++)
                for (var stroke = 0; stroke < tier; stroke++)
                    graphics.FillRectangle(Brushes.Black, 50 + stroke * 5, tier * 25, 3, 14);
        }
        // The OCR text "|", "Il" and "01" is unreliable on purpose; the expected I, II and III can
        // only come from counting the drawn bars.
        var markerLines = new[] { "|", "Il", "01" }.Select((marker, index) =>
            new EquipmentScreenshotScanner.OcrLine(marker + " Unit Capacity +300", new Rectangle(50, (index + 1) * 25, 250, 14)));
        Assert(EquipmentScreenshotScanner.ReadIconicMarkers(markerLines, markerPage, 50).ToList()
                .Select(line => line.Text.Split(' ')[0]).SequenceEqual(["I", "II", "III"]),
            "original marker strokes must distinguish I, II and III regardless of OCR text");
        MustReject(() => EquipmentScreenshotScanner.ParseIconicAttributes(
            [rows[0], rows[1], Line("II Unit Capacity +500", 25)], iconicPage, hasSpecialTalent: true),
            "a duplicate tier must never be promoted to the expected next tier");
    }

    /// <summary>
    /// The commander catalog checks live in CommanderCatalogSmokeChecks; this member only forwards
    /// to them.
    /// </summary>
    private static void TestCommanderCatalog() => CommanderCatalogSmokeChecks.TestCommanderCatalog();
}
