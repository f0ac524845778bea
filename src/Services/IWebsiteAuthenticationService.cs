/*
 * Contract for a service that logs members in to website connections and then, as them, reads and
 * deletes notifications, reads, saves and removes farms, and reads and saves notes accounts.
 * Several operations come in pairs, one overload taking an explicit website connection id and the
 * other omitting it. It extends IDisposable, so the holder must dispose it. The last four members
 * have default bodies, so an implementation may skip them.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public interface IWebsiteAuthenticationService : IDisposable
{
    WebsiteMember? CurrentMember { get; }
    IReadOnlyList<WebsiteMember> AuthenticatedMembers { get; }
    Task<AuthenticationResult> LoginAsync(string websiteConnectionId, string rokId, string password, bool replaceExisting = true, CancellationToken cancellationToken = default);
    Task<AuthenticationResult> LoginAsync(string rokId, string password, bool replaceExisting = true, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuthenticationResult>> TrySavedLoginsAsync(IEnumerable<WebsiteLoginReference> logins, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuthenticationResult>> TrySavedLoginsAsync(IEnumerable<string> rokIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WebsiteNotification>> GetNotificationsAsync(CancellationToken cancellationToken = default);
    Task<NotificationDeleteResult> DeleteNotificationAsync(WebsiteNotification notification, CancellationToken cancellationToken = default);
    Task<FarmSyncResult> GetFarmsAsync(CancellationToken cancellationToken = default);
    Task<FarmSyncResult> SaveFarmAsync(WebsiteFarm farm, CancellationToken cancellationToken = default);
    Task<FarmSyncResult> RemoveFarmAsync(string farmRokId, bool unlinkWebsite, CancellationToken cancellationToken = default);
    Task<FarmSyncResult> RemoveFarmAsync(string websiteConnectionId, string mainRokId, string farmRokId, bool unlinkWebsite, CancellationToken cancellationToken = default);
    Task<NotesAccountSyncResult> GetNotesAccountsAsync(string websiteConnectionId, string ownerRokId, CancellationToken cancellationToken = default);
    Task<NotesAccountSyncResult> GetNotesAccountsAsync(string ownerRokId, CancellationToken cancellationToken = default);
    Task<NotesAccountSyncResult> SaveNotesAccountAsync(SyncedNotesAccount account, CancellationToken cancellationToken = default);
    void RemoveLogin(string rokId);
    void RemoveLogin(string websiteConnectionId, string rokId);
    /// <summary>
    /// The default returns a completed task holding an empty list rather than throwing.
    /// </summary>
    Task<IReadOnlyList<LinkedWebsiteAccount>> GetLinkedAccountsAsync(CancellationToken token = default) => Task.FromResult<IReadOnlyList<LinkedWebsiteAccount>>([]);

    /// <summary>
    /// The default returns null, so callers must check for null before using the client.
    /// </summary>
    AllianceScannerClient? CreateAllianceScannerClient() => null;

    Task<IReadOnlyList<AllianceCalendarEvent>> GetCalendarEventsAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AllianceCalendarEvent>>([]);

    /// <summary>
    /// The default reports the calendar as available.
    /// </summary>
    bool CalendarUnavailable => false;
}
