/*
 * Holds one march's development score against a reference, with offensive and defensive
 * comparisons whose percents are recomputed from stored values on every read.
 */
namespace RokAccountNotes.Services;

public sealed record MarchDevelopmentResult(
    string Label,
    string SetKey,
    string Commanders,
    string TroopType,
    decimal? Percent,
    decimal ActualTotal,
    decimal ReferenceTotal,
    string Missing)
{
    public DefensivePotentialResult DefensivePotential { get; init; }
    public OffensivePotentialResult OffensivePotential { get; init; }
}

public sealed record OffensivePotentialResult(decimal Attack, decimal Target)
{
    /// <summary>
    /// Attack 50 against Target 200 gives 25.
    /// </summary>
    public decimal Percent => Attack / Target * 100m;
}

public sealed record DefensivePotentialResult(
    decimal Defense,
    decimal Health,
    decimal ReferenceDefense,
    decimal ReferenceHealth)
{
    /// <summary>
    /// Averages both references, so 300 and 500 give one shared target of 400.
    /// </summary>
    public decimal Target => (ReferenceDefense + ReferenceHealth) / 2m;
    public decimal DefensePercent => Defense / Target * 100m;
    public decimal HealthPercent => Health / Target * 100m;

    /// <summary>
    /// Meeting both targets takes precedence; otherwise the lower stat is named, so Defense 350 and
    /// Health 420 give Prioritize Defense.
    /// </summary>
    public string Recommendation => Defense >= Target && Health >= Target
        ? "Both target values reached"
        : Defense == Health
            ? "Develop Defense and Health equally"
            : Defense < Health
                ? "Prioritize Defense"
                : "Prioritize Health";
}
