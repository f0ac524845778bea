/*
 * Accumulates one side's combat report statistics across reports, with each counter starting at
 * zero.
 */
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class CombatCasualties
{
    public long? Dead { get; private set; } = 0;
    public long? Wounded { get; private set; } = 0;
    public long? SlightlyWounded { get; private set; } = 0;
    public long? Healed { get; private set; } = 0;
    public long? KillPoints { get; private set; } = 0;
    public long? Acclaim { get; private set; } = 0;
    /// <summary>
    /// Adds only dead and Wounded (BadHurt), not SlightlyWounded; 10 dead and 5 wounded give 15,
    /// and an unknown part makes the sum null.
    /// </summary>
    public long? Casualties => Dead is null || Wounded is null ? null : Dead + Wounded;
    /// <summary>
    /// A counter turns null once any report lacks its field and stays null, so a partial sum is
    /// never shown; Dead 10 plus a report without Death gives null.
    /// </summary>
    internal void Add(JsonElement stats)
    {
        Dead = Dead is null || CombatBalance.Number(stats, "Death") is null ? null : Dead + CombatBalance.Number(stats, "Death");
        Wounded = Wounded is null || CombatBalance.Number(stats, "BadHurt") is null ? null : Wounded + CombatBalance.Number(stats, "BadHurt");
        SlightlyWounded = SlightlyWounded is null || CombatBalance.Number(stats, "Hurt") is null ? null : SlightlyWounded + CombatBalance.Number(stats, "Hurt");
        Healed = Healed is null || CombatBalance.Number(stats, "Healing") is null ? null : Healed + CombatBalance.Number(stats, "Healing");
        KillPoints = KillPoints is null || CombatBalance.Number(stats, "KillScore") is null ? null : KillPoints + CombatBalance.Number(stats, "KillScore");
        Acclaim = Acclaim is null || CombatBalance.Number(stats, "Contribute") is null ? null : Acclaim + CombatBalance.Number(stats, "Contribute");
    }
}
