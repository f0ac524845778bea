/*
 * Immutable records carry battle statistics: per-slot equipment breakdowns, ratings with scores,
 * and averages for formations, buffs and inscriptions.
 */
using System.Collections.Generic;

namespace RokAccountNotes.Services;

public sealed record BattleEquipment(
    int Slot,
    long Samples,
    long Legendary,
    List<BattleSlice> Items,
    List<BattleSlice> Iconic,
    List<BattleSlice> Talents)
{
    /// <summary>
    /// Stays null unless set in an initializer; each entry nests another breakdown of the same
    /// shape.
    /// </summary>
    public Dictionary<string, BattleEquipment> ByItem { get; init; }
}

public sealed record BattleRating(
    double? Overall,
    double Confidence,
    long Reports,
    long Governors,
    Dictionary<string, double> Scores)
{
    /// <summary>
    /// Set only through initializers, so it stays 0 and IsImpact false when omitted, and neither
    /// appears in Deconstruct.
    /// </summary>
    public long Observations { get; init; }
    public bool IsImpact { get; init; }
}

public sealed record BattleFormationAverage(string Label, double Percent);
public sealed record BattleFormationUsage(int Periods, List<BattleFormationAverage> Formations);
public sealed record BattleBuffAverage(int Id, double Percent, int Periods);

public sealed record BattleArmament(
    int Slot,
    int Periods,
    List<BattleFormationAverage> Inscriptions,
    List<BattleBuffAverage> Buffs);
