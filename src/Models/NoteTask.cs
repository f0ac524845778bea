/*
 * Mutable data classes for an account's saved notes, read and written with System.Text.Json: task
 * schedules and alarms, material-forecast and calculator state, troop and buff imports, commander
 * rows, equipment sets with armaments, and checklist tasks. Most lists, arrays and nested objects
 * are created by property initializers, so a new object, or one read from JSON that lacks those
 * properties, starts with non-null, fixed-size containers. Enum properties use string converters
 * and computed properties carry JsonIgnore, so only stored fields round-trip. CommanderSkill and
 * NoteTask get their display text from catalog and protection services instead of storing it, and
 * the CreateDefault factories set up the fixed row and slot layouts.
 */
using System.Text.Json.Serialization;
using RokAccountNotes.Services;

namespace RokAccountNotes.Models;

/// <summary>A small structured schedule used by every player-added task.</summary>
public sealed class TaskSchedule
{
    /// <summary>
    /// The string converter writes the enum member name instead of its number, so saved notes still
    /// read correctly if the enum's numeric values change.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<TaskScheduleKind>))]
    public TaskScheduleKind Kind { get; set; }
    /// <summary>
    /// Null when no next occurrence has been computed or set.
    /// </summary>
    public DateTimeOffset? NextDueUtc { get; set; }
    /// <summary>0 = Sunday through 6 = Saturday.</summary>
    public int Weekday { get; set; } = 1;
    /// <summary>Local clock time for fixed recurrences, expressed as minutes elapsed from local midnight.</summary>
    public int TimeOfDayMinutes { get; set; } = 18 * 60;
    /// <summary>Count for the interval recurrences.</summary>
    public int IntervalValue { get; set; } = 1;
    /// <summary>
    /// Stored by name, like Kind; defaults to Days with IntervalValue 1, meaning one day.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<TaskIntervalUnit>))]
    public TaskIntervalUnit IntervalUnit { get; set; } = TaskIntervalUnit.Days;
}

/// <summary>A user/calculator task alarm. Blocked and scheduled states are automatic.</summary>
public sealed class AccountAlarm
{
    /// <summary>
    /// Each new instance gets a fresh Guid; deserialization replaces it with the saved one, so
    /// identity holds across reloads.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Reason { get; set; } = "";
    /// <summary>
    /// Unlike RepeatSchedule this is not nullable, so every alarm carries a concrete due instant.
    /// </summary>
    public DateTimeOffset DueAtUtc { get; set; }
    public TaskSchedule? RepeatSchedule { get; set; }
    /// <summary>
    /// Set to the construction time when the object is created; a stored value from JSON replaces
    /// it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string LinkedTaskKey { get; set; } = "";
}

/// <summary>An alarm together with the farm account it belongs to.</summary>
public sealed class FarmAlarm
{
    public string FarmRokId { get; set; } = "";
    public string FarmName { get; set; } = "";
    /// <summary>
    /// Initialized to a new AccountAlarm, so Alarm is non-null after construction and that default
    /// alarm already has its own Id.
    /// </summary>
    public AccountAlarm Alarm { get; set; } = new();
}

