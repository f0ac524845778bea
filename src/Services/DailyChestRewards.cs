/*
 * Maps the five daily-chest checklist keys to stages 1 to 5 and gives each stage's gems, AP
 * bottles, resources and speedups. SetClaim records claims per UTC day and stage, and Claims
 * returns the active claims for an account or farm.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Applies daily-chest income without manual checklist bookkeeping.</summary>
public static class DailyChestRewards
{
    /// <summary>
    /// Only stage 5 gives gems (100), and only stage 3 gives an AP stack; every other stage gives
    /// none.
    /// </summary>
    public static decimal Gems(int stage) => stage == 5 ? 100 : 0;

    public static IEnumerable<BagTokenStack> ApBottles(int stage) =>
        stage == 3 ? [new BagTokenStack("AP", 100, 1)] : [];

    /// <summary>
    /// Any key not in the table maps to stage 0, which SetClaim ignores.
    /// </summary>
    public static int Stage(string key) => key switch
    {
        "daily-chest-20" => 1, "daily-chest-40" => 2, "daily-chest-60" => 3,
        "daily-chest-80" => 4, "daily-chest-100" => 5, _ => 0
    };

    public static void SetClaim(RecurringChecklistState state, string key, bool claimed, DateTimeOffset now)
    {
        var stage = Stage(key);
        if (stage == 0) return;
        // Claims are keyed by the UTC calendar date plus the stage, so each stage can be claimed
        // once per UTC day.
        var cycle = $"{now.UtcDateTime:yyyy-MM-dd}:{stage}";
        if (!state.DailyChestClaims.TryGetValue(cycle, out var claim))
        {
            // Unclaiming a stage that has no record for the day does nothing; an existing record
            // is only switched on or off, keeping its first ClaimedAtUtc.
            if (!claimed) return;
            claim = state.DailyChestClaims[cycle] = new DailyChestClaim { Stage = stage, ClaimedAtUtc = now };
        }
        claim.Active = claimed;
    }

    public static IEnumerable<DailyChestClaim> Claims(AppConfiguration configuration, string rokId)
    {
        // Account ids are trimmed before comparing but rokId is not; if no account matches, or it
        // has no checklist, the farm checklists are searched.
        RecurringChecklistState? state = configuration.Accounts.FirstOrDefault(account => account.RokId.Trim() == rokId)?.RecurringChecklist
            ?? configuration.FarmRecurringChecklists.GetValueOrDefault(rokId);
        return state?.DailyChestClaims.Values.Where(claim => claim.Active) ?? [];
    }

    /// <summary>Conservative mid-point yield for points not listed in the reward table.</summary>
    public static FarmResourceSnapshot Resources(int stage) => stage switch
    {
        1 => new FarmResourceSnapshot { Food = 40000, Wood = 40000, Stone = 30000, Gold = 4000 },
        2 => new FarmResourceSnapshot { Food = 80000, Wood = 80000, Stone = 60000, Gold = 8000 },
        4 => new FarmResourceSnapshot { Food = 150000, Wood = 150000, Stone = 112500, Gold = 15000 },
        _ => new FarmResourceSnapshot()
    };

    /// <summary>
    /// Stage 5 gives no speedups and stages 3 and 5 give no resources, because those fall to the
    /// default empty values.
    /// </summary>
    public static SpeedupBalance Speedups(int stage) => stage switch
    {
        1 => new SpeedupBalance { Training = 25 },
        2 => new SpeedupBalance { Building = 25 },
        3 => new SpeedupBalance { Research = 50, Healing = 50 },
        4 => new SpeedupBalance { Universal = 100 },
        _ => new SpeedupBalance()
    };
}
