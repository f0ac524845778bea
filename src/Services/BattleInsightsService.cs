/*
 * Immutable records carrying battle statistics, a march preview and a cache entry that stores an
 * attempt time with optional data and error.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed record BattleInsights(
    int Primary,
    int Secondary,
    DateTimeOffset GeneratedAt,
    BattleRating Rating,
    List<BattleEquipment> Equipment,
    long AccessorySamples,
    List<BattleSlice> Accessories,
    BattleFormationUsage? FormationUsage = null,
    List<BattleArmament>? Armaments = null,
    BattleCombatSummary? Combat = null
)
{
    /// <summary>
    /// These flags are not positional parameters, so they default to false and are set only through
    /// an object initializer or a with-expression.
    /// </summary>
    public bool IsNotesObservations { get; init; }
    public bool IsImpact { get; init; }
}

public sealed record BattleMarchPreview(
    CommanderPairing Pairing,
    BattleSetPreview Loadout,
    string SetKey
);

public sealed record BattleCombatSummary(
    long Reports,
    long Governors,
    double? AverageDurationSeconds,
    double? TradePercent,
    double? Dps,
    double? Sps,
    double? Tps
);

/// <summary>
/// FetchedAt, Data and Error are nullable, so an entry can record an attempt with no result;
/// DataSchema defaults to 0.
/// </summary>
public sealed record BattleInsightsCache(
    DateTimeOffset AttemptedAt,
    DateTimeOffset? FetchedAt,
    BattleInsights? Data,
    string? Error,
    int DataSchema = 0);