/// <summary>Last supported report choices saved by the player's checkboxes.</summary>
public sealed class MaterialChecks
{
    public bool ForecastAllTimeSupply { get; set; }
    /// <summary>
    /// Supply, daily chests, VIP and production forecasts default to on; the all-time supply and
    /// the four weekly quality forecasts default to off.
    /// </summary>
    public bool ForecastSupply { get; set; } = true;
    public bool ForecastWeeklyGray { get; set; }
    public bool ForecastWeeklyBlue { get; set; }
    public bool ForecastWeeklyPurple { get; set; }
    public bool ForecastWeeklyGold { get; set; }
    public bool ForecastDailyChests { get; set; } = true;
    public bool ForecastVip { get; set; } = true;
    public bool ForecastProduction { get; set; } = true;
    public DateTimeOffset? PermanentSupplyReadyUtc { get; set; }
    public List<MaterialStockCredit> StockCredits { get; set; } = new();
    /// <summary>
    /// Uses the default string comparer, so ids are matched case-sensitively and adding a duplicate
    /// id has no effect.
    /// </summary>
    public HashSet<string> DailySupportPurchaseIds { get; set; } = new();
    public int? ProducingMaterialIndex { get; set; }
    public int ProductionPacketSeconds { get; set; }
    public DateOnly? ProductionLastDayUtc { get; set; }
    public bool DailySupportEnabled { get; set; }
    public int DailySupportDaysRemaining { get; set; }
    public DateOnly? DailySupportLastDayUtc { get; set; }
    public bool Leather { get; set; }
    public bool Iron { get; set; }
    public bool Ebony { get; set; }
    public bool AnimalBone { get; set; }
    /// <summary>
    /// Sized to four entries, the same count as the four material flags above.
    /// </summary>
    public long[] CraftingsByMaterial { get; set; } = new long[4];
    /// <summary>Last import/snapshot base time. Not shown as a date; calculations add timers after it.</summary>
    public DateTimeOffset? LastUpdatedUtc { get; set; }
    /// <summary>
    /// Kept apart from Calculator.PacketDurationSeconds; the two values are stored independently.
    /// </summary>
    public int PacketDurationSeconds { get; set; }
    public long TotalCraftingsRequired { get; set; }
    public DateTimeOffset? EstimatedReadyUtc { get; set; }
    /// <summary>
    /// Created by default, so nested calculator state is never null on a new object.
    /// </summary>
    public MaterialCalculatorState Calculator { get; set; } = new();
}

/// <summary>Last editable calculator state the player saved with the account.</summary>
public sealed class MaterialCalculatorState
{
    public DateTimeOffset? RewardBaselineUtc { get; set; }
    public int PacketDurationSeconds { get; set; }
    public bool HasSavedDuration { get; set; }
    /// <summary>
    /// Four entries, one for each material column used by the calculator arrays below.
    /// </summary>
    public int[] WishlistGray { get; set; } = new int[4];
    /// <summary>Independent reward ledger: Gray, Blue, Purple, Gold.</summary>
    public int[][] AppliedRewardMaterials { get; set; } = Enumerable.Range(0, 4).Select(_ => new int[5]).ToArray();
    /// <summary>Pre-V3 crafting ledger. Only used for one-time migration of old notes.</summary>
    public int[] AppliedRewardChests { get; set; } = new int[5];
    /// <summary>Pre-V3 weekly choice ledger. Only used for one-time migration of old notes.</summary>
    public int[] AppliedWeeklyChoiceChests { get; set; } = new int[5];
    public int TargetQuality { get; set; } = 4;
    public int[] Required { get; set; } = new int[4];
    /// <summary>
    /// Four rows of five counts; Select builds a separate array per row, because repeating one
    /// array instance would make all four rows share and overwrite the same counts.
    /// </summary>
    public int[][] Owned { get; set; } = Enumerable.Range(0, 4).Select(_ => new int[5]).ToArray();
    /// <summary>
    /// Five entries, matching the row width of Owned and AppliedRewardMaterials.
    /// </summary>
    public int[] RandomChests { get; set; } = new int[5];
    public int[] ChoiceChests { get; set; } = new int[5];
    public DateTimeOffset? LastScanUtc { get; set; }
}

/// <summary>March Size troop buckets and their base stats.</summary>
public sealed class TroopRoster
{
    public bool UseSpecialUnitForBaseStats { get; set; }
    /// <summary>
    /// Five rows of four counts, each row a separate array for the same reason as the calculator's
    /// jagged arrays.
    /// </summary>
    public long[][] Units { get; set; } = Enumerable.Range(0, 5).Select(_ => new long[4]).ToArray();
    /// <summary>
    /// Stored next to Units instead of being summed from it, so it keeps whatever total was last
    /// imported.
    /// </summary>
    public long TotalUnits { get; set; }
    public long TroopPower { get; set; }
    public string[] HighestTierImages { get; set; } = new string[4];
    /// <summary>
    /// Keys use the default case-sensitive ordinal string comparison.
    /// </summary>
    public Dictionary<string, MarchBaseStats> BaseStatsByType { get; set; } = new();
    public DateTimeOffset? LastImportUtc { get; set; }
}

/// <summary>Selections for the independent Buff Setup screens.</summary>
public sealed class BuffSetup
{
    public List<BuffModule> Economic { get; set; } = new();
    public List<BuffModule> Military { get; set; } = new();
    public DateTimeOffset? LastImportUtc { get; set; }
}

