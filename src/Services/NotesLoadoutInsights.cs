/*
 * Fetches a loadout summary of observed battles for a (primary, secondary) pair from a remote
 * service and turns it into display-ready BattleInsights. RefreshAsync lets concurrent callers for
 * the same pair share one in-flight task through Pending. FetchAsync returns a cached result
 * younger than five minutes unless forced; otherwise it sends an authorized GET and passes the
 * JSON to Parse. Parse resolves equipment, formation and inscription ids to names through catalogs
 * and turns counts into percentages of the observation total. Cache and Pending are both guarded
 * by locking the Cache object.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed class NotesLoadoutInsights
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply comes back as-is and EnsureSuccessStatusCode
    /// rejects it. Requests time out after 20 seconds, and bodies over 8 MiB fail.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 8 * 1024 * 1024
    };
    /// <summary>
    /// Holds the last parsed result per pair. Entries are overwritten on each successful fetch and
    /// never removed, and this dictionary also serves as the lock for Pending.
    /// </summary>
    private static readonly Dictionary<(int, int), BattleInsights> Cache = new();
    /// <summary>
    /// Holds in-flight fetches per pair so that concurrent callers share one request. Each entry is
    /// removed when its task completes, whether it succeeded or failed.
    /// </summary>
    private static readonly Dictionary<(int, int), Task<BattleInsights>> Pending = new();

    /// <summary>
    /// Returns the stored insights whatever their age, or null if the pair has never been fetched.
    /// </summary>
    public static BattleInsights? Get(int primary, int secondary)
    {
        lock (Cache) return Cache.GetValueOrDefault((primary, secondary));
    }

    public static Task<BattleInsights> RefreshAsync(int primary, int secondary, bool force = false)
    {
        lock (Cache)
        {
            var key = (primary, secondary);
            // A caller arriving while a fetch is running gets the same task, and its force flag is
            // ignored.
            if (Pending.TryGetValue(key, out var existing)) return existing;
            // FetchAsync runs up to its first await while this lock is held. Its call to Get takes
            // the same lock again, which Monitor allows on the same thread.
            var task = FetchAsync(primary, secondary, force);
            Pending[key] = task;
            // The continuation is queued to the thread pool and takes the lock itself. Even for an
            // already-completed task, the Remove therefore runs only after this block has stored
            // the task.
            _ = task.ContinueWith(_ => { lock (Cache) Pending.Remove(key); }, TaskScheduler.Default);
            return task;
        }
    }

    private static async Task<BattleInsights> FetchAsync(int primary, int secondary, bool force)
    {
        var cached = Get(primary, secondary);
        // Example: insights generated 3 minutes ago are returned without a request, while at 6
        // minutes, or with force, a new request is made.
        if (!force && cached != null && DateTimeOffset.UtcNow - cached.GeneratedAt < TimeSpan.FromMinutes(5)) return cached;
        var token = BattleObservationSync.UploadToken();
        // This throws before any request is sent, and the exception surfaces through the returned
        // task.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Notes observations access is not configured.");
        using var request = new HttpRequestMessage(HttpMethod.Get, $"https://sync.example/observations/v1/loadout-summary?primary={primary}&secondary={secondary}");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.UserAgent.ParseAdd("ROK-Notes/1.6 ObservationSync/1");
        using var response = await Client.SendAsync(request);
        // Any non-2xx status throws HttpRequestException and leaves the cache unchanged.
        response.EnsureSuccessStatusCode();
        using var payload = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var insights = Parse(payload.RootElement, primary, secondary);
        // The result is stored only after Parse succeeds, so a malformed payload never replaces an
        // existing entry.
        lock (Cache) Cache[(primary, secondary)] = insights;
        return insights;
    }

    /// <summary>
    /// A missing property or a value of the wrong JSON kind throws from GetProperty or GetInt32, so
    /// the whole parse fails rather than returning partial data.
    /// </summary>
    internal static BattleInsights Parse(JsonElement data, int primary, int secondary)
    {
        // Rejects a reply whose echoed pair differs from the request, so it can never be cached
        // under the wrong key.
        if (data.GetProperty("primary").GetInt32() != primary || data.GetProperty("secondary").GetInt32() != secondary)
            throw new InvalidDataException("Unexpected observation pairing.");
        var observations = data.GetProperty("observations").GetInt32();
        var names = EquipmentGameCatalog.Entries.ToDictionary(e => e.GetProperty("Id").GetInt32(), e => e.GetProperty("Name").GetString()!);
        // Id 0 means an empty slot, and ids missing from the catalog fall back to a numbered
        // label, e.g. id 7 gives "Equipment #7".
        string Name(int id) => id == 0 ? "Empty" : names.GetValueOrDefault(id, $"Equipment #{id}");
        string Ids(JsonElement e) => Name(e.GetProperty("id").GetInt32());
        static long Count(JsonElement e) => e.GetProperty("count").GetInt64();
        // Returns a percentage of all observations, e.g. 30 of 120 gives 25. A zero or negative
        // total yields 0 instead of dividing.
        double Percent(long count) => observations <= 0 ? 0 : (double)count * 100 / observations;
        // The array index equals the iconic level, 0 through 5, and samples with any other level
        // fall into no tier slice.
        string[] tiers = ["No Iconic", "Iconic I", "Iconic II", "Iconic III", "Iconic IV", "Iconic V"];
        var equipment = new List<BattleEquipment>();
        foreach (var slot in data.GetProperty("equipment").EnumerateArray())
        {
            var slotId = slot.GetProperty("slot").GetInt32();
            var samples = slot.GetProperty("items").EnumerateArray().ToArray();
            // Samples are grouped by resolved name, so distinct ids that share a catalog name
            // merge into one item.
            var groups = samples.GroupBy(Ids).ToArray();
            BattleEquipment BuildVariant(IEnumerable<JsonElement> values)
            {
                var list = values.ToArray();
                var total = list.Sum(Count);
                // Sums the sample counts, then splits the same counts by iconic level and by
                // talent above zero versus equal to zero.
                return new BattleEquipment(slotId, total, total, [], Enumerable.Range(0, 6).Select(t => new BattleSlice(tiers[t], list.Where(e => e.GetProperty("iconic").GetInt32() == t).Sum(Count))).ToList(), [new BattleSlice("Special Talent", list.Where(e => e.GetProperty("talent").GetInt32() > 0).Sum(Count)), new BattleSlice("No Special Talent", list.Where(e => e.GetProperty("talent").GetInt32() == 0).Sum(Count))]);
            }
            var base0 = BuildVariant(samples);
            // The slot record takes the overall observation count as Samples. It adds item slices
            // sorted by count descending and then by name, plus a per-item breakdown built the
            // same way.
            equipment.Add(base0 with { Samples = observations, Items = groups.Select(g => new BattleSlice(g.Key, g.Sum(Count))).OrderByDescending(e => e.Count).ThenBy(e => e.Label).ToList(), ByItem = groups.ToDictionary(g => g.Key, g => BuildVariant(g)) });
        }
        // Formation names and inscription types come from an embedded resource, and a missing
        // resource passes null to JsonDocument.Parse, which throws.
        using var catalog = JsonDocument.Parse(typeof(NotesLoadoutInsights).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentCatalog")!);
        var formations = catalog.RootElement.GetProperty("Formations").EnumerateArray().ToDictionary(e => e.GetProperty("ID").GetInt32(), e => e.GetProperty("NameText").GetString()!);
        var inscriptionTypes = catalog.RootElement.GetProperty("Inscriptions").EnumerateArray().ToDictionary(e => e.GetProperty("Id").GetInt32(), e => e.GetProperty("Type").GetInt32());
        // Names an inscription set by its type names, with Common last and the rest alphabetical.
        // For example, types 0, 2, 1 give "Rare + Special + Common", and an empty set gives
        // "None".
        string Tiers(JsonElement ids) => string.Join(" + ", ids.EnumerateArray().Select(e => inscriptionTypes.GetValueOrDefault(e.GetInt32(), -1) switch { 0 => "Common", 1 => "Special", 2 => "Rare", _ => "Unknown" }).OrderBy(s => s == "Common" ? 1 : 0).ThenBy(s => s)) is { Length: > 0 } joined ? joined : "None";
        BattleFormationAverage FormationAverage(IGrouping<string, JsonElement> g) => new(g.Key, Percent(g.Sum(e => e.GetProperty("count").GetInt64())));
        // Payload slots 1–4 map to 1, 3, 4, 2, and any other slot maps to 0. Inscription sets with
        // the same description are merged and shown as percentages, highest first, while buff
        // percentages are kept as sent.
        var armaments = data.GetProperty("armaments").EnumerateArray().Select(slot => new BattleArmament(slot.GetProperty("slot").GetInt32() switch { 1 => 1, 2 => 3, 3 => 4, 4 => 2, _ => 0 }, observations, slot.GetProperty("inscriptions").EnumerateArray().GroupBy(e => Tiers(e.GetProperty("ids"))).Select(FormationAverage).OrderByDescending(e => e.Percent).ToList(), slot.GetProperty("buffs").EnumerateArray().Select(e => new BattleBuffAverage(e.GetProperty("id").GetInt32(), e.GetProperty("percent").GetDouble(), e.GetProperty("observations").GetInt32())).ToList())).ToList();
        // Formation id 0 reads "No formation", and ids missing from the catalog read "Unknown
        // formation".
        BattleFormationAverage Readable(JsonElement e) => new(e.GetProperty("id").GetInt32() == 0 ? "No formation" : formations.GetValueOrDefault(e.GetProperty("id").GetInt32(), "Unknown formation"), Percent(e.GetProperty("count").GetInt64()));
        // Accessory combinations are labelled by joining item names with " + " and keep raw
        // counts. The current-time stamp is what FetchAsync checks against its five-minute window.
        return new(primary, secondary, DateTimeOffset.UtcNow, null, equipment, observations, data.GetProperty("accessories").EnumerateArray().Select(e => new BattleSlice(string.Join(" + ", e.GetProperty("ids").EnumerateArray().Select(i => Name(i.GetInt32()))), e.GetProperty("count").GetInt64())).ToList(), new(observations, data.GetProperty("formations").EnumerateArray().Select(Readable).ToList()), armaments, null) { IsNotesObservations = true };
    }
}
