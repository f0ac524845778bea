/*
 * Fetches commander-pairing rankings from a community endpoint with a bearer token, validates them
 * strictly, and caches the raw JSON in the protected profile directory. ReadCache and FetchAsync
 * both go through Parse, so a cached file is held to the same checks as a fresh download. Filter
 * and Troop group and order the parsed rows for display.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace RokAccountNotes.Services;

public static class ImpactRankings
{
    /// <summary>
    /// With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws. Bodies over 8
    /// MiB (8388608 bytes) fail while being read.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) {
        Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 8388608 };
    private static string CachePath => Path.Combine(Persistence.ProtectedProfile.DirectoryPath, "impact-ranking-v1.json");

    public static string Troop(int primary)
    {
        var trees = TalentCatalog.CommanderTrees(primary);
        // Trees are tested in a fixed order, so a commander with both tree 1 and tree 3 is
        // Infantry.
        return trees.Contains(1) ? "Infantry" : trees.Contains(2) ? "Archer" : trees.Contains(3) ? "Cavalry"
            : trees.Contains(16) ? "Siege" : "Mixed / other";
    }

    /// <summary>
    /// An empty troop set or a null id means no filter on that field. Ties on Overall fall to more
    /// Observations, then to the lower Primary and Secondary ids.
    /// </summary>
    public static IReadOnlyList<ImpactRanking> Filter(IEnumerable<ImpactRanking> rows, IReadOnlySet<string> troops, int? primary = null, int? secondary = null)
        => rows.Where(r => (troops.Count == 0 || troops.Contains(r.Troop))
            && (primary == null || r.Primary == primary) && (secondary == null || r.Secondary == secondary))
            .OrderByDescending(r => r.Overall).ThenByDescending(r => r.Observations)
            .ThenBy(r => r.Primary).ThenBy(r => r.Secondary).ToArray();

    /// <summary>
    /// A missing file or any listed parse error yields null instead of throwing; other exceptions
    /// still propagate.
    /// </summary>
    public static ImpactRankingSnapshot? ReadCache()
    { try { return Parse(File.ReadAllText(CachePath)); } catch (Exception ex)
        when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or KeyNotFoundException or FormatException or InvalidOperationException or ArgumentOutOfRangeException) { return null; } }

    public static async Task<ImpactRankingSnapshot> FetchAsync()
    {
        var token = BattleObservationSync.UploadToken();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Community access is not ready yet.");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "https://api.community.example/observations/v1/impact/rankings");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        // Parsing comes before any write, so an invalid body throws and the existing cache is left
        // untouched.
        var snapshot = Parse(json);
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        // The body goes to a .tmp file, then replaces the cache in one move, so readers never see
        // a half-written file.
        await File.WriteAllTextAsync(CachePath + ".tmp", json);
        File.Move(CachePath + ".tmp", CachePath, true);
        return snapshot;
    }

    public static ImpactRankingSnapshot Parse(string json)
    {
        // Accepts only finite scores from 0 to 10 inclusive.
        static double Score(JsonElement source, string name)
        {
            var value = source.GetProperty(name).GetDouble();
            if (!double.IsFinite(value) || value is < 0 or > 10) throw new InvalidDataException("Invalid score.");
            return value;
        }
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("formula_version").GetString() != "impact-1")
            throw new InvalidDataException("Unsupported IMPACT ranking.");
        var rows = new List<ImpactRanking>();
        var pairs = new HashSet<(int, int)>();
        foreach (var row in root.GetProperty("pairings").EnumerateArray())
        {
            var scores = row.GetProperty("scores");
            var item = new ImpactRanking(row.GetProperty("primary").GetInt32(), row.GetProperty("secondary").GetInt32(),
                Score(row,"overall"), row.GetProperty("dps").GetDouble(), row.GetProperty("observations").GetInt64(),
                row.GetProperty("reports").GetInt64(), row.GetProperty("governors").GetInt64(), Score(scores,"I"),
                Score(scores,"M"), Score(scores,"P"), Score(scores,"A"), Score(scores,"C"), Score(scores,"T"));
            // A single bad row rejects the whole snapshot. Rows with the same pair are refused: a
            // second (5, 0) fails pairs.Add. Counts must satisfy reports ≥ 1, observations ≥
            // reports and 1 ≤ governors ≤ observations. For example, observations 3, reports 2 and
            // governors 4 is rejected.
            if (item.Primary <= 0 || item.Secondary < 0 || !pairs.Add((item.Primary,item.Secondary)) || !double.IsFinite(item.Dps) || item.Dps < 0
                || item.Reports < 1 || item.Governors < 1 || item.Observations < item.Reports || item.Governors > item.Observations)
                throw new InvalidDataException("Invalid ranking row.");
            rows.Add(item);
        }
        var unrated = root.GetProperty("unrated").GetInt32();
        if (unrated < 0) throw new InvalidDataException("Invalid unranked count.");
        // generated_at is read as Unix seconds.
        return new(DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("generated_at").GetInt64()), unrated, rows);
    }
}
