using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>
/// Signs in to the configured websites, one cookie session per login, and keeps each password in
/// the Windows credential store under the connection and the RokId the website returned.
/// Overloads without a connection id use "x41-ohana".
/// </summary>
public sealed class WebsiteAuthenticationService : IWebsiteAuthenticationService
{
    private const string DefaultConnectionId = "x41-ohana";
    /// <summary>
    /// The website's PHP API names its fields in snake case, as the scanner requests do.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly ISettingsService _settings;
    private readonly IWebsiteCredentialStore _credentials = new WindowsCredentialStore();
    private readonly object _gate = new();
    private readonly List<Session> _sessions = [];
    private Session? _current;

    public WebsiteAuthenticationService(ISettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// The member of the latest login; after it is removed, the first remaining member.
    /// </summary>
    public WebsiteMember? CurrentMember { get { lock (_gate) return _current?.Member; } }
    public IReadOnlyList<WebsiteMember> AuthenticatedMembers { get { lock (_gate) return _sessions.Select(session => session.Member).ToArray(); } }
    /// <summary>
    /// True when the last calendar refresh could not read the calendar of at least one login.
    /// </summary>
    public bool CalendarUnavailable { get; private set; }

    /// <summary>
    /// A farm without a main account id belongs to the owner the request was made for; an owner the
    /// website names wins.
    /// </summary>
    public static string ResolveFarmOwner(string farmOwnerRokId, string requestOwnerRokId)
        => string.IsNullOrWhiteSpace(farmOwnerRokId) ? requestOwnerRokId : farmOwnerRokId;

    public Task<AuthenticationResult> LoginAsync(string rokId, string password, bool replaceExisting = true, CancellationToken cancellationToken = default)
        => LoginAsync(DefaultConnectionId, rokId, password, replaceExisting, cancellationToken);

    public async Task<AuthenticationResult> LoginAsync(string websiteConnectionId, string rokId, string password, bool replaceExisting = true, CancellationToken cancellationToken = default)
    {
        var result = await SignInAsync(websiteConnectionId, rokId, password, replaceExisting, cancellationToken);
        // Only a login the website accepted is remembered, under the id the website returned.
        if (result.Success && result.Member is { } member)
            _credentials.Save(websiteConnectionId, member.RokId, password);
        return result;
    }

    public Task<IReadOnlyList<AuthenticationResult>> TrySavedLoginsAsync(IEnumerable<string> rokIds, CancellationToken cancellationToken = default)
        => TrySavedLoginsAsync(rokIds.Select(rokId => new WebsiteLoginReference { WebsiteConnectionId = DefaultConnectionId, RokId = rokId }), cancellationToken);

    /// <summary>
    /// Signs in every saved login that has no session yet, next to the others. A login whose
    /// connection is gone, disabled or has no stored password fails without being retried.
    /// </summary>
    public async Task<IReadOnlyList<AuthenticationResult>> TrySavedLoginsAsync(IEnumerable<WebsiteLoginReference> logins, CancellationToken cancellationToken = default)
    {
        var results = new List<AuthenticationResult>();
        foreach (var login in logins)
        {
            if (Find(login.WebsiteConnectionId, login.RokId) is { } existing)
            {
                results.Add(new(true, existing.Member, null));
                continue;
            }
            if (Connection(login.WebsiteConnectionId, out var error) is null)
            {
                results.Add(new(false, null, error));
                continue;
            }
            var stored = _credentials.Read(login.WebsiteConnectionId, login.RokId);
            results.Add(stored is null
                ? new(false, null, "No saved password for " + login.RokId + ".")
                : await SignInAsync(login.WebsiteConnectionId, stored.RokId, stored.Password, false, cancellationToken));
        }
        return results;
    }

    /// <summary>
    /// Reads the notifications of every login. A login that fails is skipped; the read throws only
    /// when every login fails.
    /// </summary>
    public async Task<IReadOnlyList<WebsiteNotification>> GetNotificationsAsync(CancellationToken cancellationToken = default)
    {
        var notifications = new List<WebsiteNotification>();
        var sessions = Sessions();
        var failures = new List<Exception>();
        foreach (var session in sessions)
        {
            try
            {
                var root = await session.SendAsync(HttpMethod.Get, "api/notes_notifications.php", null, cancellationToken);
                foreach (var item in root.GetProperty("notifications").EnumerateArray())
                {
                    var notification = item.Deserialize<WebsiteNotification>(Json)!;
                    // The kingdom is the local one of the account the notification is about, so its
                    // sound override applies.
                    notifications.Add(notification with
                    {
                        WebsiteConnectionId = session.ConnectionId,
                        KingdomId = KingdomOf(notification.AccountRokId) ?? notification.KingdomId
                    });
                }
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                failures.Add(exception);
            }
        }
        if (failures.Count > 0 && failures.Count == sessions.Length) throw failures[0];
        return notifications.DistinctBy(notification => notification.UniqueKey).ToList();
    }

    public async Task<NotificationDeleteResult> DeleteNotificationAsync(WebsiteNotification notification, CancellationToken cancellationToken = default)
    {
        if (Owner(notification.WebsiteConnectionId, notification.AccountRokId) is not { } session)
            return new(false, "Sign in to this website to delete its notifications.");
        try
        {
            await session.SendAsync(HttpMethod.Post, "api/notes_notifications.php?action=delete",
                new { notification.Id, notification.Source, notification.AccountRokId }, cancellationToken);
            return new(true, null);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, exception.Message);
        }
    }

