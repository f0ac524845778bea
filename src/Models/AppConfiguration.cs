using System.Text.Json;
using System.Text.Json.Serialization;
using RokAccountNotes.Services;

namespace RokAccountNotes.Models;

/// <summary>Contains persisted application data.</summary>
public sealed class AppConfiguration
{
    /// <summary>
    /// Newly built configurations are stamped with this value through SchemaVersion; raise it
    /// whenever the saved shape changes so older documents can be told apart.
    /// </summary>
    public const int CurrentSchemaVersion = 41;
    /// <summary>Indicates whether battle observations may be shared with the website. The feature is disabled; any saved true value is ignored.</summary>
    public bool ShareBattleObservations { get => false; set { } }
    /// <summary>Stores the accepted community participation policy version.</summary>
    public int CommunityParticipationVersion { get; set; }
    /// <summary>Stores when the community participation policy was accepted or declined.</summary>
    public DateTimeOffset? CommunityParticipationAcceptedUtc { get; set; }
    /// <summary>Indicates that the first-start guided setup should be opened when the main application loads.</summary>
    public bool SetupGuidePending { get; set; }
    /// <summary>Timestamp of the last global dashboard "mark all as sent" action.</summary>
    public DateTimeOffset? DeliveriesResetUtc { get; set; }
    /// <summary>Timestamp of the last global "mark all as fulfilled" action.</summary>
    public DateTimeOffset? IncomingDeliveriesResetUtc { get; set; }
    /// <summary>
    /// Collects JSON properties that have no matching member, so fields this schema does not know
    /// are kept in memory and written back on save instead of being dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    /// <summary>Prevents migrated kingdom branding from being rebuilt after the user resets it.</summary>
    public bool KingdomProfilesMigrated { get; set; }
    /// <summary>Indicates that the saved resource history uses account identities instead of slot numbers as history keys.</summary>
    public bool AccountResourceHistoryUsesIdentities { get; set; }

    /// <summary>
    /// Starting set of three accounts, slots 1 to 3: one normal client and two Sandboxie boxes.
    /// Slot numbers must stay in step with the Slot switch in InstanceDescription.
    /// </summary>
    public static AppConfiguration CreateDefault() => new()
    {
        Accounts =
        [
            AccountSettings.Create(1, RokInstanceType.Normal, null, "#FF8064A2"),
            AccountSettings.Create(2, RokInstanceType.Sandboxie, "Box_Alpha", "#FF9A5D2D"),
            AccountSettings.Create(3, RokInstanceType.Sandboxie, "Box_Beta", "#FF2D7D9A")
        ]
    };

    /// <summary>Contains locally saved same-kingdom login accounts.</summary>
    public NotesLoginSettings NotesLogin { get; set; } = new();
    /// <summary>Contains the last reviewed update notes version.</summary>
    public string LastShownNotesVersion { get; set; } = "";
    /// <summary>Links an existing connected website account to each ROK account.</summary>
    public List<LinkedWebsiteAccount> WebsiteAccountLinks { get; set; } = [];
    public ReportManagerImportSettings ReportManagerImport { get; set; } = new();
    /// <summary>
    /// Built with the default comparer.
    /// </summary>
    public HashSet<string> DeletedLearningIssueOccurrences { get; set; } = new();

