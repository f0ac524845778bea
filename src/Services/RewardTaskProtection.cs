/*
 * Recognises reward-claiming checklist tasks (weekly VIP shop rewards, the daily VIP claim and
 * daily chest stages) by key or by trimmed text compared without regard to case.
 */
using System.Linq;
namespace RokAccountNotes.Services;

public static class RewardTaskProtection
{
    /// <summary>
    /// A weekly VIP shop match is tried first; daily tasks are checked only when it finds nothing.
    /// </summary>
    public static string? KeyForText(string text) => WeeklyVipShopRewards.ForText(text)?.Key ??
        RecurringChecklistService.DailyTasks.FirstOrDefault(r => (r.Key == "claim-daily-vip" || DailyChestRewards.Stage(r.Key) > 0) &&
            string.Equals(r.Text, text.Trim(), StringComparison.OrdinalIgnoreCase)).Key;

    public static string? Title(string? key) => WeeklyVipShopRewards.All.FirstOrDefault(r => r.Key == key)?.Text ??
        RecurringChecklistService.DailyTasks.FirstOrDefault(r => r.Key == key && (r.Key == "claim-daily-vip" || DailyChestRewards.Stage(r.Key) > 0)).Text;

    /// <summary>
    /// Either the key or the text is enough to mark a task as protected.
    /// </summary>
    public static bool IsProtected(string key, string text) => Title(key) != null || WeeklyVipShopRewards.ForText(text) != null ||
        RecurringChecklistService.DailyTasks.Any(r => (r.Key == "claim-daily-vip" || DailyChestRewards.Stage(r.Key) > 0) &&
            string.Equals(r.Text, text.Trim(), StringComparison.OrdinalIgnoreCase));
}
