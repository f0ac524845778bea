/*
 * Uploads marauder battle observations and event satchel counts for the given accounts to a remote
 * service once a reward window is due, and remembers which rows the service accepted. RunAsync
 * loads the persisted SyncState, picks a window from either website schedules (refreshed at most
 * hourly) or a fixed daily slot, and projects rows from the local gathering database through the
 * static helpers. Rows whose identity and content digest were already acknowledged are skipped.
 * Each batch of up to 100 is posted, and its digests are recorded and saved only after the reply
 * echoes exactly the sent identities.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

public sealed class MarauderRewardSync
{
    private string _profileDirectory;
    public MarauderRewardSync(string profileDirectory) { _profileDirectory = profileDirectory; _statePath = Path.Combine(_profileDirectory, "marauder-reward-sync.json"); }
    /// <summary>
    /// One shared client serves both the schedule read and the uploads; redirects are not followed
    /// and each request times out after 20 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// _state stays null until the first RunAsync loads it, then lives in memory and is persisted
    /// by Save.
    /// </summary>
    private readonly string _statePath; private SyncState? _state;
    /// <summary>
    /// Starts at the default value, so the first run with website schedules reads immediately;
    /// later it moves one hour ahead after success, or one minute ahead after an HTTP failure with
    /// cached schedules.
    /// </summary>
    private DateTimeOffset _nextScheduleRead;

    /// <summary>
    /// The whole record is serialized for the upload and digested for acknowledgement, so a change
    /// in any field makes the row pending again.
    /// </summary>
    public sealed record Observation(string identity, string player_token, long battle_at, bool defeated, long? wounded, Dictionary<string, double> rewards, decimal? healing_resources = null, decimal? healing_potions = null);
    public sealed record Satchel(string identity, string player_token, long battle_at, long quantity);
    /// <summary>
    /// Keeps the last report per (Receiver, ReportId) and the last attachment per Id, only for
    /// "Event" mail, and sums rewards of type 2 and subtype 7031. The checked cast throws on
    /// overflow, and quantities of zero or less are dropped.
    /// </summary>
    public static IEnumerable<Satchel> Satchels(IEnumerable<OtherRewardReport> reports) =>
        from r in reports.GroupBy(r => (r.Receiver, r.ReportId)).Select(g => g.Last())
        where r.MailType == "Event"
        from a in r.Attachments.GroupBy(a => a.Id).Select(g => g.Last())
        select new Satchel(BattleObservations.Digest(JsonSerializer.Serialize(new[] { "marauder-satchel-v1", r.Receiver, r.ReportId, a.Id })),
            BattleObservations.Digest(r.Receiver), r.ReportAtUtc.ToUnixTimeSeconds(), checked((long)a.Rewards.Where(v => v.Type == 2 && v.SubType == 7031).Sum(v => v.Amount)))
        into satchel where satchel.quantity > 0 select satchel;
    /// <summary>
    /// Acknowledged maps an observation identity to the digest of the payload last accepted for it.
    /// </summary>
    public sealed class SyncState { public List<Schedule> Schedules { get; set; } = new(); public Dictionary<string, string> Acknowledged { get; set; } = new(); }
    public sealed class Schedule { public DateTimeOffset from_utc { get; set; } public DateTimeOffset send_at_utc { get; set; } public DateTimeOffset through_utc { get; set; } }
    public sealed class ScheduleResponse { public List<Schedule> schedules { get; set; } = new(); }

    /// <summary>
    /// Serializing a tagged array instead of concatenating keeps field boundaries distinct and
    /// separates battle identities from the "marauder-satchel-v1" satchel identities.
    /// </summary>
    public static string Identity(BarbarianEntry row) => BattleObservations.Digest(JsonSerializer.Serialize(new[] { "marauder-v1", row.Receiver, row.ReportId, row.AttackId }));
    /// <summary>
    /// Drops schedules with unset or inverted times, takes the one that started most recently by
    /// now (ties go to the later send time), and returns it only if its send time has passed.
    /// Example: A starts day 1 and sends day 2, B starts day 3 and sends day 5; at day 4 B is
    /// chosen, is not yet due, and the result is null rather than A.
    /// </summary>
    public static Schedule? DueWindow(IEnumerable<Schedule> schedules, DateTimeOffset now) =>
        schedules.Where(s => s.from_utc != default && s.send_at_utc != default && s.from_utc <= s.send_at_utc
            && s.through_utc >= s.send_at_utc && s.from_utc <= now)
            .OrderByDescending(s => s.from_utc).ThenByDescending(s => s.send_at_utc).FirstOrDefault()
            is { send_at_utc: var due } window && due <= now ? window : null;
    public static DateTimeOffset? DueThrough(IEnumerable<Schedule> schedules, DateTimeOffset now) => DueWindow(schedules, now)?.through_utc;
    /// <summary>
    /// Both bounds are inclusive, and timestamps later than now are excluded.
    /// </summary>
    public static bool InWindow(DateTimeOffset at, Schedule window, DateTimeOffset now) =>
        at >= window.from_utc && at <= window.through_utc && at <= now;
    /// <summary>
    /// True only for an enabled connection whose base URL matches the schedule site (trailing
    /// slashes and letter case ignored) and that has a login with a non-blank RokId.
    /// </summary>
    public static bool UsesWebsiteSchedule(AppConfiguration configuration) => configuration.WebsiteConnections.Any(site =>
        site.Enabled && string.Equals(site.BaseUrl.TrimEnd('/'), "https://schedule-site.example", StringComparison.OrdinalIgnoreCase) &&
        configuration.General.WebsiteLogins.Any(login => login.WebsiteConnectionId == site.Id && !string.IsNullOrWhiteSpace(login.RokId)));
    public static Schedule? DailyWindow(DateTimeOffset now)
    {
        // Midnight UTC of the current UTC day.
        DateTimeOffset day = new(now.UtcDateTime.Date, TimeSpan.Zero);
        DateTimeOffset dueAt = day.AddHours(23).AddMinutes(55);
        // Due only from 23:55 UTC. At 23:57 the window covers midnight through the last tick of
        // that day; at 12:00 there is none.
        return now >= dueAt ? new Schedule { from_utc = day, send_at_utc = dueAt, through_utc = day.AddDays(1).AddTicks(-1) } : null;
    }
    /// <summary>
    /// Healing resources and potions are filled only when Wounded is non-null and the ledger has an
    /// entry for that receiver and key. Ordinal ordering by identity keeps batch contents stable
    /// across runs.
    /// </summary>
    public static List<Observation> ProjectBattles(IEnumerable<BarbarianEntry> reports, IReadOnlySet<string> accounts, Schedule window, DateTimeOffset now, HealingPotionLedger.Result? healing = null) =>
        reports.Where(r => r.IsMarauder && accounts.Contains(r.Receiver) && InWindow(r.BattleAtUtc, window, now))
            .GroupBy(r => (r.Receiver, r.ReportId, r.AttackId)).Select(g => g.Last())
            .Select(r => { string id = Identity(r); string who = BattleObservations.Digest(r.Receiver);
                return new Observation(id, who, r.BattleAtUtc.ToUnixTimeSeconds(), RewardDashboardSummary.HasDefeatReward(r),
                    BarbarianHealingCosts.Wounded(r), RewardDashboardSummary.Barbs([r]),
                    BarbarianHealingCosts.Wounded(r) is not null ? healing?.Entries.GetValueOrDefault((r.Receiver, HealingPotionLedger.Key(r)))?.Resources : null,
                    BarbarianHealingCosts.Wounded(r) is not null ? healing?.Entries.GetValueOrDefault((r.Receiver, HealingPotionLedger.Key(r)))?.Used : null); })
            .OrderBy(r => r.identity, StringComparer.Ordinal).ToList();
    public static List<Satchel> ProjectSatchels(IEnumerable<OtherRewardReport> reports, IReadOnlySet<string> accounts, Schedule window, DateTimeOffset now) =>
        Satchels(reports.Where(r => accounts.Contains(r.Receiver) && InWindow(r.ReportAtUtc, window, now))).OrderBy(r => r.identity, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Writing a temp file and then moving it over the old one leaves the previous state file in
    /// place if the write fails.
    /// </summary>
    private void Save() { Directory.CreateDirectory(_profileDirectory); File.WriteAllText(_statePath + ".tmp", JsonSerializer.Serialize(_state)); File.Move(_statePath + ".tmp", _statePath, true); }

    public async Task RunAsync(IReadOnlyList<GatheringSource> sources, bool useWebsiteSchedule, CancellationToken token, AppConfiguration? configuration = null)
    {
        // A state file that deserializes to null falls back to an empty state.
        _state ??= File.Exists(_statePath) ? JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_statePath)) ?? new SyncState() : new SyncState();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Only HttpRequestException is absorbed, and only when cached schedules exist; other
        // failures, including a null body, propagate.
        if (useWebsiteSchedule && now >= _nextScheduleRead) try
        {
            ScheduleResponse response = JsonSerializer.Deserialize<ScheduleResponse>(
                await Client.GetStringAsync("https://schedule-site.example/api/notes_reward_schedule.php",token))
                ?? throw new InvalidDataException("Missing reward schedule.");
            _state.Schedules = response.schedules; Save();
            _nextScheduleRead = now.AddHours(1);
        } catch (HttpRequestException) when (_state.Schedules.Count > 0) { _nextScheduleRead = now.AddMinutes(1); }
        var window = useWebsiteSchedule ? DueWindow(_state.Schedules, now) : DailyWindow(now);
        if (window is null) return;
        // RokId matching is ordinal, so case must match Receiver exactly.
        HashSet<string> accounts=sources.Select(s=>s.RokId).ToHashSet(StringComparer.Ordinal);
        List<Observation> rows = await Task.Run(() =>
        {
            // Database reads and projection run on the thread pool.
            GatheringStore store = new(Path.Combine(_profileDirectory, "gathering.sqlite"));
            List<BarbarianEntry> barbarians = store.ReadBarbarians();
            // Without configuration no ledger is computed, so healing fields stay null.
            HealingPotionLedger.Result? healing = configuration is null ? null : HealingPotionLedger.Calculate(configuration, barbarians, store.ReadFortReports(), now);
            return ProjectBattles(barbarians, accounts, window, now, healing);
        }, token);
        // A row is pending if its identity was never acknowledged or its digest changed; at most
        // 1000 go per run, and the rest wait for later runs.
        var pending = rows.Select(r => (row: r, digest: BattleObservations.Digest(JsonSerializer.Serialize(r)))).Where(r => !_state.Acknowledged.TryGetValue(r.row.identity, out string? value) || value != r.digest).Take(1000).ToList();
        var bags = await Task.Run(() => ProjectSatchels(new GatheringStore(Path.Combine(_profileDirectory, "gathering.sqlite")).ReadOtherRewards(), accounts, window, now), token);
        var pendingBags = bags.Select(r => (row: r, digest: BattleObservations.Digest(JsonSerializer.Serialize(r)))).Where(r => !_state.Acknowledged.TryGetValue(r.row.identity, out string? value) || value != r.digest).Take(1000).ToList();
        // When nothing is pending, no enrollment or credential is needed.
        if (pending.Count==0 && pendingBags.Count==0) return;
        await ObservationEnrollment.EnsureAsync(token);
        string credential = BattleObservationSync.UploadToken() ?? throw new InvalidOperationException("Community access is unavailable.");
        // Throws on a non-success status, or when the accepted count or the returned identities
        // differ from the expected list in content or order, so nothing gets recorded for that
        // batch.
        async Task Send(object payload,string[] expected)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://upload.schedule-site.example/observations/v1/marauder-rewards");
            request.Headers.Authorization = new("Bearer", credential);
            request.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Client.SendAsync(request,token); response.EnsureSuccessStatusCode();
            using JsonDocument result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            string[] accepted = result.RootElement.GetProperty("identities").EnumerateArray().Select(i => i.GetString()!).ToArray();
            if (result.RootElement.GetProperty("accepted").GetInt32()!=expected.Length || !accepted.SequenceEqual(expected)) throw new InvalidDataException("Incomplete marauder reward acknowledgement.");
        }
        // State is saved after each batch, so batches that succeeded stay acknowledged if a later
        // one throws.
        foreach (var batch in pending.Chunk(100)) { await Send(new { observations = batch.Select(b => b.row) },batch.Select(b=>b.row.identity).ToArray());
            foreach (var row in batch) _state.Acknowledged[row.row.identity] = row.digest; Save(); }
        // Satchels go after battles and share the same Acknowledged map, because their identities
        // carry a different tag.
        foreach (var batch in pendingBags.Chunk(100)) { await Send(new { observations = batch.Select(b => b.row) },batch.Select(b=>b.row.identity).ToArray());
            foreach (var row in batch) _state.Acknowledged[row.row.identity] = row.digest; Save(); }
    }
}
