namespace RokAccountNotes.Services;

// One upcoming RoK event (a creature/quest/merit/beastman spawn, departure,
// truce, event, etc.), surfaced app-wide by the calendar scrape
// rather than on a specific account's dashboard tab, since most of these are
// alliance- or server-wide rather than per-account. Keys by connection +
// account + id + start time rather than id alone: the same id can exist on more
// than one connection/account, and can recur for a different occurrence.
public sealed record AllianceCalendarEvent(
    string ConnectionId,
    string RokId,
    string AccountName,
    long Id,
    DateTimeOffset StartsAtUtc,
    string Title,
    string Info)
{
    /// <summary>
    /// Ticks come from the UTC instant, so the same moment written with different offsets gives one
    /// key.
    /// </summary>
    public string Key => $"calendar:{ConnectionId}:{RokId}:{Id}:{StartsAtUtc.UtcDateTime.Ticks}";
}
