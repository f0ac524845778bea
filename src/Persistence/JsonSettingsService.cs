/*
 * Loads, migrates, saves and backs up the application's configuration, kept as indented JSON in
 * config.json inside the protected profile directory. LoadAsync reads the file and refuses any
 * schema above SupportedSchema. Before migrating it copies the file aside, then runs Normalize to
 * fill nulls, clean keys and carry older schemas forward, saves when something changed, and
 * applies a pending reward-import setup. SaveAsync, FullBackupAsync and SaveRecoverySnapshotAsync
 * all take a one-slot semaphore around SaveCoreAsync, so two writes never interleave. A failed
 * load or a too-new schema sets a flag that makes every later save throw.
 */
using System.IO;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;

namespace RokAccountNotes.Persistence;

public sealed class JsonSettingsService : ISettingsService
{
    private readonly ILogService _log;
    /// <summary>
    /// Highest schema this code reads and writes. Normalize stamps every configuration it processes
    /// with this value, and any configuration or file on disk that declares a higher one is
    /// refused.
    /// </summary>
    public const int SupportedSchema = 41;
    /// <summary>
    /// Set to true only by a failed load or by RequireSupportedSchema, and never reset in this
    /// class. Once it is set, every SaveCoreAsync call throws for the rest of the instance's life.
    /// </summary>
    private bool _writesBlocked;
    /// <summary>
    /// One-slot gate around SaveCoreAsync. SemaphoreSlim is not re-entrant, so code that already
    /// holds it calls SaveCoreAsync directly instead of SaveAsync. Otherwise it would wait on
    /// itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Case-insensitive matching lets differently cased property names still bind on load. The enum
    /// converter writes enums as names rather than numbers. These options are used for config.json
    /// and restores.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Current starts as a default configuration, so it is never null before LoadAsync runs. The
    /// directory path is read once here and stays fixed.
    /// </summary>
    public JsonSettingsService(ILogService log) { _log = log; Current = AppConfiguration.CreateDefault(); ConfigurationDirectory = ProtectedProfile.DirectoryPath; }
    /// <summary>
    /// True only when LoadAsync found the profile directory missing or empty and no config.json in
    /// it.
    /// </summary>
    public bool IsNewInstallation { get; private set; }
    public AppConfiguration Current { get; private set; }
    public string ConfigurationDirectory { get; }
    /// <summary>
    /// SaveCoreAsync and the recovery snapshot build their .tmp and .bak siblings by appending to
    /// this path.
    /// </summary>
    private string ConfigPath => Path.Combine(ConfigurationDirectory, "config.json");