    /// <summary>
    /// Reads the farms of every login. A login that fails is left out of the successful
    /// connections and owners, so its farms are not taken as removed.
    /// </summary>
    public async Task<FarmSyncResult> GetFarmsAsync(CancellationToken cancellationToken = default)
    {
        var farms = new List<WebsiteFarm>();
        var owners = new List<WebsiteFarmOwner>();
        var errors = new List<string>();
        foreach (var session in Sessions())
        {
            try
            {
                var root = await session.SendAsync(HttpMethod.Get, "api/notes_farms.php?owner=" + Uri.EscapeDataString(session.Member.RokId), null, cancellationToken);
                farms.AddRange(root.GetProperty("farms").EnumerateArray().Select(item => WebsiteFarmOf(item, session)));
                owners.Add(new(session.ConnectionId, session.Member.RokId));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                errors.Add(session.Member.DisplayLabel + ": " + exception.Message);
            }
        }
        return new(errors.Count == 0 || owners.Count > 0, farms, errors.Count == 0 ? null : string.Join("\n", errors))
        {
            SuccessfulWebsiteConnectionIds = owners.Select(owner => owner.WebsiteConnectionId).Distinct().ToList(),
            SuccessfulFarmOwners = owners
        };
    }

    public async Task<FarmSyncResult> SaveFarmAsync(WebsiteFarm farm, CancellationToken cancellationToken = default)
    {
        if (Owner(farm.WebsiteConnectionId, farm.MainRokId) is not { } session)
            return new(false, [], "Sign in to this website to save its farms.");
        try
        {
            var root = await session.SendAsync(HttpMethod.Post, "api/notes_farms.php", farm, cancellationToken);
            var saved = WebsiteFarmOf(root.GetProperty("farm"), session);
            return new(true, [saved], null)
            {
                SuccessfulWebsiteConnectionIds = [session.ConnectionId],
                SuccessfulFarmOwners = [new(session.ConnectionId, saved.MainRokId)]
            };
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, [], exception.Message, IsConflict(exception));
        }
    }

    public Task<FarmSyncResult> RemoveFarmAsync(string farmRokId, bool unlinkWebsite, CancellationToken cancellationToken = default)
        => RemoveFarmAsync(DefaultConnectionId, Owner(DefaultConnectionId, "")?.Member.RokId ?? "", farmRokId, unlinkWebsite, cancellationToken);

    public async Task<FarmSyncResult> RemoveFarmAsync(string websiteConnectionId, string mainRokId, string farmRokId, bool unlinkWebsite, CancellationToken cancellationToken = default)
    {
        if (Owner(websiteConnectionId, mainRokId) is not { } session)
            return new(false, [], "Sign in to this website to remove its farms.");
        try
        {
            await session.SendAsync(HttpMethod.Post, "api/notes_farms.php?action=delete",
                new { MainRokId = mainRokId, RokId = farmRokId, UnlinkWebsite = unlinkWebsite }, cancellationToken);
            return new(true, [], null)
            {
                SuccessfulWebsiteConnectionIds = [websiteConnectionId],
                SuccessfulFarmOwners = [new(websiteConnectionId, mainRokId)]
            };
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, [], exception.Message, IsConflict(exception));
        }
    }

    public Task<NotesAccountSyncResult> GetNotesAccountsAsync(string ownerRokId, CancellationToken cancellationToken = default)
        => GetNotesAccountsAsync(DefaultConnectionId, ownerRokId, cancellationToken);

    public async Task<NotesAccountSyncResult> GetNotesAccountsAsync(string websiteConnectionId, string ownerRokId, CancellationToken cancellationToken = default)
    {
        if (Owner(websiteConnectionId, ownerRokId) is not { } session)
            return new(false, [], "Sign in to this website to read its accounts.");
        try
        {
            var root = await session.SendAsync(HttpMethod.Get, "api/notes_accounts.php?owner=" + Uri.EscapeDataString(ownerRokId), null, cancellationToken);
            return new(true, root.GetProperty("accounts").EnumerateArray().Select(item => NotesAccountOf(item, session, ownerRokId)).ToList(), null);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, [], exception.Message, IsConflict(exception));
        }
    }

    public async Task<NotesAccountSyncResult> SaveNotesAccountAsync(SyncedNotesAccount account, CancellationToken cancellationToken = default)
    {
        if (Owner(account.WebsiteConnectionId, account.OwnerRokId) is not { } session)
            return new(false, [], "Sign in to this website to save its accounts.");
        try
        {
            var root = await session.SendAsync(HttpMethod.Post, "api/notes_accounts.php", account, cancellationToken);
            return new(true, [NotesAccountOf(root.GetProperty("account"), session, account.OwnerRokId)], null);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, [], exception.Message, IsConflict(exception));
        }
    }

    /// <summary>
    /// Reads the player accounts, fillers and farms linked to every login. A login that fails is
    /// skipped, so its links are kept; the read throws only when every login fails.
    /// </summary>
    public async Task<IReadOnlyList<LinkedWebsiteAccount>> GetLinkedAccountsAsync(CancellationToken token = default)
    {
        var accounts = new List<LinkedWebsiteAccount>();
        var sessions = Sessions();
        var failures = new List<Exception>();
        foreach (var session in sessions)
        {
            try
            {
                var root = await session.SendAsync(HttpMethod.Get, "api/notes_linked_accounts.php", null, token);
                // Added whole, as a login's partial list would drop the rest of its links.
                var read = new List<LinkedWebsiteAccount>();
                foreach (var item in root.GetProperty("accounts").EnumerateArray())
                {
                    var account = item.Deserialize<LinkedWebsiteAccount>(Json)!;
                    read.Add(account with { WebsiteConnectionId = session.ConnectionId, OwnerRokId = ResolveFarmOwner(account.OwnerRokId, session.Member.RokId) });
                }
                accounts.AddRange(read);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                failures.Add(exception);
            }
        }
        if (failures.Count > 0 && failures.Count == sessions.Length) throw failures[0];
        return accounts;
    }

    /// <summary>
    /// Reads the alliance calendar of every login. A login whose calendar fails is skipped and
    /// marks the calendar unavailable.
    /// </summary>
    public async Task<IReadOnlyList<AllianceCalendarEvent>> GetCalendarEventsAsync(CancellationToken cancellationToken = default)
    {
        var events = new List<AllianceCalendarEvent>();
        var unavailable = false;
        foreach (var session in Sessions())
        {
            try
            {
                var root = await session.SendAsync(HttpMethod.Get, "api/notes_calendar.php", null, cancellationToken);
                events.AddRange(root.GetProperty("events").EnumerateArray()
                    .Select(item => item.Deserialize<AllianceCalendarEvent>(Json)! with { ConnectionId = session.ConnectionId }));
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                unavailable = true;
            }
        }
        CalendarUnavailable = unavailable;
        return events.DistinctBy(item => item.Key).ToList();
    }

    /// <summary>
    /// A scanner client on the session of the alliance website's login whose member may use the
    /// alliance features, or null without one. It signs that login in again as a 401 does, and
    /// fails once the session has ended.
    /// </summary>
    public AllianceScannerClient? CreateAllianceScannerClient()
    {
        var connectionId = BuiltInWebsiteConnections.EnsureAllianceWebsite(_settings.Current).Id;
        if (Sessions().FirstOrDefault(item => item.ConnectionId == connectionId && item.Member.CanUseAlliance) is not { } session)
            return null;
        return new AllianceScannerClient(session.Http.BaseAddress!.AbsoluteUri, session.Http,
            () => { if (!Sessions().Contains(session)) throw new WebsiteAccessDeniedException(session.Member.DisplayLabel + " is no longer signed in."); },
            session.SignInAsync);
    }

    public void RemoveLogin(string rokId) => RemoveLogin(DefaultConnectionId, rokId);

    /// <summary>
    /// Ends the login's session and deletes its stored password.
    /// </summary>
    public void RemoveLogin(string websiteConnectionId, string rokId)
    {
        lock (_gate)
        {
            foreach (var session in _sessions.Where(item => item.ConnectionId == websiteConnectionId && item.Member.RokId == rokId).ToArray())
                Drop(session);
        }
        _credentials.Delete(websiteConnectionId, rokId);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var session in _sessions)
                session.Dispose();
            _sessions.Clear();
            _current = null;
        }
    }

    /// <summary>
    /// Signs in on a new session. With replaceExisting the connection's other sessions end;
    /// otherwise only an older session of the same member is replaced.
    /// </summary>
    private async Task<AuthenticationResult> SignInAsync(string connectionId, string loginName, string password, bool replaceExisting, CancellationToken token)
    {
        if (Connection(connectionId, out var error) is not { } baseUri)
            return new(false, null, error);
        var session = new Session(connectionId, WebsiteName(connectionId), baseUri, loginName, password);
        try
        {
            await session.SignInAsync(token);
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            session.Dispose();
            // An unreachable website, a timeout or a server error may pass; a refused login or a
            // reply that cannot be read does not.
            var transient = exception is HttpRequestException or TaskCanceledException
                || exception is ScannerRequestException { StatusCode: >= HttpStatusCode.InternalServerError or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests };
            return new(false, null, exception.Message, transient);
        }
        catch
        {
            session.Dispose();
            throw;
        }
        lock (_gate)
        {
            foreach (var old in _sessions.Where(item => item.ConnectionId == connectionId && (replaceExisting || item.Member.RokId == session.Member.RokId)).ToArray())
                Drop(old);
            _sessions.Add(session);
            _current = session;
        }
        return new(true, session.Member, null);
    }

    /// <summary>
    /// The HTTPS address of an enabled connection in the settings, or null with the reason.
    /// </summary>
    private Uri? Connection(string connectionId, out string error)
    {
        var connection = _settings.Current.WebsiteConnections.FirstOrDefault(item => item.Id == connectionId);
        error = connection is null ? "This website is no longer set up in Settings."
            : !connection.Enabled ? connection.Name + " is disabled in Settings."
            : "Enter the HTTPS address of " + connection.Name + " in Settings.";
        if (connection is null || !connection.Enabled
            || !Uri.TryCreate(connection.BaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps)
            return null;
        error = "";
        return baseUri;
    }

    private string WebsiteName(string connectionId)
        => _settings.Current.WebsiteConnections.FirstOrDefault(item => item.Id == connectionId)?.Name ?? connectionId;

    private string? KingdomOf(string rokId)
        => _settings.Current.Accounts.FirstOrDefault(account => account.RokId == rokId)?.KingdomId
            ?? _settings.Current.LocalFarms.FirstOrDefault(farm => farm.RokId == rokId)?.KingdomId;

    private Session[] Sessions() { lock (_gate) return _sessions.ToArray(); }

    private Session? Find(string connectionId, string rokId)
    {
        lock (_gate) return _sessions.FirstOrDefault(item => item.ConnectionId == connectionId && item.Member.RokId == rokId);
    }

    /// <summary>
    /// The session of the given member, or else any session on the connection.
    /// </summary>
    private Session? Owner(string connectionId, string rokId)
    {
        lock (_gate) return Find(connectionId, rokId) ?? _sessions.FirstOrDefault(item => item.ConnectionId == connectionId);
    }

    /// <summary>
    /// Called under the gate.
    /// </summary>
    private void Drop(Session session)
    {
        _sessions.Remove(session);
        session.Dispose();
        if (_current == session)
            _current = _sessions.FirstOrDefault();
    }

    private static bool IsConflict(Exception exception)
        => exception is ScannerRequestException { StatusCode: HttpStatusCode.Conflict };

    private static WebsiteFarm WebsiteFarmOf(JsonElement item, Session session)
    {
        var farm = item.Deserialize<WebsiteFarm>(Json)!;
        farm.WebsiteConnectionId = session.ConnectionId;
        farm.MainRokId = ResolveFarmOwner(farm.MainRokId, session.Member.RokId);
        farm.Origin = FarmOrigin.Website;
        return farm;
    }

    private static SyncedNotesAccount NotesAccountOf(JsonElement item, Session session, string ownerRokId)
    {
        var account = item.Deserialize<SyncedNotesAccount>(Json)!;
        account.WebsiteConnectionId = session.ConnectionId;
        account.OwnerRokId = ResolveFarmOwner(account.OwnerRokId, ownerRokId);
        return account;
    }

    /// <summary>
    /// One login with its own cookie session on the connection's website. A request answered with
    /// 401 signs in again once and is repeated, since website sessions expire while Notes runs.
    /// </summary>
    private sealed class Session : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _loginName;
        private readonly string _password;

        public Session(string connectionId, string websiteName, Uri baseUri, string loginName, string password)
        {
            ConnectionId = connectionId;
            WebsiteName = websiteName;
            _loginName = loginName;
            _password = password;
            _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            {
                BaseAddress = baseUri,
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public string ConnectionId { get; }
        public string WebsiteName { get; }
        public WebsiteMember Member { get; private set; } = null!;
        public HttpClient Http => _http;

        public async Task SignInAsync(CancellationToken token)
        {
            var root = await SendOnceAsync(HttpMethod.Post, "api/notes_login.php", new { RokId = _loginName, Password = _password }, token);
            var member = root.GetProperty("member");
            Member = new WebsiteMember(member.GetProperty("rok_id").GetString()!, Text(member, "name"), Text(member, "alliance_tag"))
            {
                IsAllianceAdministrator = Flag(member, "is_alliance_administrator"),
                LearningIssuesAccess = Flag(member, "learning_issues_access"),
                WebsiteConnectionId = ConnectionId,
                WebsiteName = WebsiteName
            };
        }

        public async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken token)
        {
            try
            {
                return await SendOnceAsync(method, path, body, token);
            }
            catch (ScannerRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
            {
            }
            await SignInAsync(token);
            return await SendOnceAsync(method, path, body, token);
        }

        /// <summary>
        /// Fails on a non-success status or on a body whose success field is false, with the
        /// website's error text when it gives one.
        /// </summary>
        private async Task<JsonElement> SendOnceAsync(HttpMethod method, string path, object? body, CancellationToken token)
        {
            using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, options: Json) };
            request.Headers.Add("X-Requested-With", "ROKNotes");
            using var response = await _http.SendAsync(request, token);
            var text = await response.Content.ReadAsStringAsync(token);
            JsonElement root;
            try
            {
                using var document = JsonDocument.Parse(text);
                root = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                throw new ScannerRequestException(response.StatusCode, $"The website did not return a valid response (HTTP {(int)response.StatusCode}).");
            }
            if (!response.IsSuccessStatusCode || (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False))
                throw new ScannerRequestException(response.StatusCode, root.TryGetProperty("error", out var error) ? error.ToString() : $"Website request failed (HTTP {(int)response.StatusCode}).");
            return root;
        }

        private static string Text(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

        private static bool Flag(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        public void Dispose() => _http.Dispose();
    }
}
