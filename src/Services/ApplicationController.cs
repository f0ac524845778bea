/*
 * Coordinates the tray-resident app. The constructor wires settings, the activity journal, the
 * workspace window and the tray events. StartAsync then launches fire-and-forget background loops,
 * and all of them end when the shared _notificationStop token is cancelled. Most loops do a pass,
 * log and swallow ordinary failures, and wait on a delay bound to that token, so a cancelled delay
 * ends the loop. All state lives in the one mutable _settings.Current object, which loops, dialogs
 * and UI callbacks edit in place and write through SaveAsync, either at once or after
 * ScheduleSave's 500 ms debounce. Report consumers start only after archive registration succeeds,
 * and their snapshots feed the material, action-point and journal reconciliations.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Views;
using RoKMailArchive;
using Application = System.Windows.Application;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace RokAccountNotes.Services;

/// <summary>
/// Implements ISettingsActions so the settings window can call back into it (it is handed this in
/// OpenSettingsCore). Disposal closes its windows and disposes the tray and authentication services
/// it was given.
/// </summary>
public sealed class ApplicationController : ISettingsActions, IDisposable
{
    private readonly ISettingsService _settings;
    private readonly ArchiveRegistrationSession _archiveRegistration;
    private readonly IAutostartService _autostart;
    private readonly ITrayIconService _tray;
    private readonly ILogService _log;
    private readonly IWebsiteAuthenticationService _authentication;
    private readonly NotesDataStore _dataStore;
    private readonly WorkspaceWindow _workspace;
    /// <summary>
    /// Replaced on every ScheduleSave call; cancelling the previous source drops its pending write,
    /// so a burst of edits produces one save.
    /// </summary>
    private CancellationTokenSource? _saveDebounce;
    /// <summary>
    /// Single stop signal for every background loop, the report import and the linked-account
    /// refresh; cancelled by both Exit and Dispose.
    /// </summary>
    private readonly CancellationTokenSource _notificationStop = new();
    /// <summary>
    /// Taken with WaitAsync(0) in RefreshNotificationsAsync, so a refresh that overlaps a running
    /// one is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _notificationRefresh = new(1, 1);
    /// <summary>
    /// Serialises EnsureAllRecurringTasksAsync, which both the alarm loop and the midnight rollover
    /// loop call.
    /// </summary>
    private readonly SemaphoreSlim _recurringRefresh = new(1, 1);
    /// <summary>
    /// Seeded from the persisted keys with ordinal comparison; HashSet.Add returning false is how
    /// already-seen notifications are filtered out.
    /// </summary>
    private readonly HashSet<string> _seenNotificationKeys;
    private SettingsWindow? _settingsWindow;
    private NotificationPopupWindow? _notificationPopup;
    private LocalAlarmPopupWindow? _taskReminderPopup;
    private bool _disposed;
    private bool _exiting;
    private bool _started;
    private readonly UiResponsivenessMonitor _uiResponsiveness;
    /// <summary>
    /// Latest report lists assigned by PublishRewardSnapshotAsync; _balanceReportsLoaded stays
    /// false until the first publish, and the report-dependent reconciliations skip their work
    /// until then.
    /// </summary>
    private IReadOnlyList<BarbarianEntry> _balanceBattles = [];
    private IReadOnlyList<FortReport> _balanceForts = [];
    private bool _balanceReportsLoaded;
    /// <summary>
    /// False while a publish is in progress or after one was cut short, which makes the gathering
    /// loop publish again on its next pass.
    /// </summary>
    private bool _rewardSnapshotPublished;
    private readonly ActivityJournal _activity;
    private IReadOnlyList<GatheringEntry> _activityGathering = [];
    private IReadOnlyList<GatheringBonusEntry> _activityBonuses = [];
    private IReadOnlyList<OtherRewardReport> _activityOther = [];
    private IReadOnlyList<TradeReport> _activityTrades = [];
    /// <summary>
    /// Inputs last used for StockTransactions.CaptureMidnights: a JSON fingerprint plus the list
    /// instances, compared by reference to detect a publish that assigned different lists.
    /// </summary>
    private string _historyFingerprint = "";
    private object? _historyBattles;
    private object? _historyOther;
    private object? _historyForts;
    /// <summary>
    /// Serialises RefreshLinkedAccountsAsync; callers wait their turn instead of being skipped.
    /// </summary>
    private readonly SemaphoreSlim _linkedAccountRefresh = new(1, 1);
    private ReportManagerImportWindow? _reportManagerWindow;
    private Task? _reportManagerTask;
    /// <summary>
    /// Runs once report consumers have started. Each 5 s tick checks two separate deadlines: an
    /// archive read at most once a minute and a processing refresh at most every 30 s. Both start
    /// at MinValue, so the first tick runs both.
    /// </summary>
    private async Task RunCommunityProjectionAsync(CancellationToken token)
    {
        var nextProcessingUpdate = DateTimeOffset.MinValue;
        var nextArchiveRead = DateTimeOffset.MinValue;
        // Opens the same gathering.sqlite file in the configuration directory that the gathering
        // loop and the import window use.
        var archiveImporter = new ReportManagerImportService(new GatheringStore(
            Path.Combine(_settings.ConfigurationDirectory, "gathering.sqlite")));
        var progress = new Progress<ReportManagerProgress>();
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (DateTimeOffset.UtcNow >= nextArchiveRead)
                {
                    // Passes no roots, a pause callback that never pauses and an empty list as the
                    // fifth argument, the same value RunReportManagerImportAsync passes when the
                    // shared archive is included, limited to reports since the configured date.
                    await archiveImporter.RunAsync([], progress, () => false, token, [],
                        sinceUtc: _settings.Current.ReportManagerImport.ReportsSinceUtc);
                    nextArchiveRead = DateTimeOffset.UtcNow.AddMinutes(1);
                }
                if (DateTimeOffset.UtcNow >= nextProcessingUpdate)
                {
                    // A JSON round trip gives the background refresh a detached copy, so it does
                    // not read the live configuration while the UI edits it.
                    var snapshot = JsonSerializer.Deserialize<AppConfiguration>(
                        JsonSerializer.Serialize(_settings.Current))!;
                    await Task.Run(
                        () => NotesArchiveProcessing.Refresh(
                            _settings.ConfigurationDirectory, snapshot, cancellationToken: token),
                        token);
                    nextProcessingUpdate = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                await Task.Delay(5000, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                // After a failure the loop backs off for 30 s instead of the usual 5 s; a
                // cancelled back-off ends the loop.
                _log.Error("Report projection deferred; original reports retained.", exception);
                try { await Task.Delay(30000, token); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Order matters here. _dataStore must exist before the journal, which opens its database path.
    /// CaptureActivity runs before any reports are loaded, so it records only the configuration.
    /// _uiResponsiveness needs Application.Current, so the controller must be built after the WPF
    /// application exists.
    /// </summary>
    public ApplicationController(ISettingsService settings, IAutostartService autostart,
        ITrayIconService tray, ILogService log, IWebsiteAuthenticationService authentication)
    {
        _settings = settings;
        _archiveRegistration = new ArchiveRegistrationSession(
            RoKMailArchive.ArchivePaths.Root, settings.ConfigurationDirectory);
        _autostart = autostart;
        _tray = tray;
        _log = log;
        _authentication = authentication;
        _dataStore = new(settings, authentication);
        _activity = new(new GatheringStore(
            _dataStore.ActivityDatabasePath), log);
        CaptureActivity();
        // Holds notification keys across sessions; ordinal comparison means keys differing only in
        // case are distinct.
        _seenNotificationKeys = new(_settings.Current.General.SeenNotificationKeys, StringComparer.Ordinal);
        // Brings the Windows autostart entry in line with the saved preference each time the
        // controller is built.
        _autostart.SetEnabled(_settings.Current.General.StartWithWindows);
        // The workspace receives the save, persist, import-save, settings, delete and reorder
        // callbacks, so its edits go through this controller.
        _workspace = new WorkspaceWindow(ScheduleSave, PersistConfigurationAsync,
            SaveScreenshotImportAsync, OpenSettings, DeleteNotificationAsync,
            AccountOrderChanged, _authentication, _dataStore);
        _workspace.Rebuild(_settings.Current);
        _uiResponsiveness = new(Application.Current.Dispatcher, log);
        _tray.SetAccounts(VisibleAccounts());
        UpdateTrayNextAlarm();
        // Tray events are wired last, after the workspace and tray state exist.
        _tray.ShowWorkspace += ShowWorkspace;
        _tray.HideWorkspace += () => _workspace.Hide();
        _tray.OpenSettings += OpenSettings;
        _tray.Exit += Exit;
    }

    /// <summary>
    /// Sets _started first, because ShowWorkspace, OpenSettings and SignInAsync do nothing until it
    /// is true. Always returns true; failures in the background work are only logged.
    /// </summary>
    public async Task<bool> StartAsync(bool firstInstall = false, string? managerNotice = null, bool showWorkspace = true)
    {
        _started = true;
        // Copies a legacy single website link into the WebsiteLogins list unless an entry with the
        // same connection id and RokId exists. This must run before
        // HandOverLegacyReportSourcesAsync, which clears the legacy link.
        var oldLink = _settings.Current.NotesLogin.LinkedWebsiteLogin;
        if (oldLink is not null && !_settings.Current.General.WebsiteLogins.Any(l =>
            l.WebsiteConnectionId == oldLink.WebsiteConnectionId && l.RokId == oldLink.RokId))
            _settings.Current.General.WebsiteLogins.Add(oldLink);
        // A failed handover is logged and startup continues; the legacy directories stay in
        // settings for the next start.
        try { await HandOverLegacyReportSourcesAsync(); }
        catch (Exception exception) { _log.Error("Legacy source handover deferred; original settings retained.", exception); }
        _ = RunDailyBackupAsync(_notificationStop.Token);
        if (showWorkspace) ShowWorkspace();
        // On first install with the guide still pending, the workspace and settings open even if
        // showWorkspace is false.
        if (firstInstall && _settings.Current.SetupGuidePending)
        {
            ShowWorkspace();
            OpenSettings();
            _settingsWindow?.ShowSetupGuide();
        }
        // The returned tasks are discarded, so each loop catches and logs its own failures.
        _ = StartReportConsumersInBackgroundAsync(_notificationStop.Token);
        _ = RestoreLinkedWebsiteAsync();
        _ = RunNotificationLoopAsync(_notificationStop.Token);
        _ = RunAlarmLoopAsync(_notificationStop.Token);
        _ = RunDailyRolloverLoopAsync(_notificationStop.Token);
        _ = RunLinkedAccountsLoopAsync(_notificationStop.Token);
        _ = RunMarauderRewardLoopAsync(_notificationStop.Token);
        // The startup notice is awaited last, after every loop has been launched.
        await ShowStartupNoticeAsync(firstInstall, managerNotice);
        return true;
    }
    /// <summary>
    /// Runs two reward syncs once a minute. Each has its own try block, so a failure in one does
    /// not skip the other. Accounts and settings are read fresh on each pass, so edits apply from
    /// the next minute.
    /// </summary>
    private async Task RunMarauderRewardLoopAsync(CancellationToken token)
    {
        var sync = new MarauderRewardSync(_settings.ConfigurationDirectory);
        var camps = new CampRewardSync(_settings.ConfigurationDirectory);
        while (!token.IsCancellationRequested)
        {
            try
            {
                await sync.RunAsync(RewardImportAccounts.Accounts(_settings.Current), MarauderRewardSync.UsesWebsiteSchedule(_settings.Current), token, _settings.Current);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) { _log.Error("Marauder reward sharing deferred; local reports retained.", exception); }
            try { await camps.RunAsync(RewardImportAccounts.Accounts(_settings.Current), _settings.Current, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) { _log.Error("Camp reward aggregate sharing deferred; local reports retained.", exception); }
            try { await Task.Delay(TimeSpan.FromMinutes(1), token); } catch (OperationCanceledException) { break; }
        }
    }
    private async Task RunDailyBackupAsync(CancellationToken token)
    {
        // Runs only when the settings service is the JSON implementation; any other service ends
        // the task at once.
        if (_settings is not JsonSettingsService settings) return;
        while (!token.IsCancellationRequested)
        {
            try { await settings.EnsureDailyBackupAsync(DateTimeOffset.UtcNow); }
            catch (Exception exception)
            {
                _log.Error("Daily backup failed; retrying in one minute.", exception);
                // While backups keep failing, this tray warning repeats on every retry, about once
                // a minute.
                _tray.ShowMessage("Backup failed", "The daily backup could not be created. ROK Notes will retry. " + exception.Message, ToolTipIcon.Warning);
            }
            // Time left until the next UTC midnight, clamped to 100 ms..60 s. At 12:00 UTC the 12
            // h gap becomes a 60 s wait; at 23:59:59.95 the 50 ms gap becomes 100 ms. The check
            // therefore runs at least once a minute and just after each UTC midnight.
            var until = (DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow);
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(until.TotalMilliseconds, 100, 60_000)), token);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Started from the report-consumer startup. It first publishes whatever the store already
    /// holds, then imports on a loop. The pause is normally 60 s, 5 s when the importer reports a
    /// busy archive, and 30 s when registration fails.
    /// </summary>
    private async Task RunGatheringLoopAsync(CancellationToken token)
    {
        var store = new GatheringStore(Path.Combine(_settings.ConfigurationDirectory, "gathering.sqlite"));
        var importer = new GatheringImportService(store);
        Task referenceTask = Task.CompletedTask;
        try
        {
            try
            {
                // Publishing stored data first fills the workspace before the slower archive
                // check; a failure here is logged and the loop still starts.
                await PublishRewardSnapshotAsync(store, "Stored reports loaded. Checking the Report Manager archive…", token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception exception) { _log.Error("Stored reward reports could not be loaded.", exception); }
            while (!token.IsCancellationRequested)
            {
                var retryDelay = TimeSpan.FromSeconds(60);
                try
                {
                    // Fort action-point cost and the account lists are read fresh each pass, so
                    // settings edits reach the next import.
                    var fortAp = _settings.Current.General.FortActionPointCost;
                    var rewardAccountIds = RewardImportAccounts.DisplayAccounts(_settings.Current)
                        .Select(a => a.RokId).ToArray();
                    var importAccounts = RewardImportAccounts.Accounts(_settings.Current);
                    var registrationScope = NotesArchiveProcessing.Scope(_settings.Current);
                    // When the archive registration cannot be ensured, the status shows busy and
                    // the pass restarts after 30 s; continue skips the normal retryDelay.
                    if (!await _archiveRegistration.EnsureAsync(registrationScope, token))
                    {
                        _workspace.UpdateRewardStatus("Archive is busy. Report import will retry automatically.");
                        await Task.Delay(TimeSpan.FromSeconds(30), token);
                        continue;
                    }
                    var result = await Task.Run(() => importer.Run(importAccounts, token, fortAp, rewardAccountIds), token);
                    if (result.ArchiveBusy) retryDelay = TimeSpan.FromSeconds(5);
                    var materialStateChanged = false;
                    // Purchases are matched to accounts by trimmed RokId equal to the receiver; a
                    // purchase can update several accounts if they share an id.
                    foreach (var purchase in result.MaterialPurchases)
                        foreach (var account in _settings.Current.Accounts.Where(a => a.RokId.Trim() == purchase.Receiver))
                            materialStateChanged |= DailyMaterialSupport.RegisterPurchase(account, purchase, DateTimeOffset.UtcNow);
                    if (materialStateChanged) ScheduleSave();
                    // Republishes when the import changed anything, archived battles, changed
                    // material state, or when the last publish did not finish; otherwise only the
                    // status text changes.
                    if (result.HasChanges || result.ArchivedBattles > 0 || materialStateChanged || !_rewardSnapshotPublished)
                    {
                        await PublishRewardSnapshotAsync(store, result.Status, token);
                    }
                    else
                    {
                        _workspace.UpdateRewardStatus(result.Status);
                    }
                    if (result.Errors > 0) _log.Info(result.Status);
                    // Starts a combat-reference refresh only when the previous one has completed,
                    // so at most one runs; the task is not awaited.
                    if (referenceTask.IsCompleted) referenceTask = RefreshCombatReferencesAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    _log.Error("Gathering import failed.", exception);
                    if (!token.IsCancellationRequested) _workspace.UpdateRewardStatus("Import error: " + exception.Message);
                }
                // Sits outside the inner try, so a cancelled delay reaches the outer filter and
                // ends the method quietly.
                await Task.Delay(retryDelay, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Enrolment runs before the due-check refresh. Cancellation is swallowed and other failures
    /// are only logged, so the discarded task in the gathering loop never faults.
    /// </summary>
    private async Task RefreshCombatReferencesAsync(CancellationToken token)
    {
        try
        {
            await ObservationEnrollment.EnsureAsync(token);
            await ImpactReferences.RefreshIfDueAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) { _log.Error("Combat reference download deferred; local reports retained.", exception); }
    }

    /// <summary>
    /// Clears the published flag first, so an exception or cancellation partway leaves it false and
    /// the gathering loop publishes again. The store reads run one after another on pool threads.
    /// </summary>
    private async Task PublishRewardSnapshotAsync(GatheringStore store, string status, CancellationToken token)
    {
        _rewardSnapshotPublished = false;
        var rows = await Task.Run(() => store.Read(), token);
        var battles = await Task.Run(() => store.ReadBarbarians(), token);
        var bonuses = await Task.Run(() => store.ReadGatheringBonuses(), token);
        var forts = await Task.Run(() => store.ReadFortReports(), token);
        var trades = await Task.Run(() => store.ReadTrades(), token);
        var otherRewards = await Task.Run(() => store.ReadOtherRewards(), token);
        var campBattles = await Task.Run(() => CampCareEstimates
            .ReadBattlesForRewards(store, otherRewards, token), token);
        // After cancellation it returns before assigning any field, so a partly read set is never
        // published.
        if (token.IsCancellationRequested) return;
        _balanceBattles = battles;
        _balanceForts = forts;
        _activityGathering = rows;
        _activityBonuses = bonuses;
        _activityOther = otherRewards;
        _activityTrades = trades;
        var goldChanged = false;
        foreach (var account in _settings.Current.Accounts)
            goldChanged |= GoldHeadReportRewards.Apply(account, otherRewards, DateTimeOffset.UtcNow);
        // Farm gold heads whose key matches no configured account's trimmed RokId are applied
        // through a temporary AccountSettings wrapping that key and its commanders.
        foreach (var farm in _settings.Current.FarmGoldHeads
            .Where(f => _settings.Current.Accounts.All(a => a.RokId.Trim() != f.Key)))
            goldChanged |= GoldHeadReportRewards.Apply(new AccountSettings { RokId = farm.Key, Commanders = farm.Value }, otherRewards, DateTimeOffset.UtcNow);
        // Gold-head changes are saved at once rather than debounced.
        if (goldChanged)
            await _settings.SaveAsync(token);
        _activity.Append(ActivityJournal.GoldHeadRewards(_settings.Current, otherRewards));
        _activity.AppendReports(rows, bonuses, battles, otherRewards, forts, trades);
        // Set only after the new lists and the journal entries are in place, so
        // ReconcileMaterialBalances never runs its report steps on an incomplete set.
        _balanceReportsLoaded = true;
        // The reconciliation result decides whether a debounced save is needed.
        if (ReconcileMaterialBalances())
            ScheduleSave();
        _workspace.UpdateRewardSnapshot(rows, bonuses, battles, otherRewards, forts, trades, status, campBattles);
        _rewardSnapshotPublished = true;
    }

    /// <summary>
    /// Public entry used to bring the existing instance forward; it behaves the same as the tray's
    /// show command.
    /// </summary>
    public void BringToFront() => ShowWorkspace();

    /// <summary>
    /// Does nothing before StartAsync and after Exit. Dispatcher.Invoke lets any thread call it.
    /// </summary>
    private void ShowWorkspace()
    {
        if (!_started) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                // A tray failure is logged and the workspace is still shown.
                _tray.EnsureVisible();
            }
            catch (Exception exception)
            {
                _log.Error(
                    "Tray icon could not be refreshed; workspace remains accessible.",
                    exception);
            }

            _workspace.ShowWorkspace();
        });
    }

    /// <summary>
    /// Retries saved website logins every 30 s while any of them remain. Each attempt has a 30 s
    /// timeout linked to the stop token. A timeout alone does not match the cancellation filter, so
    /// it is logged and retried. Empty saved logins end the method at once.
    /// </summary>
    private async Task RestoreLinkedWebsiteAsync()
    {
        var logins = _settings.Current.General.WebsiteLogins.ToArray();
        while (!_notificationStop.IsCancellationRequested && logins.Length > 0)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_notificationStop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var results = await _authentication.TrySavedLoginsAsync(logins, timeout.Token);
                _dataStore.NotifyConfigurationChanged();
                await RefreshLinkedAccountsAsync();
                // Keeps only logins still in settings and not yet authenticated for the same
                // connection and RokId, so later passes retry just the remainder.
                logins = logins.Where(l => _settings.Current.General.WebsiteLogins.Contains(l)
                    && !_authentication.AuthenticatedMembers.Any(m => m.WebsiteConnectionId == l.WebsiteConnectionId && m.RokId == l.RokId)).ToArray();
                // Stops once no result is transient; an empty result set also stops, since All is
                // true for no elements.
                if (results.All(r => !r.Transient)) break;
            }
            catch (OperationCanceledException) when (_notificationStop.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                _log.Error("Optional website connection deferred.", exception);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(30), _notificationStop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Recomputes derived state (kingdom equipment, each wishlist, material balances), updates the
    /// data store and tray, and then debounces the write. Three edits within 200 ms cancel the
    /// first two delays and cause one save 500 ms after the last edit. After each save the current
    /// report sources are submitted to the archive again.
    /// </summary>
    private void ScheduleSave()
    {
        KingdomEquipment.Refresh(_settings.Current);
        foreach (var account in _settings.Current.Accounts)
            EquipmentWishlist.Refresh(account);
        // Its return value is ignored because a save is scheduled anyway.
        ReconcileMaterialBalances();
        _dataStore.NotifyConfigurationChanged();
        UpdateTrayNextAlarm();
        // Cancels and disposes the pending save before creating a new source.
        _saveDebounce?.Cancel(); _saveDebounce?.Dispose();
        _saveDebounce = new();
        var token = _saveDebounce.Token;
        // Passing the token to Task.Run means a save cancelled before it starts never runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, token);
                await _settings.SaveAsync(token);
                SourceHandover.Submit(ArchivePaths.Root,
                    RewardImportAccounts.Sources(_settings.Current).Select(s => new Source(s.Directory, [s.RokId])));
            }
            catch (OperationCanceledException)
            {}
            catch (Exception exception)
            {
                _log.Error("Automatic save failed.", exception);
            }
        }, token);
    }

    /// <summary>
    /// Returns whether the configuration changed; callers decide whether to save. VIP rewards and
    /// per-account production always tick. Report-based balances, midnight captures and AP alerts
    /// wait until a snapshot has been published.
    /// </summary>
    private bool ReconcileMaterialBalances()
    {
        var changed = VipDailyRewards.Tick(_settings.Current, DateTimeOffset.UtcNow);
        if (_balanceReportsLoaded)
        {
            var config = _settings.Current;
            // The fingerprint covers the UTC date, stock bookings, each account's baseline
            // materials and its chest and VIP-shop claims. Including the date makes the capture
            // run again once per UTC day even without edits.
            var historyFingerprint = JsonSerializer.Serialize(new {
                Date = DateTime.UtcNow.Date,
                config.StockBookings,
                Accounts = config.Accounts.Select(a => new {
                    a.RokId,
                    Materials = SpeedupBalanceEstimate.Baseline(config, a.RokId.Trim()),
                    a.RecurringChecklist.DailyChestClaims,
                    a.RecurringChecklist.WeeklyVipShopClaims,
                })
            });
            // Recaptures midnights only when the fingerprint changed or any report list is a
            // different instance from the last capture.
            if (historyFingerprint != _historyFingerprint || !ReferenceEquals(_historyBattles, _balanceBattles)
                || !ReferenceEquals(_historyOther, _activityOther) || !ReferenceEquals(_historyForts, _balanceForts))
            {
                changed |= StockTransactions.CaptureMidnights(
                    config, _balanceBattles, _activityOther, _balanceForts, DateTimeOffset.UtcNow);
                _historyFingerprint = historyFingerprint;
                _historyBattles = _balanceBattles;
                _historyOther = _activityOther;
                _historyForts = _balanceForts;
            }
            // The ledger is calculated only when some profile asks for a full-AP alert; otherwise
            // an empty result means every balance lookup below finds nothing.
            var action = _settings.Current.ActionPoints.Any(p => p.Value.NotifyWhenFull)
                ? ActionPointLedger.Calculate(_settings.Current, _balanceBattles, _balanceForts, DateTimeOffset.UtcNow, includeJournal: false)
                : new ActionPointLedger.Result([], new Dictionary<string, ActionPointLedger.Balance>());
            foreach (var (id, profile) in _settings.Current.ActionPoints.Where(p => p.Value.NotifyWhenFull))
            {
                var balance = action.Balances.GetValueOrDefault(id);
                // Profiles with no balance, or no current estimate, are skipped without changing
                // their notification state.
                if (balance?.Current is not { } current) continue;
                var wasNotified = profile.FullNotificationSent;
                // Update returns true only on the step that reaches full; a flip of
                // FullNotificationSent in either direction counts as a configuration change.
                var edgeReached = ActionPointNotifications.Update(profile, balance);
                changed |= wasNotified != profile.FullNotificationSent;
                if (edgeReached)
                {
                    // The display name falls back to the raw id when no display account has that
                    // trimmed RokId.
                    var name = RewardImportAccounts.DisplayAccounts(_settings.Current)
                        .FirstOrDefault(a => a.RokId.Trim() == id)?.AccountName ?? id;
                    _tray.ShowMessage($"AP full · {name}",
                        $"Estimated AP: {current:N0} / {balance.Maximum:N0}", ToolTipIcon.Info);
                    // A fresh GUID gives each AP-full journal entry its own key.
                    _activity.Append([new(string.Concat("ap-full-", Guid.NewGuid().ToString("N")), id,
                        DateTimeOffset.UtcNow, "AP full notification",
                        $"{name}: estimated AP {current:N0} / {balance.Maximum:N0}.")]);
                }
            }
        }
        foreach (var account in _settings.Current.Accounts)
        {
            changed |= MaterialProduction.Tick(account, DateTimeOffset.UtcNow);
            changed |= DailyMaterialSupport.Tick(account, DateTimeOffset.UtcNow);
            changed |= WeeklyVipShopRewards.Reconcile(account, DateTimeOffset.UtcNow);
            // Report-based material rewards are reconciled only after the first snapshot.
            if (_balanceReportsLoaded)
                changed |= MaterialRewardBalance.Reconcile(account, _balanceBattles, DateTimeOffset.UtcNow,
                    _settings.Current.DailyChestTwoMaterialQuality, _balanceForts, _activityOther);
            var beforeEta = account.Materials.EstimatedReadyUtc;
            var beforePermanent = account.Materials.PermanentSupplyReadyUtc;
            // The forecast is refreshed only when some required amount is positive. A change in
            // either ready time counts as a change.
            if (account.Materials.Calculator.Required.Any(n => n > 0))
                MaterialForecast.Refresh(account, DateTimeOffset.UtcNow);
            changed |= changed
                || beforeEta != account.Materials.EstimatedReadyUtc
                || beforePermanent != account.Materials.PermanentSupplyReadyUtc;
        }
        // Every reconciliation ends with a journal snapshot.
        CaptureActivity();
        return changed;
    }

    /// <summary>
    /// Appends a configuration snapshot and, once reports are loaded, estimates from the cached
    /// lists. Every exception is caught and logged, so the constructor, reconciliation and Exit
    /// never fail because of the journal.
    /// </summary>
    private void CaptureActivity()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            _activity.Append(ActivityJournal.Configuration(
                _settings.Current, now));
            if (_balanceReportsLoaded)
                _activity.AppendEstimates(
                    _settings.Current, _activityGathering, _activityBonuses,
                    _balanceBattles, _activityOther, _balanceForts, _activityTrades);
        }
        catch (Exception exception)
        {
            _log.Error("Activity journal snapshot failed.", exception);
        }
    }

    /// <summary>
    /// Immediate-save path used by the workspace. It cancels and clears any pending debounced save
    /// so the two writes do not interleave. Unlike ScheduleSave it skips the derived-state refresh
    /// and the source submission.
    /// </summary>
    private async Task PersistConfigurationAsync()
    {
        CaptureActivity();
        _dataStore.NotifyConfigurationChanged();
        _saveDebounce?.Cancel(); _saveDebounce?.Dispose(); _saveDebounce = null;
        await _settings.SaveAsync();
    }

    /// <summary>
    /// Like PersistConfigurationAsync, but first writes a named recovery snapshot. Slot 2 with
    /// Buffs gives "import-slot-2-buffs", and any screen type not listed maps to "armaments".
    /// </summary>
    private async Task SaveScreenshotImportAsync(AccountSettings account, RokStatisticsScreenType screenType)
    {
        CaptureActivity();
        _dataStore.NotifyConfigurationChanged();
        _saveDebounce?.Cancel(); _saveDebounce?.Dispose(); _saveDebounce = null;
        var snapshotName = screenType switch
        {
            RokStatisticsScreenType.Resources => "resources",
            RokStatisticsScreenType.Speedups => "speedups",
            RokStatisticsScreenType.Buffs => "buffs",
            RokStatisticsScreenType.Troops => "troops",
            RokStatisticsScreenType.Equipment => "equipment",
            _ => "armaments",
        };
        // The snapshot is awaited before the main save.
        await _settings.SaveRecoverySnapshotAsync($"import-slot-{account.Slot}-{snapshotName}");
        await _settings.SaveAsync();
    }

    private void OpenSettings() => OpenSettingsCore(0);

    /// <summary>
    /// Keeps a single settings window. Closed clears the field so the next call creates a new one.
    /// A slot above 0 selects that account; OpenSettings passes 0, so nothing is selected.
    /// </summary>
    private void OpenSettingsCore(int slot)
    {
        if (!_started) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_settingsWindow is null)
            {
                _settingsWindow = new(_settings, _autostart, this);
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                _settingsWindow.Show();
            }

            if (slot > 0) _settingsWindow.SelectAccount(slot);
            _settingsWindow.Activate();
        });
    }

    /// <summary>
    /// Shows the workspace (a no-op before start) and selects the account slot there.
    /// </summary>
    public void PreviewNote(int slot)
    {
        ShowWorkspace();
        _workspace.SelectAccount(slot);
    }
    public void ResetNotePosition(int slot) { }

    /// <summary>
    /// Reapplies settings everywhere after a change: the data store, local farms, workspace layout,
    /// tray account list, next alarm and the placement of an open notification popup. It awaits
    /// nothing.
    /// </summary>
    public async Task ConfigurationAppliedAsync()
    {
        _dataStore.NotifyConfigurationChanged();
        _dataStore.ReloadLocalFarms(); _workspace.Rebuild(_settings.Current); _tray.SetAccounts(VisibleAccounts());
        UpdateTrayNextAlarm();
        _notificationPopup?.ApplyPlacement(_settings.Current.General.NotificationMonitorDeviceName,
            _settings.Current.General.NotificationPopupPosition);
    }

    /// <summary>
    /// Pass-through views of the authentication service for the settings window.
    /// </summary>
    public WebsiteMember? AuthenticatedMember => _authentication.CurrentMember;
    public IReadOnlyList<WebsiteMember> AuthenticatedMembers => _authentication.AuthenticatedMembers;
    public Window? MainWindow => _workspace;

    /// <summary>
    /// Uses the fixed connection id that SyncLegacyLoginFields also treats as the legacy default.
    /// </summary>
    public async Task<bool> SignInAsync(Window? owner)
    {
        return await SignInAsync(owner, "x41-ohana");
    }

    /// <summary>
    /// Returns false before StartAsync or when the connection id is not saved; in the second case
    /// it tells the user to save the connection first.
    /// </summary>
    public async Task<bool> SignInAsync(Window? owner, string websiteConnectionId)
    {
        if (!_started) return false;
        string? signedInRokId = null;
        var connection = _settings.Current.WebsiteConnections.FirstOrDefault(item => item.Id == websiteConnectionId);
        if (connection is null)
        {
            ToolDialog.Show(owner, "Save the new website connection before adding its login.", "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Ids authenticated on this connection before the dialog; after a successful sign-in,
        // every one except the new id is logged out.
        var previousIds = _authentication.AuthenticatedMembers
            .Where(member => member.WebsiteConnectionId == websiteConnectionId)
            .Select(member => member.RokId)
            .ToList();
        // Pre-fills the dialog with the first saved login for this connection, or an empty id.
        var selectedRokId = _settings.Current.General.WebsiteLogins
            .FirstOrDefault(item => item.WebsiteConnectionId == websiteConnectionId)?.RokId ?? "";

        var dialog = new LoginWindow(_authentication, selectedRokId, rokId =>
        {
            signedInRokId = rokId;
            _settings.Current.General.LastLoginRokId = rokId;
        }, website: connection);
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        var success = dialog.ShowDialog() == true;
        if (success)
        {
            foreach (var rokId in previousIds.Where(rokId => rokId != signedInRokId))
                _authentication.RemoveLogin(websiteConnectionId, rokId);
            // Replaces this connection's saved logins with only the new id; if the dialog gave
            // none, the connection is left with no saved login.
            _settings.Current.General.WebsiteLogins.RemoveAll(item => item.WebsiteConnectionId == websiteConnectionId);
            if (!string.IsNullOrWhiteSpace(signedInRokId))
                _settings.Current.General.WebsiteLogins.Add(new() { WebsiteConnectionId = websiteConnectionId, RokId = signedInRokId });
            // SyncLegacyLoginFields recomputes LastLoginRokId from the default connection's
            // logins, so its value replaces the one set in the dialog callback.
            SyncLegacyLoginFields();
            // Save and account-refresh failures are only logged, so the UI refresh below still
            // runs.
            try { await _settings.SaveAsync(); }
            catch (Exception exception) { _log.Error("Login identity could not be saved.", exception); }
            try { await RefreshLinkedAccountsAsync(); }
            catch (Exception exception) { _log.Error("Website login saved; account refresh will retry automatically.", exception); }
            await ConfigurationAppliedAsync();
            await RefreshNotificationsAsync();
        }
        return success;
    }

    public async Task<bool> LinkAccountAsync(Window? owner)
    {
        return await LinkAccountAsync(owner, "x41-ohana");
    }

    /// <summary>
    /// Adds a login without removing existing ones. It returns false when the dialog is cancelled
    /// or yields no id, and skips the add when the pair is already saved.
    /// </summary>
    public async Task<bool> LinkAccountAsync(Window? owner, string websiteConnectionId)
    {
        string? linkedRokId = null;
        var connection = _settings.Current.WebsiteConnections.FirstOrDefault(item => item.Id == websiteConnectionId);
        if (connection is null)
        {
            ToolDialog.Show(owner, "Save the new website connection before adding its login.", "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var dialog = new LoginWindow(_authentication, "", rokId => linkedRokId = rokId, false, website: connection);
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(linkedRokId)) return false;
        if (!_settings.Current.General.WebsiteLogins.Any(item => item.WebsiteConnectionId == websiteConnectionId && item.RokId == linkedRokId))
            _settings.Current.General.WebsiteLogins.Add(new() { WebsiteConnectionId = websiteConnectionId, RokId = linkedRokId });
        _settings.Current.General.LastLoginRokId = linkedRokId;
        SyncLegacyLoginFields();
        try { await _settings.SaveAsync(); }
        catch (Exception exception) { _log.Error("Linked login identity could not be saved.", exception); }
        await ConfigurationAppliedAsync();
        await RefreshNotificationsAsync();
        return true;
    }

    /// <summary>
    /// Legacy overload that removes a login on the default connection.
    /// </summary>
    public async Task RemoveLinkedLoginAsync(string rokId)
        => await RemoveLinkedLoginAsync("x41-ohana", rokId);

    /// <summary>
    /// Logs out the legacy link, every saved login and every authenticated member. Each loop
    /// iterates over a copy, so removal does not change the collection being enumerated. It then
    /// clears the saved login state, saves, rebuilds the workspace and refreshes notifications.
    /// </summary>
    public async Task UseWithoutWebsiteAsync()
    {
        var linked = _settings.Current.NotesLogin.LinkedWebsiteLogin;
        if (linked is not null)
            _authentication.RemoveLogin(linked.WebsiteConnectionId, linked.RokId);
        foreach (var saved in _settings.Current.General.WebsiteLogins.ToArray())
            _authentication.RemoveLogin(saved.WebsiteConnectionId, saved.RokId);
        foreach (var member in _authentication.AuthenticatedMembers.ToArray())
            _authentication.RemoveLogin(member.WebsiteConnectionId, member.RokId);
        _settings.Current.General.WebsiteLogins.Clear();
        _settings.Current.NotesLogin.LinkedWebsiteLogin = null;
        _settings.Current.NotesLogin.LinkedNotesUsername = "";
        SyncLegacyLoginFields();
        await _settings.SaveAsync();
        _workspace.Rebuild(_settings.Current);
        await RefreshNotificationsAsync();
    }

    /// <summary>
    /// Removes one connection-and-id pair from the auth service and saved logins, and clears the
    /// legacy link if it pointed there.
    /// </summary>
    public async Task RemoveLinkedLoginAsync(string websiteConnectionId, string rokId)
    {
        _authentication.RemoveLogin(websiteConnectionId, rokId);
        _settings.Current.General.WebsiteLogins.RemoveAll(item => item.WebsiteConnectionId == websiteConnectionId && item.RokId == rokId);
        var linkedWebsite = _settings.Current.NotesLogin.LinkedWebsiteLogin;
        if (linkedWebsite?.WebsiteConnectionId == websiteConnectionId && linkedWebsite.RokId == rokId)
        {
            _settings.Current.NotesLogin.LinkedWebsiteLogin = null;
            _settings.Current.NotesLogin.LinkedNotesUsername = "";
        }
        SyncLegacyLoginFields();
        // If LastLoginRokId still names the removed id after the legacy sync, it falls back to the
        // first authenticated member or an empty string.
        if (_settings.Current.General.LastLoginRokId == rokId)
            _settings.Current.General.LastLoginRokId = _authentication.AuthenticatedMembers.FirstOrDefault()?.RokId ?? "";
        await _settings.SaveAsync();
        _dataStore.NotifyConfigurationChanged();
        await RefreshNotificationsAsync();
    }

    /// <summary>
    /// Derives the legacy fields from the default connection only, keeping first-seen order. Logins
    /// [(default,A),(other,B),(default,A),(default,C)] give LinkedLoginRokIds [A,C] and
    /// LastLoginRokId A; with none, it is empty.
    /// </summary>
    private void SyncLegacyLoginFields()
    {
        _settings.Current.General.LinkedLoginRokIds = _settings.Current.General.WebsiteLogins
            .Where(item => item.WebsiteConnectionId == "x41-ohana")
            .Select(item => item.RokId).Distinct(StringComparer.Ordinal).ToList();
        _settings.Current.General.LastLoginRokId = _settings.Current.General.LinkedLoginRokIds.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Applies the local-farm migration to the whole configuration, reloads farms and saves. When
    /// the save succeeds the result is always (true, "").
    /// </summary>
    public async Task<(bool Confirmed, string ErrorMessage)> ConvertWebsiteFarmsToLocalAsync(IReadOnlyList<FarmCacheEntry> farms)
    {
        LocalFarmMigration.Apply(_settings.Current);
        _dataStore.ReloadLocalFarms();
        await _settings.SaveAsync();
        return (true, "");
    }

    /// <summary>
    /// Polls once a minute; RefreshNotificationsAsync handles its own errors and skips overlapping
    /// runs.
    /// </summary>
    private async Task RunNotificationLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await RefreshNotificationsAsync(cancellationToken);
            try { await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Runs every 10 s. Each pass brings recurring tasks up to date, raises task reminders, fires
    /// due alarms and updates the tray. Any failure is logged and followed by a 30 s pause.
    /// </summary>
    private async Task RunAlarmLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await EnsureAllRecurringTasksAsync(DateTimeOffset.UtcNow, cancellationToken);
                var reminder = TaskReminderService.Evaluate(
                    _settings.Current, DateTimeOffset.UtcNow,
                    _workspace.SundayScanReminderMessage);
                if (reminder is not null)
                {
                    // Marks the reminder's date as processed before saving. If the save fails the
                    // old dates are restored and the exception is rethrown, so the same reminder
                    // fires again on a later pass.
                    var state = _settings.Current.General.TaskReminders;
                    var previousDaily = state.LastProcessedDateUtc;
                    var previousSunday = state.LastSundayScanReminderDateUtc;
                    if (reminder.IncludesDailyCheck)
                        state.LastProcessedDateUtc = reminder.DateUtc;
                    if (reminder.IncludesScanCheck)
                        state.LastSundayScanReminderDateUtc = reminder.DateUtc;
                    try { await _settings.SaveAsync(cancellationToken); }
                    catch
                    {
                        state.LastProcessedDateUtc = previousDaily;
                        state.LastSundayScanReminderDateUtc = previousSunday;
                        throw;
                    }
                    if (reminder.Accounts.Count > 0 || reminder.IncludesScanCheck)
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var settings = _settings.Current.General;
                            // An open reminder popup is replaced only when the reminder names
                            // accounts; a scan-only reminder with a popup already open just plays
                            // the sound.
                            if (_taskReminderPopup is null || reminder.Accounts.Count > 0)
                            {
                                _taskReminderPopup?.Close();
                                // Ticking an item completes it in the settings, schedules a
                                // debounced save and refreshes the workspace checklists.
                                _taskReminderPopup = new LocalAlarmPopupWindow(reminder, (group, item) =>
                                {
                                    TaskReminderService.Complete(_settings.Current, reminder, group, item, DateTimeOffset.UtcNow);
                                    ScheduleSave();
                                    _workspace.RefreshRecurringChecklists();
                                },
                                    settings.NotificationMonitorDeviceName, settings.NotificationPopupPosition,
                                    () => _workspace.SundayScanReminderMessage);
                                _taskReminderPopup.Closed += (_, _) => _taskReminderPopup = null;
                                _taskReminderPopup.Show();
                            }
                            NotificationSoundService.Play(settings.AlarmSound);
                        });
                }
                // Collects alarms due now or earlier from all accounts and all farm alarms, oldest
                // first. Each entry holds a closure that completes it.
                var due = _settings.Current.Accounts
                    .SelectMany(account => account.Alarms.Where(alarm => alarm.DueAtUtc <= DateTimeOffset.UtcNow)
                        .Select(alarm => (Location: account.AccountName, account.KingdomId, Alarm: alarm,
                            Complete: new Action(() => CompleteAlarm(account, alarm)))))
                    .Concat(_settings.Current.FarmAlarms.Where(item => item.Alarm.DueAtUtc <= DateTimeOffset.UtcNow)
                        .Select(item => (Location: "Farm: " + item.FarmName, KingdomId: FarmKingdomId(item.FarmRokId), item.Alarm,
                            Complete: new Action(() => CompleteFarmAlarm(item)))))
                    .OrderBy(item => item.Alarm.DueAtUtc).ToList();
                if (due.Count > 0)
                {
                    // Every due alarm is completed (removed or advanced) before the save, so a
                    // saved alarm does not fire again after a restart.
                    foreach (var item in due) item.Complete();
                    _dataStore.NotifyConfigurationChanged();
                    await _settings.SaveAsync(cancellationToken);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _workspace.RefreshAlarms();
                        foreach (var item in due)
                        {
                            var settings = _settings.Current.General;
                            // Each alarm gets its own popup and a kingdom-specific sound.
                            new LocalAlarmPopupWindow(item.Location, item.Alarm.Reason, settings.NotificationMonitorDeviceName,
                                settings.NotificationPopupPosition, showOpenButton: false).Show();
                            NotificationSoundService.Play(ResolveAlarmSound(item.KingdomId));
                        }
                    });
                }
                UpdateTrayNextAlarm();
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                _log.Error("Local alarms could not be processed.", exception);
                try { await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Sleeps until the next UTC midnight, then brings recurring tasks up to date. At 22:30 UTC the
    /// delay is 1 h 30 min; after a failure it retries 10 s later.
    /// </summary>
    private async Task RunDailyRolloverLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var midnight = new DateTimeOffset(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero);
                await Task.Delay(midnight - now, cancellationToken);
                await EnsureAllRecurringTasksAsync(DateTimeOffset.UtcNow, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                _log.Error("Daily checklist rollover failed.", exception);
                try { await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Serialised by _recurringRefresh. Material balances are reconciled on the UI thread. Account
    /// tasks are ensured for the first AccountCount accounts in display order, then slot order.
    /// Farm checklists are created when missing and updated. Returns true when anything changed.
    /// </summary>
    private async Task<bool> EnsureAllRecurringTasksAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        await _recurringRefresh.WaitAsync(cancellationToken);
        try
        {
            var changed = await Application.Current.Dispatcher.InvokeAsync(
                () => ReconcileMaterialBalances());
            // The non-short-circuit | makes every account's EnsureTasks run even after one has
            // reported a change.
            changed |= _settings.Current.Accounts.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Slot)
                .Take(_settings.Current.General.AccountCount)
                .Aggregate(false, (current, account) => current | RecurringChecklistService.EnsureTasks(account, nowUtc, _settings.Current.GlobalDailyTasks));

            var modifiedFarms = new List<WebsiteFarm>();
            foreach (var farm in _dataStore.Farms.ToList())
            {
                // Creating an empty checklist entry alone does not count as a change.
                if (!_settings.Current.FarmRecurringChecklists.TryGetValue(farm.RokId, out var checklist))
                    _settings.Current.FarmRecurringChecklists[farm.RokId] = checklist = new();
                if (RecurringChecklistService.EnsureFarmTasks(farm, checklist, nowUtc, _settings.Current.GlobalDailyTasks))
                {
                    RecurringChecklistService.ExportFarmState(farm.Resources, checklist);
                    modifiedFarms.Add(farm);
                }
            }
            if (!changed && modifiedFarms.Count == 0) return false;
            _dataStore.NotifyConfigurationChanged();
            // With no farm changed, the settings are saved; otherwise only each modified farm is
            // persisted through the data store.
            if (modifiedFarms.Count == 0)
            {
                await _settings.SaveAsync(cancellationToken);
            }
            else
            {
                foreach (var farm in modifiedFarms)
                    await _dataStore.PersistFarmAsync(farm, cancellationToken);
            }
            // The workspace checklists are refreshed on the UI thread only when something changed.
            await Application.Current.Dispatcher.InvokeAsync(_workspace.RefreshRecurringChecklists);
            return true;
        }
        finally { _recurringRefresh.Release(); }
    }

    /// <summary>
    /// A one-shot alarm is removed by Id. A repeating one is advanced, and if no next due time
    /// results it becomes due one day from now. A custom daily task with the linked key
    /// (case-insensitive) receives TaskScheduleService.Clone of the advanced schedule.
    /// </summary>
    private static void CompleteAlarm(AccountSettings account, AccountAlarm alarm)
    {
        if (alarm.RepeatSchedule is null)
        {
            account.Alarms.RemoveAll(item => item.Id == alarm.Id);
            return;
        }
        TaskScheduleService.Advance(alarm.RepeatSchedule, DateTimeOffset.UtcNow);
        alarm.DueAtUtc = alarm.RepeatSchedule.NextDueUtc ?? DateTimeOffset.UtcNow.AddDays(1);
        var definition = account.RecurringChecklist.CustomDailyTasks.FirstOrDefault(item =>
            string.Equals(item.Key, alarm.LinkedTaskKey, StringComparison.OrdinalIgnoreCase));
        if (definition is not null)
            definition.Schedule = TaskScheduleService.Clone(alarm.RepeatSchedule);
    }

    /// <summary>
    /// Same rules as CompleteAlarm for farm alarms; the linked task is looked up only when the farm
    /// has a checklist entry.
    /// </summary>
    private void CompleteFarmAlarm(FarmAlarm farmAlarm)
    {
        if (farmAlarm.Alarm.RepeatSchedule is null)
        {
            _settings.Current.FarmAlarms.RemoveAll(candidate => candidate.Alarm.Id == farmAlarm.Alarm.Id);
            return;
        }
        TaskScheduleService.Advance(farmAlarm.Alarm.RepeatSchedule, DateTimeOffset.UtcNow);
        farmAlarm.Alarm.DueAtUtc = farmAlarm.Alarm.RepeatSchedule.NextDueUtc ?? DateTimeOffset.UtcNow.AddDays(1);
        if (_settings.Current.FarmRecurringChecklists.TryGetValue(farmAlarm.FarmRokId, out var checklist))
        {
            var definition = checklist.CustomDailyTasks.FirstOrDefault(item =>
                string.Equals(item.Key, farmAlarm.Alarm.LinkedTaskKey, StringComparison.OrdinalIgnoreCase));
            if (definition is not null)
                definition.Schedule = TaskScheduleService.Clone(farmAlarm.Alarm.RepeatSchedule);
        }
    }

    /// <summary>
    /// Returns at once when another refresh holds the gate. Loads notifications and shows the first
    /// unseen one with the count of the others, records seen keys, then replaces calendar events.
    /// On failure the workspace list is cleared.
    /// </summary>
    private async Task RefreshNotificationsAsync(CancellationToken cancellationToken = default)
    {
        if (!await _notificationRefresh.WaitAsync(0, cancellationToken)) return;
        try
        {
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    _workspace.SetNotifications([], hasLoaded: true));
                var notifications = await _authentication.GetNotificationsAsync(cancellationToken);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    _workspace.SetNotifications(notifications, hasLoaded: false));
                // Where runs once through ToList, and Add both filters and marks each key as seen
                // in memory. Keys recorded here stay seen for the session even if the save below
                // fails.
                var unseen = notifications.Where(notification =>
                    _seenNotificationKeys.Add(notification.UniqueKey)).ToList();
                var calendarKeys = notifications.Select(n => n.CalendarEventKey)
                    .Where(k => k.Length > 0).Distinct(StringComparer.Ordinal).ToList();
                // Distinct non-empty calendar keys not yet in the persisted list; they are stored
                // only in that list, not in the in-memory set.
                var newCalendarKeys = calendarKeys
                    .Where(k => !_settings.Current.General.SeenNotificationKeys.Contains(k)).ToList();
                if (unseen.Count > 0 || newCalendarKeys.Count > 0)
                {
                    _settings.Current.General.SeenNotificationKeys.AddRange(newCalendarKeys);
                    foreach (var notification in unseen)
                        _settings.Current.General.SeenNotificationKeys.Add(notification.UniqueKey);
                    // Deduplicates and keeps the newest 500 keys: 498 stored keys plus 5 new ones
                    // make 503, and the oldest 3 are dropped.
                    _settings.Current.General.SeenNotificationKeys = _settings.Current.General.SeenNotificationKeys
                        .Distinct(StringComparer.Ordinal).TakeLast(500).ToList();
                    await _settings.SaveAsync(cancellationToken);
                    if (unseen.Count > 0)
                    {
                        // The popup shows the first unseen notification, and the count covers the
                        // rest; the sound follows that notification's kingdom.
                        var latest = unseen[0];
                        await Application.Current.Dispatcher.InvokeAsync(() => ShowNotificationPopup(latest, unseen.Count - 1));
                        NotificationSoundService.Play(ResolveNotificationSound(latest.KingdomId));
                    }
                }
                var calendar = await _authentication.GetCalendarEventsAsync(cancellationToken);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    _dataStore.ReplaceCalendarEvents(calendar, _authentication.CalendarUnavailable));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception exception)
            {
                _log.Error("Website notifications could not be refreshed.", exception);
                await Application.Current.Dispatcher.InvokeAsync(() => _workspace.SetNotifications([], hasLoaded: false));
            }
        }
        finally
        {
            _notificationRefresh.Release();
        }
    }

    /// <summary>
    /// Reuses a single popup. Its handlers are attached only when it is created, and Closed clears
    /// the field so the next notification builds a fresh one.
    /// </summary>
    private void ShowNotificationPopup(WebsiteNotification notification, int additionalCount)
    {
        if (_notificationPopup is null)
        {
            _notificationPopup = new(_settings.Current.General.NotificationMonitorDeviceName,
                _settings.Current.General.NotificationPopupPosition);
            _notificationPopup.OpenNotificationsRequested += _workspace.SelectNotifications;
            _notificationPopup.DeleteRequested += DeleteNotificationAsync;
            _notificationPopup.Closed += (_, _) => _notificationPopup = null;
        }
        _notificationPopup.ShowNotification(notification, additionalCount);
    }
    /// <summary>
    /// Refreshes the list only after a successful delete and returns the result to the popup or
    /// workspace that asked.
    /// </summary>
    private async Task<NotificationDeleteResult> DeleteNotificationAsync(WebsiteNotification notification)
    {
        var result = await _authentication.DeleteNotificationAsync(notification);
        if (result.Success) await RefreshNotificationsAsync();
        return result;
    }

    /// <summary>
    /// A kingdom's override wins; an unknown kingdom id or a missing override falls back to the
    /// general sound.
    /// </summary>
    private NotificationSound ResolveNotificationSound(string kingdomId)
        => _settings.Current.Kingdoms.FirstOrDefault(item => item.Id == kingdomId)?.NotificationSoundOverride
            ?? _settings.Current.General.NotificationSound;

    private NotificationSound ResolveAlarmSound(string kingdomId)
        => _settings.Current.Kingdoms.FirstOrDefault(item => item.Id == kingdomId)?.AlarmSoundOverride
            ?? _settings.Current.General.AlarmSound;

    /// <summary>
    /// Looks in local farms first, then the farm cache; an unknown farm gives "", which takes the
    /// general alarm sound.
    /// </summary>
    private string FarmKingdomId(string farmRokId)
    {
        return _settings.Current.LocalFarms.FirstOrDefault(item => item.RokId == farmRokId)?.KingdomId
            ?? _settings.Current.FarmCache.FirstOrDefault(item => item.RokId == farmRokId)?.KingdomId ?? "";
    }

    /// <summary>
    /// Reordering changes which accounts are visible, so the tray list and next alarm are rebuilt
    /// before the debounced save.
    /// </summary>
    private void AccountOrderChanged()
    {
        _tray.SetAccounts(VisibleAccounts());
        UpdateTrayNextAlarm();
        ScheduleSave();
    }

    /// <summary>
    /// Finds the earliest future alarm among visible accounts and all farm alarms. With none,
    /// FirstOrDefault returns the default tuple whose Alarm is null, and the tray is given nulls.
    /// </summary>
    private void UpdateTrayNextAlarm()
    {
        var accountAlarms = VisibleAccounts().SelectMany(account => account.Alarms.Select(alarm => (account.AccountName, Alarm: alarm)));
        var farmAlarms = _settings.Current.FarmAlarms.Select(item => (AccountName: item.FarmName, item.Alarm));
        var next = accountAlarms.Concat(farmAlarms).Where(item => item.Alarm.DueAtUtc > DateTimeOffset.UtcNow)
            .OrderBy(item => item.Alarm.DueAtUtc).FirstOrDefault();
        _tray.SetNextAlarm(next.Alarm is null ? null : next.AccountName, next.Alarm?.Reason, next.Alarm?.DueAtUtc);
    }

    /// <summary>
    /// Orders by display order then slot, takes AccountCount, then applies the kingdom filter.
    /// Hidden accounts still use up places: with AccountCount 3 and the second account hidden, two
    /// accounts are returned. The query is re-evaluated on each enumeration.
    /// </summary>
    private IEnumerable<AccountSettings> VisibleAccounts()
    {
        return _settings.Current.Accounts.OrderBy(account => account.DisplayOrder).ThenBy(account => account.Slot)
            .Take(_settings.Current.General.AccountCount)
            .Where(account => KingdomFilterService.IsVisible(_settings.Current, account.Kingdom));
    }

    /// <summary>
    /// Runs once. Clearing _started turns ShowWorkspace, OpenSettings and SignInAsync into no-ops.
    /// Cancelling the token stops the loops and the pending debounced save, which the final save
    /// replaces. Placement is captured before the dashboard closes so it is included in that save.
    /// Save and flush failures are logged and shutdown continues.
    /// </summary>
    private async void Exit()
    {
        if (_exiting || _disposed) return;
        _exiting = true; _started = false; _log.Info("Exit requested; stopping background work before final save.");
        _notificationStop.Cancel(); _saveDebounce?.Cancel();
        _workspace.CapturePlacement();
        _workspace.CloseDashboardForExit();
        try { await _settings.SaveAsync(); }
        catch (Exception exception) { _log.Error("Final save failed.", exception); }
        CaptureActivity();
        try { await _activity.FlushAsync(); }
        catch (Exception exception) { _log.Error("Final activity save failed.", exception); }
        _log.Info("Final save completed; closing Notes.");
        Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The responsiveness monitor is disposed on every call; the rest runs only the first time.
    /// Cancellation comes before the windows close, and the tray and authentication services passed
    /// to the constructor are disposed here.
    /// </summary>
    public void Dispose()
    {
        _uiResponsiveness.Dispose();
        if (_disposed) return;
        _disposed = true;
        _notificationStop.Cancel();
        _reportManagerWindow?.Close();
        _saveDebounce?.Cancel();
        _settingsWindow?.Close(); _notificationPopup?.Close(); _workspace.CloseForExit();
        _tray.Dispose(); _authentication.Dispose(); _saveDebounce?.Dispose();
    }

    /// <summary>
    /// Submits each account's and farm's mail-cache directory, paired with its RokId, to the
    /// archive, skipping blank directories. The local fields are cleared only after the submission
    /// returns, so a failure leaves them for the next start. The legacy login fields are cleared
    /// and saved even when there is nothing to submit.
    /// </summary>
    private async Task HandOverLegacyReportSourcesAsync()
    {
        var sources = _settings.Current.Accounts.Select(a => new Source(a.MailCacheDirectory, [a.RokId]))
            .Concat(_settings.Current.FarmMailCaches.Select(f => new Source(f.Value.Directory, [f.Key])))
            .Where(s => !string.IsNullOrWhiteSpace(s.Directory)).ToArray();
        if (sources.Length > 0)
        {
            await Task.Run(() => SourceHandover.Submit(ArchivePaths.Root, sources));
            foreach (var account in _settings.Current.Accounts)
            {
                account.MailCacheDirectory = "";
                account.MailCacheImportEnabled = false;
            }
            _settings.Current.FarmMailCaches.Clear();
        }
        _settings.Current.NotesLogin.LastUsername = "";
        _settings.Current.NotesLogin.LinkedNotesUsername = "";
        _settings.Current.NotesLogin.LinkedWebsiteLogin = null;
        await _settings.SaveAsync();
    }

    /// <summary>
    /// Waits its turn, fetches linked accounts and applies them. It saves and reapplies only when
    /// the identity fingerprint differs. The finally block notifies the data store and releases the
    /// gate even when the fetch throws; cancellation during the wait throws before the gate is
    /// taken.
    /// </summary>
    public async Task<string> RefreshLinkedAccountsAsync()
    {
        await _linkedAccountRefresh.WaitAsync(_notificationStop.Token);
        try
        {
            var accounts = await _authentication.GetLinkedAccountsAsync(_notificationStop.Token);
            var before = LinkedIdentityState();
            var status = LinkedAccountImport.Apply(_settings.Current, accounts);
            if (before != LinkedIdentityState())
            {
                await _settings.SaveAsync(_notificationStop.Token);
                await ConfigurationAppliedAsync();
            }
            return status;
        }
        finally
        {
            _dataStore.NotifyConfigurationChanged();
            _linkedAccountRefresh.Release();
        }
    }
    /// <summary>
    /// Fingerprint of the fields whose change requires a save after a linked-account import:
    /// account count, each account's id, connection and website flag, local farm ids and the
    /// account links.
    /// </summary>
    private string LinkedIdentityState() => JsonSerializer.Serialize(new
    {
        _settings.Current.General.AccountCount,
        Accounts = _settings.Current.Accounts.Select(a => new { a.RokId, a.WebsiteConnectionId, a.UseKingdomWebsite }),
        Farms = _settings.Current.LocalFarms.Select(f => f.RokId),
        Links = _settings.Current.WebsiteAccountLinks,
    });

    /// <summary>
    /// Refreshes linked accounts once a minute; ordinary failures are logged and local data is
    /// kept.
    /// </summary>
    private async Task RunLinkedAccountsLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await RefreshLinkedAccountsAsync(); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) { _log.Error("QUANETIA account refresh deferred; local data retained.", exception); }
            try { await Task.Delay(TimeSpan.FromMinutes(1), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Makes one startup attempt and, if consumers did not start, hands over to the 30 s retry
    /// loop.
    /// </summary>
    private async Task StartReportConsumersInBackgroundAsync(CancellationToken token)
    {
        try
        {
            await TryStartReportConsumersAsync();
            if (!token.IsCancellationRequested && !_reportConsumersStarted)
                await RetryReportStartupAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Serialises startup attempts from the retry loop and from OpenReportManagerImport.
    /// </summary>
    private readonly SemaphoreSlim _reportStartup = new(1, 1);
    private bool _reportConsumersStarted;
    /// <summary>
    /// Limits the startup-failure tray message to once per run.
    /// </summary>
    private bool _reportStartupFailureNotified;
    /// <summary>
    /// Random per controller instance and used as the registration scope at startup.
    /// </summary>
    private readonly string _archiveStartupScope = "startup-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns early once consumers are running. It registers with the archive, then lets
    /// ReportImportStartup discover old archives, ask the user, save the choice and run the start
    /// callback. A busy archive or a failure leaves consumers stopped for the retry loop.
    /// </summary>
    private async Task TryStartReportConsumersAsync()
    {
        await _reportStartup.WaitAsync(_notificationStop.Token);
        try
        {
            if (_reportConsumersStarted) return;
            try
            {
                var scope = NotesArchiveProcessing.Scope(_settings.Current);
                if (!await _archiveRegistration.StartAsync(
                    _archiveStartupScope, scope, _notificationStop.Token))
                {
                    _log.Info("Archive is busy; report startup will retry automatically.");
                    _settings.Current.ReportManagerImport.Status =
                        "Archive is busy. Report import is waiting and retries automatically.";
                    _workspace.UpdateRewardStatus(_settings.Current.ReportManagerImport.Status);
                    return;
                }
                // Read before the initialisation runs with the live settings, so the import window
                // opens only if an offer was pending beforehand.
                var wasPending = _settings.Current.ReportManagerImport.OfferPending;
                await ReportImportStartup.InitializeAndStartAsync(
                    _settings.Current,
                    async () =>
                    {
                        // Root discovery and the shared-archive check both run on pool threads and
                        // honour the stop token.
                        var roots = await Task.Run(() => ReportManagerDiscovery.Find(_notificationStop.Token),
                            _notificationStop.Token);
                        var sharedArchive = await Task.Run(
                            () => ReportManagerDiscovery.HasSharedArchive(ArchivePaths.Root, _notificationStop.Token),
                            _notificationStop.Token);
                        return new ReportArchiveDiscovery(roots, sharedArchive);
                    },
                    found => ToolDialog.Show(_workspace,
                        "An existing Report Manager archive was found on this computer. " +
                        "Would you like to import its old reports?\n\nChoosing Yes imports existing reports in the background and skips duplicates. " +
                        "Choosing No starts Notes with reports dated from now on. Report Manager's archive and original reports stay unchanged.\n\n" +
                        (found.SharedArchive ? "Shared archive: " + ArchivePaths.Root + "\n" : "") +
                        string.Join("\n", found.Roots), "Import existing reports",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
                    () => _settings.SaveAsync(_notificationStop.Token),
                    () =>
                    {
                        // Marks consumers as started and launches the gathering and projection
                        // loops. A background import starts only when roots or the shared archive
                        // were chosen.
                        _reportConsumersStarted = true;
                        _ = RunGatheringLoopAsync(_notificationStop.Token);
                        _ = RunCommunityProjectionAsync(_notificationStop.Token);
                        var state = _settings.Current.ReportManagerImport;
                        if (state.Roots.Count > 0 || state.IncludeSharedArchive)
                        {
                            StartReportManagerImport();
                            if (wasPending)
                                OpenReportManagerImport();
                        }
                    },
                    () => DateTimeOffset.UtcNow, _notificationStop.Token);
                return;
            }
            catch (OperationCanceledException) when (_notificationStop.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                _log.Error(
                    "Report Manager setup could not finish; archive consumers remain stopped.",
                    exception);
                _settings.Current.ReportManagerImport.Status =
                    "Archive detection or saving the import choice failed. Report import is waiting; Notes retries automatically.";
                if (!_reportStartupFailureNotified)
                {
                    _reportStartupFailureNotified = true;
                    _tray.ShowMessage("Report import waiting",
                        "The archive check or saving your import choice failed. Reports are not being imported yet. Notes will retry automatically.",
                        ToolTipIcon.Info);
                }
                return;
            }
        }
        finally
        {
            _reportStartup.Release();
        }
    }

    /// <summary>
    /// Retries every 30 s until consumers start; cancellation ends it quietly.
    /// </summary>
    private async Task RetryReportStartupAsync(CancellationToken token)
    {
        try
        {
            while (!_reportConsumersStarted)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token);
                await TryStartReportConsumersAsync();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// Prefixes "Paused. " when paused and appends fixed text describing how the two archives are
    /// used.
    /// </summary>
    private string ReportManagerStatus()
    {
        var state = _settings.Current.ReportManagerImport;
        var architecture = "Notes processes archive B locally. Report Manager sends authorized battle and IMPACT data from archive A.";
        return $"{(state.Paused ? "Paused. " : "")}{state.Status}\n\n{architecture}";
    }
    /// <summary>
    /// Before consumers run, it only triggers an unawaited startup attempt. When no import was
    /// chosen it shows an information dialog. Otherwise it shows a single window whose button
    /// toggles pause.
    /// </summary>
    public void OpenReportManagerImport()
    {
        if (!_reportConsumersStarted)
        {
            _ = TryStartReportConsumersAsync();
            return;
        }
        var state = _settings.Current.ReportManagerImport;
        if (state.Roots.Count == 0 && !state.IncludeSharedArchive)
        {
            ToolDialog.Show(_workspace,
                "No import of existing reports was selected during initial setup.",
                "Report Manager import", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        if (_reportManagerWindow is null)
        {
            _reportManagerWindow = new ReportManagerImportWindow(async () =>
            {
                // The new pause state is shown before the save. After a resume the import task is
                // restarted, which is a no-op while the previous task is still running.
                state.Paused = !state.Paused; _reportManagerWindow?.Update(ReportManagerStatus(), state.Paused, state.Completed);
                try
                {
                    await _settings.SaveAsync();
                    if (!state.Paused) StartReportManagerImport();
                }
                catch (Exception exception) { _log.Error("Could not save import pause state.", exception); }
            });
            _reportManagerWindow.Closed += (_, _) => _reportManagerWindow = null;
        }
        _reportManagerWindow.Update(ReportManagerStatus(), state.Paused, state.Completed);
        _reportManagerWindow.Show();
        _reportManagerWindow.Activate();
    }

    /// <summary>
    /// Keeps at most one import task; a finished one, for example after an error paused it, is
    /// replaced by a new run.
    /// </summary>
    private void StartReportManagerImport()
    {
        if (_reportManagerTask is { IsCompleted: false }) return;
        _reportManagerTask = RunReportManagerImportAsync();
    }

    /// <summary>
    /// Runs passes over the chosen roots once a minute. While paused it polls every 500 ms. A busy
    /// archive waits 30 s. Any other error pauses the import, saves the state and ends the task
    /// until the user resumes.
    /// </summary>
    private async Task RunReportManagerImportAsync()
    {
        var state = _settings.Current.ReportManagerImport;
        try
        {
            state.Status = "Reading the Report Manager index…";
            // Progress<T> posts each update to the context captured when it was created, and each
            // update rewrites the status line.
            var progress = new Progress<ReportManagerProgress>(p =>
            {
                state.Status = $"{p.Processed:N0} / {p.Total:N0} files checked · {p.Imported:N0} imported · {p.Existing:N0} already saved · {p.Failed:N0} unreadable";
                _reportManagerWindow?.Update(ReportManagerStatus(), state.Paused, state.Completed);
            });
            var importer = new ReportManagerImportService(new(Path.Combine(_settings.ConfigurationDirectory, "gathering.sqlite")));
            while (!_notificationStop.IsCancellationRequested)
            {
                if (state.Paused)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), _notificationStop.Token);
                    continue;
                }
                ReportManagerProgress summary;
                try
                {
                    summary = await importer.RunAsync(
                        state.Roots, progress, () => state.Paused, _notificationStop.Token,
                        state.IncludeSharedArchive ? [] : null, state.ReportsSinceUtc);
                }
                catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33)
                {
                    state.Status = "Archive is busy. Report import will retry automatically.";
                    _reportManagerWindow?.Update(ReportManagerStatus(), state.Paused, state.Completed);
                    await Task.Delay(TimeSpan.FromSeconds(30), _notificationStop.Token);
                    continue;
                }
                var wasComplete = state.Completed;
                // Completed holds only when a pass had no unreadable files, so failed files are
                // retried on the next pass.
                state.Completed = summary.Failed == 0;
                state.Status = $"Watching for new reports. Last pass: {summary.Imported:N0} imported · {summary.Existing:N0} already checked · {summary.Failed:N0} unreadable (retried automatically).";
                await _settings.SaveAsync(_notificationStop.Token);
                _reportManagerWindow?.Update(ReportManagerStatus(), state.Paused, state.Completed);
                // The tray message appears only on the switch from incomplete to complete.
                if (!wasComplete && state.Completed)
                    _tray.ShowMessage("Report Manager import", "Initial import finished. New game reports will be collected automatically.", ToolTipIcon.Info);
                await Task.Delay(TimeSpan.FromMinutes(1), _notificationStop.Token);
            }
        }
        catch (OperationCanceledException) when (_notificationStop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            state.Paused = true;
            state.Status = "Import stopped: " + exception.Message + ". Resume to retry. Saved reports are retained.";
            _log.Error("Report Manager import paused.", exception);
            _reportManagerWindow?.Update(ReportManagerStatus(), true, state.Completed);
            try { await _settings.SaveAsync(); } catch (Exception saveException) { _log.Error("Could not save import state.", saveException); }
        }
    }
    /// <summary>
    /// Shows the built notice when it is non-empty, owned by the workspace only when the workspace
    /// is visible. It then records the current version so the notice appears once per version. A
    /// failed save is logged, so the notice can appear again on the next start.
    /// </summary>
    private async Task ShowStartupNoticeAsync(bool firstInstall, string? managerNotice)
    {
        var version = StartupNotices.CurrentVersion;
        var message = StartupNotices.Build(_settings.Current.LastShownNotesVersion, version, firstInstall, managerNotice);
        if (message.Length > 0) { var notice = new StartupNoticeWindow(message); if (_workspace.IsVisible) notice.Owner = _workspace; notice.Show(); }
        if (_settings.Current.LastShownNotesVersion != version) { _settings.Current.LastShownNotesVersion = version;
            try { await _settings.SaveAsync(); } catch (Exception exception) { _log.Error("Could not remember the startup notice.", exception); } }
    }
}
