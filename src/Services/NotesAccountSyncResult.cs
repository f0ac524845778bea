/*
 * Result of a notes-account sync call: success flag, returned accounts, optional error and
 * conflict flag.
 */
namespace RokAccountNotes.Services;

public sealed record NotesAccountSyncResult(bool Success, IReadOnlyList<SyncedNotesAccount> Accounts, string? Error, bool Conflict = false);
