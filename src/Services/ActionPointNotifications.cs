/*
 * Returns true only once per fill: with notifications enabled, a balance at or above maximum
 * latches the sent flag until the balance drops below maximum again.
 */
namespace RokAccountNotes.Services;

public static class ActionPointNotifications
{
    public static bool Update(Models.ActionPointSettings settings, ActionPointLedger.Balance balance)
    {
        if (!settings.NotifyWhenFull || balance is null) return false;
        if (balance.Current < balance.Maximum) { settings.FullNotificationSent = false; return false; }
        if (settings.FullNotificationSent) return false; settings.FullNotificationSent = true; return true;
    }
}
