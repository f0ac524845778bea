/*
 * Holds two nested doubles for the smoke test runner. FakeAuthentication completes every call at
 * once: sign-in, notification deletion, farm changes and notes-account calls fail with the Offline
 * message, notifications come back empty, and GetFarmsAsync returns the FarmResult fixed at
 * construction. MemorySettings keeps one configuration object in memory, turns backups and
 * recovery points into JSON strings in a dictionary, and on restore swaps in a deserialized copy
 * and raises Changed.
 */
using System.IO;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

internal static partial class InternalSmokeTestRunner
{
    /// <summary>
    /// Website sign-in without a website: nobody is signed in, every request fails, and the farm
    /// list is the FarmResult the scenario sets.
    /// </summary>
    private sealed class FakeAuthentication : IWebsiteAuthenticationService
    {
        /// <summary>
        /// Message carried by every failed result below, including the default FarmResult.
        /// </summary>
        private const string Offline = "The smoke test has no website.";
        /// <summary>
        /// Init-only, so it is set when the scenario builds the object; GetFarmsAsync hands back
        /// this same instance on each call.
        /// </summary>
        public FarmSyncResult FarmResult { get; init; } = new(false, [], Offline);
        public WebsiteMember? CurrentMember => null;
        public IReadOnlyList<WebsiteMember> AuthenticatedMembers => [];
        public Task<AuthenticationResult> LoginAsync(string websiteConnectionId, string rokId, string password, bool replaceExisting = true, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AuthenticationResult(false, null, Offline));
        /// <summary>
        /// Forwards with an empty connection id, so both overloads fail the same way.
        /// </summary>
        public Task<AuthenticationResult> LoginAsync(string rokId, string password, bool replaceExisting = true, CancellationToken cancellationToken = default) =>
            LoginAsync("", rokId, password, replaceExisting, cancellationToken);
        /// <summary>
        /// Reduces each reference to its RokId and reuses the id overload.
        /// </summary>
        public Task<IReadOnlyList<AuthenticationResult>> TrySavedLoginsAsync(IEnumerable<WebsiteLoginReference> logins, CancellationToken cancellationToken = default) =>
            TrySavedLoginsAsync(logins.Select(login => login.RokId), cancellationToken);
        /// <summary>
        /// One failed result per id, in input order; no ids give an empty list.
        /// </summary>
        public Task<IReadOnlyList<AuthenticationResult>> TrySavedLoginsAsync(IEnumerable<string> rokIds, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<AuthenticationResult>>(rokIds.Select(_ => new AuthenticationResult(false, null, Offline)).ToList());
        public Task<IReadOnlyList<WebsiteNotification>> GetNotificationsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<WebsiteNotification>>([]);
        public Task<NotificationDeleteResult> DeleteNotificationAsync(WebsiteNotification notification, CancellationToken cancellationToken = default) =>
            Task.FromResult(new NotificationDeleteResult(false, Offline));
        public Task<FarmSyncResult> GetFarmsAsync(CancellationToken cancellationToken = default) => Task.FromResult(FarmResult);
        public Task<FarmSyncResult> SaveFarmAsync(WebsiteFarm farm, CancellationToken cancellationToken = default) =>
            Task.FromResult(new FarmSyncResult(false, [], Offline));
        public Task<FarmSyncResult> RemoveFarmAsync(string farmRokId, bool unlinkWebsite, CancellationToken cancellationToken = default) =>
            Task.FromResult(new FarmSyncResult(false, [], Offline));
        /// <summary>
        /// Drops the connection and main ids and forwards to the shorter overload.
        /// </summary>
        public Task<FarmSyncResult> RemoveFarmAsync(string websiteConnectionId, string mainRokId, string farmRokId, bool unlinkWebsite, CancellationToken cancellationToken = default) =>
            RemoveFarmAsync(farmRokId, unlinkWebsite, cancellationToken);
        public Task<NotesAccountSyncResult> GetNotesAccountsAsync(string websiteConnectionId, string ownerRokId, CancellationToken cancellationToken = default) =>
            Task.FromResult(new NotesAccountSyncResult(false, [], Offline));
        public Task<NotesAccountSyncResult> GetNotesAccountsAsync(string ownerRokId, CancellationToken cancellationToken = default) =>
            GetNotesAccountsAsync("", ownerRokId, cancellationToken);
        public Task<NotesAccountSyncResult> SaveNotesAccountAsync(SyncedNotesAccount account, CancellationToken cancellationToken = default) =>
            Task.FromResult(new NotesAccountSyncResult(false, [], Offline));
        public void RemoveLogin(string rokId) { }
        public void RemoveLogin(string websiteConnectionId, string rokId) { }
        public void Dispose() { }
    }

    /// <summary>
    /// Settings held in memory: saving keeps the configuration where it is, and backups and
    /// recovery points are JSON copies kept under their names.
    /// </summary>
    private sealed class MemorySettings(AppConfiguration configuration) : ISettingsService
    {
        /// <summary>
        /// Backup copies by name; backing up twice under one name keeps only the later copy.
        /// </summary>
        private readonly Dictionary<string, string> _copies = [];
        public AppConfiguration Current { get; private set; } = configuration;
        /// <summary>
        /// Only a path under the temp folder; this class never creates or writes it.
        /// </summary>
        public string ConfigurationDirectory { get; } = Path.Combine(Path.GetTempPath(), "rok-notes-smoke-test");
        public event EventHandler? Changed;
        public Task<LoadResult> LoadAsync() => Task.FromResult(new LoadResult(false, null));
        /// <summary>
        /// Nothing to write: Current is the only copy.
        /// </summary>
        public Task SaveAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// A recovery point is a backup named "recovery-" plus the reason, and that returned name
        /// is what RestoreAsync needs.
        /// </summary>
        public Task<string> SaveRecoverySnapshotAsync(string reason, CancellationToken cancellationToken = default) => BackupAsync("recovery-" + reason, cancellationToken);
        public Task<string> BackupAsync(string destination, CancellationToken cancellationToken = default)
        {
            // Serialized now, so later edits to Current do not reach the copy.
            _copies[destination] = JsonSerializer.Serialize(Current);
            return Task.FromResult(destination);
        }
        public Task RestoreAsync(string source, CancellationToken cancellationToken = default)
        {
            // A name never backed up throws KeyNotFoundException; otherwise Current becomes a new
            // object, so callers holding the old one keep stale data.
            Current = JsonSerializer.Deserialize<AppConfiguration>(_copies[source])!;
            // Changed fires only after Current points at the restored configuration.
            NotifyChanged();
            return Task.CompletedTask;
        }
        public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
}
