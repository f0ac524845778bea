/*
 * Credits gold-head rewards from reward reports into an account's count, at most once per
 * receiver, report and attachment: the first call only records a start time, and later calls add
 * only the amount by which an attachment exceeds its stored credit.
 */
namespace RokAccountNotes.Services;

using System.Text.Json;
using RokAccountNotes.Models;

public static class GoldHeadReportRewards
{
    public static bool Apply(AccountSettings account, IEnumerable<OtherRewardReport> reports, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(account.RokId) || account.Commanders.GoldHeads is null) return false;
        // The first call records the start time and credits nothing, so reports from before it are
        // never counted.
        if (account.Commanders.GoldHeadReportsSinceUtc is null)
        {
            account.Commanders.GoldHeadReportsSinceUtc = now;
            return true;
        }
        bool changed = false;
        // Keeps the last entry for each report id, dated after the start time and no later than
        // now.
        foreach (OtherRewardReport report in reports.Where(r => r.Receiver == account.RokId.Trim())
            .GroupBy(r => r.ReportId).Select(g => g.Last())
            .Where(r => r.ReportAtUtc > account.Commanders.GoldHeadReportsSinceUtc && r.ReportAtUtc <= now))
            foreach (RewardAttachment attachment in report.Attachments.GroupBy(a => a.Id).Select(g => g.Last()))
            {
                string key = JsonSerializer.Serialize(new[] { report.Receiver, report.ReportId, attachment.Id });
                int amount = checked((int)attachment.Rewards.Where(r => r.Type == 2 && r.SubType == 10005 && double.IsFinite(r.Amount) && r.Amount > 0 && r.Amount == Math.Truncate(r.Amount)).Sum(r => r.Amount));
                int credited = account.Commanders.GoldHeadReportCredits.GetValueOrDefault(key);
                // Credits only increases; for example, with 3 credited and 5 found, 2 is added and
                // 5 stored, and a later 4 is ignored.
                if (amount <= credited) continue;
                account.Commanders.GoldHeads = checked(account.Commanders.GoldHeads.Value + amount - credited);
                account.Commanders.GoldHeadReportCredits[key] = amount;
                changed = true;
            }
        return changed;
    }
}
