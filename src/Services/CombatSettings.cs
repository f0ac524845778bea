/*
 * Keeps a dated history of combat settings per id and returns the action point costs in force at a
 * given time, falling back to configured or default costs.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>
/// Combat rule settings that take effect from a specific date; dated changes
/// retain the history.
/// </summary>
public static class CombatSettings
{
    /// <summary>
    /// Picks the latest change at or before the time. With none, barbarian costs default to 50 and
    /// fort costs to 140, and the KvK values equal the normal ones.
    /// </summary>
    public static CombatSettingsChange At(AppConfiguration? config, string id, DateTimeOffset at)
        => config?.CombatHistory.GetValueOrDefault(id)?.Where(s => s.AtUtc <= at).OrderBy(s => s.AtUtc).LastOrDefault()
           ?? new CombatSettingsChange
           {
               BarbAp = config?.ActionPoints.GetValueOrDefault(id)?.BarbarianCost ?? 50,
               KvkBarbAp = config?.ActionPoints.GetValueOrDefault(id)?.BarbarianCost ?? 50,
               FortAp = config?.General.FortActionPointCost ?? 140,
               KvkFortAp = config?.General.FortActionPointCost ?? 140
           };

    public static void Record(AppConfiguration config, string id, CombatSettingsChange change)
    {
        if (!config.CombatHistory.TryGetValue(id, out var h)) config.CombatHistory[id] = h = new();
        h.Add(change);
    }

    public static int Ap(AppConfiguration config, string id, DateTimeOffset at, bool fort, int? saved = null)
    {
        var s = At(config, id, at);
        // Before any change is in effect, the fort cost comes from the saved value, then from the
        // general fort cost.
        if (fort && !config.CombatHistory.GetValueOrDefault(id, new()).Any(x => x.AtUtc <= at)) return saved ?? config.General.FortActionPointCost;
        return fort ? (s.Kvk ? s.KvkFortAp : s.FortAp) : (s.Kvk ? s.KvkBarbAp : s.BarbAp);
    }
}
