/*
 * Smoke checks that build accounts in memory, mutate them and assert on the results. They cover
 * shared per-troop base stats, march visibility after a schema migration, how automatic data hints
 * are grouped and placed next to personal tasks, and how expertise levels and skill upgrade
 * previews are read. Each check builds its own account or configuration, except that the
 * visibility check mutates the default configuration's first account in place. Hidden march state
 * is driven through a private migration method and a private click handler, both reached by
 * reflection.
 */
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.ViewModels;
using RokAccountNotes.Views;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    // Unusual values so update failure cannot pass with a default.
    private static void TestTroopBaseStats()
    {
        // The values are reused under shifted names when saving. The shared Archer stats become
        // Attack 220, Defense 216, Health 212 and MarchSpeed 70. Attack 999 is used only for the
        // march-level bases.
        const decimal attack = 999, defense = 220, health = 216, marchSpeed = 212, expected = 70;
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        account.Commanders.Openfield[0].PrimaryCommander = "First";
        account.Commanders.Openfield[0].BaseStats = new() { TroopType = "Archer", Attack = attack };
        // March 1 carries Archer bases with Attack 999, but the shared store still returns null,
        // so the two stores are separate.
        Assert(TroopBaseStatsService.Get(account, "Archer").Attack == null,
               "old march bases must not populate shared troop stats");
        var baseHints = AccountDataHints.Create(account)
            .Where(h => h.Text.Contains("base stats")).ToList();
        // The list pattern requires exactly four matching hints, one per troop type. All of them
        // must be in the General group with Section 2.
        Assert(baseHints is [_, _, _, _]
            && baseHints.All(h => h is { Group: "General", Section: 2 }),
               "base stat hints must occur once per troop type in general and target Troops");
        // All four fields are filled, because the next assertion expects a complete save to clear
        // the Archer hint.
        TroopBaseStatsService.Save(account, new()
        {
            TroopType = "Archer", Attack = defense, Defense = health,
            Health = marchSpeed, MarchSpeed = expected
        });
        Assert(!AccountDataHints.Create(account).Any(h => h.Text.Contains("Archer base stats")),
               "saving complete troop bases resolves its hint");
        Assert(TroopBaseStatsService.Get(account, "Cavalry").Attack == null,
               "troop types must have independent base values");
        Assert(TroopBaseStatsService.Get(AccountSettings.Create(2, RokInstanceType.Normal, null, "#FFFFFFFF"),
                   "Archer").Attack == null, "accounts must not share base values");
        // A JSON round trip stands in for saving and reloading; the shared stats have to survive
        // it, so they must be serializable.
        var restored = JsonSerializer.Deserialize<AccountSettings>(
            JsonSerializer.Serialize(account));
        Assert(TroopBaseStatsService.Get(restored!, "Archer").Defense == health,
               "shared base values must survive saving");
        // Constructing the dialog without user interaction must leave Result null and the stored
        // Attack at 220.
        var dialog = new TroopBaseStatsDialog(
            TroopBaseStatsService.Get(account, "Archer"), false);
        Assert(dialog.Result == null
            && TroopBaseStatsService.Get(account, "Archer").Attack == defense,
               "opening the popup must not modify saved values");
    }

    private static void TestMarchVisibility()
    {
        var config = AppConfiguration.CreateDefault();
        var account = config.Accounts[0];
        // The migration input is made to look like older data: one garrison, six open-field
        // marches, and no city or March 7 equipment sets.
        account.Commanders.Garrison = [.. account.Commanders.Garrison.Take(1)];
        account.Commanders.Openfield = [.. account.Commanders.Openfield.Take(6)];
        account.Equipment.Sets.RemoveAll(set =>
            set.Key is "rally-city" or "garrison-city" or "set7");
        account.Equipment.Sets.Single(set => set.Key == "rally").Entries[0].Name
            = "Preserved rally gear";
        account.Equipment.Sets.Single(set => set.Key == "garrison").Entries[0].Name
            = "Preserved garrison gear";
        // The schema version is set to 37 so that Normalize runs its upgrade steps. After it runs,
        // the version must read 41.
        config.SchemaVersion = 37;
        // Normalize is private static and is reached by reflection; if it is renamed, GetMethod
        // returns null and the null-forgiving Invoke throws.
        typeof(JsonSettingsService)
            .GetMethod("Normalize", System.Reflection.BindingFlags.NonPublic
                                    | System.Reflection.BindingFlags.Static)!
            .Invoke(null, [config]);
        Assert(config.SchemaVersion == 41
               && account.Commanders.Garrison.Count == 2
               && account.Commanders.Openfield.Count == 7,
               "migration must add Garrison City and March 7");
        Assert(account.Equipment.Sets.Single(set => set.Key == "rally").Entries[0].Name
               == "Preserved rally gear"
               && account.Equipment.Sets.Single(set => set.Key == "garrison")
               .Entries[0].Name == "Preserved garrison gear",
               "Structure migration must preserve old equipment");
        Assert(account.Equipment.Sets
            .Where(set => set.Key.EndsWith("-city"))
            .All(set => set.Entries.All(entry => entry.Name.Length == 0)),
               "new City sets must start empty");
        // Each pairing gets a primary commander equal to its label, so every march has data that
        // can produce hints. For example, Rally[1] becomes "Rally City", which the round-trip
        // check later relies on.
        foreach (var entry in MarchVisibilityService.Entries(account))
            entry.Pairing.PrimaryCommander = entry.Label;
        // Eleven distinct equipment keys are expected across all march choices, so no two marches
        // may share a set.
        Assert(MarchStatsCalculator.Choices(account)
               .Select(c => c.Equipment.Key).Distinct().Count() == 11,
               "all eleven marches need independent equipment");
        var cityRally = account.Commanders.Rally[1];
        cityRally.IsVisible = false;
        // Content is given to the hidden march's set so that any hint it produced would be visible
        // to the next assertion.
        account.Equipment.Sets.Single(set => set.Key == "rally-city")
            .Armaments.Slots[0].Name = "Hidden armament";
        Assert(!AccountDataHints.Create(account).Any(hint =>
                   hint.Group == "Rally City" || hint.EquipmentSetKey == "rally-city"),
               "hidden march and its equipment must not generate hints, including general hints");
        // With Rally[1] hidden, only one rally pairing row may remain, and the rally-city set must
        // report itself hidden too.
        var viewModel = new NoteViewModel(account, [], () => { });
        Assert(viewModel.RallyPairingRows.Count() == 1
               && !MarchVisibilityService.IsSetVisible(account, "rally-city"),
               "pairing and equipment visibility must agree");
        var restored = JsonSerializer.Deserialize<AccountSettings>(
            JsonSerializer.Serialize(account));
        Assert(!restored!.Commanders.Rally[1].IsVisible
               && restored.Commanders.Rally[1].PrimaryCommander == "Rally City",
               "visibility and hidden data must survive saving");
        cityRally.IsVisible = true;
        Assert(AccountDataHints.Create(account).Any(hint => hint.Group == "Rally City"),
               "showing a march must restore its hints");

        // Every callback is a no-op, so only the control's own visibility logic is exercised.
        var control = new AccountNotesControl(account, [], () => { }, _ => Task.CompletedTask,
            (_, _, _) => { }, (_, _) => { }, (_, _) => Task.CompletedTask, (_, _) => { },
            new FakeAuthentication(), null);
        // The private click handler is invoked directly; each call makes the control re-evaluate
        // which set tabs and equipment content to show.
        var handler = typeof(AccountNotesControl).GetMethod("MarchVisibility_Click",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // The selected set is hidden before the click so that the handler has to move the
        // selection to a visible set.
        account.Equipment.SelectedSetKey = "rally-city";
        cityRally.IsVisible = false;
        handler.Invoke(control, [control, new System.Windows.RoutedEventArgs()]);
        Assert(((System.Windows.Controls.Button)control.FindName("RallyCitySetButton")).Visibility
               == System.Windows.Visibility.Collapsed
               && account.Equipment.SelectedSetKey != "rally-city",
               "hiding the active tab must select a visible set");
        // Once every march is hidden, no set tab is valid, so the whole EquipmentContent grid must
        // collapse.
        foreach (var entry in MarchVisibilityService.Entries(account))
            entry.Pairing.IsVisible = false;
        handler.Invoke(control, [control, new System.Windows.RoutedEventArgs()]);
        Assert(((System.Windows.Controls.Grid)control.FindName("EquipmentContent")).Visibility
               == System.Windows.Visibility.Collapsed,
               "all-hidden equipment must not expose a hidden set");
        // Openfield[6] is March 7. Making it the only visible march must select set7 and show its
        // button.
        account.Commanders.Openfield[6].IsVisible = true;
        handler.Invoke(control, [control, new System.Windows.RoutedEventArgs()]);
        Assert(account.Equipment.SelectedSetKey == "set7"
               && ((System.Windows.Controls.Button)control.FindName("Set7Button")).Visibility
               == System.Windows.Visibility.Visible, "March 7 must restore its own equipment tab");
    }

    private static void TestFutureTodoGroups()
    {
        var account = AccountSettings.Create(1, RokInstanceType.Normal, null, "#FFFFFFFF");
        account.FutureTasks.Add(new NoteTask { Text = "Personal task" });
        var viewModel = new NoteViewModel(account, [], () => { });
        viewModel.RefreshDataHints();
        // While hints are open, automatic tasks sit in column 0 and personal tasks in column 2.
        Assert(viewModel.AutoTodosColumn == 0 && viewModel.PersonalTodosColumn == 2,
               "open automatic hints must be on the left");
        // Every known buff module, troop base, resource and speedup is filled with zero values
        // such as "+0%" and "0". Zero counts as entered data, so together these clear every hint.
        account.Buffs.Economic = [.. BuffScreenshotScanner.KnownModuleNames(BuffCategory.Economic)
            .Select(name => new BuffModule { Name = name, Total = "+0%" })];
        account.Buffs.Military = [.. BuffScreenshotScanner.KnownModuleNames(BuffCategory.Military)
            .Select(name => new BuffModule { Name = name, Total = "+0%" })];
        account.Troops.LastImportUtc = DateTimeOffset.UtcNow;
        foreach (var type in TroopBaseStatsService.Types)
        {
            TroopBaseStatsService.Save(account, new()
            {
                TroopType = type, Attack = 0, Defense = 0, Health = 0, MarchSpeed = 0
            });
        }
        var breakdown = account.Resources.Breakdown;
        foreach (var amount in new[] { breakdown.Food, breakdown.Wood, breakdown.Stone, breakdown.Gold })
        {
            amount.FromItems = "0";
            amount.Total = "0";
        }
        var speedups = account.Resources.Speedups;
        speedups.Building = speedups.Research = speedups.Training
            = speedups.Healing = speedups.Universal = "0";
        viewModel.RefreshDataHints();
        Assert(viewModel.DataHints.Count == 0
               && viewModel.PersonalTodosColumn == 0 && viewModel.AutoTodosColumn == 2,
               "resolving all hints must move personal tasks left");
        // A commander on March 1 creates new hints, which moves automatic tasks back into column
        // 0.
        account.Commanders.Openfield[0].PrimaryCommander = "Arthur";
        viewModel.RefreshDataHints();
        Assert(viewModel.AutoTodosColumn == 0 && viewModel.PersonalTodosColumn == 2,
               "new hints must restore automatic tasks on the left");
        // March 1's group must hold both commander hints (Section 3) and equipment hints (Section
        // 4). Their text drops the march and set labels that the group name already gives.
        var marchGroup = viewModel.DataHintGroups.Single(group => group.Name == "March 1");
        Assert(marchGroup.Hints.Any(hint => hint.Section == 3)
               && marchGroup.Hints.Any(hint => hint.Section == 4),
               "march group must include commander and equipment hints");
        Assert(marchGroup.Hints.All(hint => !hint.DisplayText.Contains(" — March 1")
                                            && !hint.DisplayText.Contains(" — Set 1")),
               "march rows must omit redundant march and equipment labels");
        // Summing the group sizes to the flat hint count shows that no hint is placed in two
        // groups.
        Assert(viewModel.DataHintGroups.Sum(group => group.Hints.Count) == viewModel.DataHints.Count,
               "group counts must sum to the total without duplication");
        // Expanding the group before the refresh tests that the expanded state carries over to the
        // rebuilt groups.
        marchGroup.IsExpanded = true;
        // An empty buff total and a named armament in set2 produce non-march hints after the march
        // hints already exist. They test that General still sorts first.
        account.Buffs.Economic[0].Total = "";
        account.Equipment.Sets.Single(set => set.Key == "set2")
            .Armaments.Slots[0].Name = "Unassigned armament";
        viewModel.RefreshDataHints();
        Assert(viewModel.DataHintGroups[0].Name == "General",
               "general hints must always be first even if discovered after march hints");
        var general = viewModel.DataHintGroups[0].Hints;
        Assert(general.Any(hint => hint.Section == 1)
               && general.Any(hint => hint.EquipmentSetKey == "set2"),
               "all non-march hints must share the general group");
        // General rows for set2 must keep "Set 2" in their text, because the General group name
        // does not identify the set.
        Assert(general.Where(hint => hint.EquipmentSetKey == "set2")
               .All(hint => hint.DisplayText.Contains("Set 2")),
               "unassigned equipment must retain identifying set labels");
        Assert(viewModel.DataHintGroups.Single(group => group.Name == "March 1").IsExpanded,
               "refresh must retain expanded groups");
        Assert(account.FutureTasks.Single().Text == "Personal task"
               && !account.FutureTasks[0].IsCompleted,
               "automatic grouping must not change personal tasks");
    }

    private static void TestPreviewLevels()
    {
        // Slot 5 is treated as expertise, which shows a status instead of a level and needs
        // SelectionConfirmed before it reports unlocked.
        var slot = new CommanderSkill { Slot = 5, Level = 1 };
        var row = new CommanderSkillSlotRow(new(), true, slot);
        Assert(row.LevelText == "",
               "an unconfirmed expertise level must not appear unlocked");
        slot.SelectionConfirmed = true;
        Assert(!row.HasLevel && row.LevelText == "Expertise unlocked",
               "expertise uses an unlocked status, not a level");
        // With the selection confirmed, level 0 changes the text to "Expertise not imported".
        slot.Level = 0;
        Assert(row.LevelText == "Expertise not imported", "expertise status zero means not imported");

        // Synthetic previews are drawn: two rows of five values separated by "/". The active value
        // is drawn in black and the others in dark gray.
        for (var position = 0; position <= 6; position++)
        {
            using var attempt = new System.Drawing.Bitmap(700, 220);
            using (var graphics = System.Drawing.Graphics.FromImage(attempt))
            using (var font = new System.Drawing.Font(
                       "Arial", 21.333334f, System.Drawing.FontStyle.Regular,
                       System.Drawing.GraphicsUnit.Pixel))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.DrawString("Upgrade Preview:", font,
                    System.Drawing.Brushes.Black, 15, 15);
                for (var column = 0; column < 2; column++)
                {
                    graphics.DrawString(column == 0 ? "Damage Bonus:" : "Defense Reduction:", font,
                        System.Drawing.Brushes.Black, 15, 65 + column * 45);
                    for (var item = 1; item <= 5; item++)
                    {
                        // Positions 1 to 5 highlight the same item in both rows. Position 0
                        // highlights nothing. Position 6 highlights item 1 in the first row and
                        // item 2 in the second; this disagreement must read as 0.
                        var active = position == 6
                            ? column + 1
                            : position;
                        // The first row reads 1% to 5%, the second 5% to 25%. For example, item 3
                        // gives "3%" and "15%".
                        var text = $"{item * (column == 0 ? 1 : 5)}%";
                        // Values are spaced 85 px apart starting at x=240, and each slash sits 60
                        // px after its value. For example, item 3 is at 410 and its slash at 470.
                        graphics.DrawString(text, font, item == active
                                ? System.Drawing.Brushes.Black : System.Drawing.Brushes.DarkGray,
                            240 + (item - 1) * 85, 65 + column * 45);
                        if (item < 5)
                        {
                            graphics.DrawString("/", font, System.Drawing.Brushes.DarkGray,
                                300 + (item - 1) * 85, 65 + column * 45);
                        }
                    }
                }
            }
            var detected = CommanderScreenshotScanner.ReadPreviewLevel(
                attempt, new System.Drawing.Rectangle(0, 0, attempt.Width, attempt.Height));
            Assert(detected == (position == 6 ? 0 : position),
                $"preview position {position} returned {detected}");
        }

        // An optional real screenshot path comes from the environment. When it is unset or blank,
        // this check is skipped; when set, the image must read level 5.
        var sample = Environment.GetEnvironmentVariable("ROK_NOTES_SKILL_PREVIEW_SAMPLE");
        if (!string.IsNullOrWhiteSpace(sample))
        {
            using var real = new System.Drawing.Bitmap(sample);
            Assert(CommanderScreenshotScanner.ReadPreviewLevel(
                real, new System.Drawing.Rectangle(0, 0, real.Width, real.Height)) == 5,
                "supplied Siege of Constantinople preview must read level 5");
        }
    }
}
