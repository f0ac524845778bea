/*
 * Declares an exception for refused website access and a record tying a website connection to an
 * owner ID, account ID, name and kind.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class WebsiteAccessDeniedException : InvalidOperationException
{
    public WebsiteAccessDeniedException(string message) : base(message) { }
}

public sealed record LinkedWebsiteAccount(
    string WebsiteConnectionId,
    string OwnerRokId,
    string RokId,
    string Name,
    string Kind);
