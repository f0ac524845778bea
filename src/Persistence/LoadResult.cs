/*
 * Says whether loading fell back to defaults, with an optional error message.
 */
namespace RokAccountNotes.Persistence;

public sealed record LoadResult(bool UsedDefaults, string? ErrorMessage);
