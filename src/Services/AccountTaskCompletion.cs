/*
 * Sets a task's completion, records it in the recurring checklist, and then reconciles the weekly
 * VIP shop rewards and refreshes the equipment wishlist so they see the new state.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class AccountTaskCompletion
{
    public static void SetCompletion(
        AppConfiguration configuration,
        AccountSettings account,
        NoteTask task,
        bool completed,
        DateTimeOffset now)
    {
        // The VIP claim runs only when the task is being completed, not when it is unchecked.
        if (completed && task.RecurrenceKey == "claim-daily-vip")
            VipDailyRewards.Claim(configuration, account, now);

        task.IsCompleted = completed;
        RecurringChecklistService.SetCompletion(
            account.RecurringChecklist,
            task.RecurrenceKey,
            task.Recurrence,
            completed,
            now);
        WeeklyVipShopRewards.Reconcile(account, now);
        EquipmentWishlist.Refresh(account);
    }
}