    /// <summary>Saved local ROK Simulator duel settings and enemy presets.</summary>
    public SimulatorSettings Simulator { get; set; } = new();
    /// <summary>Order of the header actions. Item identifiers are stable.</summary>
    public List<string> HeaderActionOrder { get; set; } = [];
    /// <summary>Dashboard tile order. Tile identifiers are stable keys.</summary>
    public List<string> DashboardTileOrder { get; set; } = [];
    /// <summary>Which dashboard tiles are hidden per player.</summary>
    public Dictionary<string, List<string>> DashboardHiddenTiles { get; set; } = new();
    public List<StockBooking> StockBookings { get; set; } = [];
    /// <summary>Current and previous speedup balances per account code and unit slug.</summary>
    public Dictionary<string, List<SpeedupBalance>> SpeedupHistory { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Last All Lords bag quantities per account code and bag number.</summary>
    public Dictionary<string, BagTokenSnapshot> BagTokens { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Archived gem wallet history per account code.</summary>
    public Dictionary<string, GemWalletState> GemWallets { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// A document without this property gets CurrentSchemaVersion from the initializer.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public GeneralSettings General { get; set; } = new();
    /// <summary>Saved combat settings changes per account.</summary>
    public Dictionary<string, List<CombatSettingsChange>> CombatHistory { get; set; } = new(StringComparer.Ordinal);
    /// <summary>External healing-potion observations.</summary>
    public Dictionary<string, List<HealingPotionObservation>> HealingPotionObservations { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Maximum Action Points per account identity, used for the AP field tile on the Farms tab.</summary>
    public Dictionary<string, ActionPointSettings> ActionPoints { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Configured remote services, including the alliance website.</summary>
    public List<WebsiteConnectionSettings> WebsiteConnections { get; set; } = [];
    /// <summary>Website-supplied same-kingdom profile branding. Saved accounts retain only the kingdom identifier.</summary>
    public List<KingdomProfile> Kingdoms { get; set; } = [];
    public List<AccountSettings> Accounts { get; set; } = [];
    public List<FarmAlarm> FarmAlarms { get; set; } = [];
    /// <summary>Local editing preserved separately for each same-kingdom farm.</summary>
    public Dictionary<string, FarmSyncDraft> FarmSyncDrafts { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Local same-kingdom farm list, separate from the website's alliance farm list.</summary>
    public List<FarmCacheEntry> FarmCache { get; set; } = [];
    public List<LocalFarmSettings> LocalFarms { get; set; } = [];
    /// <summary>Locally archived account farms.</summary>
    public List<LocalFarmSettings> ArchivedAccountFarms { get; set; } = [];
    /// <summary>Optional known VIP level per ROK ID.</summary>
    public Dictionary<string, int> FarmVipLevels { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Optional Gold head per ROK ID.</summary>
    public Dictionary<string, CommanderSetup> FarmGoldHeads { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Local-only “Log-In Guide” per farm.</summary>
    public Dictionary<string, VipDailyJournal> VipDailyJournals { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Current cached-report settings.</summary>
    public Dictionary<string, FarmMailCacheSettings> FarmMailCaches { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Local drafts preserved separately for every account on the shared dashboard.</summary>
    public Dictionary<string, AccountSyncDraft> AccountSyncDrafts { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Saved daily, weekly, monthly, quarterly and yearly completion state per farm.</summary>
    public Dictionary<string, RecurringChecklistState> FarmRecurringChecklists { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Local resource history for additional farms, keyed by ROK ID.</summary>
    public Dictionary<string, List<FarmResourceSnapshot>> FarmResourceHistory { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Resource history for the main accounts, kept in one shared dictionary.</summary>
    public Dictionary<string, List<FarmResourceSnapshot>> AccountResourceHistory { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Per-village resource baselines.</summary>
    public Dictionary<string, FarmResourceSnapshot> VillageResourceBaselines { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Time of the latest resource reading from the game screen.</summary>
    public Dictionary<string, DateTimeOffset> FarmResourceScreenReadUtc { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, FarmResourceSnapshot> ItemResourceBaselines { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Speedup balance baselines, keyed per account.</summary>
    public Dictionary<string, SpeedupBalance> SpeedupBaselines { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, Dictionary<int, ResourceChestBaseline>> ResourceChestBaselines { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Nullable, but starts at 0 rather than null; null is only possible when the saved document
    /// holds an explicit null.
    /// </summary>
    public int? DailyChestTwoMaterialQuality { get; set; } = 0;
    public List<DailyTaskDefinition> GlobalDailyTasks { get; set; } = [];
    /// <summary>
    /// Values are PNG images encoded as Base64 strings, keyed by commander.
    /// </summary>
    public Dictionary<string, string> CommanderPortraitsPngBase64 { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> CommanderSkillImagesPngBase64 { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Portraits and skill images the user hides.</summary>
    public HashSet<string> HiddenCommanderPortraits { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Per-commander time of the last start-up import attempt.</summary>
    public Dictionary<string, DateTimeOffset> CommanderPortraitImportAttempts { get; set; } = new(StringComparer.Ordinal);
    public List<CommanderCatalogEntry> CustomCommanders { get; set; } = [];
    public Dictionary<string, CommanderCatalogEntry> CommanderCatalogOverrides { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Settings for the saved login accounts.
/// </summary>
public sealed class NotesLoginSettings
{
    public string LastUsername { get; set; } = "";
    public string LinkedNotesUsername { get; set; } = "";
    public WebsiteLoginReference? LinkedWebsiteLogin { get; set; }
}

/// <summary>Well-known entries that the program creates on first run.</summary>
public static class BuiltInWebsiteConnections
{
    public const string AllianceId = "alliance-website";
    public const string AllianceName = "Alliance Home";
    public const string AllianceBaseUrl = "https://alliance-home.example";
    public const string X41Id = "x41-melnomex";
    public const string X41Name = "X41 Melnomex";
    public const string X41BaseUrl = "https://x41-melnomex.example";

    /// <summary>Ensures the alliance site is in the list. It does not modify an entry that already exists.</summary>
    public static WebsiteConnectionSettings EnsureAllianceWebsite(AppConfiguration configuration)
    {
        var existing = configuration.WebsiteConnections
            .FirstOrDefault(s => string.Equals(s.BaseUrl.TrimEnd('/'), AllianceBaseUrl, StringComparison.OrdinalIgnoreCase));
        // An existing entry is returned unchanged, keeping the user's name, Enabled flag and Id
        // edits.
        if (existing is not null)
        {
            return existing;
        }

        // Only reached when no entry matches, so each call adds at most one entry and repeated
        // calls leave the list unchanged.
        var alliance = new WebsiteConnectionSettings { Id = AllianceId, Name = AllianceName, BaseUrl = AllianceBaseUrl };
        configuration.WebsiteConnections.Add(alliance);
        return alliance;
    }
}

/// <summary>One remote service.</summary>
public sealed class WebsiteConnectionSettings
{
    /// <summary>
    /// A new random 32-character hex id for each instance, so two entries created separately never
    /// share an Id unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");   // stable key
    public string Name { get; set; } = "Website";
    public string BaseUrl { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>Same-kingdom branding provided by the website. Notification/alarm sound overrides are user preferences.</summary>
public sealed class KingdomProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"Kingdom {Number}" : $"K{Number} · {Name}";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string WebsiteConnectionId { get; set; } = "";
    /// <summary>
    /// Defaults to stage 4 when a profile is created or the property is missing from the saved
    /// document.
    /// </summary>
    public int KvkStage { get; set; } = 4;
    /// <summary>
    /// Saved as the enum member name rather than its number. A null value means no override is set.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<NotificationSound>))]
    public NotificationSound? NotificationSoundOverride { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<NotificationSound>))]
    public NotificationSound? AlarmSoundOverride { get; set; }
}

/// <summary>
/// Points to a website connection by its Id and names the account by RokId.
/// </summary>
public sealed class WebsiteLoginReference
{
    /// <summary>
    /// A login reference created without a connection id points to the X41 entry.
    /// </summary>
    public string WebsiteConnectionId { get; set; } = BuiltInWebsiteConnections.X41Id;
    public string RokId { get; set; } = "";
}

/// <summary>
/// Report caching is off by default.
/// </summary>
public sealed class FarmMailCacheSettings
{
    public bool Enabled { get; set; }
    /// <summary>Directory of the cached JSON report files for this account.</summary>
    public string Directory { get; set; } = "";
    /// <summary>Optional explicit anchor.</summary>
    public DateTimeOffset? ReportsSinceUtc { get; set; }
}

/// <summary>A same-kingdom farm returned by the website or saved only in this program's local farm cache.</summary>
public sealed class FarmCacheEntry
{
    public bool IsLinked { get; set; }
    public string WebsiteConnectionId { get; set; } = "";
    public string MainRokId { get; set; } = "";
    public string RokId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kingdom { get; set; } = "";
    public string KingdomId { get; set; } = "";
    /// <summary>
    /// Starts at 1 for a new entry.
    /// </summary>
    public int Version { get; set; } = 1;
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// Resource names compare without regard to case, so "Food" and "food" address the same entry
    /// on an object built here.
    /// </summary>
    public Dictionary<string, string> Resources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<FarmChecklistDraftItem> Checklist { get; set; } = [];
    public DateTimeOffset CachedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Locally saved farm settings.</summary>
public sealed class LocalFarmSettings
{
    public string RokId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kingdom { get; set; } = "";
    public string KingdomId { get; set; } = "";
    public string AccentColor { get; set; } = "#FF9A61C8";
    public Dictionary<string, string> Resources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<FarmChecklistDraftItem> Checklist { get; set; } = [];
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Local-only draft for an additional account queued for website sync.</summary>
public sealed class AccountSyncDraft
{
    /// <summary>
    /// Version of the draft.
    /// </summary>
    public long Version { get; set; }
    public string WebsiteConnectionId { get; set; } = "";
    public string OwnerRokId { get; set; } = "";
    public string Kind { get; set; } = "additional";
    public string RokId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// An empty JSON object until the draft has content.
    /// </summary>
    public string DocumentJson { get; set; } = "{}";
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Secondary-farm values queued for website synchronisation.</summary>
public sealed class FarmSyncDraft
{
    public Dictionary<string, string> Resources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<FarmChecklistDraftItem> Checklist { get; set; } = [];
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Serializable farm-checklist entry.</summary>
public sealed class FarmChecklistDraftItem
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public bool IsCompleted { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<ChecklistRecurrence>))]
    public ChecklistRecurrence Recurrence { get; set; }
    public string RecurrenceKey { get; set; } = "";
    public bool KeepCompletedVisible { get; set; }
}

/// <summary>Resource amounts captured at a point in time.</summary>
public sealed class FarmResourceSnapshot
{
    /// <summary>
    /// A new snapshot is stamped with the time it was created, in UTC.
    /// </summary>
    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public decimal Food { get; set; }
    public decimal Wood { get; set; }
    public decimal Stone { get; set; }
    public decimal Gold { get; set; }
    /// <summary>
    /// Not saved; recomputed from the four amounts. For example, Food 100, Wood 50, Stone 0 and
    /// Gold 25 give 175.
    /// </summary>
    [JsonIgnore]
    public decimal Total => Food + Wood + Stone + Gold;
}

public sealed class GeneralSettings
{
    /// <summary>Rectangle of the board window's "Analyse" workspace.</summary>
    public DashboardWindowPlacement WorkspacePlacement { get; set; } = new() { Width = 1080, Height = 620 };
    /// <summary>
    /// Struct or class default applies; no initializer is given here.
    /// </summary>
    public DashboardDateRange BarbarianStatisticsDates { get; set; }
    /// <summary>Local tile visibility preference per player (keyed by the login account's rokId).</summary>
    public HashSet<string> DashboardHiddenAccounts { get; set; } = new();
    /// <summary>Ally dashboard only: detected battle/march status lines under each tile.</summary>
    public bool ShowDetectedActivityLines { get; set; } = true;
    public TaskReminderSettings TaskReminders { get; set; } = new();
    /// <summary>Kingdom inclusion/exclusion filter.</summary>
    public bool EnableKingdomFilter { get; set; }
    /// <summary>Kingdom identifiers to include when filtering is enabled.</summary>
    public List<string> SelectedKingdoms { get; set; } = [];
    /// <summary>The dashboard window's previous position and size.</summary>
    public DashboardWindowPlacement DashboardPlacement { get; set; } = new();
    public MonitorIdentity? TargetMonitor { get; set; }
    /// <summary>
    /// Action Points spent per fort; defaults to 140.
    /// </summary>
    public int FortActionPointCost { get; set; } = 140;
    public int AccountCount { get; set; } = 3;
    public bool StartWithWindows { get; set; } = true;
    public bool StartInTray { get; set; } = true;
    public string NotificationMonitorDeviceName { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter<NotificationPopupPosition>))]
    public NotificationPopupPosition NotificationPopupPosition { get; set; } = NotificationPopupPosition.BottomRight;
    [JsonConverter(typeof(JsonStringEnumConverter<NotificationSound>))]
    public NotificationSound NotificationSound { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<NotificationSound>))]
    public NotificationSound AlarmSound { get; set; } = NotificationSound.DeepPulse;
    public DateTimeOffset? CombatBalanceStartUtc { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 15;
    public string TextColor { get; set; } = "#FFF2F2F2";
    public string BodyColor { get; set; } = "#FF202020";
    /// <summary>
    /// Polling interval in milliseconds; 750 means about 1.3 polls per second.
    /// </summary>
    public int PollIntervalMs { get; set; } = 750;
    public string LastLoginRokId { get; set; } = "";
    public List<string> LinkedLoginRokIds { get; set; } = [];
    /// <summary>Saved website logins.</summary>
    public List<WebsiteLoginReference> WebsiteLogins { get; set; } = [];
    /// <summary>Display order of the farms.</summary>
    public List<string> FarmDisplayOrder { get; set; } = [];
    /// <summary>Keys of notifications already shown since the last deliberate clear.</summary>
    public List<string> SeenNotificationKeys { get; set; } = [];
}

/// <summary>A window's rectangle.</summary>
public sealed class DashboardWindowPlacement
{
    /// <summary>
    /// False means the saved rectangle has not been recorded yet.
    /// </summary>
    public bool IsSet { get; set; }
    public bool IsMaximized { get; set; }
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// Defaults of 1380 by 820, which GeneralSettings overrides to 1080 by 620 for the workspace.
    /// </summary>
    public double Width { get; set; } = 1380;
    public double Height { get; set; } = 820;
}

public sealed class AccountSettings
{
    /// <summary>
    /// Keeps unknown per-account JSON properties so they are written back on save rather than lost.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    /// <summary>
    /// Nullable; null means not set, which is distinct from false.
    /// </summary>
    public bool? MailCacheImportEnabled { get; set; }
    public string MailCacheDirectory { get; set; } = "";
    public string SyncId { get; set; } = "";
    public string SyncOwnerRokId { get; set; } = "";
    public string SyncKind { get; set; } = "";
    public long SyncVersion { get; set; }
    public bool Enabled { get; set; } = true;
    public int Slot { get; set; }
    public int DisplayOrder { get; set; }
    public string AccountName { get; set; } = "Account";
    public bool UseSpecialUnit { get; set; } = true;
    /// <summary>Physical account/client category.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<RokInstanceType>))]
    public RokInstanceType InstanceType { get; set; }
    public string? SandboxName { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<AccountMode>))]
    public AccountMode Mode { get; set; }
    public string Kingdom { get; set; } = "";
    public string KingdomId { get; set; } = "";
    public bool UseKingdomWebsite { get; set; } = true;
    public string WebsiteConnectionId { get; set; } = "";
    public string RokId { get; set; } = "";
    /// <summary>Null means the level has not been confirmed yet.</summary>
    public int? VipLevel { get; set; }
    public int CivilizationId { get; set; }
    public int? CivilizationBuffId { get; set; }
    public string HeaderColor { get; set; } = "#FF8064A2";
    public int WidthPx { get; set; } = 1400;
    public int HeightPx { get; set; } = 360;
    /// <summary>
    /// Five column widths, summing to 100.
    /// </summary>
    public double[] ColumnPercentages { get; set; } = [26, 25, 20, 7, 22];
    public WindowPlacement Position { get; set; } = new();
    public string Note1 { get; set; } = "";
    public string Note2 { get; set; } = "";
    public CommanderSetup Commanders { get; set; } = CommanderSetup.CreateDefault();
    public EquipmentSetup Equipment { get; set; } = EquipmentSetup.CreateDefault();
    public MaterialChecks Materials { get; set; } = new();
    public BuffSetup Buffs { get; set; } = new();
    public TroopRoster Troops { get; set; } = new();
    public ResourceValues Resources { get; set; } = new();
    public AccountStatistics Statistics { get; set; } = new();
    /// <summary>Armaments counted from inventory screenshots; they are kept with the equipment.</summary>
    [JsonIgnore]
    public List<InventoryItem> ArmamentInventory => Equipment.ArmamentInventory;
    public List<NoteTask> Tasks { get; set; } = [];
    /// <summary>Scheduled future tasks.</summary>
    public List<NoteTask> FutureTasks { get; set; } = [];
    public List<AccountAlarm> Alarms { get; set; } = [];

    /// <summary>Saved daily/weekly/monthly/quarterly/yearly completion state.</summary>
    public RecurringChecklistState RecurringChecklist { get; set; } = new();

    /// <summary>
    /// Computed only, never saved. Slots 1 to 3 map to the boxes named in CreateDefault; any other
    /// slot shows as "Account N", for example slot 5 gives "Account 5".
    /// </summary>
    [JsonIgnore]
    public string InstanceDescription => Slot switch
    {
        1 => "Normal ROK client",
        2 => "Sandboxie-Box Box_Alpha",
        3 => "Sandboxie-Box Box_Beta",
        _ => $"Account {Slot}"
    };

    /// <summary>
    /// DisplayOrder starts equal to the slot, so default accounts sort by slot. UseKingdomWebsite
    /// is set to false here even though the property initializer defaults to true for deserialized
    /// accounts.
    /// </summary>
    public static AccountSettings Create(int slot, RokInstanceType type, string? sandbox, string color) => new()
    {
        Slot = slot,
        UseKingdomWebsite = false,
        DisplayOrder = slot,
        InstanceType = type,
        SandboxName = sandbox,
        AccountName = $"Account {slot}",
        HeaderColor = color
    };
}

/// <summary>
/// Resource amounts are kept as strings.
/// </summary>
public sealed class ResourceValues
{
    public string Food { get; set; } = "";
    public string Wood { get; set; } = "";
    public string Stone { get; set; } = "";
    public string Gold { get; set; } = "";
    public string Training { get; set; } = "";
    public string Healing { get; set; } = "";
    public string Universal { get; set; } = "";
    public ResourceStock Main { get; set; } = new();
    /// <summary>Three fixed account rows.</summary>
    public List<FarmResourceStock> Farms { get; set; } = CreateFarmRows();
    public ResourceBreakdown Breakdown { get; set; } = new();
    public SpeedupBreakdown Speedups { get; set; } = new();
    public DateTimeOffset? LastResourceImportUtc { get; set; }
    public DateTimeOffset? LastSpeedupImportUtc { get; set; }

    /// <summary>
    /// Always three rows, each a separate instance, so editing one row never changes another.
    /// </summary>
    public static List<FarmResourceStock> CreateFarmRows() =>
        Enumerable.Range(0, 3).Select(_ => new FarmResourceStock()).ToList();
}

/// <summary>Item and calculated totals per visible resource tile.</summary>
public sealed class ResourceBreakdown
{
    public ResourceAmount Food { get; set; } = new();
    public ResourceAmount Wood { get; set; } = new();
    public ResourceAmount Stone { get; set; } = new();
    public ResourceAmount Gold { get; set; } = new();
    public ResourceAmount Crystals { get; set; } = new();
}

public sealed class ResourceAmount
{
    public string FromItems { get; set; } = "";
    public string Total { get; set; } = "";
}

public sealed class SpeedupBreakdown
{
    public string Building { get; set; } = "";
    public string Research { get; set; } = "";
    public string Training { get; set; } = "";
    public string Healing { get; set; } = "";
    public string Universal { get; set; } = "";
}

/// <summary>
/// Base type for FarmResourceStock.
/// </summary>
public class ResourceStock
{
    public string Food { get; set; } = "";
    public string Wood { get; set; } = "";
    public string Stone { get; set; } = "";
    public string Gold { get; set; } = "";
}

/// <summary>
/// Adds AccountCode to the four resource fields.
/// </summary>
public sealed class FarmResourceStock : ResourceStock
{
    public string AccountCode { get; set; } = "";
}
