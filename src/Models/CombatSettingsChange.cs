namespace RokAccountNotes.Models;

/// <summary>
/// A recorded change of the combat settings and when it took effect.
/// </summary>
public sealed record CombatSettingsChange
{
    /// <summary>
    /// Marks the moment from which these settings apply.
    /// </summary>
    public DateTimeOffset AtUtc { get; init; }
    public bool Kvk { get; init; }
    /// <summary>
    /// Defaults here are the values used when a change does not set them.
    /// </summary>
    public decimal ResourcesPerUnit { get; init; } = 400;
    public int BarbAp { get; init; } = 50;
    public int KvkBarbAp { get; init; } = 50;
    public int FortAp { get; init; } = 140;
    public int KvkFortAp { get; init; } = 140;
}
