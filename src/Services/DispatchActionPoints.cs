using System.Globalization;
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Daily dispatch action-point spending tracked by a recurring task.</summary>
public static class DispatchActionPoints
{
    /// <summary>Recurring task that owns the stored allowance.</summary>
    public const string TaskKey = "dispatch-travel";
    /// <summary>Estimated daily total.</summary>
    public const double EstimatedCost = 800;

    /// <summary>Toggle today's UTC allowance without a fabricated completion event.</summary>
    public static void SetCompletion(RecurringChecklistState state, string key, bool completed, DateTimeOffset now)
    {
        // Only the dispatch task stores spending; other keys leave the state unchanged.
        if (!string.Equals(key, TaskKey, StringComparison.OrdinalIgnoreCase)) return;
        // One entry per UTC calendar day, keyed as yyyy-MM-dd.
        var day = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!state.DispatchActionPointSpending.TryGetValue(day, out var spend))
        {
            // Unchecking a day that was never recorded creates nothing.
            if (!completed) return;
            spend = state.DispatchActionPointSpending[day] = new DispatchActionPointSpend { AtUtc = now, Amount = EstimatedCost };
        }
        // An existing entry is only toggled, keeping its original time and amount.
        spend.Active = completed;
    }

    /// <summary>Active rows for every stored account/farm state, skipping invalid amounts.</summary>
    public static IEnumerable<(string Owner, string Id, DispatchActionPointSpend Spend)> Spending(AppConfiguration config)
    {
        var states = config.Accounts.Where(a => !string.IsNullOrWhiteSpace(a.RokId))
            .Select(a => (Id: a.RokId.Trim(), State: a.RecurringChecklist))
            .Concat(config.FarmRecurringChecklists.Select(p => (Id: p.Key, State: p.Value)));
        // Accounts come before farm states, so on a shared id the account's state is the one read.
        foreach (var group in states.GroupBy(s => s.Id))
            foreach (var day in group.First().State.DispatchActionPointSpending.Where(p => p.Value.Active
                && double.IsFinite(p.Value.Amount) && p.Value.Amount > 0))
                yield return (group.Key, $"dispatch:{day.Key}", day.Value);
    }
}
