/*
 * Immutable value-compared records for an account's logged activity entries and for archive
 * markers.
 */
namespace RokAccountNotes.Persistence;

public sealed record ActivityEntry(long Sequence, string AccountId, DateTimeOffset AtUtc, DateTimeOffset RecordedUtc,
    string Action, string Details, bool Historical);

public sealed record ActivityArchive(string Id, DateTimeOffset ArchivedAtUtc);
