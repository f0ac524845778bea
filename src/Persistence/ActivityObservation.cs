/*
 * Immutable record of one observed account action at a UTC time, with optional named decimal
 * balances.
 */
namespace RokAccountNotes.Persistence;

public sealed record ActivityObservation(
    string Key,
    string AccountId,
    DateTimeOffset AtUtc,
    string Action,
    string Details,
    Dictionary<string, decimal>? Balances = null);