    /// <summary>
    /// Raised only through NotifyChanged. RestoreAsync raises it after a successful save, and
    /// LoadAsync does not raise it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The pending file holds a string-to-string map that is applied onto Current. The steps run in
    /// order: copy config.json aside, apply the map, save, and only then delete the pending file.
    /// If any step fails, the pending file stays, the error is only logged, and the next load tries
    /// again.
    /// </summary>
    private async Task ApplyPendingRewardImportSetupAsync()
    {
        var pending = Path.Combine(ConfigurationDirectory, "reward-import-setup.pending.json");
        if (!File.Exists(pending)) return;
        try
        {
            // A JSON document of literal null deserializes to null. It is turned into an exception
            // so the catch keeps the pending file.
            var setup = JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(pending)) ?? throw new JsonException("Empty reward import setup.");
            // The GUID suffix gives every attempt its own name, so this no-overwrite copy does not
            // collide with copies left by earlier failed attempts.
            File.Copy(ConfigPath, Path.Combine(ConfigurationDirectory, $"config.before-reward-import-{Guid.NewGuid():N}.json"), false);
            RewardImportSetup.Apply(Current, setup);
            await SaveAsync();
            File.Delete(pending);
        }
        catch (Exception ex)
        {
            _log.Error("Reward import setup could not be saved; pending setup retained for retry.", ex);
        }
    }

    /// <summary>
    /// The first-run path writes defaults and returns early. Any other path deserializes, checks
    /// the schema, backs up, normalizes, and saves only when needed. Both paths return the same
    /// LoadResult. Failures surface as exceptions after writes have been blocked.
    /// </summary>
    public async Task<LoadResult> LoadAsync()
    {
        ProtectedProfile.Initialize();
        // Evaluated before CreateDirectory, so creating the folder cannot make it look populated.
        // Any entry at all, even an unrelated file, makes this false.
        var migrationNeeded = !Directory.Exists(ConfigurationDirectory) || !Directory.EnumerateFileSystemEntries(ConfigurationDirectory).Any();
        IsNewInstallation = migrationNeeded && !File.Exists(ConfigPath);
        Directory.CreateDirectory(ConfigurationDirectory);
        // First-run path. No schema check, no migration backup and no reward-import step run here.
        if (!File.Exists(ConfigPath))
        {
            Current = AppConfiguration.CreateDefault();
            SingleKingdomSettings.Ensure(Current);
            Current.SetupGuidePending = IsNewInstallation;
            Current.ReportManagerImport.OfferPending = migrationNeeded;
            // With no config.json yet, SaveCoreAsync moves the temp file into place and leaves no
            // .bak behind.
            await SaveAsync();
            return new LoadResult(false, null);
        }

        try
        {
            AppConfiguration? config;
            // The read handle is closed in the finally block before anything below copies or
            // replaces the same file.
            var stream = File.OpenRead(ConfigPath);
            try { config = await JsonSerializer.DeserializeAsync<AppConfiguration>(stream, _json) ?? throw new JsonException("The configuration file contains no data."); }
            finally { await stream.DisposeAsync(); }
            // Captured before Normalize overwrites SchemaVersion with SupportedSchema. The
            // comparison further down relies on this original value.
            var storedSchema = config.SchemaVersion;
            // A too-new schema throws inside the try block. The catch then logs it and rethrows,
            // and writes stay blocked either way.
            RequireSupportedSchema(storedSchema);
            // Any farm cache or farm sync draft entries count. A file holding them is backed up
            // and re-saved even when it is already at the current schema.
            var hasCache = config.FarmCache?.Count > 0 || config.FarmSyncDrafts?.Count > 0;
            if (storedSchema < SupportedSchema || hasCache)
            {
                var backupDirectory = Path.Combine(ConfigurationDirectory, "migration-backups");
                Directory.CreateDirectory(backupDirectory);
                // The local timestamp goes down to ten-millionths of a second, and the name
                // records the target schema. The existence check keeps File.Copy from throwing
                // when that exact name is already taken.
                var backup = Path.Combine(backupDirectory, $"config.before-schema-{SupportedSchema}-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.json");
                if (!File.Exists(backup)) File.Copy(ConfigPath, backup);
            }
            Current = config;
            Normalize(Current);
            // A configuration loaded from disk never resumes the setup guide. Only the first-run
            // path can set it.
            Current.SetupGuidePending = false;
            // Stored versions above SupportedSchema were already refused, so a difference here
            // means the file was older. For example, stored 40 becomes 41, so the file is saved. A
            // current file without cache entries is left untouched on load.
            if (storedSchema != Current.SchemaVersion || hasCache)
                await SaveAsync();
            // Runs after the migration save, so the copy it makes of config.json already holds the
            // normalized data.
            await ApplyPendingRewardImportSetupAsync();
            return new LoadResult(false, null);
        }
        catch (Exception ex)
        {
            // Any failure here, whether bad JSON, a too-new schema, a failed backup copy or a
            // failed save, blocks writes. That stops the in-memory configuration from being
            // written over the file on disk.
            _writesBlocked = true;
            _log.Error("Configuration load failed. Existing data retained; saving is blocked.", ex);
            throw;
        }
    }
    /// <summary>
    /// Any schema above SupportedSchema throws and, unless blockWrites is false, blocks all later
    /// writes, not just the current call.
    /// </summary>
    private void RequireSupportedSchema(int schema, bool blockWrites = true)
    {
        if (schema <= SupportedSchema) return;
        if (blockWrites) _writesBlocked = true;
        throw new InvalidOperationException($"This data requires a newer version of ROK Notes (schema {schema}). Install the latest version directly. Your data has not been changed.");
    }

    /// <summary>
    /// Holds the gate across both the save and the archive, so no other save can change config.json
    /// while the directory is being archived. When writes are blocked, SaveCoreAsync throws and no
    /// archive is made. The archive itself runs on a thread-pool thread.
    /// </summary>
    public async Task<string> FullBackupAsync(string category, string name)
    {
        await _gate.WaitAsync();
        try
        {
            await SaveCoreAsync(CancellationToken.None);
            return await Task.Run(() => ProtectedProfile.CreateArchive(ConfigurationDirectory, category, name));
        }
        finally { _gate.Release(); }
    }

    public async Task EnsureDailyBackupAsync(DateTimeOffset now)
    {
        // The day key is the UTC date in invariant format. A local time just after midnight in a
        // zone ahead of UTC therefore still counts as the previous UTC day.
        var day = now.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var directory = Path.Combine(ConfigurationDirectory, "daily-backups");
        var archive = Path.Combine(directory, $"daily-" + day + ".zip");
        // Only a missing daily-<day>.zip triggers a new archive. Retention below runs on every
        // call, and the completion log line appears only when an archive was actually made.
        var created = !File.Exists(archive);
        if (created) await FullBackupAsync("daily-backups", $"daily-" + day);
        await Task.Run(() => ProtectedProfile.RetainLatestDailyBackup(directory, archive));
        if (created) _log.Info("Daily UTC backup completed: daily-" + day);
    }

    /// <summary>
    /// If cancellation happens while waiting, WaitAsync throws before the try block, so the gate is
    /// released only when it was actually taken. Every save failure, including blocked writes, is
    /// logged here and rethrown.
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { await SaveCoreAsync(cancellationToken); }
        catch (Exception ex) { _log.Error("The configuration could not be saved.", ex); throw; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Saves first so the copy reflects Current. The copy runs after the gate is released and
    /// overwrites any existing file at the destination.
    /// </summary>
    public async Task<string> BackupAsync(string destination, CancellationToken cancellationToken = default)
    {
        await SaveAsync(cancellationToken);
        File.Copy(ConfigPath, destination, true);
        return destination;
    }

    /// <summary>
    /// Under the gate, saves and then writes a pair of copies into the recovery folder. The after
    /// file is the freshly written config.json. The before file is the .bak that File.Replace has
    /// just filled with the previous contents. The method returns the path of the after file.
    /// </summary>
    public async Task<string> SaveRecoverySnapshotAsync(string reason, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await SaveCoreAsync(cancellationToken);
            var folder = Path.Combine(ConfigurationDirectory, "recovery");
            Directory.CreateDirectory(folder);
            // The reason is lowercased, each run of characters outside a-z, 0-9 and the hyphen
            // becomes one hyphen, and the ends are trimmed. For example, "Import Farms!" becomes
            // "import-farms-" and then "import-farms". A reason with nothing usable falls back to
            // "change".
            var safeReason = System.Text.RegularExpressions.Regex.Replace(reason.ToLowerInvariant(), "[^a-z0-9-]+", "-").Trim('-');
            if (safeReason.Length == 0) safeReason = "change";
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            var beforePath = Path.Combine(folder, $"config.after-{safeReason}-{timestamp}.json");
            var previousPath = Path.Combine(folder, $"config.before-{safeReason}-{timestamp}.json");
            var previous = ConfigPath + ".bak";
            // A .bak exists only once a save has replaced an existing config.json. After the very
            // first save, which moved the temp file into place, only the after file is written.
            if (File.Exists(previous)) File.Copy(previous, previousPath, false);
            File.Copy(ConfigPath, beforePath, false);
            // Keeps the 100 newest matching files by creation time and deletes the rest. Before
            // and after files each count, so this is up to 100 files rather than 100 pairs.
            foreach (var old in new DirectoryInfo(folder).GetFiles("config.*-*.json").OrderByDescending(file => file.CreationTimeUtc).Skip(100)) old.Delete();
            return beforePath;
        }
        catch (Exception ex) { _log.Error("The recovery point could not be saved.", ex); throw; }
        finally { _gate.Release(); }
    }


    /// <summary>
    /// The caller must hold the gate. Three checks come before any write: the blocked flag, the
    /// schema of Current, and the schema recorded in the file already on disk, so a file written
    /// for a newer schema is not overwritten. The property name is matched case-insensitively, as
    /// the deserializer does. If the existing file is not parseable JSON, Parse throws and nothing
    /// is written.
    /// </summary>
    private async Task SaveCoreAsync(CancellationToken cancellationToken)
    {
        if (_writesBlocked) throw new InvalidOperationException("Saving is blocked to protect the existing data.");
        RequireSupportedSchema(Current.SchemaVersion);
        if (File.Exists(ConfigPath))
        {
            var existing = await File.ReadAllTextAsync(ConfigPath, cancellationToken);
            using var existingDocument = JsonDocument.Parse(existing);
            foreach (var property in existingDocument.RootElement.EnumerateObject())
                if (property.Name.Equals(nameof(AppConfiguration.SchemaVersion), StringComparison.OrdinalIgnoreCase))
                    RequireSupportedSchema(property.Value.GetInt32());
        }
        Directory.CreateDirectory(ConfigurationDirectory);
        var temp = ConfigPath + ".tmp";
        var backup = ConfigPath + ".bak";
        // FileMode.Create truncates any .tmp left by an earlier run, and FileShare.None keeps
        // other openers out while it is being written.
        var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
        try
        {
            await JsonSerializer.SerializeAsync(stream, Current, _json, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            // Flush(true) asks the OS to push its buffers to disk, so the temp file is complete
            // before it replaces config.json.
            stream.Flush(true);
        }
        finally { await stream.DisposeAsync(); }
        // File.Replace puts the temp file in place and moves the previous config.json to .bak,
        // overwriting the last .bak. With no existing file, a plain move creates config.json.
        if (File.Exists(ConfigPath)) File.Replace(temp, ConfigPath, backup, true);
        else File.Move(temp, ConfigPath);
    }

    /// <summary>
    /// The source is checked and normalized before the live file is touched. The current
    /// config.json is copied to a before-restore file named to the second, and only then is Current
    /// replaced, saved and Changed raised. The source stream stays open until the method finishes.
    /// </summary>
    public async Task RestoreAsync(string source, CancellationToken cancellationToken = default)
    {
        var stream = File.OpenRead(source);
        try
        {
            var restored = await JsonSerializer.DeserializeAsync<AppConfiguration>(stream, _json, cancellationToken) ?? throw new JsonException("The backup contains no configuration.");
            // A refused backup leaves the live data, and saving it, as they were.
            RequireSupportedSchema(restored.SchemaVersion, blockWrites: false);
            Normalize(restored);
            var before = Path.Combine(ConfigurationDirectory, $"config.before-restore-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            if (File.Exists(ConfigPath)) File.Copy(ConfigPath, before);
            Current = restored;
            await SaveAsync(cancellationToken);
            NotifyChanged();
        }
        finally { await stream.DisposeAsync(); }
    }

    /// <summary>
    /// Public so code that edits Current elsewhere can notify listeners too.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Works in place on the given configuration. It fills null members, cleans keys and lists, and
    /// runs migrations gated on the stored SchemaVersion. SupportedSchema is stamped only at the
    /// very end, so every schema flag must be read before then. A second run sees SupportedSchema
    /// and skips all the gated migrations.
    /// </summary>
    private static void Normalize(AppConfiguration config)
    {
        // Both flags are captured up front, before anything below changes the configuration.
        var legacyWebsiteModel = config.SchemaVersion < 32;
        var migrateToResourceReport = config.SchemaVersion < 26;
        config.General ??= new GeneralSettings();
        config.WebsiteConnections ??= new List<WebsiteConnectionSettings>();
        config.Kingdoms ??= new List<KingdomProfile>();
        config.General.DashboardPlacement ??= new DashboardWindowPlacement();
        config.General.WorkspacePlacement ??= new DashboardWindowPlacement { Width = 1080, Height = 620 };
        config.Accounts ??= new List<AccountSettings>();
        config.FarmAlarms ??= new List<FarmAlarm>();
        config.FarmSyncDrafts ??= new Dictionary<string, FarmSyncDraft>(StringComparer.Ordinal);
        config.FarmCache ??= new List<FarmCacheEntry>();
        config.LocalFarms ??= new List<LocalFarmSettings>();
        config.FarmMailCaches ??= new Dictionary<string, FarmMailCacheSettings>(StringComparer.Ordinal);
        config.AccountSyncDrafts ??= new Dictionary<string, AccountSyncDraft>(StringComparer.Ordinal);
        config.FarmRecurringChecklists ??= new Dictionary<string, RecurringChecklistState>(StringComparer.Ordinal);
        config.FarmResourceHistory ??= new Dictionary<string, List<FarmResourceSnapshot>>(StringComparer.Ordinal);
        // Keys are cut down to their digits, and keys with no digits are dropped. Keys that become
        // equal are merged, each list is sorted by CapturedAtUtc, and the newest 180 snapshots are
        // kept. For example, "123 456" and "123456" merge under "123456".
        config.FarmResourceHistory = config.FarmResourceHistory
            .Select(item => (Key: new string((item.Key ?? "").Where(char.IsDigit).ToArray()), Value: item.Value ?? [])).Where(item => item.Key.Length > 0)
            .GroupBy(item => item.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.SelectMany(item => item.Value).Where(item => item is not null).OrderBy(item => item.CapturedAtUtc).TakeLast(180).ToList(), StringComparer.Ordinal);
        config.AccountResourceHistory ??= new Dictionary<string, List<FarmResourceSnapshot>>(StringComparer.Ordinal);
        // Same merge and 180-snapshot cap as the farm history, but account keys are only trimmed,
        // so letters survive.
        config.AccountResourceHistory = config.AccountResourceHistory
            .Select(item => (Key: (item.Key ?? "").Trim(), Value: item.Value ?? [])).Where(item => item.Key.Length > 0)
            .GroupBy(item => item.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.SelectMany(item => item.Value).Where(item => item is not null).OrderBy(item => item.CapturedAtUtc).TakeLast(180).ToList(), StringComparer.Ordinal);
        config.GlobalDailyTasks ??= new List<DailyTaskDefinition>();
        // Tasks without a key or text are dropped. For case-insensitively equal keys, the last
        // definition wins but keeps the position where that key first appeared. Only the first 28
        // distinct keys are kept.
        config.GlobalDailyTasks = config.GlobalDailyTasks
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Text))
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase).Select(group => group.Last()).Take(28).ToList();
        foreach (var item in config.GlobalDailyTasks)
        {
            item.Schedule ??= new TaskSchedule();
            TaskScheduleService.Normalize(item.Schedule);
        }
        // Keys are reduced to digits. When several entries collapse to the same key, the last
        // state wins. A null state becomes a fresh one.
        config.FarmRecurringChecklists = config.FarmRecurringChecklists
            .Select(item => (Key: new string((item.Key ?? "").Where(char.IsDigit).ToArray()), Value: item.Value ?? new RecurringChecklistState()))
            .Where(item => item.Key.Length > 0)
            .GroupBy(item => item.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
        foreach (var state in config.FarmRecurringChecklists.Values)
        {
            if (migrateToResourceReport)
            {
                // Before schema 26, the interval is converted from hours to seconds. For example,
                // a clamped 8 hours becomes 28800 seconds. The timer is also reset, so it starts
                // stopped with no due time.
                state.GoldenChestIntervalSeconds = RecurringChecklistService.ClampHours(state.GoldenChestIntervalHours) * 3600;
                state.GoldenChestTimerStarted = false; state.GoldenChestNextDueUtc = null;
            }
            RecurringChecklistService.NormalizeState(state);
        }
        // Drafts with a blank key or a null value are dropped, and a blank connection id becomes
        // "x41-ohana". This dictionary is cleared later in this method, so the cleanup only
        // matters to steps that run before the clear.
        config.AccountSyncDrafts = config.AccountSyncDrafts
            .Where(item => !string.IsNullOrWhiteSpace(item.Key) && item.Value is not null)
            .ToDictionary(item => item.Key, item => { item.Value.WebsiteConnectionId = string.IsNullOrWhiteSpace(item.Value.WebsiteConnectionId) ? "x41-ohana" : item.Value.WebsiteConnectionId.Trim(); return item.Value; }, StringComparer.Ordinal);
        // Keys are reduced to digits and the last draft per key wins. In each draft, resource
        // entries with blank keys are removed and lookups become case-insensitive. Checklist items
        // without text are dropped, at most 32 items are kept, and null recurrence keys become
        // empty.
        config.FarmSyncDrafts = config.FarmSyncDrafts.Select(item => new { Key = new string((item.Key ?? "").Where(char.IsDigit).ToArray()), Draft = item.Value ?? new FarmSyncDraft() }).Where(item => item.Key.Length > 0)
            .GroupBy(item => item.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => { var draft = group.Last().Draft; draft.Resources = (draft.Resources ?? new Dictionary<string, string>()).Where(value => !string.IsNullOrWhiteSpace(value.Key)).ToDictionary(value => value.Key, value => value.Value ?? "", StringComparer.OrdinalIgnoreCase); draft.Checklist = (draft.Checklist ?? new()).Where(value => value is not null && !string.IsNullOrWhiteSpace(value.Text)).Take(32).ToList(); foreach (var item in draft.Checklist) item.RecurrenceKey ??= ""; return draft; }, StringComparer.Ordinal);
        // An id starting with "admin:" is only trimmed, while any other id keeps just its digits.
        // The check runs before trimming, so " admin:5" becomes "5". A blank name falls back to
        // the id. Entries whose id ends up empty are dropped, and per id the entry with the latest
        // CachedAtUtc wins.
        config.FarmCache = config.FarmCache.Where(item => item is not null).Select(item => { item.RokId = (item.RokId ?? "").StartsWith("admin:", StringComparison.Ordinal) ? item.RokId.Trim() : new string((item.RokId ?? "").Where(char.IsDigit).ToArray()); item.WebsiteConnectionId = string.IsNullOrWhiteSpace(item.WebsiteConnectionId) ? "x41-ohana" : item.WebsiteConnectionId.Trim(); item.MainRokId = new string((item.MainRokId ?? "").Where(char.IsDigit).ToArray()); item.Name = string.IsNullOrWhiteSpace(item.Name) ? item.RokId : item.Name.Trim(); item.Kingdom = (item.Kingdom ?? "").Trim(); item.KingdomId = (item.KingdomId ?? "").Trim(); item.Resources = (item.Resources ?? new Dictionary<string, string>()).Where(value => !string.IsNullOrWhiteSpace(value.Key)).ToDictionary(value => value.Key, value => value.Value ?? "", StringComparer.OrdinalIgnoreCase); item.Checklist = (item.Checklist ?? []).Where(value => value is not null && !string.IsNullOrWhiteSpace(value.Text)).Take(32).ToList(); foreach (var itemChecklist in item.Checklist) itemChecklist.RecurrenceKey ??= ""; return item; })
            .Where(item => item.RokId.Length > 0)
            .GroupBy(item => item.RokId).Select(group => group.OrderByDescending(item => item.CachedAtUtc).First()).ToList();
        // Local farms use the same id rule as the farm cache but also need a non-blank name. A
        // blank accent color gets the default value. Per id, the entry with the latest
        // UpdatedAtUtc wins.
        config.LocalFarms = config.LocalFarms.Where(item => item is not null)
            .Select(item => { item.RokId = (item.RokId ?? "").StartsWith("admin:", StringComparison.Ordinal) ? item.RokId.Trim() : new string((item.RokId ?? "").Where(char.IsDigit).ToArray()); item.Name = (item.Name ?? "").Trim(); item.Kingdom = (item.Kingdom ?? "").Trim(); item.KingdomId = (item.KingdomId ?? "").Trim(); item.AccentColor = string.IsNullOrWhiteSpace(item.AccentColor) ? "#FF9A61C8" : item.AccentColor; item.Resources = (item.Resources ?? new Dictionary<string, string>()).Where(value => !string.IsNullOrWhiteSpace(value.Key)).ToDictionary(value => value.Key, value => value.Value ?? "", StringComparer.OrdinalIgnoreCase); item.Checklist = (item.Checklist ?? []).Where(value => value is not null && !string.IsNullOrWhiteSpace(value.Text)).Take(32).ToList(); foreach (var itemChecklist in item.Checklist) itemChecklist.RecurrenceKey ??= ""; return item; })
            .Where(item => item.RokId.Length > 0 && item.Name.Length > 0)
            .GroupBy(item => item.RokId).Select(group => group.OrderByDescending(item => item.UpdatedAtUtc).First()).ToList();
        // A farm alarm survives only if it is still in the future or repeats, and it also needs a
        // farm name and a reason. One-shot alarms that are already past are therefore dropped on
        // every normalization. The survivors are sorted by due time.
        config.FarmAlarms = config.FarmAlarms.Where(item => item is not null && item.Alarm is not null && (item.Alarm.DueAtUtc > DateTimeOffset.UtcNow || item.Alarm.RepeatSchedule is not null) && !string.IsNullOrWhiteSpace(item.FarmName) && !string.IsNullOrWhiteSpace(item.Alarm.Reason)).OrderBy(item => item.Alarm.DueAtUtc).ToList();
        foreach (var farmAlarm in config.FarmAlarms.Where(item => item.Alarm.RepeatSchedule is not null)) TaskScheduleService.Normalize(farmAlarm.Alarm.RepeatSchedule);
        var migrateNotesToTasks = config.SchemaVersion < 2;
        var migrateResources = config.SchemaVersion < 5;
        // Before schema 21, starting with Windows and starting in the tray are both switched on.
        if (config.SchemaVersion < 21)
        {
            config.General.StartWithWindows = true;
            config.General.StartInTray = true;
        }
        // Runs before the slot loop, so every later per-slot step already sees the swapped
        // numbering.
        if (config.SchemaVersion < 6) SwapAccountSlotsTwoAndThree(config.Accounts);
        // Clamped to between 1 and 8. For example, 0 becomes 1 and 12 becomes 8.
        config.General.AccountCount = Math.Clamp(config.General.AccountCount, 1, 8);
        config.General.DashboardHiddenAccounts ??= new HashSet<string>();
        config.General.LinkedLoginRokIds ??= [];
        // For configs before schema 32, LastLoginRokId is added to the list. Every id keeps only
        // its digits, empty ones are dropped, and duplicates are removed. This must run before
        // NormalizeWebsiteConnections, which turns these ids into website login references.
        config.General.LinkedLoginRokIds = config.General.LinkedLoginRokIds
            .Concat(legacyWebsiteModel ? [config.General.LastLoginRokId ?? ""] : [])
            .Select(value => new string(value.Where(char.IsDigit).ToArray())).Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
        if (legacyWebsiteModel) config.General.AlarmSound = config.General.NotificationSound;
        NormalizeWebsiteConnections(config);
        config.General.SeenNotificationKeys ??= [];
        // For configs before schema 32, a key with exactly two colons gets the default connection
        // prefix, so "a:b:c" becomes "x41-ohana:a:b:c". After removing duplicates, only the last
        // 500 keys are kept.
        config.General.SeenNotificationKeys = config.General.SeenNotificationKeys
            .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value =>
                legacyWebsiteModel && value.Count(ch => ch == ':') == 2 ? "x41-ohana:" + value : value)
            .Distinct(StringComparer.Ordinal).TakeLast(500).ToList();
        config.General.SelectedKingdoms ??= [];
        config.General.SelectedKingdoms = config.General.SelectedKingdoms
            .Select(value => (value ?? "").Trim()).Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        config.General.FarmDisplayOrder ??= [];
        // Display order ids keep only their digits. Empty results and repeats are dropped, and
        // first appearance decides the position.
        config.General.FarmDisplayOrder = config.General.FarmDisplayOrder
            .Select(value => new string((value ?? "").Where(char.IsDigit).ToArray()))
            .Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToList();

        var defaults = AppConfiguration.CreateDefault().Accounts.ToList();
        // The bound is the larger of AccountCount and the highest existing slot, or 1 when there
        // are no accounts. Default accounts added inside the loop never raise it. For example,
        // with AccountCount 3 and accounts in slots 1 and 5, slots 2, 3 and 4 get defaults.
        for (var slot = 1; slot <= Math.Max(config.General.AccountCount, config.Accounts.Select(x => x.Slot).DefaultIfEmpty(1).Max()); slot++)
        {
            // Slots beyond the default configuration's own accounts are created here, with a
            // header color taken from the six-color cycle.
            var defaultAccount = defaults.FirstOrDefault(x => x.Slot == slot) ?? AccountSettings.Create(slot, RokInstanceType.Normal, null, DefaultHeaderColor(slot));
            // Only the first account in each slot is normalized here. Duplicates for the same slot
            // are discarded after the loop.
            var account = config.Accounts.FirstOrDefault(x => x.Slot == defaultAccount.Slot);
            // A newly added default account skips the normalization below.
            if (account is null) { config.Accounts.Add(defaultAccount); continue; }
            account.Resources ??= new ResourceValues();
            account.SyncId ??= "";
            account.Kingdom = (account.Kingdom ?? "").Trim();
            account.KingdomId = (account.KingdomId ?? "").Trim();
            account.WebsiteConnectionId = (account.WebsiteConnectionId ?? "").Trim();
            account.SyncOwnerRokId = new string((account.SyncOwnerRokId ?? "").Where(char.IsDigit).ToArray());
            // Any sync kind other than "website" or "additional" is cleared to an empty string.
            account.SyncKind = account.SyncKind is "website" or "additional" ? account.SyncKind : "";
            if (account.Mode == AccountMode.Farm) account.Mode = AccountMode.Alt;
            // Order matters. Legacy resources are split first for configs before schema 5.
            // Breakdown totals are then filled from Main or the flat fields for configs before
            // schema 14. NormalizeResources runs last and overwrites the flat fields with
            // recomputed totals.
            if (migrateResources) MigrateResources(account);
            MigrateResourceBreakdown(account.Resources, config.SchemaVersion);
            NormalizeResources(account.Resources);
            account.Position ??= new WindowPlacement();
            account.Tasks ??= [];
            // Only the first 32 tasks are kept.
            account.Tasks = account.Tasks.Take(32).ToList();
            foreach (var task in account.Tasks) { task.RecurrenceKey ??= ""; task.OrderKey ??= ""; }
            account.FutureTasks ??= [];
            account.RecurringChecklist ??= new RecurringChecklistState();
            if (migrateToResourceReport)
            {
                account.RecurringChecklist.GoldenChestIntervalSeconds = RecurringChecklistService.ClampHours(account.RecurringChecklist.GoldenChestIntervalHours) * 3600;
                account.RecurringChecklist.GoldenChestTimerStarted = false; account.RecurringChecklist.GoldenChestNextDueUtc = null;
            }
            RecurringChecklistService.NormalizeState(account.RecurringChecklist);
            account.Alarms ??= [];
            // Uses the same rule as farm alarms: keep future or repeating alarms that have a
            // reason, sorted by due time.
            account.Alarms = account.Alarms.Where(alarm => alarm is not null && (alarm.DueAtUtc > DateTimeOffset.UtcNow || alarm.RepeatSchedule is not null) && !string.IsNullOrWhiteSpace(alarm.Reason)).OrderBy(alarm => alarm.DueAtUtc).ToList();
            foreach (var alarm in account.Alarms.Where(alarm => alarm.RepeatSchedule is not null)) TaskScheduleService.Normalize(alarm.RepeatSchedule);
            if (migrateNotesToTasks)
            {
                // For configs before schema 2, Note2 is appended to Note1 after a blank line, or
                // used alone when Note1 is blank, and then Note2 is emptied.
                if (!string.IsNullOrWhiteSpace(account.Note2)) account.Note1 = string.IsNullOrWhiteSpace(account.Note1) ? account.Note2 : account.Note1 + Environment.NewLine + Environment.NewLine + account.Note2;
                account.Note2 = "";
            }
            account.Commanders = NormalizeCommanders(account.Commanders);
            account.Equipment = NormalizeEquipment(account.Equipment); account.Materials ??= new();
            account.Materials.Calculator ??= new();
            // The per-material split must be exactly four numbers. Any other length, or null,
            // becomes four zeros.
            account.Materials.CraftingsByMaterial = account.Materials.CraftingsByMaterial is null || account.Materials.CraftingsByMaterial.Length != 4 ? new long[4] : account.Materials.CraftingsByMaterial;
            // When a total is known but the split is all zeros, the calculator's craftings are
            // taken in the order leather, iron ore, ebony, animal bone. They are adopted only if
            // they sum to the stored total. For example, 40, 30, 20 and 10 with a total of 100 are
            // adopted.
            if (account.Materials.TotalCraftingsRequired > 0 && account.Materials.CraftingsByMaterial.All(value => value == 0))
            {
                var rows = MaterialCalculatorService.Calculate(account.Materials.Calculator).Rows;
                var split = new[] { rows.First(row => row.Material == MaterialKind.Leather).Craftings, rows.First(row => row.Material == MaterialKind.IronOre).Craftings, rows.First(row => row.Material == MaterialKind.Ebony).Craftings, rows.First(row => row.Material == MaterialKind.AnimalBone).Craftings };
                if (split.Sum() == account.Materials.TotalCraftingsRequired) account.Materials.CraftingsByMaterial = split;
            }
            account.Buffs ??= new();
            account.Buffs.Economic = NormalizeBuffModules(account.Buffs.Economic);
            account.Buffs.Military = NormalizeBuffModules(account.Buffs.Military);
            CivilizationBuffSelection.RememberImported(account);
            account.Troops ??= new();
            account.Troops.Units ??= Array.Empty<long[]>();
            // Always exactly four image strings. Missing or null entries become empty strings, and
            // extra entries are cut off.
            account.Troops.HighestTierImages = Enumerable.Range(0, 4).Select(type => account.Troops.HighestTierImages?.ElementAtOrDefault(type) ?? "").ToArray();
            // Always five tiers of four counts. A missing tier, or one whose length is not 4,
            // becomes zeros. For example, three stored tiers gain two zero tiers.
            account.Troops.Units = Enumerable.Range(0, 5).Select(tier => account.Troops.Units.ElementAtOrDefault(tier) is { Length: 4 } clean ? clean : new long[4]).ToArray();
            // Any length other than five resets to the default widths, which sum to 100.
            if (account.ColumnPercentages is not { Length: 5 }) account.ColumnPercentages = [26, 25, 20, 7, 22];
            // Instance type and sandbox name always come from the slot's default account,
            // overriding whatever was stored.
            account.InstanceType = defaultAccount.InstanceType; account.SandboxName = defaultAccount.SandboxName;
        }
        // Accounts in slot 0 or below are dropped, and for a repeated slot the first account is
        // kept.
        config.Accounts = config.Accounts.Where(x => x.Slot >= 1).GroupBy(x => x.Slot).Select(x => x.First()).ToList();
        // Accounts are re-sorted by slot when the config is older than schema 13, when any
        // DisplayOrder is 0 or below, or when DisplayOrders repeat. Otherwise the existing order
        // is kept. Either way the orders are then renumbered from 1. For example, orders 3, 3, 5
        // trigger slot order, while 2, 7, 9 become 1, 2, 3.
        var orderMigration = config.SchemaVersion >= 13 && !config.Accounts.Any(account => account.DisplayOrder <= 0) ? config.Accounts.Select(account => account.DisplayOrder).Distinct().Count() != config.Accounts.Count : true;
        config.Accounts = (orderMigration ? config.Accounts.OrderBy(account => account.Slot) : config.Accounts.OrderBy(account => account.DisplayOrder).ThenBy(account => account.Slot)).ToList();
        for (var order = 0; order < config.Accounts.Count; order++) config.Accounts[order].DisplayOrder = order + 1;
        LocalFarmMigration.Apply(config);
        config.AccountSyncDrafts.Clear();
        // Runs after accounts and local farms are normalized, because kingdom discovery reads
        // their Kingdom fields.
        NormalizeKingdomProfiles(config);
        SingleKingdomSettings.Ensure(config);
        config.WebsiteAccountLinks ??= [];
        foreach (var account in config.Accounts) CommanderSkillCatalog.Attach(account, config);
        CommanderSkillImages.Initialize(config);
        // Stamped last, so every schema check above saw the stored version.
        config.SchemaVersion = SupportedSchema;
    }
    /// <summary>
    /// Modules that are null or have no name are dropped, and names and totals are trimmed. A blank
    /// key is derived from the name. Sources without a name are removed. For keys that match
    /// case-insensitively, the first module is kept.
    /// </summary>
    private static List<BuffModule> NormalizeBuffModules(List<BuffModule>? modules) => (modules ?? []).Where(module => module is not null && !string.IsNullOrWhiteSpace(module.Name)).Select(module =>
        {
            module.Name = module.Name.Trim();
            module.Key = string.IsNullOrWhiteSpace(module.Key) ? BuffImportService.Key(module.Name) : module.Key.Trim();
            module.Total = (module.Total ?? "").Trim();
            module.Sources = (module.Sources ?? []).Where(source => source is not null && !string.IsNullOrWhiteSpace(source.Name))
                .Select(source => { source.Name = source.Name.Trim(); source.Value = (source.Value ?? "").Trim(); return source; }).ToList();
            return module;
        }).GroupBy(module => module.Key, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    /// <summary>
    /// Each connection gets a trimmed id, or a new GUID when blank, and a blank name becomes
    /// "Website". A connection whose URL normalizes to an empty string is dropped, and duplicate
    /// ids keep the first. Login references then gain one default-connection entry per linked id. A
    /// reference is kept only if its connection id exactly matches a remaining connection, and
    /// repeated connection-and-id pairs are removed.
    /// </summary>
    private static void NormalizeWebsiteConnections(AppConfiguration config)
    {
        config.WebsiteConnections = config.WebsiteConnections.Where(item => item is not null)
            .Select(item => { item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id.Trim(); item.Name = string.IsNullOrWhiteSpace(item.Name) ? "Website" : item.Name.Trim(); item.BaseUrl = NormalizeBaseUrl(item.BaseUrl); return item; })
            .Where(item => item.BaseUrl.Length > 0).GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        BuiltInWebsiteConnections.EnsureAllianceWebsite(config);
        config.NotesLogin ??= new NotesLoginSettings();
        config.General.WebsiteLogins ??= [];
        config.General.WebsiteLogins = config.General.WebsiteLogins
            .Concat(config.General.LinkedLoginRokIds.Select(rokId => new WebsiteLoginReference { WebsiteConnectionId = "x41-ohana", RokId = rokId }))
            .Select(item => new WebsiteLoginReference
            {
                WebsiteConnectionId = string.IsNullOrWhiteSpace(item.WebsiteConnectionId) ? "x41-ohana" : item.WebsiteConnectionId.Trim(),
                RokId = (item.RokId ?? "").StartsWith("admin:", StringComparison.Ordinal) ? item.RokId.Trim() : new string((item.RokId ?? "").Where(char.IsDigit).ToArray())
            }).Where(item => item.RokId.Length > 0 && config.WebsiteConnections.Any(site => site.Id == item.WebsiteConnectionId))
            .GroupBy(item => $"{item.WebsiteConnectionId}\n{item.RokId}", StringComparer.Ordinal).Select(group => group.First()).ToList();
    }
    /// <summary>
    /// Profiles without a number are dropped. On the first run only, a profile is created for each
    /// kingdom number that appears on accounts, local farms or the farm cache but has no profile
    /// yet. Its website id is copied from the first account in that kingdom that uses a kingdom
    /// website. After that, accounts and farms are pointed at their resolved profile.
    /// </summary>
    private static void NormalizeKingdomProfiles(AppConfiguration config)
    {
        config.Kingdoms = config.Kingdoms.Where(item => item is not null).Select(item =>
        {
            item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id.Trim();
            item.Number = (item.Number ?? "").Trim();
            item.Name = (item.Name ?? "").Trim();
            item.WebsiteConnectionId = (item.WebsiteConnectionId ?? "").Trim();
            return item;
        }).Where(item => item.Number.Length > 0).GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
        var discovered = config.Accounts.Select(item => item.Kingdom).Concat(config.LocalFarms.Select(item => item.Kingdom)).Concat(config.FarmCache.Select(item => item.Kingdom))
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var number in config.KingdomProfilesMigrated ? Enumerable.Empty<string>() : discovered)
        {
            if (!config.Kingdoms.Any(item => string.Equals(item.Number, number, StringComparison.OrdinalIgnoreCase)))
                config.Kingdoms.Add(new KingdomProfile { Id = UniqueKingdomId(config.Kingdoms, number), Number = number, WebsiteConnectionId = config.Accounts.FirstOrDefault(a => string.Equals(a.Kingdom, number, StringComparison.OrdinalIgnoreCase) && a.UseKingdomWebsite && !string.IsNullOrWhiteSpace(a.WebsiteConnectionId))?.WebsiteConnectionId ?? "" });
        }
        // Set after discovery, so later normalizations no longer create profiles from stray
        // kingdom strings.
        config.KingdomProfilesMigrated = true;
        foreach (var account in config.Accounts)
        {
            var kingdom = ResolveKingdom(config, account.KingdomId, account.Kingdom);
            if (kingdom is null) continue;
            // An account's connection id follows its kingdom profile when UseKingdomWebsite is
            // set, and is cleared otherwise. Accounts with no resolvable kingdom are left as they
            // are.
            account.KingdomId = kingdom.Id; account.Kingdom = kingdom.Number; account.WebsiteConnectionId = account.UseKingdomWebsite ? kingdom.WebsiteConnectionId : "";
        }
        foreach (var farm in config.LocalFarms)
        {
            var kingdom = ResolveKingdom(config, farm.KingdomId, farm.Kingdom);
            if (kingdom is null) continue;
            farm.KingdomId = kingdom.Id; farm.Kingdom = kingdom.Number;
        }
    }
    /// <summary>
    /// An exact id match takes priority over a case-insensitive match on the kingdom number.
    /// </summary>
    private static KingdomProfile? ResolveKingdom(AppConfiguration config, string id, string number) => config.Kingdoms.FirstOrDefault(item => item.Id == id) ?? config.Kingdoms.FirstOrDefault(item => string.Equals(item.Number, number, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The id is the lowercased letters and digits of the number, prefixed with "kingdom-". For
    /// example, "K 1234" becomes "kingdom-k1234", then "kingdom-k1234-2" if taken. A number with no
    /// letters or digits yields "kingdom".
    /// </summary>
    private static string UniqueKingdomId(IEnumerable<KingdomProfile> existing, string number)
    {
        var baseId = "kingdom-" + new string(number.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (baseId == "kingdom-") baseId = "kingdom";
        var id = baseId; var index = 2; while (existing.Any(item => item.Id == id)) id = $"{baseId}-{index++}";
        return id;
    }
    /// <summary>
    /// Surrounding spaces and trailing slashes are removed first. Only absolute https URLs pass.
    /// The result is scheme, host and port plus the path without a trailing slash, so any query or
    /// fragment is dropped. Anything else returns an empty string, which makes the connection be
    /// removed.
    /// </summary>
    private static string NormalizeBaseUrl(string value) => Uri.TryCreate((value ?? "").Trim().TrimEnd('/'), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/') : "";
    /// <summary>
    /// Cycles through six colors, so slot 7 reuses slot 1's color. The slot must be 1 or higher,
    /// which the account loop guarantees.
    /// </summary>
    private static string DefaultHeaderColor(int slot) => new[] { "#FF8064A2", "#FF9A5D2D", "#FF2D7D9A", "#FF3D7A57", "#FF8B5A83", "#FF466A92" }[(slot - 1) % 6];
    private static void SwapAccountSlotsTwoAndThree(List<AccountSettings> accounts)
    {
        var second = accounts.FirstOrDefault(x => x.Slot == 2); var third = accounts.FirstOrDefault(x => x.Slot == 3);
        if (second is not null) second.Slot = 3;
        if (third is not null) third.Slot = 2;
    }

    /// <summary>
    /// Main stock is rebuilt from the flat values. Note1 is then scanned: a line reading "Farm:" or
    /// "Farms;", in any case, starts a farm block and is removed. After it, lines in the form code,
    /// dash, four slash-separated values become farm stocks. Blank lines after the header are
    /// dropped, every other line stays in the note, and the farms are padded to three.
    /// </summary>
    private static void MigrateResources(AccountSettings account)
    {
        var values = account.Resources;
        values.Main = new ResourceStock { Food = NormalizeLegacyMain(values.Food), Wood = NormalizeLegacyMain(values.Wood), Stone = NormalizeLegacyMain(values.Stone), Gold = NormalizeLegacyMain(values.Gold) };
        var lines = System.Text.RegularExpressions.Regex.Split(account.Note1 ?? "", @"\r?\n");
        var farms = new List<FarmResourceStock>();
        var legacy = false;
        var remaining = new List<string>();
        foreach (var line in lines)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*Farms?\s*[:;]\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { legacy = true; continue; }
            var match = legacy ? System.Text.RegularExpressions.Regex.Match(line, @"^\s*(?<code>[A-Za-z0-9]{1,3})\s*-\s*(?<food>[^/]+)/(?<wood>[^/]+)/(?<stone>[^/]+)/(?<gold>[^/]+)\s*$") : System.Text.RegularExpressions.Match.Empty;
            // Only three farms are taken. A fourth matching line falls through and stays in the
            // note as plain text.
            if (match.Success && farms.Count < 3)
                farms.Add(new FarmResourceStock { AccountCode = match.Groups["code"].Value.ToUpperInvariant(), Food = NormalizeLegacyFarm(match.Groups["food"].Value), Wood = NormalizeLegacyFarm(match.Groups["wood"].Value), Stone = NormalizeLegacyFarm(match.Groups["stone"].Value), Gold = NormalizeLegacyFarm(match.Groups["gold"].Value) });
            else if (!legacy || !string.IsNullOrWhiteSpace(line)) remaining.Add(line);
        }
        while (farms.Count < 3) farms.Add(new FarmResourceStock());
        values.Farms = farms; account.Note1 = string.Join(Environment.NewLine, remaining).TrimEnd();
    }
    /// <summary>
    /// Forces exactly three farms, truncating extras and replacing null ones, and cuts each account
    /// code to three uppercase characters. For example, " abcd " becomes "ABC". The flat totals are
    /// then recomputed from Main plus the farms.
    /// </summary>
    private static void NormalizeResources(ResourceValues resources)
    {
        resources.Breakdown ??= new ResourceBreakdown();
        resources.Breakdown.Food ??= new ResourceAmount(); resources.Breakdown.Wood ??= new ResourceAmount(); resources.Breakdown.Stone ??= new ResourceAmount(); resources.Breakdown.Gold ??= new ResourceAmount(); resources.Breakdown.Crystals ??= new ResourceAmount();
        foreach (var amount in new[] { resources.Breakdown.Food, resources.Breakdown.Wood, resources.Breakdown.Stone, resources.Breakdown.Gold, resources.Breakdown.Crystals }) { amount.FromItems = SpaceAmountSuffix(amount.FromItems); amount.Total = SpaceAmountSuffix(amount.Total); }
        resources.Speedups ??= new SpeedupBreakdown();
        resources.Main ??= new ResourceStock();
        resources.Farms ??= new List<FarmResourceStock>();
        resources.Farms = resources.Farms.Take(3).Select(farm => farm ?? new FarmResourceStock()).ToList();
        while (resources.Farms.Count < 3) resources.Farms.Add(new FarmResourceStock());
        foreach (var farm in resources.Farms) farm.AccountCode = (farm.AccountCode ?? "").Trim().ToUpperInvariant()[..Math.Min(3, (farm.AccountCode ?? "").Trim().Length)];
        // Each total is the sum in billions with a "b" suffix. For example, Main food "1.5" plus
        // farms "0.25", "0.25" and "" gives "2b".
        resources.Food = Total(resources, stock => stock.Food);
        resources.Wood = Total(resources, stock => stock.Wood);
        resources.Stone = Total(resources, stock => stock.Stone);
        resources.Gold = Total(resources, stock => stock.Gold);
    }
    /// <summary>
    /// A trailing B, K or M gets exactly one space before it, and its case is kept. For example,
    /// "12.5M" becomes "12.5 M" and "3  k" becomes "3 k".
    /// </summary>
    private static string SpaceAmountSuffix(string value) => System.Text.RegularExpressions.Regex.Replace((value ?? "").Trim(), @"\s*([BKM])$", " $1", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The breakdown objects are ensured on every call. Only configs before schema 14 copy values,
    /// and only into blank fields, taking the first non-blank of the existing breakdown, Main and
    /// the flat field.
    /// </summary>
    private static void MigrateResourceBreakdown(ResourceValues resources, int schemaVersion)
    {
        resources.Breakdown ??= new ResourceBreakdown(); resources.Speedups ??= new SpeedupBreakdown();
        resources.Breakdown.Food ??= new ResourceAmount(); resources.Breakdown.Wood ??= new ResourceAmount(); resources.Breakdown.Stone ??= new ResourceAmount(); resources.Breakdown.Gold ??= new ResourceAmount(); resources.Breakdown.Crystals ??= new ResourceAmount();
        if (schemaVersion >= 14) return;
        resources.Breakdown.Food.Total = FirstNonEmpty(resources.Breakdown.Food.Total, resources.Main?.Food, resources.Food);
        resources.Breakdown.Wood.Total = FirstNonEmpty(resources.Breakdown.Wood.Total, resources.Main?.Wood, resources.Wood);
        resources.Breakdown.Stone.Total = FirstNonEmpty(resources.Breakdown.Stone.Total, resources.Main?.Stone, resources.Stone);
        resources.Breakdown.Gold.Total = FirstNonEmpty(resources.Breakdown.Gold.Total, resources.Main?.Gold, resources.Gold);
        resources.Speedups.Training = FirstNonEmpty(resources.Speedups.Training, resources.Training);
        resources.Speedups.Healing = FirstNonEmpty(resources.Speedups.Healing, resources.Healing);
        resources.Speedups.Universal = FirstNonEmpty(resources.Speedups.Universal, resources.Universal);
    }
    private static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    /// <summary>
    /// The result is read as billions. A million suffix, or a plain whole number of 100 or more
    /// with no suffix or separator, is divided by 1000. For example, "2500" gives 2.5, "800m" gives
    /// 0.8, and "45" stays 45.
    /// </summary>
    private static string NormalizeLegacyMain(string value)
    {
        var number = ParseLegacy(value, out var billion, out var million, out var dot);
        if (million || (!billion && !dot && number >= 100)) number /= 1000m;
        return FormatBillions(number);
    }
    /// <summary>
    /// Everything without a billion suffix is divided by 1000. For example, "900" gives "0.9" and
    /// "1.2b" stays "1.2".
    /// </summary>
    private static string NormalizeLegacyFarm(string value) { var number = ParseLegacy(value, out var billion, out _, out _); if (!billion) number /= 1000m; return FormatBillions(number); }
    /// <summary>
    /// Sets the three flags from the lowercased text, removes the suffix words and trailing b or m
    /// letters, and turns commas into dots. It then parses with invariant culture and returns 0
    /// when parsing fails. For example, "1,5m" gives 1.5 with the million flag set.
    /// </summary>
    private static decimal ParseLegacy(string value, out bool hasBillionSuffix, out bool hasMillionSuffix, out bool hasDecimalSeparator)
    {
        var text = (value ?? "").Trim().ToLowerInvariant();
        hasBillionSuffix = text.EndsWith('b') || text.Contains("billion"); hasMillionSuffix = text.EndsWith('m') || text.Contains("million"); hasDecimalSeparator = text.Contains('.') || text.Contains(',');
        text = text.Replace("billion", "").Replace("million", "").TrimEnd('b', 'm').Trim().Replace(',', '.');
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;
    }
    private static string Total(ResourceValues resources, Func<ResourceStock, string> select) => FormatBillions(ParseBillions(select(resources.Main)) + resources.Farms.Sum(farm => ParseBillions(select(farm)))) + "b";
    /// <summary>
    /// Removes "billion" and every "b", turns commas into dots, and returns 0 for text that does
    /// not parse.
    /// </summary>
    private static decimal ParseBillions(string value) => decimal.TryParse((value ?? "").Trim().ToLowerInvariant().Replace("billion", "").Replace("b", "").Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;
    /// <summary>
    /// Up to three decimals with no trailing zeros. For example, 2.50 becomes "2.5".
    /// </summary>
    private static string FormatBillions(decimal value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A null setup is replaced with the default, then the pairing lists are fixed at 2 rally, 2
    /// garrison and 7 open-field rows.
    /// </summary>
    private static CommanderSetup NormalizeCommanders(CommanderSetup value)
    {
        value ??= CommanderSetup.CreateDefault();
        value.Rally = NormalizePairings(value.Rally, 2);
        value.Garrison = NormalizePairings(value.Garrison, 2);
        value.Openfield = NormalizePairings(value.Openfield, 7);
        return value;
    }

    /// <summary>
    /// The list is truncated or padded to the given count. In each row, skills are fixed to five
    /// slots, and the troop type must be one of four names, otherwise it becomes "Infantry". Blank
    /// talent and museum lines are removed.
    /// </summary>
    private static List<CommanderPairing> NormalizePairings(List<CommanderPairing> rows, int count)
    {
        rows ??= [];
        rows = rows.Take(count).ToList();
        while (rows.Count < count) rows.Add(new CommanderPairing());
        foreach (var row in rows)
        {
            row.PrimarySkillDetails = NormalizeSkillSlots(row.PrimarySkillDetails);
            row.BaseStats ??= new MarchBaseStats();
            if (row.BaseStats.TroopType is not ("Infantry" or "Cavalry" or "Archer" or "Siege"))
                row.BaseStats.TroopType = "Infantry";
            row.SecondarySkillDetails = NormalizeSkillSlots(row.SecondarySkillDetails);
            row.PrimaryTalentOverview ??= new CommanderTalentOverview();
            row.SecondaryTalentOverview ??= new CommanderTalentOverview();

            row.SecondaryTalentOverview.Lines = (row.SecondaryTalentOverview.Lines ?? []).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            row.PrimaryMuseum ??= new CommanderMuseum();
            row.SecondaryMuseum ??= new CommanderMuseum();
            row.PrimaryMuseum.Buffs = (row.PrimaryMuseum.Buffs ?? []).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            row.SecondaryMuseum.Buffs = (row.SecondaryMuseum.Buffs ?? []).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            row.PrimaryTalentOverview.Lines = (row.PrimaryTalentOverview.Lines ?? []).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        }

        return rows;
    }

    /// <summary>
    /// For each slot from 1 to 5, the skill whose Slot matches is used, else the entry at that list
    /// position, else a new skill. Its Slot is then set and null strings become empty. For example,
    /// two skills stored with Slot 0 fill slots 1 and 2 by position.
    /// </summary>
    private static List<CommanderSkill> NormalizeSkillSlots(List<CommanderSkill>? values)
    {
        values ??= [];
        return Enumerable.Range(1, 5).Select(slot => (Slot: slot, Skill: values.FirstOrDefault(value => value?.Slot == slot) ?? values.ElementAtOrDefault(slot - 1) ?? new CommanderSkill { Slot = slot }))
            .Select(item => { var value = item.Skill; value.Slot = item.Slot; value.Name ??= ""; value.Type ??= ""; value.Requirement ??= ""; value.Description ??= ""; value.UpgradePreview ??= ""; value.ImagePngBase64 ??= ""; return value; }).ToList();
    }

    /// <summary>
    /// Sets are rebuilt in template order, matched by key ignoring case, and always take the
    /// template's label. Set1 falls back to LegacyEntries when it has no entries list of its own.
    /// Stored sets with keys that have no template are dropped. An unknown selected key resets to
    /// "set1".
    /// </summary>
    private static EquipmentSetup NormalizeEquipment(EquipmentSetup? value)
    {
        var defaults = EquipmentSetup.CreateDefault();
        value ??= new EquipmentSetup();
        value.Sets ??= []; value.LegacyEntries ??= [];
        var legacyEntries = value.LegacyEntries;
        value.Sets = defaults.Sets.Select(setTemplate =>
        {
            var existing = value.Sets.FirstOrDefault(x => string.Equals(x.Key, setTemplate.Key, StringComparison.OrdinalIgnoreCase));
            var entries = existing?.Entries ?? (setTemplate.Key == "set1" ? legacyEntries : []);
            return new EquipmentSet { Key = setTemplate.Key, BattleImport = existing?.BattleImport, Label = setTemplate.Label, FilterCavalry = existing?.FilterCavalry ?? false, FilterInfantry = existing?.FilterInfantry ?? false, FilterArcher = existing?.FilterArcher ?? false, FilterSiege = existing?.FilterSiege ?? false, Entries = NormalizeEquipmentEntries(entries), Armaments = NormalizeArmaments(existing?.Armaments), LastEquipmentImportUtc = existing?.LastEquipmentImportUtc };
        }).ToList();
        value.LegacyEntries = null;
        if (value.Sets.All(x => !string.Equals(x.Key, value.SelectedSetKey, StringComparison.OrdinalIgnoreCase))) value.SelectedSetKey = "set1";
        return value;
    }
    /// <summary>
    /// There is one entry per template in template order, and a missing entry is the template
    /// itself. Null strings become empty. Iconic level survives only as "1" to "5". Set bonuses
    /// need at least one required piece and default to a "%" unit.
    /// </summary>
    private static List<EquipmentEntry> NormalizeEquipmentEntries(List<EquipmentEntry> entries)
    {
        entries ??= [];
        return EquipmentSetup.CreateEntries().Select(template =>
        {
            var existing = entries.FirstOrDefault(x => string.Equals(x.Key, template.Key, StringComparison.OrdinalIgnoreCase));
            return existing is null ? template : new EquipmentEntry { Key = template.Key, Label = template.Label, Code = existing.Code ?? "", Details = existing.Details ?? "", HasSpecialTalent = existing.HasSpecialTalent, IconicLevel = existing.IconicLevel is "1" or "2" or "3" or "4" or "5" ? existing.IconicLevel : "", Name = existing.Name ?? "",
                ImagePngBase64 = existing.ImagePngBase64 ?? "", Attributes = NormalizeEquipmentAttributes(existing.Attributes, existing.HasSpecialTalent),
                IconicAttributes = NormalizeIconicAttributes(existing.IconicAttributes, existing.HasSpecialTalent),
                SpecialTalentType = existing.SpecialTalentType ?? "", SetName = existing.SetName ?? "",
                SetBonuses = (existing.SetBonuses ?? []).Where(bonus => bonus is not null && bonus.RequiredPieces > 0).Select(bonus => new EquipmentSetBonus { RequiredPieces = bonus.RequiredPieces, Label = bonus.Label ?? "", Value = bonus.Value, Unit = bonus.Unit ?? "%" }).ToList(),
                LastImportUtc = existing.LastImportUtc };
        }).ToList();
    }
    /// <summary>
    /// Attributes with blank or excluded labels are dropped, and labels are normalized. The
    /// special-talent value is zeroed unless the item has the talent. Iconic level is clamped to
    /// between 0 and 5, and the unit defaults to "%".
    /// </summary>
    private static List<EquipmentAttribute> NormalizeEquipmentAttributes(List<EquipmentAttribute>? attributes, bool hasSpecialTalent) => (attributes ?? []).Where(attribute => attribute is not null && !string.IsNullOrWhiteSpace(attribute.Label) && !attribute.Label.Contains("Equipment exclusive to", StringComparison.OrdinalIgnoreCase) && !attribute.Label.Contains("Season of Conquest", StringComparison.OrdinalIgnoreCase)).Select(attribute => new EquipmentAttribute { Label = EquipmentScreenshotScanner.NormalizeAttributeLabel(attribute.Label ?? ""), Value = attribute.Value, SpecialTalentValue = hasSpecialTalent ? attribute.SpecialTalentValue : 0m, Unit = attribute.Unit ?? "%", IconicLevel = Math.Clamp(attribute.IconicLevel, 0, 5) }).ToList();
    /// <summary>
    /// Keeps the first attribute for each positive iconic level, in ascending order, and stops at
    /// the first gap. For example, levels 1, 2 and 4 keep 1 and 2, while levels 2 and 3 keep
    /// nothing.
    /// </summary>
    private static List<EquipmentAttribute> NormalizeIconicAttributes(List<EquipmentAttribute>? attributes, bool hasSpecialTalent)
    {
        var ordered = NormalizeEquipmentAttributes(attributes, hasSpecialTalent).Where(attribute => attribute.IconicLevel > 0).GroupBy(attribute => attribute.IconicLevel).OrderBy(group => group.Key).Select(group => group.First());
        var result = new List<EquipmentAttribute>();
        foreach (var attribute in ordered) { if (attribute.IconicLevel != result.Count + 1) break; result.Add(attribute); }
        return result;
    }
    /// <summary>
    /// Slots are rebuilt in template order, and a missing slot is the template itself. Each slot
    /// keeps at most two inscriptions, with null ones replaced. Null bonuses are removed.
    /// Attributes are padded or cut to exactly three strings.
    /// </summary>
    private static ArmamentSet NormalizeArmaments(ArmamentSet? value)
    {
        value ??= ArmamentSet.CreateDefault();
        value.Slots ??= []; value.Formation ??= "";
        value.Slots = ArmamentSet.CreateSlots().Select(template =>
        {
            var slot = value.Slots.FirstOrDefault(slot => string.Equals(slot.Key, template.Key, StringComparison.OrdinalIgnoreCase));
            if (slot is null) return template;
            slot.Key = template.Key; slot.Label = template.Label; slot.Name ??= "";
            slot.Inscriptions ??= [];
            slot.Inscriptions = slot.Inscriptions.Take(2).Select(inscription => inscription ?? new ArmamentInscription()).ToList();
            foreach (var inscription in slot.Inscriptions)
            {
                inscription.Name ??= ""; inscription.ImagePngBase64 ??= ""; inscription.Bonuses ??= [];
                inscription.Bonuses = inscription.Bonuses.Where(bonus => bonus is not null).ToList();
            }
            slot.Attributes ??= [];
            slot.Attributes = slot.Attributes.Take(3).Select(attribute => attribute ?? "").ToList();
            while (slot.Attributes.Count < 3) slot.Attributes.Add("");
            return slot;
        }).ToList();
        return value;
    }
}
