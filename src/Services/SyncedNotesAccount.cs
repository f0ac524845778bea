/*
 * Mutable data holder for one notes account exchanged with the website: owner, sync id, game id,
 * name, kind, version, update stamp and document.
 */
using System.Text.Json.Serialization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class SyncedNotesAccount
{
    /// <summary>
    /// Unset instances default to the same connection id that WebsiteNotification uses.
    /// </summary>
    public string WebsiteConnectionId { get; set; } = "x41-ohana";
    public string OwnerRokId { get; set; } = "";
    public string SyncId { get; set; } = "";
    public string RokId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "additional";
    public long Version { get; set; }
    public string UpdatedAt { get; set; } = "";
    public NotesAccountDocument Document { get; set; } = new();
}
