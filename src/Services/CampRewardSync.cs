/*
 * Computes per-account, per-UTC-day averages of encampment rewards from locally stored reward
 * reports and uploads them as contributions, skipping any whose content was already acknowledged.
 * Accounts linked to the website use a reporting window from a downloaded schedule, and other
 * accounts use the daily window. RunAsync loads persisted state, refreshes the schedule at most
 * hourly, and projects rows twice: first without battles to see whether any rows exist, then with
 * battles for care estimates. Uploads go in batches, and a batch's digests are saved to the state
 * file only after the server echoes every identity.
 */
using RokAccountNotes.Models;
using System.Globalization;
using System.IO;
using System.Net.Http;
using MarauderSchedule = RokAccountNotes.Services.MarauderRewardSync.Schedule;
using System.Text;
using System.Text.Json;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>Aggregates encampment rewards at the account/day boundary.</summary>
public sealed class CampRewardSync(string profileDirectory)
{
    /// <summary>
    /// Redirects are disabled and each request is limited to 20 seconds, and one client is shared
    /// by all instances.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private readonly string _statePath = Path.Combine(profileDirectory, "camp-reward-sync.json");
    /// <summary>
    /// Loaded lazily on the first RunAsync and kept for the instance's lifetime.
    /// </summary>
    private MarauderRewardSync.SyncState? _state;
    /// <summary>
    /// Starts at the minimum value, so the first run with a website-linked account always fetches
    /// the schedule.
    /// </summary>
    private DateTimeOffset _nextScheduleRead;

