/*
 * Presents one account's stored settings to a WPF UI as bindable properties, and writes the user's
 * edits back into that account. Most getters build their text or rows from Account on each read,
 * so after any mutation the matching property names must be raised. Refresh raises the broad set,
 * and narrower methods raise subsets. Mutating paths end by calling the changed callback given at
 * construction. Reward balances (chests, resource counters, speedups, material stock) are
 * recomputed in RefreshRewardBalances from the configuration and report lists cached by
 * UpdateRewardBalances; before that call, a configuration holding only this account is used.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using System.Windows.Data;

namespace RokAccountNotes.ViewModels;

public sealed partial class NoteViewModel : ObservableObject
{
    /// <summary>
    /// Header data for one troop type. Icon and SpecialIcon are image paths from
    /// CivilizationCatalog, or null when no unit is known. UseSpecial follows the account toggle
    /// only when a special unit exists.
    /// </summary>
    public sealed record TroopHeader(string? Icon, string Label, string? SpecialIcon, bool HasSpecial, bool UseSpecial, string SpecialTooltip);

    /// <summary>
    /// Shared definitions list. AddTask appends to it when global is true, and it is passed to
    /// RecurringChecklistService, so its definitions reach beyond this account.
    /// </summary>
    List<DailyTaskDefinition> globalDailyTasks;
    /// <summary>
    /// Invoked after each mutation so the owner learns the account changed. Refresh itself never
    /// calls it.
    /// </summary>
    Action changed;
    /// <summary>
    /// Flattened material counts from the last RefreshMaterialStock: 30 values made of 4 materials
    /// × 5 qualities, then 5 random-chest and 5 choice-chest counts. An unchanged snapshot skips
    /// rebuilding the rows. It starts empty, so the first comparison always differs.
    /// </summary>
    long[]? _materialStockSnapshot;
    /// <summary>
    /// Gathering bonuses and fort reports from the last UpdateRewardBalances call. They stay empty
    /// until that call is made.
    /// </summary>
    IReadOnlyList<GatheringBonusEntry> _chestBonuses = [];
    IReadOnlyList<FortReport> _chestForts = [];
    /// <summary>
    /// One SaveCount delegate per chest key, so repeated refreshes hand out the same instance for a
    /// key. The cached closure keeps the configuration from its first creation, but prefers
    /// _rewardConfiguration when it runs.
    /// </summary>
    readonly Dictionary<int, Action<long>> _chestEditors = [];
    /// <summary>
    /// GoldHeads value last announced to the UI. RefreshRewardBalances raises GoldHeads only when
    /// the stored value has moved away from this one, for example after an import changed it
    /// underneath.
    /// </summary>
    int? _displayedGoldHeads;
    /// <summary>
    /// Tasks and FutureTasks start as copies of the stored lists. Later, SynchronizeTasks edits
    /// them in place instead of replacing them, so existing bindings keep working. Reward lists
    /// start empty and the speedup texts start as "—" until RefreshRewardBalances runs.
    /// StockCatalog keeps only armament items with a positive quantity, captured once here.
    /// </summary>
    public NoteViewModel(AccountSettings account, List<DailyTaskDefinition> globalDailyTasks, Action changed)
    {
        this.globalDailyTasks = globalDailyTasks; this.changed = changed;
        Account = account;
        Tasks = new(account.Tasks);
        FutureTasks = new(account.FutureTasks);
        DataHints = [];
        DataHintGroups = [];
        MaterialStock = [];
        _materialStockSnapshot = [];
        ResourceChests = [];
        _resourceGathering = [];
        _resourceBattles = [];
        _resourceReports = [];
        _resourceTrades = [];
        ResourceCounters = [];
        StockCatalog = account.ArmamentInventory.Where(item => item.Quantity > 0).ToList();
        CurrentBuildingSpeedups = "—";
        CurrentResearchSpeedups = "—";
        CurrentTrainingSpeedups = "—";
        CurrentHealingSpeedups = "—";
        CurrentUniversalSpeedups = "—";
    }

    public AccountSettings Account { get; }
    public ObservableCollection<NoteTask> Tasks { get; }
    /// <summary>
    /// Created lazily on first read, so CreateTaskView installs its sort and filter exactly once.
    /// </summary>
    private ICollectionView? _visibleTasks;
    public ICollectionView VisibleTasks => _visibleTasks ??= CreateTaskView();
    public ObservableCollection<NoteTask> FutureTasks { get; }
    public IReadOnlyList<AccountDataHint> DataHints { get; private set; }
    public bool HasDataHints => DataHints.Count > 0;
    /// <summary>
    /// When automatic to-dos exist they take column 0 and the personal list moves to column 2. With
    /// no hints, the personal list stays on the left.
    /// </summary>
    public int AutoTodosColumn => HasDataHints ? 0 : 2;
    public int PersonalTodosColumn => HasDataHints ? 2 : 0;
    public string AutoTodosTitle => $"Automatic To-dos ({DataHints.Count} open)";
    public IReadOnlyList<DataHintGroup> DataHintGroups { get; private set; }

    /// <summary>
    /// Returns early when the freshly built hints equal the current ones element by element, so the
    /// groups and their expansion state are not rebuilt for nothing. Groups are ordered with
    /// "General" first; OrderBy is stable, so the other groups keep their first-appearance order.
    /// Each group reuses its earlier IsExpanded by name, and a new group starts collapsed because
    /// GetValueOrDefault yields false.
    /// </summary>
    public void RefreshDataHints()
    {
        var current = AccountDataHints.Create(Account);
        if (DataHints.SequenceEqual(current)) return;
        DataHints = current;
        // The old group names came from GroupBy, so they are unique and ToDictionary cannot meet a
        // duplicate key.
        var expanded = DataHintGroups.ToDictionary(group => group.Name, group => group.IsExpanded);
        DataHintGroups = current.GroupBy(hint => hint.Group)
            .OrderBy(group => group.Key == "General" ? 0 : 1)
            .Select(group => new DataHintGroup(group.Key, [.. group])
            {
                IsExpanded = expanded.GetValueOrDefault(group.Key)
            })
            .ToList();
        Raise(nameof(DataHints));
        Raise(nameof(HasDataHints));
        Raise(nameof(DataHintGroups));
        Raise(nameof(AutoTodosTitle));
        Raise(nameof(AutoTodosColumn));
        Raise(nameof(PersonalTodosColumn));
    }

    /// <summary>
    /// The flag lives on the account's checklist. The view's filter reads it directly, so the
    /// setter must refresh the view for the filter to run again.
    /// </summary>
    public bool ShowCompletedTasks
    {
        get => Account.RecurringChecklist.ShowCompletedTasks;
        set
        {
            if (Account.RecurringChecklist.ShowCompletedTasks == value) return;
            Account.RecurringChecklist.ShowCompletedTasks = value;
            VisibleTasks.Refresh();
            Raise();
            changed();
        }
    }
    /// <summary>
    /// Adds the id only when it is not blank, giving "Name · id"; otherwise the text is just the
    /// account name.
    /// </summary>
    public string HeaderText => string.IsNullOrWhiteSpace(Account.RokId) ? Account.AccountName : $"{Account.AccountName} · {Account.RokId}";
    /// <summary>
    /// Falls back to the first set when the selected key matches none. First throws on an empty
    /// Sets list, so at least one set must exist.
    /// </summary>
    public EquipmentSet ActiveEquipmentSet =>
        Account.Equipment.Sets.FirstOrDefault(x => x.Key == Account.Equipment.SelectedSetKey) ?? Account.Equipment.Sets.First();

    /// <summary>
    /// Supplies the reference troops, armaments and formation usage. While it is unset, comparisons
    /// run without a reference and formation usage shows "—".
    /// </summary>
    public Func<(string Troops, List<BattleArmament> Armaments, BattleFormationUsage FormationUsage)>? ArmamentReferenceProvider { get; set; }

    /// <summary>
    /// Collapses runs of whitespace and removes " Formation" case-insensitively, so "Arrow
    /// Formation" becomes "Arrow". Both the selected name and the usage labels pass through it
    /// before they are compared.
    /// </summary>
    static string FormationName(string value) => Regex.Replace(value, @"\s+", " ").Replace(" Formation", "", StringComparison.OrdinalIgnoreCase).Trim();
    (string Selected, string Most, bool ShowMost) FormationUsageDisplay
    {
        // Calls the provider on every read, and each of the three public properties below reads
        // this getter separately. Example: selected Wedge at 12.5 and most-used Arrow at 40 give
        // ("12.50 %", "(Arrow 40.00 %)", true). Percentages use the current culture, so the
        // decimal mark follows the user's locale.
        get
        {
            var usage = ArmamentReferenceProvider?.Invoke().FormationUsage;
            // A missing provider or a Periods value of zero or less means there is nothing to
            // report.
            if (usage is null || usage.Periods <= 0) return ("—", "", false);
            var selectedName = FormationName(ActiveEquipmentSet.Armaments.Formation);
            var selected = usage.Formations.FirstOrDefault(f => FormationName(f.Label).Equals(selectedName, StringComparison.OrdinalIgnoreCase));
            // When the active formation has no usage row but FormationCatalog knows its name, it
            // shows 0.00 % instead of "—".
            var selectedValue = selected?.Percent ?? (FormationCatalog.Descriptions.ContainsKey(selectedName) ? 0 : null);
            static string Percent(double value) => value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " %";
            // Highest percentage wins, with ties broken by ordinal label. Formations at zero
            // percent are never picked, so all-zero usage leaves most null and the hint text
            // empty.
            var most = usage.Formations.OrderByDescending(f => f.Percent).ThenBy(f => f.Label, StringComparer.Ordinal).FirstOrDefault(f => f.Percent > 0);
            // The hint is shown when the selected formation has no row or trails the leader. A
            // selected formation that is itself the leader hides it.
            var above = most is not null && (selected is null || selected.Percent < most.Percent);
            return (selectedValue is null ? "—" : Percent(selectedValue.Value), most is null ? "" : $"({FormationName(most.Label)} {Percent(most.Percent)})", above);
        }
    }
    public string SelectedFormationUsageText => FormationUsageDisplay.Selected;
    public string MostUsedFormationText => FormationUsageDisplay.Most;
    public bool ShowMostUsedFormation => FormationUsageDisplay.ShowMost;
    void RaiseFormationUsage()
    { Raise(nameof(SelectedFormationUsageText)); Raise(nameof(MostUsedFormationText)); Raise(nameof(ShowMostUsedFormation)); }
    public IEnumerable<ArmamentSlotRow> ActiveArmamentSlots
    {
        get
        {
            var reference = ArmamentReferenceProvider?.Invoke();
            // Scroll, instrument and flag come first, in that order. Every other key gets 3, and
            // the stable OrderBy keeps their stored order. Troops and armaments are null when no
            // provider is set.
            return ActiveEquipmentSet.Armaments.Slots.OrderBy(slot => slot.Key switch 
            { 
                "scroll" => 0, 
                "instrument" => 1, 
                "flag" => 2, 
                _ => 3 
            }).Select(slot => 
                new ArmamentSlotRow(slot, reference?.Troops, reference?.Armaments));
        }
    }

    public IEnumerable<ArmamentComparisonRow> ArmamentComparisonSummary
    {
        get
        {
            var reference = ArmamentReferenceProvider?.Invoke();
            // Only imported slot attributes are compared, without manual inscriptions, against the
            // reference. A missing provider compares against an empty troop string.
            return ImportedArmamentBonusSummary.Select(row => ArmamentComparison.Compare(row.Text, reference?.Troops ?? "", reference?.Armaments));
        }
    }

    /// <summary>
    /// Call this after the provider's data changes; it raises each property that reads the
    /// provider.
    /// </summary>
    public void RefreshArmamentComparisons()
    {
        Raise(nameof(ActiveArmamentSlots));
        Raise(nameof(ArmamentComparisonSummary));
        RaiseFormationUsage();
    }

    /// <summary>
    /// Rows are ordered by Y, then by X.
    /// </summary>
    public IEnumerable<EquipmentSlotRow> ActiveEquipmentSlots =>
        ActiveEquipmentSet.Entries.Select(entry => new EquipmentSlotRow(entry)).OrderBy(row => row.Y).ThenBy(row => row.X);
    /// <summary>
    /// Attributes are summed per label and unit with talent values folded in, then filtered by the
    /// troop-type toggles. The iconic summary differs only in sort order, which comes from
    /// IconicBonusCategory.
    /// </summary>
    public IEnumerable<EquipmentBonusRow> EquipmentAttributeSummary => BuildBonusSummary(
            ActiveEquipmentSet.Entries.SelectMany(entry => entry.Attributes), combineTalent: true).Where(ShouldDisplayEquipmentBonus);
    public IEnumerable<EquipmentBonusRow> IconicAttributeSummary => BuildBonusSummary(
            ActiveEquipmentSet.Entries.SelectMany(entry => entry.IconicAttributes), combineTalent: true, iconicOrder: true).Where(ShouldDisplayEquipmentBonus);
    public IEnumerable<EquipmentBonusRow> ActiveSetBonusSummary => BuildActiveSetBonusSummary(ActiveEquipmentSet.Entries)
        .Where(ShouldDisplayEquipmentBonus);
    /// <summary>
    /// Each setter hands SetEquipmentFilter a reader and a writer for one flag on the active set.
    /// </summary>
    public bool EquipmentFilterCavalry { get => ActiveEquipmentSet.FilterCavalry; set => SetEquipmentFilter(nameof(EquipmentFilterCavalry), value, set => set.FilterCavalry, (set, v) => set.FilterCavalry = v); }
    public bool EquipmentFilterInfantry { get => ActiveEquipmentSet.FilterInfantry; set => SetEquipmentFilter(nameof(EquipmentFilterInfantry), value, set => set.FilterInfantry, (set, v) => set.FilterInfantry = v); }
    public bool EquipmentFilterArcher { get => ActiveEquipmentSet.FilterArcher; set => SetEquipmentFilter(nameof(EquipmentFilterArcher), value, set => set.FilterArcher, (set, v) => set.FilterArcher = v); }
    public bool EquipmentFilterSiege { get => ActiveEquipmentSet.FilterSiege; set => SetEquipmentFilter(nameof(EquipmentFilterSiege), value, set => set.FilterSiege, (set, v) => set.FilterSiege = v); }
    public string EquipmentLastImportText => ActiveEquipmentSet.LastEquipmentImportUtc is null ? "Equipment last read: never" : $"Equipment last read: {ActiveEquipmentSet.LastEquipmentImportUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}";
    public IEnumerable<ArmamentBonusRow> ArmamentBonusSummary => BuildArmamentBonusSummary(ActiveEquipmentSet.Armaments.Slots);
    /// <summary>
    /// Same as ArmamentBonusSummary but without manual inscription bonuses.
    /// ArmamentComparisonSummary uses this one.
    /// </summary>
    public IEnumerable<ArmamentBonusRow> ImportedArmamentBonusSummary => BuildArmamentBonusSummary(ActiveEquipmentSet.Armaments.Slots, false);
    /// <summary>
    /// Groups every inscription bonus by stat and by whether it is unconditional, so one stat can
    /// appear twice. The sort order is the stat's position in InscriptionBonusService.Stats; an
    /// unknown stat gets -1 and sorts first. Example: unconditional Attack bonuses 1.5 and 2 give
    /// "Attack +3.5%". Conditional groups get " (conditional)" appended. The sum is formatted with
    /// the current culture.
    /// </summary>
    public IEnumerable<ArmamentBonusRow> InscriptionBonusSummary => ActiveEquipmentSet.Armaments.Slots
        .SelectMany(s => s.Inscriptions).SelectMany(i => i.Bonuses)
        .GroupBy(b => (b.Stat, b.IsUnconditional))
        .OrderBy(g => Array.IndexOf(InscriptionBonusService.Stats.ToArray(), g.Key.Stat))
        .Select(g => new ArmamentBonusRow($"{g.Key.Stat} {g.Sum(b => b.Value):+0.##;-0.##;0}%{(g.Key.IsUnconditional ? "" : " (conditional)")}"));

    public string FormationBonusText => FormationCatalog.Describe(ActiveEquipmentSet.Armaments.Formation);
    public string ArmamentLastImportText => ActiveEquipmentSet.Armaments.LastImportUtc is null ? "Armaments last read: never" : $"Armaments last read: {ActiveEquipmentSet.Armaments.LastImportUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}";
    /// <summary>
    /// The left side shows the first three open-field pairings, numbered 1–3. The right side shows
    /// the next four at most, numbered 4–7, so pairings beyond the seventh appear in neither.
    /// </summary>
    public IEnumerable<NumberedPairing> OpenfieldLeft => Account.Commanders.Openfield.Take(3).Select((pairing, index) => new NumberedPairing(index + 1, pairing));
    public IEnumerable<NumberedPairing> OpenfieldRight => Account.Commanders.Openfield.Skip(3).Take(4).Select((pairing, index) => new NumberedPairing(index + 4, pairing));
    public IEnumerable<MarchEntry> MarchVisibilityOptions => MarchVisibilityService.Entries(Account);
    /// <summary>
    /// Yields five rows: rally entries, garrison entries, then keys starting with "set" split into
    /// rows of 2, 2 and the rest. An entry with any other key appears in no row. The entries are
    /// read once each time the rows are enumerated.
    /// </summary>
    public IEnumerable<MarchEntry[]> MarchVisibilityRows
    {
        get
        {
            var entries = MarchVisibilityOptions.ToArray();
            yield return entries.Where(entry => entry.SetKey is "rally" or "rally-city").ToArray();
            yield return entries.Where(entry => entry.SetKey is "garrison" or "garrison-city").ToArray();
            var marches = entries.Where(entry => entry.SetKey.StartsWith("set", StringComparison.Ordinal)).ToArray();
            yield return marches.Take(2).ToArray();
            yield return marches.Skip(2).Take(2).ToArray();
            yield return marches.Skip(4).ToArray();
        }
    }
    public bool ShowRally => Account.Commanders.Rally.Any(pairing => pairing.IsVisible);
    public bool ShowGarrison => Account.Commanders.Garrison.Any(pairing => pairing.IsVisible);
    public bool ShowOpenfield => Account.Commanders.Openfield.Any(pairing => pairing.IsVisible);
    /// <summary>
    /// Labels are assigned before hidden pairings are filtered out. The first rally pairing is
    /// "Structure" and every later one is "City", whether or not earlier ones are visible.
    /// </summary>
    public IEnumerable<CommanderPairingRow> RallyPairingRows => Account.Commanders.Rally.Select((pairing, index) => new CommanderPairingRow(index == 0 ? "Structure" : "City", pairing)).Where(row => row.Pairing.IsVisible);
    public IEnumerable<CommanderPairingRow> GarrisonPairingRows => Account.Commanders.Garrison.Select((pairing, index) => new CommanderPairingRow(index == 0 ? "Structure" : "City", pairing)).Where(row => row.Pairing.IsVisible);
    /// <summary>
    /// March numbers come from the position before filtering, so hiding march 2 leaves "March 1"
    /// and "March 3".
    /// </summary>
    public IEnumerable<CommanderPairingRow> OpenfieldPairingRows => Account.Commanders.Openfield.Select((pairing, index) => new CommanderPairingRow($"March {index + 1}", pairing)).Where(row => row.Pairing.IsVisible);
    /// <summary>
    /// Null clears the value, and a negative number throws. A real change also records the value as
    /// displayed, so RefreshRewardBalances does not raise it again. It then restarts the report
    /// window at the current time and clears the recorded report credits.
    /// </summary>
    public int? GoldHeads { get => Account.Commanders.GoldHeads; set { if (value is < 0) throw new ArgumentOutOfRangeException(nameof(value), "Enter a whole number of zero or more."); if (Account.Commanders.GoldHeads == value) return; Account.Commanders.GoldHeads = value; _displayedGoldHeads = value; Account.Commanders.GoldHeadReportsSinceUtc = DateTimeOffset.UtcNow; Account.Commanders.GoldHeadReportCredits.Clear(); Raise(); changed(); } }
    /// <summary>
    /// The notes only write through and persist. Refresh raises them when the account changes
    /// underneath.
    /// </summary>
    public string Note1 { get => Account.Note1; set { if (Account.Note1 == value) return; Account.Note1 = value; changed(); } }
    public string Note2 { get => Account.Note2; set { if (Account.Note2 == value) return; Account.Note2 = value; changed(); } }
    /// <summary>
    /// Shows Total minus FromItems, clamped at zero and shortened with K/M/B. Either value failing
    /// to parse gives "–".
    /// </summary>
    public string FoodInCity => Difference(Account.Resources.Breakdown.Food);
    public string WoodInCity => Difference(Account.Resources.Breakdown.Wood);
    public string StoneInCity => Difference(Account.Resources.Breakdown.Stone);
    public string GoldInCity => Difference(Account.Resources.Breakdown.Gold);
    public string CrystalsInCity => Difference(Account.Resources.Breakdown.Crystals);
    /// <summary>
    /// Without a timestamp, the text reads "before date tracking" when values exist and "never"
    /// when none do.
    /// </summary>
    public string LastResourceImportText => FormatImportTime("Resources", Account.Resources.LastResourceImportUtc, HasResourceValues());
    public string LastSpeedupImportText => FormatImportTime("Speedups", Account.Resources.LastSpeedupImportUtc, HasSpeedupValues());
    public string MaterialStatusUpdatedText => Account.Materials.LastUpdatedUtc is null ? "Status saved: never" : $"Status saved: {Account.Materials.LastUpdatedUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm:ss}";
    /// <summary>
    /// Shown in hours, minutes and seconds, with hours not wrapped at 24.
    /// </summary>
    public string MaterialCraftDurationText => "15-pack duration: " + FormatDuration(Account.Materials.PacketDurationSeconds);
    public string MaterialReadyEstimateText => Account.Materials.EstimatedReadyUtc is null ? "Estimated ready (production + rewards): not calculated or unreachable at current rates" : $"Estimated ready (production + rewards, current Supply): {Account.Materials.EstimatedReadyUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm:ss}";
    /// <summary>
    /// Indexes 0–3 pick the calculator rows. The whole calculation runs again on every read, and a
    /// missing row shows "× 0".
    /// </summary>
    public string LeatherCraftingsText => FormatMaterialCraftings(0);
    public string IronCraftingsText => FormatMaterialCraftings(1);
    public string EbonyCraftingsText => FormatMaterialCraftings(2);
    public string AnimalBoneCraftingsText =>  FormatMaterialCraftings(3);
    /// <summary>
    /// Evaluated against the clock at read time. TickRecurringTasks re-raises it so the countdown
    /// advances.
    /// </summary>
    public string GoldenChestTimerText => RecurringChecklistService.FormatGoldenChestTimer(Account.RecurringChecklist, DateTimeOffset.UtcNow);
    public bool GoldenChestTimerActive => RecurringChecklistService.IsGoldenChestTimerActive(Account.RecurringChecklist, DateTimeOffset.UtcNow);
    public string InfantryBaseStatsTooltip => BaseStatsTooltip("Infantry");
    /// <summary>
    /// One header per type in TroopBaseStatsService.Types. The label is "T5 · Name", or a prompt to
    /// import troops when no unit is known. The special-unit tooltip is built only when one exists,
    /// and UseSpecial stays false without one even if the account toggle is on.
    /// </summary>
    public TroopHeader[] TroopHeaders => [.. TroopBaseStatsService.Types.Select(type => {
        var unit = TroopBaseStatsService.Unit(Account, type); var special = TroopBaseStatsService.SpecialUnit(Account,type);
        return new TroopHeader(unit == null ? null : CivilizationCatalog.Image(unit.Icon),unit == null ? "Import troops to select a unit." : $"T{unit.Tier} · {unit.Name}",special == null ? null : CivilizationCatalog.Image(special.Icon),special!=null, special != null && Account.Troops.UseSpecialUnitForBaseStats, special == null ? "" : $"{CivilizationCatalog.Get(Account.CivilizationId).Name} · T{special.Tier} {special.Name}\nAttack: {special.Attack} · Defense: {special.Defense} · Health: {special.Health} · March Speed: {special.Speed}\nToggle standard / special unit catalog values. Replaces the manual override for this troop type.");
    })];
    public string CavalryBaseStatsTooltip => BaseStatsTooltip("Cavalry");
    public string ArcherBaseStatsTooltip => BaseStatsTooltip("Archer");
    public string SiegeBaseStatsTooltip => BaseStatsTooltip("Siege");
    /// <summary>
    /// Returns "Add Base Stats" when all four stats are null. The source line reads "Manual values"
    /// whenever the account has an override entry for the type, otherwise the catalog unit,
    /// otherwise "Base Stats". Labels are padded to equal width, and each missing stat shows "—".
    /// </summary>
    string BaseStatsTooltip(string type)
    {
        static string Format(decimal? value) => value is null ? "—" : value.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        var stats = TroopBaseStatsService.Get(Account, type);
        if (stats.Attack is null && stats.Defense is null && stats.Health is null && stats.MarchSpeed is null) return "Add Base Stats";
        var unit = TroopBaseStatsService.Unit(Account, type);
        var source = (Account.Troops.BaseStatsByType?.ContainsKey(type) ?? false) ? "Manual values" : unit is null ? "Base Stats" : $"T{unit.Tier} {unit.Name} · Catalog";
        return source + $"\nAttack     : {Format(stats.Attack)}\nDefense    : {Format(stats.Defense)}\nHealth     : {Format(stats.Health)}\nMarch Speed: {Format(stats.MarchSpeed)}";
    }
    public string TroopTotalText => Account.Troops.TotalUnits.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string TroopPowerText => Account.Troops.TroopPower.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// With no timestamp but units present, the text reads "before date tracking".
    /// </summary>
    public string TroopLastImportText => Account.Troops.LastImportUtc is not null ? $"Troops last read: {Account.Troops.LastImportUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}" : Account.Troops.TotalUnits > 0 ? "Troops last read: before date tracking" : "Troops last read: never";
    public string BuffLastImportText => Account.Buffs.LastImportUtc is not null ? $"Buffs last read: {Account.Buffs.LastImportUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}" : "Buffs last read: never";
    /// <summary>
    /// Each module list is split into three columns by BuffColumn, indexed 0–2.
    /// </summary>
    public IEnumerable<BuffModule> EconomicBuffsFirst => BuffColumn(Account.Buffs.Economic, 0);
    public IEnumerable<BuffModule> EconomicBuffsSecond => BuffColumn(Account.Buffs.Economic, 1);
    public IEnumerable<BuffModule> EconomicBuffsThird => BuffColumn(Account.Buffs.Economic, 2);
    public IEnumerable<BuffModule> MilitaryBuffsFirst => BuffColumn(Account.Buffs.Military, 0);
    public IEnumerable<BuffModule> MilitaryBuffsSecond => BuffColumn(Account.Buffs.Military, 1);
    public IEnumerable<BuffModule> MilitaryBuffsThird => BuffColumn(Account.Buffs.Military, 2);

    /// <summary>
    /// Rows run from T5 down to T1. Units must hold at least five rows of at least four counts
    /// each, indexed as Units[tier - 1][column].
    /// </summary>
    public IEnumerable<TroopTierRow> TroopRows => Enumerable.Range(1, 5).Reverse().Select(tier => new TroopTierRow($"T{tier}", Account.Troops.Units[tier - 1][0].ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Account.Troops.Units[tier - 1][1].ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Account.Troops.Units[tier - 1][2].ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Account.Troops.Units[tier - 1][3].ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
    /// <summary>
    /// Each column is summed over every row of Units, formatted with the current culture's group
    /// separators.
    /// </summary>
    public TroopTierRow TroopTotalRow => new("Total", Account.Troops.Units.Sum(row => row[0]).ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Account.Troops.Units.Sum(row => row[1]).ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Account.Troops.Units.Sum(row => row[2]).ToString("N0", System.Globalization.CultureInfo.CurrentCulture), Account.Troops.Units.Sum(row => row[3]).ToString("N0", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// Reward balances come first; they also refresh material stock, planning and GoldHeads. Then
    /// both task collections are synced in place from the stored lists, the view is re-filtered,
    /// hints are rebuilt, and every computed property is raised. Callers that changed the account
    /// must call changed themselves.
    /// </summary>
    public void Refresh()
    {
        RefreshRewardBalances();
        SynchronizeTasks(Tasks, Account.Tasks);
        VisibleTasks.Refresh();
        SynchronizeTasks(FutureTasks, Account.FutureTasks);
        RefreshDataHints();
        Raise(nameof(HeaderText)); Raise(nameof(ActiveEquipmentSet)); Raise(nameof(ActiveEquipmentSlots)); RaiseEquipmentFilters(); RaiseEquipmentSummaries(); Raise(nameof(EquipmentLastImportText)); Raise(nameof(ActiveArmamentSlots)); Raise(nameof(ArmamentBonusSummary)); Raise(nameof(ImportedArmamentBonusSummary)); Raise(nameof(InscriptionBonusSummary)); Raise(nameof(ArmamentLastImportText)); Raise(nameof(FormationBonusText));
        Raise(nameof(Note1)); Raise(nameof(Note2)); Raise(nameof(GoldHeads)); Raise(nameof(FoodInCity)); Raise(nameof(WoodInCity)); Raise(nameof(StoneInCity)); Raise(nameof(GoldInCity)); Raise(nameof(CrystalsInCity)); Raise(nameof(LastResourceImportText)); Raise(nameof(LastSpeedupImportText)); Raise(nameof(MaterialStatusUpdatedText)); Raise(nameof(MaterialCraftDurationText)); Raise(nameof(MaterialReadyEstimateText)); Raise(nameof(LeatherCraftingsText)); Raise(nameof(IronCraftingsText)); Raise(nameof(EbonyCraftingsText)); Raise(nameof(AnimalBoneCraftingsText)); Raise(nameof(GoldenChestTimerText)); Raise(nameof(GoldenChestTimerActive)); Raise(nameof(BuffLastImportText)); Raise(nameof(EconomicBuffsFirst)); Raise(nameof(EconomicBuffsSecond)); Raise(nameof(EconomicBuffsThird)); Raise(nameof(MilitaryBuffsFirst)); Raise(nameof(MilitaryBuffsSecond)); Raise(nameof(MilitaryBuffsThird)); Raise(nameof(ShowCompletedTasks)); Raise(nameof(RallyPairingRows)); Raise(nameof(GarrisonPairingRows)); Raise(nameof(OpenfieldPairingRows)); Raise(nameof(ShowRally)); Raise(nameof(ShowGarrison)); Raise(nameof(ShowOpenfield)); Raise(nameof(TroopTotalText)); Raise(nameof(TroopPowerText)); Raise(nameof(TroopLastImportText)); Raise(nameof(TroopRows)); Raise(nameof(TroopTotalRow)); Raise(nameof(InfantryBaseStatsTooltip)); Raise(nameof(CavalryBaseStatsTooltip)); Raise(nameof(ArcherBaseStatsTooltip)); Raise(nameof(SiegeBaseStatsTooltip)); Raise(nameof(TroopHeaders));
    }

    ICollectionView CreateTaskView()
    {
        // This is the default view of Tasks, so other bindings to Tasks share its sort and filter.
        var view = CollectionViewSource.GetDefaultView(Tasks);
        // Descending on a bool puts reward tasks before the others.
        view.SortDescriptions.Add(new(nameof(NoteTask.IsRewardTask), ListSortDirection.Descending));
        // Completed tasks are hidden unless the checklist flag is on. The flag is read when the
        // filter runs, which is why changing it requires view.Refresh().
        view.Filter = value => value is NoteTask task && (!task.IsCompleted || Account.RecurringChecklist.ShowCompletedTasks);
        return view;
    }

    /// <summary>
    /// Walks the stored order. At each index where the displayed item differs by reference, it
    /// moves the stored item into place if it is present, otherwise inserts it. Extras at the end
    /// are then removed. Example: displayed [A,B,C] and stored [B,C]: B moves to 0 giving [B,A,C],
    /// C moves to 1 giving [B,C,A], and trimming leaves [B,C]. Move, Insert and RemoveAt raise
    /// fine-grained change events.
    /// </summary>
    static void SynchronizeTasks(ObservableCollection<NoteTask> displayed, IReadOnlyList<NoteTask> stored)
    {
        for (var index = 0; index < stored.Count; index++)
            if (index >= displayed.Count || !ReferenceEquals(displayed[index], stored[index]))
            {
                var current = displayed.IndexOf(stored[index]);
                if (current >= 0) displayed.Move(current, index);
                else displayed.Insert(index, stored[index]);
            }
        while (displayed.Count > stored.Count) displayed.RemoveAt(displayed.Count - 1);
    }

    /// <summary>
    /// Splits the list into three contiguous columns, and the first (count % 3) columns get one
    /// extra item. Example with 7 modules: base 2, extra 1, so column 0 takes items 0–2, column 1
    /// takes 3–4 and column 2 takes 5–6. Fewer than three modules leave the later columns empty.
    /// </summary>
    static IEnumerable<BuffModule> BuffColumn(IReadOnlyList<BuffModule> modules, int column)
    {
        var baseSize = modules.Count / 3;
        var extraItems = modules.Count % 3;
        var start = column * baseSize + Math.Min(column, extraItems);
        var count = baseSize + (column < extraItems ? 1 : 0);
        return modules.Skip(start).Take(count);
    }

    public void TaskChanged()=>changed();
    /// <summary>
    /// Used after formation or other structured edits. It raises the formation text and usage, then
    /// persists.
    /// </summary>
    public void StructuredChanged() { Raise(nameof(FormationBonusText)); RaiseFormationUsage(); changed(); }
    /// <summary>
    /// Recomputes reward balances before raising the in-city texts, then persists.
    /// </summary>
    public void ResourcesChanged() { RefreshRewardBalances(); Raise(nameof(FoodInCity)); Raise(nameof(WoodInCity)); Raise(nameof(StoneInCity)); Raise(nameof(GoldInCity)); Raise(nameof(CrystalsInCity)); changed(); }

    /// <summary>
    /// Unknown keys are ignored, so this path only ever selects an existing set. It raises every
    /// property that reads ActiveEquipmentSet's equipment and armaments.
    /// </summary>
    public void SelectEquipmentSet(string key)
    {
        if (Account.Equipment.Sets.All(x => x.Key != key)) return;
        Account.Equipment.SelectedSetKey = key;
        Raise(nameof(ActiveEquipmentSet));
        Raise(nameof(ActiveEquipmentSelectionKey));
        Raise(nameof(ActiveEquipmentSlots)); RaiseEquipmentFilters(); RaiseEquipmentSummaries(); Raise(nameof(EquipmentLastImportText)); Raise(nameof(ActiveArmamentSlots)); Raise(nameof(ArmamentBonusSummary)); Raise(nameof(ImportedArmamentBonusSummary)); Raise(nameof(InscriptionBonusSummary)); Raise(nameof(ArmamentLastImportText)); Raise(nameof(FormationBonusText));
        changed();
    }

    public void AddTask(bool future, string text, bool global=false, ChecklistRecurrence recurrence = ChecklistRecurrence.Daily)
    {
        // The current list is capped at 16 tasks and extra adds are silently ignored; the future
        // list has no cap. Blank text becomes "New task".
        var tasks = future ? FutureTasks : Tasks; if (!future && tasks.Count>=16) return;
        var normalized = string.IsNullOrWhiteSpace(text) ? "New task" : text.Trim();
        var task = new NoteTask { Text=normalized, Recurrence=recurrence };
        if (!future)
        {
            // Looks for a definition with the same text (ignoring case) and the same recurrence.
            // The search covers built-in tasks, then the account's custom tasks, then the global
            // list. Built-in items are re-wrapped with only Key and Text set, so their Recurrence
            // is DailyTaskDefinition's default.
            var definition = RecurringChecklistService.DailyTasks.Select(item => new DailyTaskDefinition { Key = item.Key, Text = item.Text })
                .Concat(Account.RecurringChecklist.CustomDailyTasks).Concat(globalDailyTasks)
                .FirstOrDefault(item => string.Equals(item.Text, normalized, StringComparison.OrdinalIgnoreCase) && item.Recurrence==recurrence);
            // With no match, a new definition is stored, in the global list when global is true
            // and otherwise with the account.
            if (definition is null)
            {
                definition = new DailyTaskDefinition { Text = normalized, Recurrence=recurrence };
                (global ? globalDailyTasks : Account.RecurringChecklist.CustomDailyTasks).Add(definition);
            }
            task.RecurrenceKey = definition.Key;
            task.OrderKey = definition.Key;
            // A current task whose recurrence key is already in the list is not added again.
            // Future tasks skip this check and may repeat.
            if (tasks.Any(item => string.Equals(item.RecurrenceKey, task.RecurrenceKey, StringComparison.OrdinalIgnoreCase))) return;
        }
        tasks.Add(task);
        // Only current tasks get an entry in the checklist's order keys.
        if (!future) Account.RecurringChecklist.TaskOrderKeys.Add(RecurringChecklistService.TaskOrderKey(task));
        SyncTasks();
    }

    public bool MoveTask(NoteTask moving, NoteTask target)
    {
        // The checklist service reorders the stored keys first. If it refuses, the displayed list
        // is left untouched and false is returned.
        if (!RecurringChecklistService.MoveTask(Account.RecurringChecklist, RecurringChecklistService.TaskOrderKey(moving), RecurringChecklistService.TaskOrderKey(target))) return false;
        // Both tasks must be in Tasks; otherwise false is returned without a visual move.
        var from = Tasks.IndexOf(moving);
        var to = Tasks.IndexOf(target);
        if (from < 0 || to < 0) return false;
        Tasks.Move(from, to);
        SyncTasks();
        return true;
    }

    /// <summary>
    /// Reward tasks cannot be removed. Removal only drops the task from the list and keeps its
    /// recurring definition, unlike DeleteDailyTaskPermanently.
    /// </summary>
    public void RemoveTask(bool future,NoteTask task) { if (task.IsRewardTask) return; (future ? FutureTasks : Tasks).Remove(task); SyncTasks(); }

    public void DeleteDailyTaskPermanently(NoteTask task)
    {
        if (task.IsRewardTask) return;
        // The order key is read before the service call. It then identifies the alarms to drop,
        // compared without regard to case.
        var key = RecurringChecklistService.TaskOrderKey(task);
        RecurringChecklistService.DeletePermanently(Account, task, globalDailyTasks);
        Account.Alarms.RemoveAll(alarm => string.Equals(alarm.LinkedTaskKey, key, StringComparison.OrdinalIgnoreCase));
        Refresh(); changed();
    }
    /// <summary>
    /// Writes fresh copies of both collections back to the account, refreshes the equipment
    /// wishlist, then persists.
    /// </summary>
    public void SyncTasks() { Account.Tasks = [.. Tasks]; Account.FutureTasks = [.. FutureTasks]; EquipmentWishlist.Refresh(Account); changed(); }

    public bool EnsureRecurringTasks(DateTimeOffset nowUtc)
    {
        // Collects the ids of tasks still open before the service runs, tolerating a null task
        // list, and passes them to NotifyReopenedTasks afterwards.
        var openBefore = (Account.Tasks ?? []).Where(task => !task.IsCompleted).Select(task => task.Id).ToHashSet();
        // When the service reports no change, nothing is refreshed or persisted.
        if (!RecurringChecklistService.EnsureTasks(Account, nowUtc, globalDailyTasks))
            return false;
        Refresh();
        changed();
        NotifyReopenedTasks(openBefore);
        return true;
    }

    public void TickRecurringTasks(DateTimeOffset nowUtc)
    {
        EnsureRecurringTasks(nowUtc);
        // The timer text is raised only while the timer runs. The active flag is raised on every
        // tick, so the UI also sees it switch off.
        if (RecurringChecklistService.IsGoldenChestTimerActive(Account.RecurringChecklist, nowUtc))
            Raise(nameof(GoldenChestTimerText));
        Raise(nameof(GoldenChestTimerActive));
    }

    public bool CompleteRecurringTask(NoteTask task, DateTimeOffset nowUtc)
    {
        if (!RecurringChecklistService.Complete(Account, task, nowUtc))
            return false;
        // VIP shop rewards are reconciled after the completion and before Refresh, so the
        // refreshed balances include them.
        WeeklyVipShopRewards.Reconcile(Account, nowUtc);
        Refresh();
        changed();
        return true;
    }

    /// <summary>
    /// Reads task.IsCompleted as it already stands on the task and writes it to the checklist.
    /// Tasks without a recurrence key are rejected.
    /// </summary>
    public bool SetRecurringTaskCompletion(NoteTask task,DateTimeOffset nowUtc)
    {
        if (String.IsNullOrWhiteSpace(task.RecurrenceKey)) return false;
        RecurringChecklistService.SetCompletion(Account.RecurringChecklist,task.RecurrenceKey,task.Recurrence,task.IsCompleted,nowUtc);
        WeeklyVipShopRewards.Reconcile(Account,nowUtc); Refresh(); changed(); return true;
    }

    public bool SetGoldenChestDuration(string text)
    {
        // Refuses while the timer is running or when the text does not parse.
        if (GoldenChestTimerActive || !RecurringChecklistService.TryParseGoldenChestDuration(text, out var seconds))
            return false;
        // An unchanged interval still counts as success but is neither raised nor persisted.
        if (Account.RecurringChecklist.GoldenChestIntervalSeconds == seconds)
            return true;
        RecurringChecklistService.SetGoldenChestInterval(Account.RecurringChecklist, seconds);
        Raise(nameof(GoldenChestTimerText));
        changed();
        return true;
    }

    public void ScreenshotImported() { Refresh(); changed(); }

    /// <summary>
    /// Example: Total "1.2M" and FromItems "300K" give 1,200,000 − 300,000 = 900,000, shown as "900
    /// K".
    /// </summary>
    static string Difference(ResourceAmount amount)
    {
        if (!TryParseAmount(amount.Total, out var total) || !TryParseAmount(amount.FromItems, out var items)) return "–";
        return FormatAmount(Math.Max(0, total - items));
    }

    static string FormatImportTime(string label, DateTimeOffset? importedAtUtc, bool hasImportedValues)
    {
        if (importedAtUtc is not null)
            return $"{label} last read: {importedAtUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}";
        return hasImportedValues ? $"{label} last read: before date tracking" : $"{label} last read: never";
    }

    bool HasResourceValues() => new[]
    {
        Account.Resources.Breakdown.Food, Account.Resources.Breakdown.Wood,
        Account.Resources.Breakdown.Stone, Account.Resources.Breakdown.Gold,
        Account.Resources.Breakdown.Crystals
    }.Any(value => !String.IsNullOrWhiteSpace(value.FromItems) || !String.IsNullOrWhiteSpace(value.Total));

    bool HasSpeedupValues() => new[]
    {
        Account.Resources.Speedups.Building, Account.Resources.Speedups.Research,
        Account.Resources.Speedups.Training, Account.Resources.Speedups.Healing,
        Account.Resources.Speedups.Universal
    }.Any(value => !String.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Negative input is clamped to zero. Hours are not wrapped at 24, so 93784 s gives "26 h 3 min
    /// 4 sec".
    /// </summary>
    static string FormatDuration(int totalSeconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return $"{(int)time.TotalHours} h {time.Minutes} min {time.Seconds} sec";
    }

    string FormatMaterialCraftings(int index)
    {
        var row = MaterialCalculatorService.Calculate(Account.Materials.Calculator).Rows.ElementAtOrDefault(index);
        var value = row?.Craftings ?? 0;
        return $"× {value}";
    }

    /// <summary>
    /// Null, blank and space-only input fail. A trailing K, M or B sets the multiplier. Without a
    /// suffix, one separator followed by exactly three digits is read as a thousands mark, so
    /// "1,234" and "1.234" both give 1234. Otherwise commas become decimal points, so "1,5M" gives
    /// 1,500,000 and "1,234K" gives 1234. Input like "1,234,567" becomes "1.234.567" and fails to
    /// parse.
    /// </summary>
    static bool TryParseAmount(string? value, out decimal result)
    {
        result = 0;
        var normalized = (value ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (normalized.Length == 0) return false;
        var multiplier = normalized.EndsWith('B') ? 1_000_000_000m : normalized.EndsWith('M') ? 1_000_000m : normalized.EndsWith('K') ? 1_000m : 1m;
        var explicitSuffix = normalized.EndsWith('B') || normalized.EndsWith('M') || normalized.EndsWith('K');
        // TrimEnd removes every trailing B, M or K, not just the one that set the multiplier.
        normalized = normalized.TrimEnd('B', 'M', 'K');
        if (!explicitSuffix && Regex.IsMatch(normalized, @"^\d+[,.]\d{3}$", RegexOptions.CultureInvariant))
            normalized = normalized.Replace(",", "").Replace(".", "");
        else normalized = normalized.Replace(',', '.');
        if (!decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number)) return false;
        result = number * multiplier;
        return true;
    }

    /// <summary>
    /// Keeps up to three decimals in invariant culture with a unit suffix. For example, 1,234,567
    /// gives "1.235 M", 1000 gives "1 K" and 999 gives "999".
    /// </summary>
    static string FormatAmount(decimal value) => value >= 1_000_000_000 ? (value / 1_000_000_000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " B" :
        value >= 1_000_000 ? (value / 1_000_000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " M" :
        value >= 1_000 ? (value / 1_000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " K" : value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Each slot attribute is normalized. When includeManual is true, unconditional inscription
    /// bonuses for known stats are added, rendered as "Stat +x%" so one parser handles both. Lines
    /// are summed per label, ignoring case and keeping the first-seen casing. Example: "Infantry
    /// Attack +3%" and "infantry attack 2,5%" give "Infantry Attack +5.5%". The rows are ordered by
    /// category, troop type, then label.
    /// </summary>
    static IEnumerable<ArmamentBonusRow> BuildArmamentBonusSummary(IEnumerable<ArmamentSlot> slots, bool includeManual = true)
    {
        var totals = new Dictionary<string, (string Label, decimal Value)>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in slots.SelectMany(slot => slot.Attributes.Select(ArmamentAttributeNormalizer.Normalize).Concat(
            (includeManual ? slot.Inscriptions.SelectMany(i => i.Bonuses) : [])
            .Where(b => b.IsUnconditional && InscriptionBonusService.Stats.Contains(b.Stat))
            .Select(b => $"{b.Stat} {b.Value.ToString("+0.####;-0.####;0", CultureInfo.InvariantCulture)}%"))))
        {
            // Blank lines and lines that do not end in "number%" are skipped without error.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var match = ArmamentBonusRegex().Match(raw);
            if (!match.Success || !decimal.TryParse(match.Groups["value"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)) continue;
            // Runs of whitespace inside the label collapse, so "Infantry  Attack" and "Infantry
            // Attack" share one total.
            var label = Regex.Replace(match.Groups["label"].Value.Trim(), @"\s+", " ");
            if (totals.TryGetValue(label, out var total)) totals[label] = (total.Label, total.Value + value);
            else totals[label] = (label, value);
        }
        return totals.Values
            .OrderBy(total=>ArmamentBonusCategory(total.Label))
            .ThenBy(total=>ArmamentTroopType(total.Label))
            .ThenBy(total=>total.Label,StringComparer.OrdinalIgnoreCase)
            .Select(total => new ArmamentBonusRow($"{total.Label} {total.Value.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture)}%"));
    }

    void RaiseEquipmentSummaries()
    {
        Raise(nameof(EquipmentAttributeSummary));
        Raise(nameof(IconicAttributeSummary));
        Raise(nameof(ActiveSetBonusSummary));
    }

    void RaiseEquipmentFilters()
    {
        Raise(nameof(EquipmentFilterCavalry));
        Raise(nameof(EquipmentFilterInfantry));
        Raise(nameof(EquipmentFilterArcher));
        Raise(nameof(EquipmentFilterSiege));
    }

    void SetEquipmentFilter(string propertyName, bool value, Func<EquipmentSet, bool> read, Action<EquipmentSet, bool> write)
    {
        var set = ActiveEquipmentSet;
        // Setting the same value does nothing, so the account is not synchronized or persisted
        // again.
        if (read(set) == value) return;
        write(set, value);
        // Called after the flag is written and before the summaries are raised.
        MarchTroopSelection.Synchronize(Account);
        Raise(propertyName); RaiseEquipmentSummaries(); changed();
    }

    /// <summary>
    /// Totals are grouped by label and unit, ignoring case; attributes whose value and talent are
    /// both zero are skipped. With combineTalent, talent is added to the value: value 3 and talent
    /// 2 with unit "%" give "Attack +5%". Otherwise value and talent are shown separately, and each
    /// is omitted when zero.
    /// </summary>
    static IEnumerable<EquipmentBonusRow> BuildBonusSummary(IEnumerable<EquipmentAttribute> attributes, bool combineTalent = false, bool iconicOrder = false)
    {
        var totals = new Dictionary<string, (string Label, string Unit, decimal Value, decimal Talent)>(StringComparer.OrdinalIgnoreCase);
        foreach (var attribute in attributes)
        {
            if (attribute.Value == 0 && attribute.SpecialTalentValue == 0) continue;
            var key = attribute.Label + "|" + attribute.Unit;
            if (totals.TryGetValue(key, out var total)) totals[key] = (total.Label, total.Unit, total.Value + attribute.Value, total.Talent + attribute.SpecialTalentValue);
            else totals[key] = (attribute.Label, attribute.Unit, attribute.Value, attribute.SpecialTalentValue);
        }
        // The sort is by category, then troop type, then label. iconicOrder chooses which category
        // function applies.
        return totals.Values
            .OrderBy(total => iconicOrder ? IconicBonusCategory(total.Label) : ArmamentBonusCategory(total.Label))
            .ThenBy(total => ArmamentTroopType(total.Label))
            .ThenBy(total => total.Label, StringComparer.OrdinalIgnoreCase)
            .Select(total =>
            {
                if (combineTalent)
                {
                    var combined = total.Value + total.Talent;
                    var text = combined.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + total.Unit;
                    return new EquipmentBonusRow(total.Label, total.Label + " " + text, "", "", "");
                }

                var valueText = total.Value == decimal.Zero ? "" : " " + total.Value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + total.Unit;
                var talentText = total.Talent == decimal.Zero ? "" : " " + total.Talent.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + total.Unit;
                return new EquipmentBonusRow(total.Label, total.Label + valueText, "", talentText, "");
            });
    }

    static IEnumerable<EquipmentBonusRow> BuildActiveSetBonusSummary(IEnumerable<EquipmentEntry> entries) => BuildBonusSummary(GetActiveSetBonusAttributes(entries), combineTalent: true);

    /// <summary>
    /// Entries are grouped by set name, ignoring case and skipping blank names, and the number of
    /// equipped entries counts as unlocked pieces. A bonus listed on several pieces with the same
    /// required count, label and unit is kept once. Only bonuses needing no more than the equipped
    /// count are emitted. Example: three pieces of a set with 2-piece and 4-piece bonuses yield
    /// only the 2-piece bonus.
    /// </summary>
    static List<EquipmentAttribute> GetActiveSetBonusAttributes(IEnumerable<EquipmentEntry> entries)
    {
        var rows = new List<EquipmentAttribute>();
        foreach (var set in entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.SetName))
            .GroupBy(entry => entry.SetName, StringComparer.OrdinalIgnoreCase))
        {
            var unlockedPieces = set.Count();
            var bonuses = set
                .SelectMany(entry => entry.SetBonuses)
                .GroupBy(bonus => $"{bonus.RequiredPieces}|{bonus.Label}|{bonus.Unit}")
                .Select(items => items.First())
                .Where(bonus => bonus.RequiredPieces <= unlockedPieces);

            rows.AddRange(bonuses.Select(bonus => new EquipmentAttribute
            {
                Label = bonus.Label,
                Value = bonus.Value,
                Unit = bonus.Unit
            }));
        }
        return rows;
    }

    /// <summary>
    /// With no troop filter on, every row shows, and a row naming no troop type always shows.
    /// Otherwise a row shows if any troop type it names has its filter on. Example: with only
    /// Cavalry on, "Infantry Attack" is hidden while "All Damage" stays visible.
    /// </summary>
    bool ShouldDisplayEquipmentBonus(EquipmentBonusRow row)
    {
        var set = ActiveEquipmentSet;
        if (!set.FilterCavalry && !set.FilterInfantry && !set.FilterArcher && !set.FilterSiege) return true;
        var cavalry = Regex.IsMatch(row.Label, @"\bCavalry\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var infantry = Regex.IsMatch(row.Label, @"\bInfantry\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var archer = Regex.IsMatch(row.Label, @"\bArcher\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var siege = Regex.IsMatch(row.Label, @"\bSiege\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!cavalry && !infantry && !archer && !siege) return true;
        return cavalry && set.FilterCavalry ||
               infantry && set.FilterInfantry ||
               archer && set.FilterArcher ||
               siege && set.FilterSiege;
    }

    /// <summary>
    /// The first matching whole word wins, in the order Attack, Defense, Health, All Damage, March
    /// Speed, then everything else as 5. For example, "Cavalry Attack Defense" sorts as Attack.
    /// </summary>
    static int ArmamentBonusCategory(string label)
    {
        if (Regex.IsMatch(label, @"\bAttack\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 0;
        if (Regex.IsMatch(label, @"\bDefense\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 1;
        if (Regex.IsMatch(label, @"\bHealth\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 2;
        if (Regex.IsMatch(label, @"\bAll\s+Damage\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 3;
        if (Regex.IsMatch(label, @"\bMarch\s+Speed\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 4;
        return 5;
    }

    /// <summary>
    /// The "Base" stats are tested first, so "Base Attack" gets 3 and sorts after plain Attack,
    /// Defense and Health (0–2) even though it contains "Attack".
    /// </summary>
    static int IconicBonusCategory(string label)
    {
        if (Regex.IsMatch(label, @"\bBase\s+Attack\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return 3;
        if (Regex.IsMatch(label, @"\bBase\s+Defense\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return 4;
        if (Regex.IsMatch(label, @"\bBase\s+Health\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return 5;
        if (Regex.IsMatch(label, @"\bAttack\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return 0;
        if (Regex.IsMatch(label, @"\bDefense\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return 1;
        if (Regex.IsMatch(label, @"\bHealth\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)) return 2;
        return 6;
    }

    /// <summary>
    /// The troop order is Infantry, Cavalry, Archer, Siege, then 4 for labels naming none.
    /// </summary>
    static int ArmamentTroopType(string label)
    {
        if (Regex.IsMatch(label, @"\bInfantry\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 0;
        if (Regex.IsMatch(label, @"\bCavalry\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 1;
        if (Regex.IsMatch(label, @"\bArcher\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 2;
        if (Regex.IsMatch(label, @"\bSiege\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 3;
        return 4;
    }

    /// <summary>
    /// The label is lazy, so the last number before a final % becomes the value, with an optional
    /// sign and a dot or comma decimal. Example: "March Speed 5%" gives label "March Speed" and
    /// value 5.
    /// </summary>
    [GeneratedRegex(@"^(?<label>.+?)\s*(?<value>[+-]?\d+(?:[.,]\d+)?)\s*%$", RegexOptions.CultureInvariant)]
    private static partial Regex ArmamentBonusRegex();

    /// <summary>
    /// Each flag is true only for the index stored in ProducingMaterialIndex, so at most one reads
    /// true.
    /// </summary>
    public bool ProducingLeather { get => Account.Materials.ProducingMaterialIndex == 0; set => SetProducing(0, value); }
    public bool ProducingIron { get => Account.Materials.ProducingMaterialIndex == 1; set => SetProducing(1, value); }
    public bool ProducingEbony { get => Account.Materials.ProducingMaterialIndex == 2; set => SetProducing(2, value); }
    public bool ProducingBone { get => Account.Materials.ProducingMaterialIndex == 3; set => SetProducing(3, value); }
    public string ForecastSupplyLabel => $"Material Supply ({Account.Materials.DailySupportDaysRemaining} days)";
    /// <summary>
    /// When forecasting all-time supply, the permanent-supply estimate is shown instead of the
    /// standard one.
    /// </summary>
    public string MaterialCompletionText
    {
        get
        {
            var ready = Account.Materials.ForecastAllTimeSupply ? Account.Materials.PermanentSupplyReadyUtc : Account.Materials.EstimatedReadyUtc;
            return ready is null ? "All materials ready at: —" : $"All materials ready at: {ready.Value.ToLocalTime():dd.MM.yyyy HH:mm}";
        }
    }

    /// <summary>
    /// Clearing a flag that is not the producing one is ignored, so it cannot stop the active
    /// material. Enabling passes the index, and clearing the active one passes null. Both reuse the
    /// calculator's packet duration.
    /// </summary>
    void SetProducing(int index, bool enabled)
    {
        if (!enabled && Account.Materials.ProducingMaterialIndex != index) return;
        MaterialProduction.Configure(Account, enabled ? index : null, Account.Materials.Calculator.PacketDurationSeconds, DateTimeOffset.UtcNow);
        Refresh(); StructuredChanged();
    }

    void RefreshMaterialPlanning()
    {
        // The forecast is updated on the account with the current time before the dependent texts
        // are raised.
        MaterialForecast.Refresh(Account, DateTimeOffset.UtcNow);
        foreach (var name in new[] { nameof(LeatherCraftingsText), nameof(IronCraftingsText), nameof(EbonyCraftingsText), nameof(AnimalBoneCraftingsText), nameof(ProducingLeather), nameof(ProducingIron), nameof(ProducingEbony), nameof(ProducingBone), nameof(ForecastSupplyLabel), nameof(MaterialCompletionText) }) Raise(name);
    }

    public IReadOnlyList<MaterialStockRow> MaterialStock { get; private set; }
    void RefreshMaterialStock()
    {
        var state = Account.Materials.Calculator;
        // Index m*5+q holds owned material m at quality q; 20–24 hold random chests and 25–29 hold
        // choice chests. Null entries and negative counts become 0.
        var snapshot = Enumerable.Range(0, 4).SelectMany(m => Enumerable.Range(0, 5)
            .Select(q => (long)Math.Max(0, state.Owned?.ElementAtOrDefault(m)?.ElementAtOrDefault(q) ?? 0)))
            .Concat(Enumerable.Range(0, 5).Select(q => (long)Math.Max(0, state.RandomChests?.ElementAtOrDefault(q) ?? 0)))
            .Concat(Enumerable.Range(0, 5).Select(q => (long)Math.Max(0, state.ChoiceChests?.ElementAtOrDefault(q) ?? 0))).ToArray();
        // Identical counts keep the existing rows and raise nothing.
        if (_materialStockSnapshot.AsSpan().SequenceEqual(snapshot)) return;
        _materialStockSnapshot = snapshot;
        var names = new[] { "Leather", "Iron ore", "Ebony", "Animal bone", "Random chests", "Choice chests" };
        var files = new[] { "leather", "iron-ore", "ebony", "animal-bone", "random", "choice" };
        var colors = new[] { "#FF686C72", "#FF237D38", "#FF1573A6", "#FF8432A0", "#FFB78016" };
        MaterialStock = [.. Enumerable.Range(0,6).Select(m=>{
            // For the four materials, every 4 of one quality cascade into 1 of the next: 16 at
            // quality 0 becomes 4 at quality 1, then 1 at quality 2. The conversion works on a
            // copy, so the stored snapshot keeps the raw counts. Chest rows are not converted.
            var quantities=snapshot.Skip(m*5).Take(5).ToArray(); if(m<4) for(var quality=0;quality<4;quality++){ quantities[quality+1]+=quantities[quality]/4; quantities[quality]%=4;}
            // Cells run from the highest quality down. Colors are indexed by quality, and only
            // material rows add a quality suffix to the image name.
            return new MaterialStockRow(names[m],[.. Enumerable.Range(0, 5).Reverse().Select(q => new MaterialStockCell("pack://application:,,,/ROK Notes;component/Resources/MaterialStock/" + files[m]+(m<4?"-"+q:"")+".png", colors[q],
                ResourceCounter.Exact(quantities[q]),
                m >= 4 ? $"{(m == 4 ? "Random" : "Choice")} material chests ({(MaterialQuality)q})" : (new[]{"Leather (gray)","Iron Ore (gray)","Ebony (gray)","Animal Bone (gray)"})[m])) ]);
        })]; Raise(nameof(MaterialStock));
    }
    public IReadOnlyList<AccountResourceChest> ResourceChests { get; private set; }
    public string ResourceChestsHeader => AccountResourceChest.Header(ResourceChests);
    void RefreshResourceChests(AppConfiguration configuration, DateTimeOffset now)
    {
        // Baselines are keyed by the trimmed id. A chest without a baseline gets a null balance
        // instead of a calculated one.
        var id = Account.RokId.Trim();
        configuration.ResourceChestBaselines.TryGetValue(id, out var baselines);
        var rows = ResourceChestCatalog.All.Select(definition =>
        {
            var base_ = baselines?.GetValueOrDefault(definition.Key);
            return new AccountResourceChest(definition,
                base_ is not null
                    ? ResourceChestBalance.Calculate(id, definition.Key, base_, _resourceBattles, _chestBonuses, now, _resourceReports, _chestForts).Current : null)
            { SaveCount = SaveCount(definition.Key, configuration) };
        }).ToArray();
        // The rows are replaced and raised only when the new sequence differs from the current
        // one.
        if (!ResourceChests.SequenceEqual(rows)) { ResourceChests = rows; Raise(nameof(ResourceChests)); Raise(nameof(ResourceChestsHeader)); }
    }
    /// <summary>
    /// The stored delegate throws ArgumentException while the account id is blank. Otherwise it
    /// applies one chest count stamped with the current time, recomputes balances and persists
    /// through StructuredChanged.
    /// </summary>
    Action<long> SaveCount(int key, AppConfiguration configuration) => _chestEditors.TryGetValue(key, out var action) ? action : _chestEditors[key] = count =>
    { var c = _rewardConfiguration ?? configuration; if (String.IsNullOrWhiteSpace(Account.RokId)) throw new ArgumentException("Set the account's ROK ID before entering chest counts."); ResourceChestImport.Apply(c,Account.RokId.Trim(),new Dictionary<int,long>{[key]=count},DateTimeOffset.UtcNow); RefreshRewardBalances(); StructuredChanged(); };
    public IReadOnlyList<ResourceCounterRow> ResourceCounters { get; private set; }
    public string ResourceLastRead => Account.Resources.LastResourceImportUtc is { } time ? $"Last screenshot: {time.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "Last screenshot: —";
    public string CurrentBuildingSpeedups { get; private set; }
    public string CurrentResearchSpeedups { get; private set; }
    public string CurrentTrainingSpeedups { get; private set; }
    public string CurrentHealingSpeedups { get; private set; }
    public string CurrentUniversalSpeedups { get; private set; }
    public decimal? TrainingSpeedupMinutes { get; private set; }
    public decimal? UniversalSpeedupMinutes { get; private set; }
    /// <summary>
    /// Empty until a configuration has been supplied or when there is no history for the id.
    /// </summary>
    public IReadOnlyList<SpeedupBalance> SpeedupHistory => _rewardConfiguration?.SpeedupHistory.GetValueOrDefault(Account.RokId.Trim())?.ToArray() ?? [];
    private AppConfiguration? _rewardConfiguration;
    private IReadOnlyList<GatheringEntry> _resourceGathering;
    private IReadOnlyList<BarbarianEntry> _resourceBattles;
    private IReadOnlyList<OtherRewardReport> _resourceReports;
    private IReadOnlyList<TradeReport> _resourceTrades;
    /// <summary>
    /// Caches the configuration and report lists for every later RefreshRewardBalances call.
    /// Omitted lists become empty, then balances are recomputed at once.
    /// </summary>
    public void UpdateRewardBalances(AppConfiguration configuration,IReadOnlyList<GatheringEntry> gathering,IReadOnlyList<BarbarianEntry> battles,IReadOnlyList<OtherRewardReport> reports,IReadOnlyList<GatheringBonusEntry>? bonuses=null,IReadOnlyList<FortReport>? forts=null,IReadOnlyList<TradeReport>? trades=null)
    { _rewardConfiguration = configuration;_resourceGathering = gathering;_resourceBattles=battles;_resourceReports=reports;_chestBonuses=bonuses??[];_chestForts=forts??[];_resourceTrades=trades??[]; RefreshRewardBalances(); }
    /// <summary>
    /// GoldHeads is raised only if it drifted from the displayed value. Material stock and planning
    /// refresh before the chests, counters and speedups. A blank id skips every baseline, so the
    /// counters and speedups fall back to the raw screenshot text.
    /// </summary>
    public void RefreshRewardBalances()
    { if (_displayedGoldHeads != GoldHeads) { _displayedGoldHeads = GoldHeads; Raise(nameof(GoldHeads)); } Raise(nameof(ResourceLastRead)); RefreshMaterialStock(); RefreshMaterialPlanning(); var configuration = _rewardConfiguration ?? new AppConfiguration { Accounts=[Account] }; var id = Account.RokId.Trim(); var now = DateTimeOffset.UtcNow; RefreshResourceChests(configuration,now);
      var bagBase = id.Length==0 ? null : ItemResourceBalance.Baseline(configuration,id);
      var cityBase = id.Length==0 ? null : VillageResourceEstimate.Baseline(configuration,id);
      var bag = bagBase is null ? null : ItemResourceBalance.Calculate(id, bagBase, _resourceReports, _resourceBattles, now,configuration,_chestBonuses,_chestForts);
      var city = cityBase is null ? null : VillageResourceEstimate.Calculate(id,cityBase,_resourceGathering,now,DailyChestRewards.Claims(configuration,id),_resourceTrades,configuration).Current;
      // The item column runs from baseline to calculated balance when both exist, otherwise it
      // shows the exact FromItems amount. The city column does the same with the village estimate,
      // otherwise it shows Total − FromItems only when Total is at least FromItems. Example:
      // totals of 5,000,000 and 2,000,000 give a city counter of 3,000,000 at both ends. A column
      // that cannot be derived is null.
      ResourceCounterRow Row(string name,ResourceAmount raw,Func<FarmResourceSnapshot,decimal> amount) { ResourceCounter? item = bagBase is not null && bag is not null ? ResourceCounter.From(amount(bagBase),amount(bag)) : VillageResourceEstimate.TryAmount(raw.FromItems,out var exact)?ResourceCounter.From(exact,exact):null; ResourceCounter? city_ = cityBase is not null && city is not null ? ResourceCounter.From(amount(cityBase),amount(city)) : VillageResourceEstimate.TryAmount(raw.Total,out var total) && VillageResourceEstimate.TryAmount(raw.FromItems,out var fromItems) && total>=fromItems ? ResourceCounter.From(total-fromItems,total-fromItems):null; return new(name,item,city_); }
      // Only food, wood, stone and gold get counters; crystals are not included.
      var b=Account.Resources.Breakdown; var rows = new[]{Row("Food",b.Food,s=>s.Food),Row("Wood",b.Wood,s=>s.Wood),Row("Stone",b.Stone,s=>s.Stone),Row("Gold",b.Gold,s=>s.Gold)};
      if (!ResourceCounters.SequenceEqual(rows)) { ResourceCounters = rows; Raise(nameof(ResourceCounters)); }
      // Prefers the estimated minutes, then the raw screenshot text parsed as minutes, and shows
      // "—" when neither exists.
      string Duration(decimal? current,string raw) { return current is { } m ? SpeedupDuration(m) : SpeedupBalanceEstimate.TryMinutes(raw,out var fallback) ? SpeedupDuration(fallback):"—"; }
      var speedupBase=id.Length==0?null:SpeedupBalanceEstimate.Baseline(configuration,id); var speedups=speedupBase is null?null:SpeedupBalanceEstimate.Calculate(id,speedupBase,_resourceBattles,DailyChestRewards.Claims(configuration,id),now,_resourceReports,WeeklyVipShopRewards.Claims(configuration,id),_chestForts,configuration);
      // Training and universal speedups are also kept as minute counts, taken from the estimate or
      // the parsed raw text.
      CurrentBuildingSpeedups = Duration(speedups?.Building,Account.Resources.Speedups.Building); CurrentResearchSpeedups = Duration(speedups?.Research,Account.Resources.Speedups.Research); CurrentTrainingSpeedups = Duration(speedups?.Training,Account.Resources.Speedups.Training); TrainingSpeedupMinutes=speedups?.Training??(SpeedupBalanceEstimate.TryMinutes(Account.Resources.Speedups.Training,out var trainingMinutes)?trainingMinutes:null); UniversalSpeedupMinutes=speedups?.Universal??(SpeedupBalanceEstimate.TryMinutes(Account.Resources.Speedups.Universal,out var universalMinutes)?universalMinutes:null); CurrentHealingSpeedups = Duration(speedups?.Healing,Account.Resources.Speedups.Healing); CurrentUniversalSpeedups = Duration(speedups?.Universal,Account.Resources.Speedups.Universal); Raise(nameof(CurrentBuildingSpeedups)); Raise(nameof(CurrentResearchSpeedups)); Raise(nameof(CurrentTrainingSpeedups)); Raise(nameof(CurrentHealingSpeedups)); Raise(nameof(CurrentUniversalSpeedups)); Raise(nameof(SpeedupHistory)); }
    /// <summary>
    /// Example: 3000 minutes gives 2 days, 120 minutes left gives 2 h, and 3000 % 60 gives 0, so
    /// "2d 2h 0m". Fractional minutes keep up to three decimals: 90.5 gives "0d 1h 30.5m".
    /// </summary>
    static string SpeedupDuration(decimal minutes) => System.FormattableString.Invariant($"{Math.Floor(minutes/1440):0}d {Math.Floor((minutes%1440)/60):0}h {(minutes%60):0.###}m");

}
