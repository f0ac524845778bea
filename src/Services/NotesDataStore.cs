/*
 * Holds the app's farm list, notifications and calendar events, all backed by the settings
 * service's current configuration. Farms live in the configuration as LocalFarmSettings.
 * RebuildFarmList projects them into fresh WebsiteFarm objects in display order, and writes go
 * back through UpsertLocalFarm before the list is rebuilt. Most mutators end by raising Changed
 * with a change kind so listeners can refresh, but only RefreshFarmsAsync, PersistFarmAsync and
 * the local path of RemoveFarmAsync save the configuration. Farm and account resource totals are
 * recorded into per-id histories in the configuration whenever they differ from the last entry,
 * capped at 180 entries each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>
/// Returned by Capture; VisibleAccounts and Farms are already kingdom-filtered, while Accounts
/// holds every account in display order.
/// </summary>
public sealed record NotesDataSnapshot(
    AppConfiguration Configuration,
    IReadOnlyList<AccountSettings> Accounts,
    IReadOnlyList<AccountSettings> VisibleAccounts,
    IReadOnlyList<WebsiteFarm> Farms,
    IReadOnlyList<WebsiteNotification> Notifications,
    bool FarmsLoaded,
    DateTimeOffset? FarmsRefreshedAtUtc,
    string FarmLoadError);

public sealed class NotesDataStore
{
    private readonly ISettingsService _settings;
    private readonly IWebsiteAuthenticationService _authentication;
    /// <summary>
    /// False when no member is authenticated, because Any over an empty sequence is false.
    /// </summary>
    public bool CanSeeLearningIssues => _authentication.AuthenticatedMembers.Any(NotesLoginSession.CanSeeLearningIssues);
    /// <summary>
    /// Replaced wholesale by RebuildFarmList rather than edited in place, so a caller holding an
    /// earlier list keeps its old contents.
    /// </summary>
    private IReadOnlyList<WebsiteFarm> _farms = Array.Empty<WebsiteFarm>();
    private IReadOnlyList<WebsiteNotification> _notifications = Array.Empty<WebsiteNotification>();
    public IReadOnlyList<AllianceCalendarEvent> CalendarEvents { get; private set; } = Array.Empty<AllianceCalendarEvent>();

    /// <summary>
    /// Migrations run before RebuildFarmList so the first projection sees migrated data. Startup
    /// resource totals are then recorded. FarmsLoaded is set true here even with zero farms, unlike
    /// ReloadLocalFarms. No Changed event is raised, since nothing can subscribe before
    /// construction finishes.
    /// </summary>
    public NotesDataStore(ISettingsService settings, IWebsiteAuthenticationService authentication)
    {
        _settings = settings;
        _authentication = authentication;
        AccountResourceHistoryService.Migrate(settings.Current);
        LocalFarmMigration.Apply(settings.Current);
        RebuildFarmList();
        CaptureFarmResourceSnapshots(_farms);
        CaptureAccountResourceSnapshots(settings.Current.Accounts);
        FarmsLoaded = true;
        WebsiteFarmsLoaded = true;
        FarmsRefreshedAtUtc = DateTimeOffset.UtcNow;
    }

    public event EventHandler<NotesDataChangedEventArgs>? Changed;

    public AppConfiguration Configuration => _settings.Current;
    public string ActivityDatabasePath => Path.Combine(_settings.ConfigurationDirectory, "gathering.sqlite");
    public IReadOnlyList<WebsiteFarm> Farms => _farms;
    public IReadOnlyList<WebsiteNotification> Notifications => _notifications;
    public string FarmLoadError { get; private set; } = "";
    public bool CalendarUnavailable { get; private set; }

    /// <summary>
    /// Raises the Notifications kind, so calendar listeners must watch that kind.
    /// </summary>
    public void ReplaceCalendarEvents(IReadOnlyList<AllianceCalendarEvent> events, bool unavailable = false)
    {
        CalendarEvents = events;
        CalendarUnavailable = unavailable;
        RaiseChanged(NotesDataChangeKind.Notifications);
    }

    public bool FarmsLoaded { get; private set; }
    public bool WebsiteFarmsLoaded { get; private set; }
    public DateTimeOffset? FarmsRefreshedAtUtc { get; private set; }

    public NotesDataSnapshot Capture()
    {
        var configuration = _settings.Current;
        // Sorted by DisplayOrder, with Slot breaking ties between equal orders.
        var accounts = configuration.Accounts.OrderBy(account => account.DisplayOrder).ThenBy(account => account.Slot).ToList().AsReadOnly();
        // The AccountCount cut is applied before the kingdom filter, so a hidden account still
        // uses a slot: with count 3 and order A,B,C,D where B is hidden, the result is A,C.
        var visibleAccounts = accounts.Take(configuration.General.AccountCount).Where(account => KingdomFilterService.IsVisible(configuration, account.Kingdom)).ToList().AsReadOnly();
        var visibleFarms = _farms.Where(farm => KingdomFilterService.IsVisible(configuration, farm.Kingdom)).ToList().AsReadOnly();
        return new NotesDataSnapshot(configuration, accounts, visibleAccounts, visibleFarms, _notifications, FarmsLoaded, FarmsRefreshedAtUtc, FarmLoadError);
    }

    /// <summary>
    /// Account totals are recorded before the event fires, so listeners already see the updated
    /// history.
    /// </summary>
    public void NotifyConfigurationChanged()
    {
        CaptureAccountResourceSnapshots(_settings.Current.Accounts);
        RaiseChanged(NotesDataChangeKind.Configuration);
    }

    /// <summary>
    /// Reloads only from the local configuration and saves it; the result always reports success
    /// with the current list.
    /// </summary>
    public async Task<FarmSyncResult> RefreshFarmsAsync(CancellationToken cancellationToken = default)
    {
        LocalFarmMigration.Apply(_settings.Current);
        ReloadLocalFarms();
        await _settings.SaveAsync(cancellationToken);
        return new FarmSyncResult(true, _farms, "", false);
    }

    /// <summary>
    /// Incoming farms whose RokId is already stored are skipped, so local edits are never
    /// overwritten. A repeated RokId in the input is skipped too, because the first copy has just
    /// been upserted. New farms take their kingdom from the main account and are stored as local
    /// and unlinked. Nothing is saved here.
    /// </summary>
    public IReadOnlyList<WebsiteFarm> ReplaceFarms(System.Collections.Generic.IEnumerable<WebsiteFarm> farms, System.Collections.Generic.IEnumerable<string>? replacedConnectionIds = null, System.Collections.Generic.IEnumerable<WebsiteFarmOwner>? replacedOwners = null)
    {
        foreach (var farm in farms)
        {
            var alreadyLocal = _settings.Current.LocalFarms.Any(f => f.RokId == farm.RokId);
            if (alreadyLocal)
            {
                continue;
            }

            ApplyMainKingdom(farm);
            farm.Origin = FarmOrigin.Local;
            farm.IsLinked = false;
            UpsertLocalFarm(farm);
        }

        ReloadLocalFarms();
        return _farms;
    }

    /// <summary>
    /// Resource totals are recorded before the farm is written back and the list rebuilt; the
    /// caller must save.
    /// </summary>
    public void NotifyFarmChanged(WebsiteFarm farm)
    {
        farm.Origin = FarmOrigin.Local;
        farm.IsLinked = false;
        CaptureFarmResourceSnapshots([farm]);
        UpsertLocalFarm(farm);
        RebuildFarmList();
        RaiseChanged(NotesDataChangeKind.Farms);
    }

    public async Task<bool> PersistFarmAsync(WebsiteFarm farm, CancellationToken cancellationToken = default)
    {
        // Recurring checklist state is exported into the farm's resources first, so the upsert
        // below stores it.
        if (_settings.Current.FarmRecurringChecklists.TryGetValue(farm.RokId, out var recurring))
        {
            RecurringChecklistService.ExportFarmState(farm.Resources, recurring);
        }
        NotifyFarmChanged(farm);
        await _settings.SaveAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Unlike the constructor, FarmsLoaded becomes false when no local farms remain.
    /// </summary>
    public void ReloadLocalFarms()
    {
        RebuildFarmList();
        FarmsLoaded = _farms.Count > 0;
        FarmsRefreshedAtUtc = DateTimeOffset.UtcNow;
        RaiseChanged(NotesDataChangeKind.Farms);
    }

    public bool RemoveLocalFarm(string rokId)
    {
        // RemoveAll also drops duplicate entries with the same RokId. The drafts and recurring
        // checklists keyed by that id are removed with it, while FarmResourceHistory entries are
        // kept.
        var removed = _settings.Current.LocalFarms.RemoveAll(item => item.RokId == rokId) > 0;
        if (!removed) return false;
        _settings.Current.FarmSyncDrafts.Remove(rokId);
        _settings.Current.FarmRecurringChecklists.Remove(rokId);
        RebuildFarmList();
        FarmsRefreshedAtUtc = DateTimeOffset.UtcNow;
        RaiseChanged(NotesDataChangeKind.Farms);
        return true;
    }

    /// <summary>The farm page's remove: a website farm on its website, a local farm here, then saved.</summary>
    public async Task<FarmSyncResult> RemoveFarmAsync(WebsiteFarm farm, CancellationToken cancellationToken = default)
    {
        // Non-local farms are removed through the authentication service only, and the local list
        // is left untouched.
        if (farm.Origin != FarmOrigin.Local)
            return await _authentication.RemoveFarmAsync(farm.WebsiteConnectionId, farm.MainRokId, farm.RokId, farm.IsLinked, cancellationToken);
        RemoveLocalFarm(farm.RokId);
        await _settings.SaveAsync(cancellationToken);
        // Reports success with the current list even if no local entry matched.
        return new FarmSyncResult(true, _farms, null);
    }

    public void ReplaceNotifications(System.Collections.Generic.IEnumerable<WebsiteNotification> notifications)
    {
        _notifications = notifications.ToList().AsReadOnly();
        RaiseChanged(NotesDataChangeKind.Notifications);
    }

    /// <summary>
    /// Matches accounts by the digits of their RokId, so "#123 456" and "123456" are equal. A
    /// candidate sharing the farm's connection id wins, or the first candidate when the farm has no
    /// connection id. Otherwise a lone candidate is used. With no match or a blank account kingdom,
    /// the farm's kingdom stays as it was.
    /// </summary>
    private void ApplyMainKingdom(WebsiteFarm farm)
    {
        var mainId = Digits(farm.MainRokId);
        if (mainId.Length == 0)
        {
            return;
        }

        var candidates = _settings.Current.Accounts.Where(account => Digits(account.RokId) == mainId).ToList();
        var account = candidates.FirstOrDefault(item => string.IsNullOrWhiteSpace(farm.WebsiteConnectionId) || item.WebsiteConnectionId == farm.WebsiteConnectionId)
                      ?? (candidates.Count == 1 ? candidates[0] : null);
        if (account is null || string.IsNullOrWhiteSpace(account.Kingdom))
        {
            return;
        }

        farm.Kingdom = account.Kingdom;
        farm.KingdomId = account.KingdomId;
    }

    /// <summary>
    /// Farms listed in FarmDisplayOrder come first in that order, and the rest follow by name
    /// ignoring case: order [b, a] with farms a, b, c gives b, a, c.
    /// </summary>
    private void RebuildFarmList()
    {
        LocalFarmMigration.Apply(_settings.Current);
        _farms = _settings.Current.LocalFarms
            .Select(FromLocal)
            .OrderBy(farm =>
            {
                var index = _settings.Current.General.FarmDisplayOrder.IndexOf(farm.RokId);
                return index < 0 ? int.MaxValue : index;
            })
            .ThenBy(farm => farm.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// The resources and checklist are copied, so later edits to the WebsiteFarm do not reach the
    /// stored settings until the next upsert. The resource keys stay case-insensitive.
    /// </summary>
    private void UpsertLocalFarm(WebsiteFarm farm)
    {
        var list = _settings.Current.LocalFarms;
        var local = list.FirstOrDefault(item => item.RokId == farm.RokId);
        if (local is null)
        {
            local = new LocalFarmSettings { RokId = farm.RokId };
            list.Add(local);
        }

        local.Name = farm.Name;
        local.Kingdom = farm.Kingdom;
        local.KingdomId = farm.KingdomId;
        local.AccentColor = farm.AccentColor;
        local.Resources = new Dictionary<string, string>(farm.Resources, StringComparer.OrdinalIgnoreCase);
        local.Checklist = farm.Checklist.Select(item => new FarmChecklistDraftItem
        {
            Id = item.Id,
            Text = item.Text,
            IsCompleted = item.IsCompleted,
            RecurrenceKey = item.RecurrenceKey,
            Recurrence = item.Recurrence,
            KeepCompletedVisible = item.KeepCompletedVisible
        }).ToList();
        local.UpdatedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Builds a new object on each rebuild with Version fixed at 1 and UpdatedAt in round-trip "O"
    /// format.
    /// </summary>
    private static WebsiteFarm FromLocal(LocalFarmSettings local) => new()
    {
        Origin = FarmOrigin.Local,
        RokId = local.RokId,
        Name = local.Name,
        Kingdom = local.Kingdom,
        KingdomId = local.KingdomId,
        AccentColor = local.AccentColor,
        IsLinked = false,
        Version = 1,
        UpdatedAt = local.UpdatedAtUtc.ToString("O"),
        Resources = new Dictionary<string, string>(local.Resources, StringComparer.OrdinalIgnoreCase),
        Checklist = local.Checklist.Select(item => new WebsiteFarmChecklistItem
        {
            Id = item.Id,
            Text = item.Text,
            IsCompleted = item.IsCompleted,
            RecurrenceKey = item.RecurrenceKey,
            Recurrence = item.Recurrence,
            KeepCompletedVisible = item.KeepCompletedVisible
        }).ToList()
    };

    /// <summary>
    /// Null gives an empty string.
    /// </summary>
    private static string Digits(string? value) => new string((value ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// History is keyed by the digits of RokId, so farms without digits are skipped. A non-positive
    /// total is not recorded, and an entry is added only when one of the four amounts differs from
    /// the last one.
    /// </summary>
    private void CaptureFarmResourceSnapshots(IEnumerable<WebsiteFarm> farms)
    {
        foreach (var farm in farms)
        {
            var rokId = Digits(farm.RokId);
            if (rokId.Length == 0)
            {
                continue;
            }

            var snapshot = new FarmResourceSnapshot
            {
                CapturedAtUtc = DateTimeOffset.UtcNow,
                Food = FarmAmount(farm, "food"),
                Wood = FarmAmount(farm, "wood"),
                Stone = FarmAmount(farm, "stone"),
                Gold = FarmAmount(farm, "gold")
            };
            if (snapshot.Total <= 0)
            {
                continue;
            }

            if (!_settings.Current.FarmResourceHistory.TryGetValue(rokId, out var history))
            {
                _settings.Current.FarmResourceHistory[rokId] = history = [];
            }

            var previous = history.LastOrDefault();
            if (previous is null || previous.Food != snapshot.Food || previous.Wood != snapshot.Wood || previous.Stone != snapshot.Stone || previous.Gold != snapshot.Gold)
            {
                history.Add(snapshot);
                if (history.Count > 180)
                {
                    // Drops the oldest entries so only the newest 180 remain.
                    history.RemoveRange(0, history.Count - 180);
                }
            }
        }
    }

    /// <summary>
    /// Works like the farm version but keys by AccountResourceHistoryService.Key. A change within 5
    /// minutes of the last entry overwrites it instead of appending: a change 3 minutes later
    /// replaces the entry, while one 6 minutes later adds a new one.
    /// </summary>
    private void CaptureAccountResourceSnapshots(IEnumerable<AccountSettings> accounts)
    {
        foreach (var account in accounts)
        {
            var snapshot = new FarmResourceSnapshot
            {
                CapturedAtUtc = DateTimeOffset.UtcNow,
                Food = ParseAmount(account.Resources.Breakdown.Food.Total),
                Wood = ParseAmount(account.Resources.Breakdown.Wood.Total),
                Stone = ParseAmount(account.Resources.Breakdown.Stone.Total),
                Gold = ParseAmount(account.Resources.Breakdown.Gold.Total)
            };
            if (snapshot.Total <= 0)
            {
                continue;
            }

            var key = AccountResourceHistoryService.Key(account);
            if (!_settings.Current.AccountResourceHistory.TryGetValue(key, out var history))
            {
                _settings.Current.AccountResourceHistory[key] = history = [];
            }

            var previous = history.LastOrDefault();
            if (previous is null || previous.Food != snapshot.Food || previous.Wood != snapshot.Wood || previous.Stone != snapshot.Stone || previous.Gold != snapshot.Gold)
            {
                if (previous is not null && snapshot.CapturedAtUtc - previous.CapturedAtUtc < TimeSpan.FromMinutes(5))
                {
                    history[^1] = snapshot;
                }
                else
                {
                    history.Add(snapshot);
                }
                if (history.Count > 180)
                {
                    history.RemoveRange(0, history.Count - 180);
                }
            }
        }
    }

    /// <summary>
    /// Tries "food_total" before "food". A missing, unparsable or non-positive total falls back to
    /// the base key, so food_total "0" with food "500" gives 500.
    /// </summary>
    private static decimal FarmAmount(WebsiteFarm farm, string key)
    {
        foreach (var variant in new[] { key + "_total", key })
        {
            if (farm.Resources.TryGetValue(variant, out var value))
            {
                var amount = ParseAmount(value);
                if (amount > 0)
                {
                    return amount;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// An unparsable value counts as 0, which the snapshot code then treats as no data.
    /// </summary>
    private static decimal ParseAmount(string? value) => VillageResourceEstimate.TryAmount(value, out var amount) ? amount : 0;

    /// <summary>
    /// Joins the connection id and the main id's digits with a newline.
    /// </summary>
    private static string OwnerKey(string connectionId, string mainRokId) => connectionId + "\n" + Digits(mainRokId);
    private static string FarmKey(WebsiteFarm farm)
    {
        var id = Digits(farm.RokId);
        // A farm with no digits in its RokId is keyed by "name:" plus its trimmed, lower-cased
        // name.
        return farm.WebsiteConnectionId + "\n" + (id.Length > 0 ? id : "name:" + farm.Name.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, and nothing happens when there are no
    /// subscribers.
    /// </summary>
    private void RaiseChanged(NotesDataChangeKind kind) => Changed?.Invoke(this, new NotesDataChangedEventArgs(kind));
}
