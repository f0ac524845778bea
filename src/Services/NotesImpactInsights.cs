/*
 * Keeps per-pairing IMPACT summaries in a process-wide memory cache, backed by one JSON file per
 * pairing, and refreshes them from a remote service. Get loads a pairing from disk on first use.
 * RefreshAsync fetches a summary, validates it through Parse, writes it to disk, replaces the
 * cached entry and then raises Changed. Refreshes are throttled per pairing, and a failed one
 * keeps the stored data while recording the attempt time and an error message.
 */
using RokAccountNotes.Persistence;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed class NotesImpactInsights {
    /// <summary>
    /// Order matters: Parse maps the six score keys to these names by index, and its weights follow
    /// the same order.
    /// </summary>
    public static readonly string[] Axes = [
        "Impact",
        "Momentum",
        "Popularity",
        "Assistance",
        "Combat Endurance",
        "Trade Efficiency"
    ];

    /// <summary>
    /// Redirects are not followed and responses over 2 MiB are rejected, with a 20-second limit per
    /// request.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler {
        AllowAutoRedirect = false
    }) {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 2 * 1024 * 1024
    };

    /// <summary>
    /// Static, so all instances share loaded summaries; keys have the form "primary-secondary",
    /// e.g. "3-7".
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, BattleInsightsCache> Cache = new();
    /// <summary>
    /// Per instance: marks pairings with a refresh in progress, so a second call for the same key
    /// returns at once.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _pending = new();

    public event Action? Changed;

    private static string FilePath(string key) =>
        Path.Combine(ProtectedProfile.DirectoryPath, "impact-insights-v1", key + ".json");

    /// <summary>
    /// A missing, unreadable or malformed file, or one whose stored pairing differs from the
    /// request, yields an empty entry with a default attempt time, so the next RefreshAsync is not
    /// throttled.
    /// </summary>
    public BattleInsightsCache Get(int primary, int secondary) => Cache.GetOrAdd($"{primary}-{secondary}", key => {
        try {
            BattleInsightsCache? cache = JsonSerializer.Deserialize<BattleInsightsCache>(File.ReadAllText(FilePath(key)));
            if (cache?.Data?.IsImpact == true && cache.Data.Primary == primary && cache.Data.Secondary == secondary)
                return cache;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }

        return new(default, null, null, null, 0);
    });

    public async Task RefreshAsync(int primary, int secondary, bool force = false) {
        string key = $"{primary}-{secondary}";
        BattleInsightsCache current = Get(primary, secondary);
        // Skips the request when the last attempt was under five minutes ago, unless forced; an
        // attempt made six minutes ago lets it proceed.
        if ((!force && DateTimeOffset.UtcNow - current.AttemptedAt < TimeSpan.FromMinutes(5))
            || !_pending.TryAdd(key, 0)) return;

        BattleInsightsCache next = current;
        try {
            string? token = BattleObservationSync.UploadToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Notes observations access is not configured.");

            using HttpRequestMessage request = new(HttpMethod.Get,
                $"https://observations.example/observations/v1/impact/summary?primary={primary}&secondary={secondary}");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await Client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            next = new(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, Parse(doc.RootElement, primary, secondary), null, 1);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath(key))!);
            // Writing to a temporary file and moving it over the target leaves the previous file
            // intact if the write fails.
            await File.WriteAllTextAsync(FilePath(key) + ".tmp", JsonSerializer.Serialize(next));
            File.Move(FilePath(key) + ".tmp", FilePath(key), overwrite: true);
        } catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or InvalidOperationException
            or KeyNotFoundException or IOException or UnauthorizedAccessException or FormatException or OverflowException
        ) {
            // Keeps whatever next holds. That is the old entry if the request or parsing failed,
            // or the freshly parsed one if only the disk write failed. It stamps the attempt time
            // so the five-minute throttle applies again.
            next = next with { AttemptedAt = DateTimeOffset.UtcNow, Error = "IMPACT update unavailable. Stored Notes data is retained." };
        } finally {
            // Runs on success and failure, so the pending mark is cleared and listeners hear about
            // every attempt that got past the throttle.
            Cache[key] = next;
            _pending.TryRemove(key, out _);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Any missing property, wrong value kind or failed check throws, and RefreshAsync turns that
    /// into a retained-data error.
    /// </summary>
    internal static BattleInsights Parse(JsonElement response, int primary, int secondary) {
        // A JSON null becomes a missing value, while NaN or infinity are rejected.
        static double? Value(JsonElement node, string key) {
            JsonElement value = node.GetProperty(key);
            if (value.ValueKind == JsonValueKind.Null) return null;
            double result = value.GetDouble();
            if (!double.IsFinite(result)) throw new InvalidDataException("Non-finite IMPACT value.");
            return result;
        }
        if (response.GetProperty("schema").GetInt32() != 1
            || response.GetProperty("formula_version").GetString() != "impact-1"
            || response.GetProperty("primary").GetInt32() != primary
            || response.GetProperty("secondary").GetInt32() != secondary)
            throw new InvalidDataException("Unexpected IMPACT summary.");

        DateTimeOffset generatedAt = DateTimeOffset.FromUnixTimeSeconds(response.GetProperty("generated_at").GetInt64());
        JsonElement pairing = response.GetProperty("pairing");
        // A null pairing yields an IMPACT result with no summary and zero counts.
        if (pairing.ValueKind == JsonValueKind.Null)
            return new BattleInsights(
                primary,
                secondary,
                generatedAt,
                null,
                [],
                0,
                [],
                null,
                null,
                new(0, 0, null, null, null, null, null)
            ) { IsImpact = true };

        if (pairing.GetProperty("primary").GetInt32() != primary || pairing.GetProperty("secondary").GetInt32() != secondary)
            throw new InvalidDataException("Wrong IMPACT pairing.");

        Dictionary<string, double> scores = [];
        int axis = 0;
        // Null scores are left out, but axis still advances so later keys keep their own axis
        // names.
        foreach (string metric in new[] { "I", "M", "P", "A", "C", "T" }) {
            double? value = Value(pairing.GetProperty("scores"), metric);
            if (value is not null) {
                if (value.Value is < 0 or > 10) throw new InvalidDataException("Invalid IMPACT score.");
                scores[Axes[axis]] = value.Value;
            }
            axis++;
        }
        // Runs before the completeness check, so the overall score depends on the dictionary as
        // this call leaves it.
        ImpactReferences.Apply(response, primary, secondary, scores);
        double[] weights = [0.25, 0.10, 0.10, 0.10, 0.20, 0.25];
        // Computed only when all six axes are present. The weights add to 1.0, so all axes at 8
        // give 8, and Impact 10 with the rest 0 gives 2.5.
        double? score = scores.Count == 6 ? Axes.Select((k, i) => scores[k] * weights[i]).Sum() : null;
        long reports = pairing.GetProperty("reports").GetInt64(), governors = pairing.GetProperty("governors").GetInt64();
        long observations = pairing.GetProperty("observations").GetInt64();
        // Observations may not be fewer than reports; for example, 40 reports need at least 40
        // observations.
        if (reports < 0 || governors < 0 || observations < reports) throw new InvalidDataException("Invalid IMPACT counts.");

        BattleInsights insights = new(primary, secondary, generatedAt,
            new(score, 0, reports, governors, scores) { Observations = observations, IsImpact = true },
            new(), 0, new(), null, null,
            new(reports, governors, Value(pairing, "average_duration"),
                Value(pairing, "trade_percent"), Value(pairing, "dps"),
                Value(pairing, "sps"), Value(pairing, "tps"))) { IsImpact = true };
        return insights;
    }
}
