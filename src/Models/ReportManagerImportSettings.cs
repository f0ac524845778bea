/*
 * Holds report import options: root folders, a cutoff time for reports, status text, and flags for
 * pending offers, the shared archive, completion and pausing.
 */
namespace RokAccountNotes.Models;

/// <summary>Settings for importing report screenshots.</summary>
public sealed class ReportManagerImportSettings
{
    public bool OfferPending { get; set; }
    public bool IncludeSharedArchive { get; set; }
    public List<string> Roots { get; set; } = new();
    public string Status { get; set; } = "";
    public DateTimeOffset? ReportsSinceUtc { get; set; }
    public bool Completed { get; set; }
    public bool Paused { get; set; }
}
