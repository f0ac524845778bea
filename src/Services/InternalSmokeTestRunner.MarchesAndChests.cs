/*
 * Smoke tests for march stat calculation, troop-type filtering, the golden chest countdown and
 * equipment transfers, plus two helpers that render preview output. Each test builds a fresh
 * account with AccountSettings.Create, edits one commander pairing and its equipment set, calls
 * the service under test, and checks the outcome with Assert and a message. The tests share no
 * state, so they can run in any order. RenderMarchPreview runs TestMarchStats before it renders
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    /// <summary>
    /// Each troop type gets a distinct value (Infantry 99, Cavalry 10, Archer 3, Siege 5, general
    /// Troop 2), so an attack sum shows exactly which types survived filtering.
    /// </summary>
    private static void TestMarchTroopSelection()
    {
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var pairing = account.Commanders.Openfield[0];
        pairing.PrimaryCommander = "Primary";
        var set = account.Equipment.Sets.Single(set => set.Key == "set1");
        set.FilterCavalry = true;
        pairing.BaseStats.TroopType = "Infantry";
        // Each troop's value is added through five percent sources (military buff, primary museum,
        // primary talent, equipment attribute, armament slot) and one flat iconic base attribute.
        foreach (var (troop, value) in new[]
        {
            ("Cavalry", 10m), ("Infantry", 99m), ("Archer", 3m), ("Siege", 5m), ("Troop", 2m)
        })
        {
            account.Buffs.Military.Add(new() { Name = $"{troop} Attack", Total = $"+{value}%" });
            pairing.PrimaryMuseum.Buffs.Add($"{troop} Attack +{value}%");
            pairing.PrimaryTalentOverview.Lines.Add($"{troop} Attack +{value}%");
            set.Entries[0].Attributes.Add(new() { Label = $"{troop} Attack", Value = value });
            set.Entries[0].IconicAttributes.Add(new() { Label = $"{troop} Base Attack", Value = value, Unit = "" });
            set.Armaments.Slots[0].Attributes.Add($"{troop} Attack +{value}%");
        }
        // With only FilterCavalry checked, the percent sum is 5 sources × (Cavalry 10 + Troop 2) =
        // 60, and the flat sum is 10 + 2 = 12. The pairing's own Infantry type (99) is ignored
        // because the equipment selection takes precedence.
        var result = MarchStatsCalculator.Calculate(account, new("March 1", pairing, set), false, true);
        Assert(result.Bonuses.Where(b => b.Stat == "Attack" && b.Percent).Sum(b => b.Value) == 60m,
            "equipment troop selection must filter every bonus source while retaining general troop bonuses");
        Assert(result.Bonuses.Where(b => b.Stat == "Attack" && !b.Percent).Sum(b => b.Value) == 12m,
            "iconic base bonuses must use the equipment troop selection too");

        // Saves shared Cavalry base stats. The pairing is still Infantry while its set allows only
        // Cavalry, so the next Synchronize must switch it and report a change.
        TroopBaseStatsService.Save(account, new MarchBaseStats { TroopType = "Cavalry", Attack = 220 });
        Assert(MarchTroopSelection.Synchronize(account) && pairing.BaseStats.TroopType == "Cavalry" &&
               TroopBaseStatsService.Get(account, pairing.BaseStats.TroopType).Attack == 220m,
            "existing equipment selection must select the matching shared base stats");
        // Synchronize's return value means something changed, so a second call with nothing new
        // must return false.
        Assert(!MarchTroopSelection.Synchronize(account), "unchanged selections must not trigger repeated saves");
        // The second Openfield pairing uses another set and must keep its own Infantry type after
        // Synchronize.
        Assert(account.Commanders.Openfield[1].BaseStats.TroopType == "Infantry", "other sets must remain independent");

        set.FilterArcher = true;
        // With Cavalry and Archer both checked, Resolve keeps the current Cavalry selection
        // because it is still among the options.
        var options = MarchTroopSelection.Options(set);
        Assert(options.SequenceEqual(new[] { "Cavalry", "Archer" }) && MarchTroopSelection.Resolve(pairing, set) == "Cavalry",
            "multiple checks retain a matching base selection");
        // Unchecking Cavalry leaves Archer as the only option, so Synchronize moves the pairing to
        // Archer.
        set.FilterCavalry = false;
        MarchTroopSelection.Synchronize(account);
        Assert(pairing.BaseStats.TroopType == "Archer",
            "removing the selected type must select the remaining checked type");
        set.FilterArcher = false;
        // With no filter checked, Options lists all four types and Resolve keeps the manually set
        // Archer.
        Assert(MarchTroopSelection.Options(set).Length == 4 && MarchTroopSelection.Resolve(pairing, set) == "Archer",
            "no check preserves manual base selection and all available types");

        // This confirmed catalog skill is the one TestMarchStats expects to give Health 30 to
        // archers. Here it should count only in combinations where Archer is checked.
        pairing.SecondarySkillDetails.Add(new()
        {
            CatalogCommanderId = 179, Slot = 2, Level = 5, SelectionConfirmed = true
        });
        pairing.SecondaryCommander = "Secondary";
        // Bits 0 to 3 of combination map to Infantry, Cavalry, Archer and Siege. Combination 0 is
        // skipped because no checked filter means no filtering.
        for (var combination = 1; combination < 16; combination++)
        {
            set.FilterInfantry = (combination & 1) != 0;
            set.FilterCavalry = (combination & 2) != 0;
            set.FilterArcher = (combination & 4) != 0;
            set.FilterSiege = (combination & 8) != 0;
            // typeCount is the sum of the checked types' values plus the general Troop 2, counted
            // once. For combination 5 (Infantry and Archer), 2 + 99 + 3 = 104, so the percent sum
            // is 520 and the flat sum is 104.
            var typeCount = 2m +
                (set.FilterInfantry ? 99m : 0) + (set.FilterCavalry ? 10m : 0) +
                (set.FilterArcher ? 3m : 0) + (set.FilterSiege ? 5m : 0);
            result = MarchStatsCalculator.Calculate(account, new("March 1", pairing, set), false, true);
            Assert(result.Bonuses.Where(b => b.Stat == "Attack" && b.Percent).Sum(b => b.Value) == 5m * typeCount
                   && result.Bonuses.Where(b => b.Stat == "Attack" && !b.Percent).Sum(b => b.Value) == typeCount,
                $"combination {combination} must include all checked types across sources, with general bonuses counted once");
            Assert(result.Bonuses.Where(b => b.Stat == "Health").Sum(b => b.Value) == (set.FilterArcher ? 30m : 0),
                $"combination {combination} must also filter passive skill gain sentences");
            // The switch's default branch covers Siege, whose value is 5.
            var selected = MarchTroopSelection.Resolve(pairing, set);
            var selectedValue = selected switch
            {
                "Infantry" => 99m,
                "Cavalry" => 10m,
                "Archer" => 3m,
                _ => 5m
            };
            // Passing true as the third argument gives the overview calculation. It must count
            // only the resolved type plus general bonuses. For example, when Resolve gives Archer
            // the expected sum is 5 × (3 + 2) = 25.
            var overview = MarchStatsCalculator.Calculate(account, new("March 1", pairing, set), true, true);
            Assert(overview.Bonuses.Where(b => b.Stat == "Attack" && b.Percent).Sum(b => b.Value) == 5m * (selectedValue + 2m),
                "overview must not apply one troop type's bonuses to another troop type's base stats");
        }
    }

    private static void TestMarchStats()
    {
        const int defense = 216;
        // Each expected value equals (base + flat) × (1 + percent / 100) − base: (216 + 3) × 2 −
        // 216 = 222, and (216 + 3) × 1 − 216 = 3.
        Assert(MarchStatsCalculator.GreenBonus(216m, 3m, 100m) == 222m, "flat base defense must be applied before percentages");
        Assert(MarchStatsCalculator.GreenBonus(216m, 0m, 0m) == 0m, "no bonuses must yield zero green bonus");
        Assert(MarchStatsCalculator.GreenBonus(216m, 3m, 0m) == 3m, "flat base bonuses must be included in the green value");
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var pairing = account.Commanders.Openfield[0];
        pairing.PrimaryCommander = "Primary";
        pairing.SecondaryCommander = "Secondary";
        pairing.BaseStats = new() { TroopType = "Archer", Defense = defense };
        var museum = pairing.PrimaryMuseum;
        // The Infantry museum buff must be ignored because the pairing's troop type is Archer.
        museum.Buffs = ["Archer Defense +20%", "Infantry Defense +99%"];
        var secondaryMuseum = pairing.SecondaryMuseum;
        secondaryMuseum.Buffs = ["Archer Defense +10%"];
        var talents = pairing.PrimaryTalentOverview;
        // The talent line uses a colon after the stat name, and it still has to parse as Archer
        // Defense +10%.
        talents.Lines = ["Archer Defense: +10%"];
        var secondaryTalents = pairing.SecondaryTalentOverview;
        // Secondary talents are expected to contribute nothing, so this 900% must not show up in
        // the sum.
        secondaryTalents.Lines = ["Archer Defense +900%"];
        // Skill details without a catalog id are treated as obsolete imported text. The assertions
        // expect neither this passive nor the secondary's shield clause to contribute.
        pairing.PrimarySkillDetails[0] = new()
        {
            Type = "Passive Skill",
            Description = "Increases defense of archer units by 10%."
        };
        pairing.SecondarySkillDetails[0] = new()
        {
            Type = "Passive Skill",
            Description = "When shielded, Archer Defense +800%"
        };
        var set = account.Equipment.Sets.Single(s => s.Key == "set1");
        // The general "Troop" label applies to the Archer pairing, so this gives the flat 3.
        set.Entries[0].IconicAttributes.Add(new()
        {
            Label = "Troop Base Defense", Value = 3m, Unit = ""
        });
        set.Entries[0].Attributes.Add(new() { Label = "Archer Defense", Value = 50m });
        set.Armaments.Formation = "Testudo";
        // Single needs exactly one march choice here. In this account, only the first pairing has
        // commanders assigned.
        var march = MarchStatsCalculator.Choices(account).Single();
        Assert(march.Equipment == set, "march must map to its matching set");
        var result = MarchStatsCalculator.Calculate(account, march, false, true);
        // 90 = equipment 50 + primary museum 20 + secondary museum 10 + primary talent 10.
        Assert(result.Bonuses.Where(b => b.Stat == "Defense" && b.Percent).Sum(b => b.Value) == 90m,
            "equipment, applicable museums and primary talents must contribute; obsolete imported skills must not");
        Assert(result.Bonuses.Where(b => b.Stat == "Defense" && !b.Percent).Sum(b => b.Value) == 3m,
            "iconic base values must remain separate");
        // Testudo contributes healing received 2.5 but not its shielded damage reduction, since
        // that part is conditional.
        Assert(result.Bonuses.Any(b => b.Stat == "Healing Received" && b.Value == 2.5m) &&
               result.Bonuses.All(b => b.Stat != "Damage Taken"),
            "Testudo healing must count but shield-only damage reduction must not");
        Assert(!result.Bonuses.Any(b => b.Source.StartsWith("Skill ·")),
            "unassigned imported skill text must not contribute");

        // A JSON round trip checks that the base stats and troop type are serialized.
        var loaded = JsonSerializer.Deserialize<CommanderPairing>(
            JsonSerializer.Serialize(pairing))!;
        Assert(loaded.BaseStats.Defense == defense &&
               loaded.BaseStats.TroopType == "Archer",
            "base values and troop type must persist");
        // Replaces the free-text skill with a confirmed catalog skill and clears the secondary
        // skills, so exactly one Skill source is expected.
        pairing.PrimarySkillDetails[0] = new()
        {
            CatalogCommanderId = 179, Slot = 2,
            Level = 5, SelectionConfirmed = true
        };
        pairing.SecondarySkillDetails.Clear();
        result = MarchStatsCalculator.Calculate(account, march, false, true);
        var skills = result.Bonuses.Where(b => b.Source.StartsWith("Skill ·")).ToList();
        Assert(skills.Count == 1 && skills[0].Stat == "Health" && skills[0].Value == 30m,
            "confirmed game skill must contribute its permanent troop-specific bonus exactly once");
        // The conditional and damage parts of the skill must appear in Excluded instead of being
        // dropped.
        Assert(result.Excluded.Any(e => e.Contains("50% chance")) &&
               result.Excluded.Any(e => e.Contains("Archer Damage +5%")),
            "conditional procs and unsupported damage must remain excluded and reviewable");
        // Switching the base troop type to Cavalry must remove the archer-only skill bonus.
        pairing.BaseStats.TroopType = "Cavalry";
        Assert(!MarchStatsCalculator.Calculate(account, march, false, true).Bonuses
            .Any(b => b.Source.StartsWith("Skill ·")),
            "archer skill bonuses must not apply to cavalry");
    }

    /// <summary>
    /// The first parameter is not read. The output path is passed on to RenderAccountPreview.
    /// </summary>
    public static void RenderMarchPreview(string unused, string output)
    {
        const int attack = 220, defense = 216, health = 212, speed = 70;
        // Runs the march stat assertions before any preview is built from similar data.
        TestMarchStats();
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var pairing = account.Commanders.Openfield[0];
        // Only marches whose set key starts with "set" (ordinal comparison) are shown in the
        // overview.
        foreach (var entry in MarchVisibilityService.Entries(account))
        {
            entry.Pairing.ShowInOverview = entry.SetKey.StartsWith("set", System.StringComparison.Ordinal);
        }
        // Fills pairings 1 to 6 as Archer marches named "Commander 2" through "Commander 7", so
        // the preview has several rows.
        for (var index = 1; index < 7; index++)
        {
            account.Commanders.Openfield[index].PrimaryCommander = $"Commander {index + 1}";
            account.Commanders.Openfield[index].SecondaryCommander = "Secondary";
            account.Commanders.Openfield[index].BaseStats.TroopType = "Archer";
        }
        pairing.PrimaryCommander = "Yi Seong-Gye";
        pairing.SecondaryCommander = "Secondary";
        // The same numbers go on the pairing and into the shared Archer base stats, so both
        // sources agree in the preview.
        pairing.BaseStats = new()
        {
            TroopType = "Archer", Attack = attack, Defense = defense,
            Health = health, MarchSpeed = speed
        };
        TroopBaseStatsService.Save(account, new()
        {
            TroopType = "Archer", Attack = attack, Defense = defense,
            Health = health, MarchSpeed = speed
        });
        var museum = pairing.PrimaryMuseum;
        museum.Buffs = ["Archer Defense +20%", "Skill Damage +12%"];
        var set = account.Equipment.Sets.Single(s => s.Key == "set1");
        set.Armaments.Formation = "Wedge";
        set.Entries[0].Attributes.Add(new() { Label = "Archer Defense", Value = 80m });
        set.Entries[0].IconicAttributes.Add(new()
        {
            Label = "Archer Base Defense", Value = 3m, Unit = ""
        });
        // Passes -1 as the last argument, while RenderTroopPreview passes 1.
        RenderAccountPreview(account, output, -1);
    }

    private static void TestChestAvailability()
    {
        // A fixed clock keeps every deadline below exact: offsets are in whole hours or seconds
        // from this instant.
        var now = new DateTimeOffset(2026, 9, 8, 12, 0, 0, TimeSpan.Zero);
        var state = new RecurringChecklistState();
        var chest = new WebsiteFarmChecklistItem { Text = "Get the Golden and Equipment Chest" };
        var farm = new WebsiteFarm { Checklist = [chest] };
        // A leftover completion key simulates an earlier collection. The click below must still
        // start a new countdown.
        state.CompletedCustomKeys.Add("golden-equipment-chest");
        RecurringChecklistService.SetFarmCompletion(state, chest, true, now);
        Assert(state.GoldenChestTimerStarted && state.GoldenChestNextDueUtc == now.AddHours(48),
            "a farm chest click without a website recurrence key must start the countdown even after a previous completion");
        // One second after collection the 48-hour timer reads 47:59:59, so hours are not wrapped
        // at 24.
        Assert(RecurringChecklistService.FormatGoldenChestTimer(state, now.AddSeconds(1)) == "47:59:59",
            "farm countdown must decrease after collection");
        var export = new System.Collections.Generic.Dictionary<string, string>();
        RecurringChecklistService.ExportFarmState(export, state);
        Assert(export["_chest_timer_started"] == "True" &&
               DateTimeOffset.Parse(export["_chest_next_due_utc"]) == now.AddHours(48),
            "farm drafts must export the countdown deadline");
        // A refresh one hour later must leave the deadline at +48 hours.
        RecurringChecklistService.EnsureFarmTasks(farm, state, now.AddHours(1));
        Assert(state.GoldenChestNextDueUtc == now.AddHours(48),
            "refresh must not restart the countdown");
        // At exactly +48 hours the countdown has expired, and both the checkbox and the completion
        // key are cleared.
        RecurringChecklistService.EnsureFarmTasks(farm, state, now.AddHours(48));
        Assert(!chest.IsCompleted && !state.CompletedCustomKeys.Contains("golden-equipment-chest"),
            "expiry must clear both the checkbox and the chest completion marker");
        // Collecting again at +49 hours sets a new deadline at 49 + 48 = +97 hours.
        chest.RecurrenceKey = "";
        chest.IsCompleted = true;
        RecurringChecklistService.EnsureFarmTasks(farm, state, now.AddHours(49));
        Assert(state.GoldenChestNextDueUtc == now.AddHours(97),
            "the next collection must start another full countdown");
        // Clearing the timer fields imitates a completed chest saved without a deadline.
        // EnsureFarmTasks must uncheck it but must not start a timer.
        state.GoldenChestTimerStarted = false;
        state.GoldenChestNextDueUtc = null;
        RecurringChecklistService.EnsureFarmTasks(farm, state, now.AddHours(50));
        Assert(!chest.IsCompleted && !state.GoldenChestTimerStarted, "legacy completed chest without a deadline must become visible without inventing its collection time");

        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        var ownerState = account.RecurringChecklist;
        ownerState.GoldenChestTimerStarted = true;
        ownerState.GoldenChestNextDueUtc = now.AddSeconds(1);
        // Ready is inclusive: one second before the deadline is not ready, and the deadline
        // instant itself is.
        Assert(!RecurringChecklistService.IsGoldenChestReady(ownerState, now),
            "running chest timer must not highlight");
        Assert(RecurringChecklistService.IsGoldenChestReady(ownerState, now.AddSeconds(1)),
            "chest must highlight at expiry");
        RecurringChecklistService.EnsureTasks(account, now.AddSeconds(2), null);
        Assert(RecurringChecklistService.IsGoldenChestReady(ownerState, now.AddSeconds(2)),
            "highlight must survive timer normalization");
        // A new deadline 48 hours out means the chest was collected again, so it is no longer
        // ready.
        ownerState.GoldenChestTimerStarted = true;
        ownerState.GoldenChestNextDueUtc = now.AddHours(48);
        Assert(!RecurringChecklistService.IsGoldenChestReady(ownerState, now),
            "collecting must remove highlight");
        // With the timer stopped the chest would count as ready, but the hidden task key
        // suppresses it.
        ownerState.GoldenChestTimerStarted = false;
        ownerState.HiddenRecurringTaskKeys.Add("golden-equipment-chest");
        Assert(!RecurringChecklistService.IsGoldenChestReady(ownerState, now),
            "hidden chest task must not highlight");
        // Four assignments but only two real value changes, so exactly two PropertyChanged
        // notifications are expected.
        var status = new WebsiteFarm();
        int notifications = 0;
        status.PropertyChanged += (_, _) => notifications++;
        status.AlarmCount = 1;
        status.AlarmCount = 1;
        status.ChestReady = true;
        status.ChestReady = true;
        Assert(notifications == 2, "unchanged farm badges must not refresh UI");
        // ChestReady and AlarmCount are UI state and must not appear in the serialized farm.
        var serialized = JsonSerializer.Serialize(status);
        Assert(!serialized.Contains("ChestReady") && !serialized.Contains("AlarmCount"),
            "UI markers must not be synchronized as farm data");
    }

    private static void TestEquipmentTransfers()
    {
        Assert(FormationCatalog.Descriptions.Count == 15, "all 15 formations must be present");
        // Lookup must ignore surrounding spaces, letter case and a trailing "Formation".
        Assert(FormationCatalog.Describe(" wedge Formation ") == "Skill damage +12%.", "formation lookup must tolerate case and suffix");
        Assert(FormationCatalog.Describe("Testudo").Contains("while shielded"), "conditional buffs must retain their condition");

        // Every transfer kind is tested on freshly created sets, so one kind's changes cannot
        // affect the next.
        foreach (var kind in Enum.GetValues<EquipmentTransferKind>())
        {
            var source = EquipmentSetup.CreateSet("set1", "Set 1");
            var destination = EquipmentSetup.CreateSet("set2", "Set 2");
            source.Entries[0].Name = "Helmet A";
            source.Entries[0].Attributes.Add(new() { Label = "Attack", Value = 10m });
            destination.Entries[0].Name = "Helmet B";
            source.Armaments.Formation = "Wedge";
            destination.Armaments.Formation = "Arch";
            source.Armaments.Slots[0].Name = "Scroll A";
            source.Armaments.Slots[0].Inscriptions.Add(new() { Name = "Hunter", ImagePngBase64 = "image" });
            destination.Armaments.Slots[0].Name = "Scroll B";
            // Piece and armament transfers name one entry ("helmet" or "scroll"). Other kinds pass
            // null.
            var entry = kind == EquipmentTransferKind.EquipmentPiece ? "helmet" :
                        kind == EquipmentTransferKind.Armament ? "scroll" : null;
            var original = JsonSerializer.Serialize(new[] { source, destination });
            // true means swap: two swaps must restore the serialized pair exactly.
            EquipmentTransferService.Transfer(source, destination, kind, true, entry);
            EquipmentTransferService.Transfer(source, destination, kind, true, entry);
            Assert(original == JsonSerializer.Serialize(new[] { source, destination }), "swapping twice must restore complete set data");

            var sourceJson = JsonSerializer.Serialize(source);
            // false means copy: the source must not change, and the destination keeps its own key
            // and label.
            EquipmentTransferService.Transfer(source, destination, kind, false, entry);
            Assert(sourceJson == JsonSerializer.Serialize(source), "copy must preserve source");
            Assert(destination.Key == "set2" && destination.Label == "Set 2", "destination identity must remain unchanged");
            // Clearing the destination's nested lists must leave the source's lists intact, which
            // shows the copy is deep.
            destination.Entries[0].Attributes.Clear();
            destination.Armaments.Slots[0].Inscriptions.Clear();
            Assert(source.Entries[0].Attributes.Count == 1 && source.Armaments.Slots[0].Inscriptions.Count == 1,
                "copies must not share nested data");
        }
    }

    public static void RenderTroopPreview(string input, string output)
    {
        // Scans the screenshot at the input path, which must yield four non-blank highest-tier
        // portraits.
        var scan = TroopScreenshotScanner.Scan(input);
        Assert(scan.HighestTierImages.Length == 4 && scan.HighestTierImages.All(image => !string.IsNullOrWhiteSpace(image)),
            "troop scan must provide all four portraits");
        // A JSON round trip of a TroopRoster built from the scan checks that the portraits persist
        // before rendering.
        var roster = JsonSerializer.Deserialize<TroopRoster>(JsonSerializer.Serialize(new TroopRoster
        {
            TotalUnits = scan.TotalUnits,
            TroopPower = scan.TroopPower,
            Units = scan.Units,
            HighestTierImages = scan.HighestTierImages
        }))!;
        Assert(roster.HighestTierImages.SequenceEqual(scan.HighestTierImages), "troop portraits must survive saving");
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        account.Troops = roster;
        RenderAccountPreview(account, output, 1);
    }
}