/// <summary>
/// One imported buff category: its display total plus the per-source values that contributed to it.
/// </summary>
public sealed class BuffModule
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Kept as imported text, not parsed to a number.
    /// </summary>
    public string Total { get; set; } = "";
    public List<BuffSourceValue> Sources { get; set; } = new();
    public int? IncludedCivilizationBuffId { get; set; }
    public DateTimeOffset? LastImportUtc { get; set; }
}

/// <summary>
/// One named contribution to a BuffModule total, kept as raw text.
/// </summary>
public sealed class BuffSourceValue
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>All ordered commander rows for the independent command-center screen.</summary>
public sealed class CommanderSetup
{
    public List<CommanderPairing> Rally { get; set; } = new();
    public List<CommanderPairing> Garrison { get; set; } = new();
    public List<CommanderPairing> Openfield { get; set; } = new();
    public DateTimeOffset? GoldHeadReportsSinceUtc { get; set; }
    public Dictionary<string, int> GoldHeadReportCredits { get; set; } = new();
    public Dictionary<string, string> RoleAssignments { get; set; } = new();
    public int? GoldHeads { get; set; }
    /// <summary>
    /// Gives 2 Rally, 2 Garrison and 7 Openfield rows; a plain new CommanderSetup() has empty lists
    /// instead.
    /// </summary>
    public static CommanderSetup CreateDefault() => new()
    {
        Rally = CreateRows(2), Garrison = CreateRows(2), Openfield = CreateRows(7)
    };
    /// <summary>
    /// Each row is a distinct CommanderPairing, so editing one row does not change another.
    /// </summary>
    static List<CommanderPairing> CreateRows(int count) => Enumerable.Range(0, count).Select(_ => new CommanderPairing()).ToList();
}

/// <summary>
/// One commander row: primary and secondary commanders, each with five skill slots, talents and
/// museum data, plus optional auxiliary skills and march stats.
/// </summary>
public sealed class CommanderPairing
{
    public bool ShowInOverview { get; set; } = true;
    public bool IsVisible { get; set; } = true;
    public AuxiliarySkillSelection? AuxiliarySkill1 { get; set; }
    public AuxiliarySkillSelection? AuxiliarySkill2 { get; set; }
    public string? PrimaryCatalogId { get; set; }
    public string? SecondaryCatalogId { get; set; }
    public MarchBaseStats BaseStats { get; set; } = new();
    public string PrimaryCommander { get; set; } = "";
    /// <summary>
    /// CreateSlots gives slots 1 through 5, so both skill lists start with five entries.
    /// </summary>
    public List<CommanderSkill> PrimarySkillDetails { get; set; } = CommanderSkill.CreateSlots();
    public string PrimarySkills { get; set; } = "";
    public string SecondaryCommander { get; set; } = "";
    public List<CommanderSkill> SecondarySkillDetails { get; set; } = CommanderSkill.CreateSlots();
    public string SecondarySkills { get; set; } = "";
    public CommanderTalentOverview PrimaryTalentOverview { get; set; } = new();
    public CommanderTalentOverview SecondaryTalentOverview { get; set; } = new();
    public CommanderMuseum PrimaryMuseum { get; set; } = new();
    public CommanderMuseum SecondaryMuseum { get; set; } = new();
    public DateTimeOffset? LastUpdatedUtc { get; set; }
}

/// <summary>A single main commander's museum level and imported buff setup.</summary>
public sealed class CommanderMuseum
{
    public int Level { get; set; }
    public List<string> Buffs { get; set; } = new();
    /// <summary>
    /// PNG bytes encoded as Base64 text; empty when no image was imported.
    /// </summary>
    public string ImagePngBase64 { get; set; } = "";
    public DateTimeOffset? LastImportUtc { get; set; }
}

