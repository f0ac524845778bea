/*
 * Finds reward items in scanned reports that the reward catalog neither knows nor ignores, and
 * groups them by reward code for review. Groups and Delete share
 * configuration.DeletedLearningIssueOccurrences: Delete adds occurrence keys to it, and Groups
 * leaves out any occurrence whose key is listed there.
 */
using System.Text.Json;
using RokAccountNotes.Models;
using System.Linq;
namespace RokAccountNotes.Services;

public sealed record RewardLearningOccurrence(OtherRewardReport Report, RewardAttachment Attachment, BarbarianReward Item)
{
    /// <summary>
    /// A JSON array of receiver, report ID, attachment ID and item code, so the same item in a
    /// rescanned copy of a report yields the same key.
    /// </summary>
    public string Key => JsonSerializer.Serialize(new[] { Report.Receiver, Report.ReportId, Attachment.Id, Item.Code });
}

public static class RewardLearningIssues
{
    /// <summary>
    /// Grouped by reward code so every occurrence of the same unknown reward is reviewed once.
    /// </summary>
    public static List<IGrouping<string, RewardLearningOccurrence>> Groups(AppConfiguration configuration, IEnumerable<OtherRewardReport> reports)
    {
        var accounts = RewardImportAccounts.DisplayAccounts(configuration).Select(a => a.RokId.Trim()).ToHashSet();
        // Rescans of one report collapse to the copy with the latest LastScannedAtUtc. Only
        // receivers among the display accounts and reports at or after the fixed cutoff are kept,
        // and a repeated attachment ID keeps its last entry. Groups come newest scan first, with
        // ties ordered by code.
        return reports
            .GroupBy(r => (r.Receiver, r.ReportId))
            .Select(g => g.OrderByDescending(r => r.LastScannedAtUtc).First())
            .Where(r => accounts.Contains(r.Receiver) && r.ReportAtUtc >= new DateTimeOffset(2026, 9, 14, 0, 0, 0, TimeSpan.Zero))
            .SelectMany(r => r.Attachments.GroupBy(a => a.Id).Select(g => g.Last())
                .SelectMany(a => a.Rewards.Where(i => !BarbarianRewardCatalog.IsIgnored(i) && !BarbarianRewardCatalog.IsKnown(i))
                    .Select(i => new RewardLearningOccurrence(r, a, i))))
            .Where(e => !configuration.DeletedLearningIssueOccurrences.Contains(e.Key))
            .GroupBy(e => e.Item.Code)
            .OrderByDescending(g => g.Max(e => e.Report.LastScannedAtUtc))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
    }

    public static void Delete(AppConfiguration configuration, IEnumerable<RewardLearningOccurrence> occurrences)
    {
        foreach (var occurrence in occurrences) configuration.DeletedLearningIssueOccurrences.Add(occurrence.Key);
    }

    /// <summary>
    /// Reports with no recorded scan time show a prompt to rescan in place of a timestamp.
    /// </summary>
    public static string ScanTime(OtherRewardReport report) => report.LastScannedAtUtc is { } utc
        ? $"{utc.ToUniversalTime():dd.MM.yyyy HH:mm:ss} UTC"
        : "Not recorded — scan the mail cache again";
}
