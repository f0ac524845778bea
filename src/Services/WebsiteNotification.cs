/*
 * A website notification for one account; UniqueKey joins connection id, account id, source and
 * numeric id with colons, so equal ids from different sources or connections stay distinct.
 */
namespace RokAccountNotes.Services;

public sealed record WebsiteNotification(
    long Id,
    string AccountRokId,
    string AccountName,
    string Type,
    string Message,
    string Target,
    string Timestamp,
    string Source)
{
    public string AccountLabel
        => $"{AccountName} - {AccountRokId}";

    public string CalendarEventKey { get; init; }
        = "";

    public string WebsiteConnectionId { get; init; }
        = "x41-ohana";

    public string KingdomId { get; init; }
        = "";

    public string UniqueKey
        => $"{WebsiteConnectionId}:{AccountRokId}:{Source}:{Id}";
}
