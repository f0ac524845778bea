/*
 * Parses one system mail, given as a dictionary with numbers as doubles, into a reward report of
 * its attachments, and lists the rewards a receiver got within a window that excludes since and
 * includes now. FromMail returns null for battle, trade and transport-like mails, non-system
 * senders and mails without usable attachments, and throws when an accepted mail has a bad
 * receiver, id, time or reward item. RewardsSince keeps the last copy of each report and of each
 * attachment, so repeated scans of one mail count once.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

/// <summary>One reward attachment of a reward report.</summary>
public sealed record RewardAttachment(
    string Id,
    bool Claimed,
    DateTimeOffset? CreditedAtUtc,
    List<BarbarianReward> Rewards);

public sealed record OtherRewardReport(
    string Receiver,
    string ReportId,
    DateTimeOffset ReportAtUtc,
    string MailType,
    string Title,
    List<RewardAttachment> Attachments,
    string RawMailJson)
{
    public DateTimeOffset? LastScannedAtUtc { get; init; }
    public string? CeroliFingerprint { get; init; }
    public string? CeroliMailId { get; init; }
    public string? CeroliRecipient { get; init; }

    public static OtherRewardReport? FromMail(Dictionary<string, object> mail)
    {
        var type = mail.GetValueOrDefault("type") as string ?? "";
        var body = mail.GetValueOrDefault("body") as Dictionary<string, object> ?? new();
        var title = body.GetValueOrDefault("title") as string ?? "";
        var isBattleReport = type is "Battle" or "Rss" or "CarriageSentReport" or "KillRaidBossReport";
        var isEconomicTradeReport = type.Length == 0
            || new[] { "Trade", "Transport", "Carriage", "Assistance", "ResourceHelp", "Gathering" }
                   .Any(s => type.Contains(s, StringComparison.OrdinalIgnoreCase))
            || title.Contains("Trade Report", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Transport Report", StringComparison.OrdinalIgnoreCase);
        isEconomicTradeReport = isEconomicTradeReport
            || title is "Gifts of the Nile" or "The Peasants' King";
        // && binds tighter than ||, so this adds only System mails with subType 11, subParam 1 and
        // a targetName such as Level3; Level alone or Level3a does not match.
        isEconomicTradeReport = isEconomicTradeReport || type == "System"
            && body.GetValueOrDefault("subType") is double subType and 11
            && body.GetValueOrDefault("subParam") is double quantity and 1
            && Regex.IsMatch(body.GetValueOrDefault("targetName") as string ?? "", @"^Level\d+$");
        if (isBattleReport || isEconomicTradeReport
            || mail.GetValueOrDefault("sender") as string != "system"
            || mail.GetValueOrDefault("attachments") is not Dictionary<string, object> attachments)
            return null;
        var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
        var reportId = mail.GetValueOrDefault("id") as string ?? "";
        // The receiver must be player_ followed by at least one ASCII digit; only the digits are
        // kept as Receiver, so player_123 is stored as 123.
        if (!receiver.StartsWith("player_", StringComparison.Ordinal)
            || receiver.Length <= "player_".Length
            || !receiver[7..].All(char.IsAsciiDigit)
            || string.IsNullOrWhiteSpace(reportId)
            || mail.GetValueOrDefault("time") is not double microseconds
            || !double.IsFinite(microseconds))
            throw new InvalidDataException("Missing reward report identity or timestamp.");
        // The time is divided by 1000 and truncated, so 5000700 becomes 5000 milliseconds after
        // the Unix epoch; the checked cast throws on values outside long.
        var observedAt = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(microseconds / 1000.0)));
        var rewards = new List<RewardAttachment>();
        foreach (var (key, value) in attachments)
        {
            // Attachments without a loot dictionary are skipped, but one malformed loot entry
            // rejects the whole mail.
            if (value is not Dictionary<string, object> attachment || attachment.GetValueOrDefault("loot") is not Dictionary<string, object> loot)
                continue;
            var items = new List<BarbarianReward>();
            foreach (var raw in loot.Values)
            {
                if (raw is not Dictionary<string, object> r) throw new InvalidDataException("Invalid reward item.");
                items.Add(new(Number(r, "Type"), Number(r, "SubType"), Number(r, "Value")));
            }
            // Only a status of exactly 1 counts as claimed, and the mail time then serves as the
            // credit time.
            var claimed = attachment.GetValueOrDefault("status") is double status && status == 1;
            rewards.Add(new(key, claimed, claimed ? observedAt : null, items));
        }
        // A mail whose attachments all lacked loot yields null rather than an empty report.
        return rewards.Count == 0 ? null
            : new OtherRewardReport(receiver[7..], reportId,
                observedAt, type, title, rewards, JsonSerializer.Serialize(mail));
    }

    static int Number(Dictionary<string, object> source, string key)
    {
        // Accepts only non-negative whole finite numbers: 3.0 becomes 3, while 2.5, -1, NaN or a
        // missing key throw; a whole value above int.MaxValue throws OverflowException from the
        // checked cast.
        if (source.GetValueOrDefault(key) is not double value || !double.IsFinite(value)
            || value < 0 || value != Math.Truncate(value))
            throw new InvalidDataException("Invalid reward " + key);
        checked { return (int)value; }
    }

    /// <summary>Every overlapping OtherInfo copy of one reward report counts once.</summary>
    public static IEnumerable<BarbarianReward> RewardsSince(
        IEnumerable<OtherRewardReport> reports, string receiver, DateTimeOffset since, DateTimeOffset now)
        => reports.GroupBy(r => (r.Receiver, r.ReportId)).Select(g => g.Last())
            .Where(r => r.Receiver == receiver && r.ReportAtUtc > since && r.ReportAtUtc <= now)
            .SelectMany(r => r.Attachments.GroupBy(a => a.Id).Select(g => g.Last())).SelectMany(a => a.Rewards);
}
