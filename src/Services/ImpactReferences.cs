/*
 * Supplies the reference tables that turn a commander pair into Momentum and Assistance scores.
 * Get serves an in-memory copy. It loads that copy first from a file in the protected profile, and
 * falls back to two embedded resources tagged version "bundled" when the file can't be read or
 * fails Validate. RefreshIfDueAsync downloads and validates a newer copy once its deadline has
 * passed, writes it to disk and replaces the cache. Apply reads the cache and writes scores only
 * when the server response names the same reference version. The static _data and _next fields are
 * shared by all three.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace RokAccountNotes.Services;

/// <summary> Published, versioned IMPACT reference data. Any missing piece falls
/// back to the assembly version, so calculation remains available offline. </summary>
public static class ImpactReferences
{
    /// <summary>
    /// Redirects are refused, and responses larger than 2 MiB or slower than 30 seconds fail, so
    /// the download in RefreshIfDueAsync throws instead of following or buffering them.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) {
        Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 2 * 1024 * 1024 };
    /// <summary>
    /// Single permit that RefreshIfDueAsync takes without waiting, so overlapping refresh calls
    /// return at once instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    private static string FilePath => Path.Combine(Persistence.ProtectedProfile.DirectoryPath, "impact-references.json");
    /// <summary>
    /// Time after which a refresh is due; it stays at its default minimum when the bundled data is
    /// used, so the first refresh attempt runs immediately.
    /// </summary>
    private static DateTimeOffset _next;
    private static JsonElement? _data;

    private static JsonElement Bundled(string name)
    {
        using var document = JsonDocument.Parse(typeof(ImpactReferences).Assembly.GetManifestResourceStream(name)!);
        // Cloning lets the element outlive the document that the using statement disposes.
        return document.RootElement.Clone();
    }

    public static JsonElement Get()
    {
        if (_data is { } cached) return cached;
        try
        {
            // A saved file that parses and validates sets the next refresh to 24 hours after its
            // last write time, so a restart does not re-download fresh data.
            using var document = JsonDocument.Parse(File.ReadAllText(FilePath));
            Validate(document.RootElement);
            _data = document.RootElement.Clone();
            _next = new DateTimeOffset(File.GetLastWriteTimeUtc(FilePath)).AddHours(24);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or
            KeyNotFoundException or InvalidOperationException or FormatException)
        { _data = JsonSerializer.SerializeToElement(new { version = "bundled",
            rage = Bundled("RokAccountNotes.RageCycleReference"),
            assist = Bundled("RokAccountNotes.AssistReference") }); }
        return _data.Value;
    }

    internal static void Validate(JsonElement data)
    {
        var version = data.GetProperty("version").GetString();
        // Exactly 64 characters are required; the fallback's "bundled" version would not pass, so
        // only downloaded or saved data goes through here.
        if (version is null || version.Length != 64) throw new InvalidDataException("Invalid reference version.");
        foreach (var name in new[] { "rage", "assist" })
        {
            var source = data.GetProperty(name);
            if (source.GetProperty("schemaVersion").GetInt32() != 1 || source.GetProperty("license").GetString() != "MIT"
                || source.GetProperty("sourceCommit").GetString() is not { Length: 40 })
                throw new InvalidDataException("Invalid reference provenance.");
        }
        foreach (var tableName in new[] { "SOC_RAGE_TABLE", "PRESOC_RAGE_TABLE" })
        {
            var pairs = new HashSet<(int, int)>();
            foreach (var row in data.GetProperty("rage").GetProperty("tables").GetProperty(tableName).EnumerateArray())
            {
                var primary = row.GetProperty("primaryCommanderId").GetInt32();
                var secondary = row.GetProperty("secondaryCommanderId").GetInt32();
                var average = row.GetProperty("averageCycleSeconds").GetDouble();
                // Rejects non-positive ids, a repeated (primary, secondary) pair and averages
                // outside (0, 1000]; pairs are ordered, so (1, 2) and (2, 1) count as distinct.
                if (primary <= 0 || secondary <= 0 || !pairs.Add((primary, secondary)) || !double.IsFinite(average)
                    || average is <= 0 or > 1000) throw new InvalidDataException("Invalid cycle table.");
            }
            if (pairs.Count == 0) throw new InvalidDataException("Empty cycle table.");
        }
        var ids = new HashSet<int>();
        foreach (var row in data.GetProperty("assist").GetProperty("commanders").EnumerateArray())
        {
            var id = row.GetProperty("commanderId").GetInt32();
            var value = row.GetProperty("assistValue").GetDouble();
            // Commander ids must be positive and unique, and assistValue must be finite and within
            // 0 to 100000.
            if (id <= 0 || !ids.Add(id) || !double.IsFinite(value) || value is < 0 or > 100_000)
                throw new InvalidDataException("Invalid assistance table.");
        }
        if (ids.Count == 0) throw new InvalidDataException("Empty assistance table.");
    }

    public static async Task RefreshIfDueAsync(CancellationToken token = default)
    {
        var data = Get();
        // Get runs first so _next reflects the file on disk; without a free permit the call
        // returns at once.
        if (DateTimeOffset.UtcNow < _next || !await Gate.WaitAsync(0, token)) return;
        try
        {
            var authorization = BattleObservationSync.UploadToken();
            // With no upload token no request is made and _next is left unchanged, so the next
            // call checks again.
            if (authorization is not { Length: > 0 }) return;
            // The deadline moves 15 minutes ahead before the request, so a request that fails or
            // throws is not retried until then.
            _next = DateTimeOffset.UtcNow.AddMinutes(15);
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://api.community.example/observations/v1/impact/references?version=" + data.GetProperty("version").GetString());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
            using var response = await Client.SendAsync(request, token);
            // On 304 the saved version is still current; touching the file's write time makes Get
            // count the 24-hour deadline from now after a restart.
            if (response.StatusCode == HttpStatusCode.NotModified)
            { File.SetLastWriteTimeUtc(FilePath, DateTime.UtcNow); _next = DateTimeOffset.UtcNow.AddHours(24); return; }
            response.EnsureSuccessStatusCode();
            var raw = await response.Content.ReadAsStringAsync(token);
            using var document = JsonDocument.Parse(raw);
            Validate(document.RootElement);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file intact.
            await File.WriteAllTextAsync(FilePath + ".tmp", document.RootElement.GetRawText(), token);
            File.Move(FilePath + ".tmp", FilePath, true);
            _data = document.RootElement.Clone(); _next = DateTimeOffset.UtcNow.AddHours(24);
        }
        finally { Gate.Release(); }
    }

    internal static void Apply(JsonElement response, int primary, int secondary, Dictionary<string, double> scores)
    {
        var data = Get();
        // When the response was computed against a different reference version, the scores are
        // left untouched.
        if (data.GetProperty("version").GetString() != response.GetProperty("reference_version").GetString()) return;
        var scale = response.GetProperty("scale");
        var rows = data.GetProperty("rage").GetProperty("tables").GetProperty("SOC_RAGE_TABLE").EnumerateArray()
            .FirstOrDefault(r => r.GetProperty("primaryCommanderId").GetInt32() == primary
                && r.GetProperty("secondaryCommanderId").GetInt32() == secondary);
        // Only the SOC table is searched, and the pair must match in order; Momentum is 10 ×
        // cycle_min / averageCycleSeconds clamped to 0..10, so cycle_min 12 with an average of 20
        // gives 6, while an average below cycle_min clamps to 10.
        if (rows.ValueKind != JsonValueKind.Undefined)
            scores["Momentum"] = Math.Clamp(10 * scale.GetProperty("cycle_min").GetDouble()
                / rows.GetProperty("averageCycleSeconds").GetDouble(), 0, 10);
        var assist = data.GetProperty("assist").GetProperty("commanders").EnumerateArray()
            .ToDictionary(r => r.GetProperty("commanderId").GetInt32(), r => r.GetProperty("assistValue").GetDouble());
        // Both commanders need an entry; with assist_max 1000 and values 300 and 200 the score is
        // 10 × 500 / 1000 = 5, and a non-positive max gives 0.
        if (assist.TryGetValue(primary, out var p) && assist.TryGetValue(secondary, out var s))
        {
            var max = scale.GetProperty("assist_max").GetDouble();
            scores["Assistance"] = max > 0 ? Math.Clamp(10 * (p + s) / max, 0, 10) : 0;
        }
    }
}