/// <summary>
/// Only CatalogCommanderId and Level raise change notifications, and each of them announces the
/// catalog-derived properties as well, so bound views refresh the skill name, type, description and
/// image when either one changes.
/// </summary>
public sealed class CommanderSkill : System.ComponentModel.INotifyPropertyChanged
{
    public bool? SelectionConfirmed { get; set; }
    public string? SelectedCommanderKey { get; set; }
    /// <summary>
    /// An explicit SelectionConfirmed value wins; when it is null the slot counts as assigned if it
    /// has an import time, an image or a description. Example: null confirmation with only a
    /// description still gives true.
    /// </summary>
    [JsonIgnore] public bool IsAssigned => SelectionConfirmed ?? (LastImportUtc.HasValue || !string.IsNullOrWhiteSpace(ImagePngBase64) || !string.IsNullOrWhiteSpace(Description));
    /// <summary>
    /// Pulls generated image bytes from the commander catalog for this commander and slot and
    /// Base64-encodes them; a null result from the catalog gives an empty string.
    /// </summary>
    [JsonIgnore] public string EffectiveImagePngBase64 => CommanderGameCatalog.SkillImage(CatalogCommanderId, Slot) is { } generated ? Convert.ToBase64String(generated) : "";
    /// <summary>
    /// Setting the same value returns early, so repeated assignments raise no events.
    /// </summary>
    public int? CatalogCommanderId { get => _catalogCommanderId; set { if (_catalogCommanderId == value) return; _catalogCommanderId = value; NotifyText(); } }
    int? _catalogCommanderId;
    public int Slot { get; set; }
    int _level;
    public int Level { get => _level; set { if (_level == value) return; _level = value; NotifyText(); } }
    public bool UseImportedDescription { get; set; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void NotifyText()
    {
        // The derived properties have no setters of their own, so this one loop is how bindings
        // learn they changed; it raises one event for each of the seven names.
        foreach (var name in new[] { nameof(CatalogCommanderId), nameof(Level), nameof(CatalogText), nameof(EffectiveName), nameof(EffectiveType), nameof(EffectiveDescription), nameof(EffectiveImagePngBase64) })
            PropertyChanged?.Invoke(this, new(name));
    }
    /// <summary>
    /// Null for unassigned slots, so the Effective properties below stay empty until the slot is
    /// assigned.
    /// </summary>
    [JsonIgnore] public CatalogSkill? CatalogText => IsAssigned ? CommanderSkillCatalog.Get(CatalogCommanderId, Slot, Level) : null;
    [JsonIgnore] public string EffectiveName => CatalogText?.Name ?? "";
    /// <summary>
    /// Unassigned gives "", no catalog entry falls back to the imported Type, and otherwise slot 1
    /// is "Active" and any other slot is "Passive"; a catalog-backed slot 3 gives "Passive".
    /// </summary>
    [JsonIgnore] public string EffectiveType => !IsAssigned ? "" : CatalogText is null ? Type : Slot == 1 ? "Active" : "Passive";
    [JsonIgnore] public string EffectiveDescription => CatalogText?.Description ?? "";
    public static List<CommanderSkill> CreateSlots() => Enumerable.Range(1, 5).Select(slot => new CommanderSkill { Slot = slot }).ToList();

    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Requirement { get; set; } = "";
    public string Description { get; set; } = "";
    public string UpgradePreview { get; set; } = "";
    public string ImagePngBase64 { get; set; } = "";
    public DateTimeOffset? LastImportUtc { get; set; }
}

public sealed class CommanderTalentOverview
{
    public List<string> Lines { get; set; } = new();
    public DateTimeOffset? LastImportUtc { get; set; }
}

/// <summary>Slot-based saved-equipment screen shared with the Heroic Power window.</summary>
public sealed class EquipmentSetup
{
    /// <summary>
    /// Matches the key of one of the sets CreateDefault builds.
    /// </summary>
    public string SelectedSetKey { get; set; } = "set1";
    public List<EquipmentSet> Sets { get; set; } = new();

