/*
 * Wraps the alliance website's scanner and admin endpoints, turning each public call into a JSON
 * GET or POST that goes through one shared request path. Every call funnels into SendAsync, which
 * sends once through SendOnceAsync and, if the website answers 401 and a renewal callback was
 * supplied, renews the session and replays the request once. SendOnceAsync runs the optional
 * session check, adds the fixed request headers, parses the reply as JSON and turns HTTP failures
 * or a false "success" flag into ScannerRequestException. Which constructor was used decides
 * whether Dispose releases the HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RokAccountNotes.Services;

/// <summary>
/// Client for the alliance website's HTTPS scanner APIs.
/// </summary>
public sealed class AllianceScannerClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Stays true for the two constructors that build their own HttpClient and is set false only
    /// when a caller supplies one, so Dispose leaves a borrowed client alone.
    /// </summary>
    private readonly bool _ownsClient = true;
    private readonly Action? _validateSession;
    private readonly Func<CancellationToken, Task>? _renewSession;

    public string WebsiteUrl { get; }

    /// <summary>
    /// The default handler keeps cookies between calls and does not follow redirects, so a redirect
    /// reply reaches SendOnceAsync as a non-success status rather than being followed.
    /// </summary>
    public AllianceScannerClient(string websiteUrl) : this(websiteUrl, new HttpClientHandler
    {
        CookieContainer = new System.Net.CookieContainer(),
        AllowAutoRedirect = false
    }) { }

    public AllianceScannerClient(string websiteUrl, HttpMessageHandler handler)
    {
        // The address is trimmed and given exactly one trailing slash before parsing, and is
        // rejected unless it is absolute HTTPS with no user info, query or fragment.
        if (!Uri.TryCreate(websiteUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo)
            || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment))
            throw new ArgumentException("Enter the HTTPS address of your alliance website.");
        // WebsiteUrl is stored without a trailing slash because SendOnceAsync rebuilds every
        // request address as WebsiteUrl + "/" + path.
        WebsiteUrl = baseUri.AbsoluteUri.TrimEnd('/');
        // The 190 second timeout applies to each attempt separately, so a renewed retry can take
        // that long again.
        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(190) };
    }

    /// <summary>
    /// Uses an already authenticated HttpClient, allowing the scanner to share its
    /// session and renewal. The caller retains ownership.
    /// </summary>
    public AllianceScannerClient(
        string websiteUrl,
        HttpClient authenticatedClient,
        Action? validateSession = null,
        Func<CancellationToken, Task>? renewSession = null)
    {
        // Unlike the other constructor, this one does not trim whitespace from the address before
        // validating it.
        if (!Uri.TryCreate(websiteUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo)
            || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment))
            throw new ArgumentException("An HTTPS website is required.");
        WebsiteUrl = baseUri.AbsoluteUri.TrimEnd('/');
        _http = authenticatedClient;
        _ownsClient = false;
        // Both callbacks are optional; without _renewSession a 401 is passed straight to the
        // caller, and without _validateSession no check runs before each attempt.
        _validateSession = validateSession;
        _renewSession = renewSession;
    }

    public Task<JsonElement> CheckAccessAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/alliance_scanner.php?action=capabilities", null, token);

    public Task<JsonElement> GetIdentityConflictsAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/identity_conflicts.php", null, token);

    public Task<JsonElement> GetWeeklyScanStatusAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/weekly_scan_status.php", null, token);

    /// <summary>Manual point bookings recorded on the website.</summary>
    public Task<JsonElement> GetManualPointsAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/manual_points.php", null, token);

    public async Task<JsonElement> BookManualPointsAsync(ManualPointBooking booking,
        CancellationToken token = default)
    {
        // Points is sent as the booking's string, and ReasonId may be null alongside the free-text
        // reason.
        using var content = JsonContent.Create(new
        {
            request_id = booking.RequestId, member_id = booking.MemberId,
            reason_id = booking.ReasonId, reason = booking.Reason, points = booking.Points
        });
        return await SendAsync(HttpMethod.Post, "api/manual_points.php", content, token);
    }

    public Task<JsonElement> GetFakeIdentitiesAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/alliance_scanner.php?action=fake-identities", null, token);

    public async Task<JsonElement> DeleteFakeIdentityAsync(string fakeId, CancellationToken token = default)
    {
        // The confirm flag is always sent as true, so every call to this method is a confirmed
        // deletion.
        using var content = JsonContent.Create(new { fake_id = fakeId, confirm = true });
        return await SendAsync(HttpMethod.Post, "api/alliance_scanner.php?action=delete-fake-identity",
            content, token);
    }

    /// <summary>
    /// The kind is escaped so spaces or ampersands cannot break the query string.
    /// </summary>
    public Task<JsonElement> TagsAsync(string kind, CancellationToken token) =>
        SendAsync(HttpMethod.Get, "api/alliance_scanner.php?action=tags&kind=" + Uri.EscapeDataString(kind), null, token);

    public async Task<JsonElement> StartAsync(string kind, string allianceTag, CancellationToken token,
        string? sessionId = null, string? resolveFakeId = null, long? eventId = null)
    {
        using var content = JsonContent.Create(new
        {
            kind,
            alliance_tag = allianceTag,
            session_id = sessionId ?? Guid.NewGuid().ToString(),
            resolve_fake_id = resolveFakeId,
            event_id = eventId
        });
        return await SendAsync(HttpMethod.Post, "api/alliance_scanner.php?action=start", content, token);
    }

    /// <summary>
    /// The mobilisation calls pass CancellationToken.None, so they cannot be cancelled and are
    /// limited only by the client timeout.
    /// </summary>
    public Task<JsonElement> MobilisationOptionsAsync() =>
        SendAsync(HttpMethod.Get, "api/alliance_scanner.php?action=mobilisation-options",
            null, CancellationToken.None);

    public Task<JsonElement> MobilisationReviewAsync(long eventId) =>
        SendAsync(HttpMethod.Get,
            "api/alliance_scanner.php?action=mobilisation-review&event_id=" + eventId,
            null, CancellationToken.None);

    public async Task<JsonElement> CloseMobilisationAsync(long eventId, string previewToken)
    {
        using var content = JsonContent.Create(new { event_id = eventId, preview_token = previewToken });
        return await SendAsync(HttpMethod.Post, "api/alliance_scanner.php?action=mobilisation-close",
            content, CancellationToken.None);
    }

    public async Task<JsonElement> FrameAsync(string sessionId, byte[] frame, CancellationToken token,
        bool supplement = false)
    {
        using var content = new MultipartFormDataContent();
        var image = new ByteArrayContent(frame);
        image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        // The frame bytes are labelled as PNG under the form field "file", and this method does
        // not check that they really are PNG data.
        content.Add(image, "file", "scan.png");
        // The same upload goes to the "supplement" action instead of "frame" when supplement is
        // true; both use the same session id query parameter.
        var action = supplement ? "supplement" : "frame";
        return await SendAsync(HttpMethod.Post,
            $"api/alliance_scanner.php?action={action}&session_id={Uri.EscapeDataString(sessionId)}", content, token);
    }

    public async Task<JsonElement> FinishAsync(string sessionId, bool discard = false, bool confirm = false,
        string previewToken = "", CancellationToken token = default, bool allowPartial = false,
        object? corrections = null, object? profileCorrections = null)
    {
        using var content = JsonContent.Create(new
        {
            session_id = sessionId,
            discard,
            confirm,
            preview_token = previewToken,
            allow_partial = allowPartial,
            corrections,
            profile_corrections = profileCorrections
        });
        return await SendAsync(HttpMethod.Post, "api/alliance_scanner.php?action=finish", content, token);
    }

    /// <summary>Current weekly point rules.</summary>
    public Task<JsonElement> GetAPointRulesAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/weekly_point_rules.php", null, token);

    public async Task<JsonElement> SaveAPointRulesAsync(Dictionary<string, object?> rules,
        CancellationToken token = default)
    {
        // JsonContent's default web settings camel-case property names, so Rules is sent as
        // "rules", while the keys inside the dictionary are sent unchanged.
        using var content = JsonContent.Create(new { Rules = rules });
        return await SendAsync(HttpMethod.Post, "api/weekly_point_rules.php", content, token);
    }

    /// <summary>
    /// Only "offseason" and "kvk" map to an endpoint; any other season throws before a request is
    /// built.
    /// </summary>
    private static string SetupPath(string season) => season switch
    {
        "offseason" => "api/offseason_setup.php",
        "kvk" => "api/kvk_setup.php",
        _ => throw new ArgumentException("Unknown season.")
    };

    public Task<JsonElement> GetSeasonSetupAsync(string season, CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, SetupPath(season), null, token);

    public Task<JsonElement> GetSeasonModeAsync(CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, "api/rating_settings_admin.php", null, token);

    public async Task<JsonElement> SaveSeasonModeAsync(bool enabled, CancellationToken token = default)
    {
        using var content = JsonContent.Create(new { enabled });
        return await SendAsync(HttpMethod.Post, "api/rating_settings_admin.php", content, token);
    }

    public async Task<JsonElement> SaveSeasonSetupAsync(string season, int revision, string csrf,
        Dictionary<string, object?> rules, CancellationToken token = default)
    {
        using var content = JsonContent.Create(new { revision, Rules = rules });
        // Any season that is not "offseason" gets the KvK header name, but SetupPath is evaluated
        // as an argument before SendAsync runs, so an unknown season still throws
        // ArgumentException and nothing is sent.
        var header = season == "offseason" ? "X-Offseason-Token" : "X-Kvk-Setup-Token";
        return await SendAsync(HttpMethod.Post, SetupPath(season), content, token,
            new KeyValuePair<string, string>(header, csrf));
    }

    // Scanner requests can run for minutes, so a mid-flight 401 is retried once after
    // renewing the session. The retry uses a fresh copy of the body and its headers,
    // because the original content is disposed together with the first request.
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken token, KeyValuePair<string, string>? extraHeader = null)
    {
        // The body and its content headers are captured before the first attempt because a replay
        // must not reuse the original content object.
        byte[]? body = content is null ? null : await content.ReadAsByteArrayAsync(token);
        var headers = content?.Headers.Select(h => (h.Key, Values: h.Value.ToArray())).ToArray();
        try
        {
            return await SendOnceAsync(method, path, content, token, extraHeader);
        }
        catch (ScannerRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized
            && _renewSession is not null)
        {
        }
        // The retry runs at most once, so a second 401 after renewal reaches the caller as a
        // ScannerRequestException.
        await _renewSession!(token);
        // Copying the saved headers keeps the original Content-Type, including a multipart
        // boundary that has to match the copied bytes.
        using var attempt = body is null ? null : new ByteArrayContent(body);
        if (attempt != null && headers != null)
            foreach (var (key, values) in headers)
                attempt.Headers.TryAddWithoutValidation(key, values);
        return await SendOnceAsync(method, path, attempt, token, extraHeader);
    }

    private async Task<JsonElement> SendOnceAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken token, KeyValuePair<string, string>? extraHeader = null)
    {
        // A throwing validator stops the attempt before anything is sent; it runs again before the
        // retry.
        _validateSession?.Invoke();
        using var request = new HttpRequestMessage(method, WebsiteUrl + "/" + path) { Content = content };
        request.Headers.Add("X-Requested-With", "ROKNotes");
        if (method == HttpMethod.Get)
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        if (extraHeader is { } extra)
            request.Headers.Add(extra.Key, extra.Value);
        using var response = await _http.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        JsonDocument document;
        // A reply that is not JSON, such as an HTML error page, becomes a plain
        // InvalidOperationException whatever its status, so it is never treated as a 401 and never
        // retried.
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { throw new InvalidOperationException("The website did not return a valid response. Check that the requested Alliance API is installed."); }
        using var _ = document;
        var root = document.RootElement;
        // A call fails either on a non-2xx status or on a 2xx reply whose "success" is literally
        // false; for example, HTTP 200 with success false and an error text throws with status 200
        // and that text as the message.
        if (!response.IsSuccessStatusCode
            || (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.False))
        {
            var message = root.TryGetProperty("error", out var error) ? error.ToString()
                : $"Scanner request failed (HTTP {(int)response.StatusCode}).";
            throw new ScannerRequestException(response.StatusCode, message);
        }
        // The root is cloned because the JsonDocument is disposed when this method returns, and
        // the returned element must stay readable after that.
        return root.Clone();
    }

    public void Dispose() { if (_ownsClient) _http.Dispose(); }

    /// <summary>
    /// Two clients share a session only when they wrap the same HttpClient instance; equal website
    /// addresses are not enough.
    /// </summary>
    public bool SharesSession(AllianceScannerClient other) => ReferenceEquals(_http, other._http);

}
