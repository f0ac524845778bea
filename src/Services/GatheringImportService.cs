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

    /// <summary>
    /// Reads every archived original of the import accounts that has no receipt yet and stores its
    /// gathering, barbarian, fort, trade, reward, Ceroli, gathering bonus and material supply
    /// records in one transaction; battles also go to the battle archive. An original that cannot
    /// be read gets no receipt and is tried again on the next pass.
    /// </summary>
    public GatheringImportResult Run(IReadOnlyList<GatheringSource> accounts, CancellationToken token,
        int fortActionPointCost, IReadOnlyCollection<string> rewardAccountIds)
    {
        var root = _archiveRoot ?? Store.SharedArchiveRoot;
        var now = DateTimeOffset.UtcNow;
        ImportStage?.Invoke("Reading the archive index");
        RoKMailArchive.ArchiveRevision[] revisions;
        try { revisions = RoKMailArchive.ArchivePaths.SnapshotRevisions(root, token); }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            return new(0, 0, "Archive is busy. Report import will retry automatically.") { ArchiveBusy = true };
        }
        var sources = accounts.ToDictionary(a => a.RokId, StringComparer.Ordinal);
        var ceroliAccounts = rewardAccountIds.ToHashSet(StringComparer.Ordinal);
        using var import = Store.BeginImport();
        using var battles = Store.BeginBattleArchive();
        var receipts = import.Receipts();
        // Stored and newly read reward reports, so Ceroli copies sent to several accounts book once.
        var rewards = Store.ReadOtherRewards();
        var newRewards = new List<OtherRewardReport>();
        var gathering = new List<GatheringEntry>();
        var barbarians = new List<BarbarianEntry>();
        var forts = new List<FortReport>();
        var trades = new List<TradeReport>();
        var bonuses = new List<GatheringBonusEntry>();
        var purchases = new List<MaterialSupplyPurchase>();
        var done = new List<ImportReceipt>();
        int errors = 0;
        ImportStage?.Invoke("Reading reports");
        foreach (var revision in revisions)
        {
            token.ThrowIfCancellationRequested();
            var key = GatheringStore.ArchiveRevisionKey(revision);
            if (!sources.TryGetValue(revision.Account, out var source) || receipts.ContainsKey(key)) continue;
            try
            {
                var bytes = RoKMailArchive.ArchivePaths.ReadOriginal(root, revision);
                OriginalReads++;
                var mail = MailCacheReader.Read(bytes);
                var since = source.ReportsSinceUtc;
                // A mail from before the account's start is receipted without reading any record.
                if (since is null || Eligible(mail, since.Value))
                {
                    var entry = GatheringEntry.FromMail(mail, since);
                    var barbarian = BarbarianEntry.FromMail(mail, since);
                    var fort = FortReport.FromMail(mail, since);
                    var reward = OtherRewardReport.FromMail(mail);
                    var ceroli = CeroliRewardReport.FromMail(mail, ceroliAccounts, rewards);
                    var trade = TradeReport.FromMail(mail);
                    var bonus = GatheringBonusEntry.FromMail(mail, since);
                    var purchase = MaterialSupplyPurchase.FromMail(mail);
                    battles.Add(mail, bytes, revision.File, File.GetLastWriteTimeUtc(revision.File), sharedArchive: true);
                    if (entry is not null) gathering.Add(entry);
                    barbarians.AddRange(barbarian);
                    // The store keeps the cost first observed for a report.
                    if (fort is not null) forts.Add(fort with { ActionPointCost = fortActionPointCost });
                    if (reward is not null) newRewards.Add(reward);
                    newRewards.AddRange(ceroli);
                    rewards.AddRange(ceroli);
                    if (trade is not null) trades.Add(trade);
                    if (bonus is not null) bonuses.Add(bonus);
                    if (purchase is not null) purchases.Add(purchase);
                }
                done.Add(new ImportReceipt(key, mail.GetValueOrDefault("type") as string ?? "", true, []));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or ArgumentException or OverflowException or JsonException)
            {
                errors++;
            }
        }
        ImportStage?.Invoke("Saving reports");
        int added = Store.Add(gathering) + Store.AddBarbarians(barbarians) + Store.AddFortReports(forts, now)
            + Store.AddOtherRewards(newRewards, now) + Store.AddTrades(trades) + Store.AddGatheringBonuses(bonuses, now);
        import.Complete(done, purchases);
        // A supply runs for seven days, so only purchases younger than that still owe items.
        var owed = import.Purchases().Where(p => p.PurchasedAtUtc > now.AddDays(-7)).ToList();
        import.Commit();
        var status = $"Report Manager archive checked at {now.ToLocalTime():HH:mm}: {added:N0} new or changed entries"
            + (errors > 0 ? $", {errors:N0} reports unreadable (retried automatically)." : ".");
        return new(added, errors, status) { ArchivedBattles = battles.Changed, MaterialPurchases = owed };
    }

    public int OriginalReads { get; private set; }

    /// <summary>
    /// Receives the step this import is on, standing by itself rather than appended. Null is fine.
    /// </summary>
    public Action<string>? ImportStage { get; init; }
}