    /// <param name="websiteSchedule">Website-owned rows use the round published by the backend schedule.</param>
    public static List<DayContribution> Project(
        IEnumerable<OtherRewardReport> reports,
        IReadOnlySet<string> accounts,
        bool websiteSchedule,
        IEnumerable<MarauderSchedule> schedules,
        DateTimeOffset now,
        IEnumerable<FortReport>? battles = null,
        AppConfiguration? configuration = null)
    {
        // Materialized once so each group's care calculation can enumerate the battles again.
        List<FortReport> careBattles = battles?.ToList() ?? [];
        MarauderSchedule? window = websiteSchedule
            ? MarauderRewardSync.DueWindow(schedules, now)
            : MarauderRewardSync.DailyWindow(now);
        // With no open window, nothing is reported for any account.
        if (window == null) return [];
        // Reports are deduplicated by receiver and report id, keeping the last occurrence.
        // Non-website rows must also fall on today's UTC date. Reports that EncampmentReward turns
        // into null are dropped before grouping by receiver and UTC day.
        return reports
            .Where(r => accounts.Contains(r.Receiver))
            .GroupBy(r => (r.Receiver, r.ReportId))
            .Select(g => g.Last())
            .Where(r => MarauderRewardSync.InWindow(r.ReportAtUtc, window, now)
                        && (websiteSchedule || r.ReportAtUtc.UtcDateTime.Date == now.UtcDateTime.Date))
            .Select(r => FortReport.EncampmentReward(r))
            .OfType<FortReport>()
            .GroupBy(r => (r.Receiver, Day: r.ReportAtUtc.UtcDateTime.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
            .Select(g =>
            {
                string token = BattleObservations.Digest(g.Key.Receiver);
                int camps = g.Count();
                // Each code's total is divided by the number of camps that day, even if some camps
                // lacked that code. For example, three camps with amounts 10, 20 and 30 give 20.
                Dictionary<string, double> rewards = g.SelectMany(r => r.Rewards)
                    .GroupBy(r => r.Code)
                    .OrderBy(r => r.Key, StringComparer.Ordinal)
                    .ToDictionary(r => r.Key, r => r.Sum(v => v.Amount) / camps);
                CampCareEstimates.Average care = CampCareEstimates.Calculate(
                    g, careBattles, configuration);
                // The identity depends only on the account digest and day, so a recomputed row for
                // the same account-day keeps its identity.
                return new DayContribution(
                    BattleObservations.Digest("camp-day-v1:" + token + ":" + g.Key.Day),
                    token, g.Key.Day, camps, rewards, care.Samples, care.WoundedAverage,
                    care.HealingAverage);
            })
            .OrderBy(r => r.identity, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Website accounts are the trimmed RokIds of logins on enabled connections whose base URL,
    /// ignoring a trailing slash and case, matches the fixed address. Linked accounts are added
    /// when their owner matches such a login on the same connection.
    /// </summary>
    public static HashSet<string> WebsiteAccounts(AppConfiguration configuration)
    {
        HashSet<string> sites = configuration.WebsiteConnections
            .Where(s => s.Enabled
                        && string.Equals(s.BaseUrl.TrimEnd('/'),
                            "https://community-hub.example", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Id).ToHashSet();
        List<WebsiteLoginReference> logins = configuration.General.WebsiteLogins
            .Where(l => sites.Contains(l.WebsiteConnectionId)
                        && !string.IsNullOrWhiteSpace(l.RokId)).ToList();
        return logins.Select(l => l.RokId.Trim())
            .Concat(configuration.WebsiteAccountLinks
                .Where(a => logins.Any(l => l.WebsiteConnectionId == a.WebsiteConnectionId
                            && l.RokId.Trim() == a.OwnerRokId.Trim()))
                .Select(a => a.RokId.Trim()))
            .ToHashSet(StringComparer.Ordinal);
    }

    public async Task RunAsync(
        IReadOnlyList<GatheringSource> sources, AppConfiguration configuration,
        CancellationToken token)
    {
        // A file that deserializes to null falls back to empty state.
        _state ??= File.Exists(_statePath)
            ? JsonSerializer.Deserialize<MarauderRewardSync.SyncState>(File.ReadAllText(_statePath)) ?? new()
            : new MarauderRewardSync.SyncState();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        HashSet<string> websiteAccounts = WebsiteAccounts(configuration);
        if (sources.Any(s => websiteAccounts.Contains(s.RokId)) && now >= _nextScheduleRead)
        {
            try
            {
                string body = await Client.GetStringAsync("https://community-hub.example/api/notes_camp_reward_schedule.php", token);
                // A failed fetch or parse leaves the previously saved schedules in use.
                _state.Schedules = (JsonSerializer.Deserialize<MarauderRewardSync.ScheduleResponse>(body)
                    ?? throw new InvalidDataException("Missing camp schedule.")).schedules;
                Save();
                _nextScheduleRead = now.AddHours(1);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                or InvalidDataException or OperationCanceledException && !token.IsCancellationRequested)
            {
                _nextScheduleRead = now.AddMinutes(1);
            }
        }

        HashSet<string> accounts = sources.Select(s => s.RokId).ToHashSet(StringComparer.Ordinal);
        List<DayContribution> rows = await Task.Run(() =>
        {
            List<OtherRewardReport> reports = new GatheringStore(
                Path.Combine(profileDirectory, "gathering.sqlite")).ReadOtherRewards();
            HashSet<string> websiteOwned = accounts.Where(websiteAccounts.Contains).ToHashSet();
            HashSet<string> ordinaryOwned = accounts.Where(a => !websiteAccounts.Contains(a)).ToHashSet();
            // This first pass omits battles. It only decides whether battles need reading and
            // which rows they serve.
            List<DayContribution> provisional = Project(reports, websiteOwned, true, _state.Schedules, now)
                .Concat(Project(reports, ordinaryOwned, false, [], now))
                .ToList();
            if (provisional.Count == 0) return provisional;
            List<FortReport> battles = CampCareEstimates.ReadBattles(
                new GatheringStore(Path.Combine(profileDirectory, "gathering.sqlite")),
                provisional, accounts, token);
            // The projection is rebuilt with battles and configuration so the rows carry care
            // estimates.
            return Project(reports, websiteOwned, true, _state.Schedules, now, battles, configuration)
                .Concat(Project(reports, ordinaryOwned, false, [], now, battles, configuration))
                .ToList();
        }, token);
        // A row is pending when its identity was never acknowledged or its serialized content has
        // changed since.
        List<(DayContribution row, string digest)> pending = [.. rows
            .Select(row => (row, digest: BattleObservations.Digest(JsonSerializer.Serialize(row))))
            .Where(r => !_state.Acknowledged.TryGetValue(r.row.identity, out string? acknowledged)
                        || acknowledged != r.digest)];
        if (pending.Count == 0) return;

        // Enrollment runs before the upload token is read, and a missing token aborts the upload.
        await ObservationEnrollment.EnsureAsync(token);
        string credential = BattleObservationSync.UploadToken()
            ?? throw new InvalidOperationException("Community access is unavailable.");
        foreach ((DayContribution row, string digest)[] batch in pending.Chunk(100))
        {
            // The whole run stops, without sending this or later batches, when any row is for an
            // account not linked to the website and its day is not the current UTC day.
            if (batch.Any(r => !websiteAccounts.Any(a => BattleObservations.Digest(a) == r.row.player_token)
                  && r.row.day_utc != DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                return;
            using HttpRequestMessage request = new(HttpMethod.Post,
                "https://api.community-hub.example/observations/v1/camp-rewards");
            request.Headers.Authorization = new("Bearer", credential);
            request.Content = new StringContent(JsonSerializer.Serialize(new
                { contributions = batch.Select(r => r.row) }), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Client.SendAsync(request, token);
            // An error status throws, and batches already acknowledged stay saved.
            response.EnsureSuccessStatusCode();
            using JsonDocument result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            // The response must accept exactly the batch size and list the identities in the same
            // order. Otherwise nothing from this batch is recorded.
            if (result.RootElement.GetProperty("accepted").GetInt32() != batch.Length
                || !result.RootElement.GetProperty("identities").EnumerateArray()
                    .Select(i => i.GetString()).SequenceEqual(batch.Select(r => r.row.identity)))
                throw new InvalidDataException("Incomplete camp aggregate acknowledgement.");
            foreach ((DayContribution row, string digest) in batch)
                _state.Acknowledged[row.identity] = digest;
            // Saving after each batch keeps acknowledgements from earlier batches if a later one
            // fails.
            Save();
        }
    }

    /// <summary>
    /// The state is written to a temporary file first and then moved over the real file, so the
    /// state file is replaced in one step.
    /// </summary>
    private void Save()
    {
        Directory.CreateDirectory(profileDirectory);
        File.WriteAllText(_statePath + ".tmp", JsonSerializer.Serialize(_state));
        File.Move(_statePath + ".tmp", _statePath, true);
    }

    /// <summary>
    /// The lowercase property names are the field names in the serialized upload body and in the
    /// content digest.
    /// </summary>
    public sealed record DayContribution(
        string identity, string player_token, string day_utc, int camps,
        Dictionary<string, double> rewards_average,
        int care_camps = 0, double? wounded_average = null,
        double? healing_resources_average = null);
}
