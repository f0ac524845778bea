/*
 * Immutable records carry booking data: a source report with named amounts and rewards, a snapshot
 * pairing sources with nested decimal balances, and booking records listing per-name changes.
 */
using System;
using System.Collections.Generic;

namespace RokAccountNotes.Services;

public sealed record BookingAmount (decimal Value, string Epoch, string Packages = "");

public sealed record BookingSource (string Key, string Account, DateTimeOffset ReportAt, string Category, string Kind, string ReportId, string Recognized, Dictionary<string, BookingAmount> Amounts, string Status = "", bool Manual = false) {
    public List<BarbarianReward> Rewards { get; init; } = [];
}

public sealed record BookingSnapshot (List<BookingSource> Sources, Dictionary<string, Dictionary<string, decimal>> Balances) {
    public Dictionary<string, DateTimeOffset> ScanTimes { get; init; } = [];
}

/// <summary>
/// Before, Delta and After are stored as given; nothing here checks that After equals Before plus
/// Delta.
/// </summary>
public sealed record BookingChange (string Name, decimal Before, decimal Delta, decimal After, string Packages);

public sealed record BookingRecord (BookingSource Source, DateTimeOffset DetectedAt, DateTimeOffset? BookedAt, List<BookingChange> Changes, bool Historical = false) {
    public List<BookingChange> PreviousChanges { get; init; } = [];
}