    /// <summary>
    /// Read from and written to the JSON property "Entries", and left out on write while null, so a
    /// null value adds nothing to saved output.
    /// </summary>
    [JsonPropertyName("Entries")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<EquipmentEntry>? LegacyEntries { get; set; }
    /// <summary>Equipment counted from inventory screenshots.</summary>
    public EquipmentInventory Inventory { get; set; } = new();
    /// <summary>Armaments counted from inventory screenshots.</summary>
    public List<InventoryItem> ArmamentInventory { get; set; } = new();
    /// <summary>Time of the first inventory screenshot that added equipment.</summary>
    public DateTimeOffset? AddedFromScreenshotUtc { get; set; }

    /// <summary>
    /// Builds eleven sets: four rally or garrison sets for structures and cities, then set1 through
    /// set7. Each set gets its own new entries and armaments.
    /// </summary>
    public static EquipmentSetup CreateDefault() => new()
    {
        Sets = [
            CreateSet("rally", "Rally Structure"), CreateSet("rally-city", "Rally City"), CreateSet("garrison", "Garrison Structure"), CreateSet("garrison-city", "Garrison City"),
            CreateSet("set1", "Set 1"), CreateSet("set2", "Set 2"), CreateSet("set3", "Set 3"), CreateSet("set4", "Set 4"),
            CreateSet("set5", "Set 5"), CreateSet("set6", "Set 6"), CreateSet("set7", "Set 7")]
    };

    public static EquipmentSet CreateSet(string key, string label) => new()
    {
        Key = key, Label = label, Entries = CreateEntries(), Armaments = ArmamentSet.CreateDefault()
    };

    /// <summary>
    /// Eight pieces in display order; the "shoes" key is shown as "Boots".
    /// </summary>
    public static List<EquipmentEntry> CreateEntries() => [
        new() { Key = "helmet", Label = "Helmet" }, new() { Key = "chest", Label = "Chest" }, new() { Key = "legs", Label = "Legs" }, new() { Key = "gloves", Label = "Gloves" },
        new() { Key = "shoes", Label = "Boots" }, new() { Key = "weapon", Label = "Weapon" }, new() { Key = "accessory1", Label = "Accessory 1" }, new() { Key = "accessory2", Label = "Accessory 2" }];
}

/// <summary>Saved-equipment pieces with one shared armament/formation set.</summary>
public sealed class EquipmentSet
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public List<EquipmentEntry> Entries { get; set; } = new();
    public ArmamentSet Armaments { get; set; } = ArmamentSet.CreateDefault();
    /// <summary>
    /// Null until a battle set has been imported.
    /// </summary>
    public BattleSetImport? BattleImport { get; set; }
    public bool FilterCavalry { get; set; }
    public bool FilterInfantry { get; set; }
    public bool FilterArcher { get; set; }
    public bool FilterSiege { get; set; }
    public DateTimeOffset? LastEquipmentImportUtc { get; set; }
}

public sealed class ArmamentSet
{
    /// <summary>Scroll, Instrument, Flag, Emblem in display order.</summary>
    public List<ArmamentSlot> Slots { get; set; } = CreateSlots();
    public string Formation { get; set; } = "";
    /// <summary>Formation skills chosen from the catalog for the formation.</summary>
    public List<string> FormationSkills { get; set; } = new();
    public DateTimeOffset? LastImportUtc { get; set; }
    /// <summary>
    /// Returns an object whose Slots initializer has already created the four default slots.
    /// </summary>
    public static ArmamentSet CreateDefault() => new();
    /// <summary>
    /// Each call returns new slot objects, so sets never share slots.
    /// </summary>
    public static List<ArmamentSlot> CreateSlots() => [
        new() { Key = "scroll", Label = "Scroll" }, new() { Key = "instrument", Label = "Instrument" }, new() { Key = "flag", Label = "Flag" }, new() { Key = "emblem", Label = "Emblem" }];
}

/// <summary>An imported armament and its up-to-four inscriptions.</summary>
public sealed class ArmamentSlot
{
    public int CatalogClassId { get; set; }
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Keys "flag" and "emblem" display each other's names, "Emblem" and "Flag"; any other key uses
    /// Label.
    /// </summary>
    [JsonIgnore] public string DisplayLabel => Key == "flag" ? "Emblem" : Key == "emblem" ? "Flag" : Label;
    public string Name { get; set; } = "";
    public List<ArmamentInscription> Inscriptions { get; set; } = new();
    public List<string> Attributes { get; set; } = new();
    public DateTimeOffset? LastImportUtc { get; set; }
}

/// <summary>A lit inscription.</summary>
public sealed class ArmamentInscription
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Bonuses are stored even when NoBonus is true; that flag decides whether they apply.
    /// </summary>
    public List<InscriptionBonus> Bonuses { get; set; } = new();
    public string ImagePngBase64 { get; set; } = "";
    /// <summary>True for the shared NO BONUS inscription, whose bonuses never apply.</summary>
    public bool NoBonus { get; set; }
}

