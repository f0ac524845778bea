/*
 * Converts a raid boss kill mail, held as a dictionary with numbers as doubles, into reward
 * reports for the tracked accounts listed in it. The same kill can reach several accounts as
 * separate mails. A SHA-256 fingerprint of server, boss, difficulty and every player's summed
 * rewards links those copies. A copy reuses the report ID and timestamp of the matching stored
 * report.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;
public static class CeroliRewardReport
{
    public const string MailType = "KillRaidBossReport";

    public static List<OtherRewardReport> FromMail(
        Dictionary<string, object?> mail,
        ISet<string> accountIds,
        IEnumerable<OtherRewardReport> existing)
    {
        // Mails of other types or senders are not errors and yield no reports.
        if (mail.GetValueOrDefault("type") as string != MailType
            || mail.GetValueOrDefault("sender") as string != "system") return [];

        string? id = mail.GetValueOrDefault("id") as string;
        if (string.IsNullOrWhiteSpace(id)
            || mail.GetValueOrDefault("time") is not double time
            || !double.IsFinite(time))
            throw new InvalidDataException("Missing Ceroli report identity or time.");
        // The time field divided by 1000 is used as milliseconds, so 5_000_000 becomes 5_000 ms.
        // The checked cast throws if the result overflows a long.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(time / 1000)));

        var body = Table(mail, "body");
        var content = Table(body, "content");
        // Entries under infos that are not dictionaries are ignored.
        var players = Table(content, "infos").Values.OfType<Dictionary<string, object?>>().ToList();
        string boss = content.GetValueOrDefault("barName") as string ?? "";
        string difficulty = content.GetValueOrDefault("difficulty") as string ?? "";
        if (boss.Length == 0 || difficulty.Length == 0 || players.Count == 0)
            throw new InvalidDataException("Incomplete Ceroli report.");

        // PlayerId runs for every player, so one malformed ID anywhere rejects the whole mail.
        var relevant = players.Where(p => accountIds.Contains(PlayerId(p))).ToList();
        if (relevant.Count == 0) return [];
        if (relevant.Select(PlayerId).Distinct().Count() != relevant.Count)
            throw new InvalidDataException("Duplicate Ceroli player ID.");
        // The fingerprint covers all players, not only tracked ones, so each recipient's copy
        // hashes the same.
        string fingerprint = Fingerprint(mail, content, players);
        string raw = JsonSerializer.Serialize(mail);
        // Only one stored report per ReportId is kept, since a report holds one row per tracked
        // player.
        var others = existing.Where(r => r.MailType == MailType).GroupBy(r => r.ReportId).Select(g => g.First()).ToList();
        // A stored report matches when it has the same mail ID, or when it has the same
        // fingerprint from another receiver within 5 seconds.
        var resolved = others.Where(r => r.CeroliMailId == id ||
                (r.CeroliFingerprint == fingerprint
                    && r.CeroliRecipient != mail.GetValueOrDefault("receiver") as string
                    && Math.Abs((r.ReportAtUtc - at).TotalSeconds) <= 5))
            .Select(r => r.ReportId).Distinct().ToList();
        // Matching more than one distinct report throws rather than guessing which one to join.
        if (resolved.Count > 1) throw new InvalidDataException("Ambiguous Ceroli copies; rewards were not booked.");
        // A fingerprint match from another receiver outside the 5-second window is refused rather
        // than booked again.
        if (resolved.Count == 0 && others.Any(r => r.CeroliFingerprint == fingerprint
                && r.CeroliRecipient != mail.GetValueOrDefault("receiver") as string))
            throw new InvalidDataException("Unresolved Ceroli copy from another recipient; rewards were not booked to prevent duplicates.");
        string reportId = resolved.Count == 1 ? resolved[0] : $"ceroli:{id}";
        // A copy takes the stored report's time, so all rows of one kill share a timestamp.
        var canonicalAt = existing.FirstOrDefault(r => r.ReportId == reportId)?.ReportAtUtc ?? at;
        return relevant.Select(player =>
            new OtherRewardReport(PlayerId(player), reportId, canonicalAt, MailType,
                $"Ceroli Crisis · {boss} ({difficulty})",
                [new RewardAttachment("raid-loot", true, canonicalAt, Rewards(player))], raw)
            { CeroliFingerprint = fingerprint, CeroliMailId = id,
              CeroliRecipient = mail.GetValueOrDefault("receiver") as string }).ToList();
    }

    /// <summary>
    /// Throws when the key is missing or does not hold a dictionary.
    /// </summary>
    static Dictionary<string, object?> Table(Dictionary<string, object?> value, string key)
        => value.GetValueOrDefault(key) as Dictionary<string, object?>
            ?? throw new InvalidDataException($"Missing Ceroli {key}");

    static string PlayerId(Dictionary<string, object?> player)
    {
        // The ID must be a positive whole number no larger than 2^53 - 1, the largest integer a
        // double holds exactly. Formatting with "0" gives digits only, so 12345.0 becomes "12345".
        if (player.GetValueOrDefault("playerId") is not double id || !double.IsFinite(id)
            || id <= 0 || id != Math.Truncate(id) || id > 9_007_199_254_740_991)
            throw new InvalidDataException("Invalid Ceroli player ID.");
        return id.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    static List<BarbarianReward> Rewards(Dictionary<string, object?> player)
    {
        var result = new List<BarbarianReward>();
        foreach (string key in new[] { "loots", "extLoots" })
        {
            // A missing loots or extLoots table is skipped, but a present one that is not a
            // dictionary throws.
            if (!player.ContainsKey(key)) continue;
            foreach (var value in Table(player, key).Values)
            {
                if (value is not Dictionary<string, object?> reward) throw new InvalidDataException("Invalid Ceroli reward.");
                // Each field must be a finite, non-negative whole number. The checked cast throws
                // above int.MaxValue.
                int Number(string field)
                {
                    if (reward.GetValueOrDefault(field) is not double n || !double.IsFinite(n)
                        || n < 0 || n != Math.Truncate(n))
                        throw new InvalidDataException($"Invalid Ceroli reward {field}");
                    return checked((int)n);
                }
                result.Add(new BarbarianReward(Number("Type"), Number("SubType"), Number("Value")));
            }
        }
        return result;
    }

    static string Fingerprint(Dictionary<string, object?> mail,
        Dictionary<string, object?> content, List<Dictionary<string, object?>> players)
    {
        // Players are sorted by ordinal ID string, and rewards are summed per (Type, SubType) in
        // sorted order. The hash therefore ignores entry order and how amounts are split between
        // loots and extLoots: amounts 3 and 4 of the same kind become 7.
        var canonical = new
        {
            Server = mail.GetValueOrDefault("serverId"),
            Boss = content.GetValueOrDefault("barName"),
            Difficulty = content.GetValueOrDefault("difficulty"),
            Players = players.OrderBy(PlayerId, StringComparer.Ordinal).Select(p =>
                new { Player = PlayerId(p),
                      Rewards = Rewards(p).GroupBy(r => (r.Type, r.SubType))
                          .OrderBy(g => g.Key.Type).ThenBy(g => g.Key.SubType)
                          .Select(g => new { g.Key.Type, g.Key.SubType, Amount = g.Sum(r => r.Amount) }).ToArray() }).ToArray()
        };
        // The hash is returned as 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(canonical))));
    }
}
