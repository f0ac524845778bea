using System.IO;
using System.Text.Json;
using RokAccountNotes.Persistence;
using RoKMailArchive;

namespace RokAccountNotes.Services;

/// <summary>
/// Brings battle reports into the battle archive: the files listed in Report Manager's index under
/// each selected root, and the originals of the shared archive.
/// </summary>
public sealed class ReportManagerImportService(GatheringStore store)
{
    /// <summary>Root files this service has already stored, by path and last write time.</summary>
    private readonly HashSet<string> _imported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One pass. A null sharedSources leaves the shared archive out; an empty list reads all of it,
    /// otherwise only what is indexed for the listed source folders. Shared originals are receipted
    /// once read. Reports from before sinceUtc are passed over, the pass waits while pause returns
    /// true, and unreadable files count as failed and are tried again on the next pass.
    /// </summary>
    public Task<ReportManagerProgress> RunAsync(IReadOnlyList<string> roots,
        IProgress<ReportManagerProgress> progress, Func<bool> pause, CancellationToken token,
        IReadOnlyList<string>? sharedSources, DateTimeOffset? sinceUtc) => Task.Run(() =>
    {
        var work = new List<(string Path, ArchiveRevision? Shared)>();
        // Report Manager's base folder is taken relative to its root unless it is absolute.
        foreach (var root in roots)
            foreach (var (folder, name) in GatheringStore.ReadReportManagerIndex(
                         Path.Combine(root, "save", "battle_reports.db"), token))
                work.Add((Path.Combine(root, folder, name), null));
        int existing = 0, imported = 0, failed = 0;
        if (sharedSources is not null)
        {
            var receipts = store.ReadCommunityArchiveReceipts();
            IEnumerable<ArchiveRevision> revisions = ArchivePaths.SnapshotRevisions(store.SharedArchiveRoot, token);
            if (sharedSources.Count > 0)
            {
                var indexed = sharedSources.SelectMany(s => ArchivePaths.ReadIndex(store.SharedArchiveRoot, s).Keys)
                    .ToHashSet(StringComparer.Ordinal);
                revisions = revisions.Where(r => indexed.Contains(r.Account + "/" + r.ReportId + "/" + r.Sha256));
            }
            foreach (var revision in revisions)
                if (receipts.Contains(GatheringStore.ArchiveRevisionKey(revision))) existing++;
                else work.Add((revision.File, revision));
        }
        int total = work.Count + existing, processed = existing;
        using var writer = store.BeginBattleArchive();
        foreach (var (path, shared) in work)
        {
            while (pause() && !token.WaitHandle.WaitOne(500)) { }
            token.ThrowIfCancellationRequested();
            try
            {
                var modified = File.GetLastWriteTimeUtc(path);
                var seen = path + "|" + modified.Ticks;
                if (shared is null && _imported.Contains(seen)) existing++;
                else
                {
                    var bytes = shared is null ? File.ReadAllBytes(path) : ArchivePaths.ReadOriginal(store.SharedArchiveRoot, shared);
                    var mail = MailCacheReader.Read(bytes);
                    var before = writer.Changed;
                    // No Manager work is queued: Report Manager shares battle data itself, and a
                    // queued revision would never count as ready for the archive.
                    if (sinceUtc is null || GatheringImportService.Eligible(mail, sinceUtc.Value))
                        writer.Add(mail, bytes, path, modified, sharedArchive: shared is not null);
                    if (shared is null) _imported.Add(seen);
                    else writer.CompleteSharedRevision(shared);
                    if (writer.Changed > before) imported++;
                    else existing++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or ArgumentException or OverflowException or JsonException)
            {
                failed++;
            }
            // Every hundredth file is reported, so a large import does not flood the window.
            if (++processed % 100 == 0)
                progress.Report(new(processed, total, imported, existing, failed, path));
        }
        var summary = new ReportManagerProgress(processed, total, imported, existing, failed, "");
        progress.Report(summary);
        return summary;
    }, token);
}