/// <summary>One precisely imported shared inscription bonus.</summary>
public sealed class InscriptionBonus
{
    /// <summary>Attack, Defense, or HP.</summary>
    public string Stat { get; set; } = "Attack";
    public decimal Value { get; set; }
    /// <summary>
    /// Defaults to true, so a bonus counts as unconditional unless the import clears the flag.
    /// </summary>
    public bool IsUnconditional { get; set; } = true;
}

/// <summary>
/// One saved-equipment slot holding its imported name, attributes, iconic and special-talent data
/// and set bonuses.
/// </summary>
public sealed class EquipmentEntry
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Code { get; set; } = "";
    public string Details { get; set; } = "";
    public string IconicLevel { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// False only for the two accessory keys; every other slot key supports details.
    /// </summary>
    [JsonIgnore] public bool SupportsDetails => Key is not ("accessory1" or "accessory2");
    public string ImagePngBase64 { get; set; } = "";
    public List<EquipmentAttribute> Attributes { get; set; } = new();
    /// <summary>Flat iconic-skill bonuses, shared by all textual iconic levels.</summary>
    public List<EquipmentAttribute> IconicAttributes { get; set; } = new();
    public string SpecialTalentType { get; set; } = "";
    public bool HasSpecialTalent { get; set; }
    public string SetName { get; set; } = "";
    public List<EquipmentSetBonus> SetBonuses { get; set; } = new();
    public DateTimeOffset? LastImportUtc { get; set; }
}

public sealed class EquipmentAttribute
{
    public string Label { get; set; } = "";
    public decimal Value { get; set; }
    /// <summary>
    /// Kept separately from Value so the special-talent part of an attribute can be told apart from
    /// its base amount.
    /// </summary>
    public decimal SpecialTalentValue { get; set; }
    public string Unit { get; set; } = "%";
    public int IconicLevel { get; set; }
}

/// <summary>
/// A set bonus that takes effect once RequiredPieces pieces from the same set are equipped.
/// </summary>
public sealed class EquipmentSetBonus
{
    public int RequiredPieces { get; set; }
    public string Label { get; set; } = "";
    public decimal Value { get; set; }
    public string Unit { get; set; } = "%";
}

/// <summary>One checklist task, optionally linked to an equipment wishlist item.</summary>
public sealed class NoteTask
{
    /// <summary>
    /// The getter prefers the protected title for RecurrenceKey and falls back to the stored text
    /// when that title is null. The setter does nothing for reward tasks and stores "" for null. It
    /// checks IsRewardTask against whatever RecurrenceKey and stored text exist when it runs.
    /// </summary>
    public string Text { get => RewardTaskProtection.Title(RecurrenceKey) ?? _text; set { if (!IsRewardTask) _text = value ?? ""; } }
    /// <summary>
    /// Computed on every read and never serialized; both the stored text and RecurrenceKey feed the
    /// check.
    /// </summary>
    [JsonIgnore] public bool IsRewardTask => RewardTaskProtection.IsProtected(RecurrenceKey, _text);
    [JsonIgnore] public bool CanEdit => !IsRewardTask;
    public bool IsCompleted { get; set; }
    /// <summary>
    /// Stored by name like the schedule enums.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ChecklistRecurrence>))]
    public ChecklistRecurrence Recurrence { get; set; }
    public bool KeepCompletedVisible { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Empty until an order key is assigned.
    /// </summary>
    public string OrderKey { get; set; } = "";
    /// <summary>
    /// Default text for a task created without any text.
    /// </summary>
    private string _text = "New task";
    /// <summary>
    /// Besides identifying the recurring template, this key selects the protected title and reward
    /// status that Text and IsRewardTask use.
    /// </summary>
    public string RecurrenceKey { get; set; } = "";
    public string EquipmentWishlistId { get; set; } = "";
    public string EquipmentImagePngBase64 { get; set; } = "";
    /// <summary>
    /// Four entries, one for each material column.
    /// </summary>
    public int[] EquipmentMaterialsGray { get; set; } = new int[4];
}
