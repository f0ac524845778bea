using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>One mail-database file read by <see cref="GatheringImportService" />.</summary>
/// <remarks>
/// <paramref name="ReportsSinceUtc" /> is the start of the oldest active battle this account
/// has written (see <see cref="GatheringImportService.Eligible" />); an account with no active
/// battle passes null and imports nothing.
/// </remarks>
public sealed record GatheringSource(
    string RokId,
    string Directory,
    DateTimeOffset? ReportsSinceUtc = null);

/// <summary>Outcome of importing every account's saved mail database.</summary>
public sealed record GatheringImportResult(
    int Added,
    int Errors,
    string Status)
{
    /// <summary>
    /// Reports refreshed in place: the same battle report read again. Only ever a message the
    /// store already has, read again.
    /// </summary>
    public int UpdatedReports { get; init; }

    /// <summary>
    /// Unarchived battles uploaded outright in one batch.
    /// </summary>
    public int ArchivedBattles { get; init; }

    /// <summary>
    /// The archive sheet could not be read, so this pass left the unarchived battles untouched.
    /// </summary>
    public bool ArchiveBusy { get; init; }

    /// <summary>Whether this pass uploaded anything an open overlay should reflect.</summary>
    /// <remarks>
    /// <see cref="Added" /> counts new records, but a re-capture refreshes a record in place at
    /// the same count, so either signal counts as a change worth reloading the overlay over.
    /// </remarks>
    public bool HasChanges => Added > 0 || UpdatedReports > 0;

    /// <summary>
    /// Material Supply purchases this pass recorded that still owe completed items; empty when
    /// there are none.
    /// </summary>
    public IReadOnlyList<MaterialSupplyPurchase> MaterialPurchases { get; init; }
        = Array.Empty<MaterialSupplyPurchase>();
}

/// <summary>
/// Imports gathering records from accounts by reading their mail databases directly off disk.
/// </summary>
public sealed class GatheringImportService
{
    private RokAccountNotes.Persistence.GatheringStore Store;

    private string? _archiveRoot;

    /// <summary>
    /// archiveRoot may be null and is stored exactly as given.
    /// </summary>
    public GatheringImportService(GatheringStore store, string? archiveRoot = null)
    {
        Store = store;
        _archiveRoot = archiveRoot;
    }

    /// <summary>
    /// Whether a mail's own capture time is at or after <paramref name="since" />. A mail with
    /// no finite time is not eligible.
    /// </summary>
    public static bool Eligible(Dictionary<string, object> mail, DateTimeOffset since)
    {
        // A missing "time" key, a value boxed as anything other than double (an integer type too),
        // and NaN or infinity all make the mail ineligible. That keeps non-finite values away from
        // the checked cast below.
        if (mail.GetValueOrDefault("time") is not double time || !double.IsFinite(time))
        {
            return false;
        }

        // The stored time is divided by 1000 and then read as Unix milliseconds. For example,
        // 1,700,000,000,000,000 becomes 1,700,000,000,000 ms, and any fraction left after the
        // division is truncated. A quotient beyond the range of long throws OverflowException. A
        // quotient that fits in long but lies outside DateTimeOffset's range throws
        // ArgumentOutOfRangeException.
        var captured = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(time / 1000.0)));
        // The comparison is inclusive, so a mail captured exactly at the battle start is kept.
        return captured >= since;
    }

    public int OriginalReads { get; private set; }

    /// <summary>
    /// Receives the step this import is on, standing by itself rather than appended. Null is fine.
    /// </summary>
    public Action<string>? ImportStage { get; init; }
}
