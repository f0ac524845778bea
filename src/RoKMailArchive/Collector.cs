/*
 * Archives mail cache files into a per-account directory tree under the root, keeping a capture
 * journal so that an interrupted capture can be finished later. Scan lists each source's
 * Persistent.Mail.* files, skips any whose size and write time have not changed, and passes each
 * file it reads to Commit. Preserve and PreserveCaptured send single files through the same path.
 * Commit parses and categorizes the mail, then writes the journal under a publication lease.
 * Publish then places the original, its provenance files, the marker files and the index entry,
 * and deletes the journal. Watermarks, the revision snapshot and the removed set are shared
 * between these calls, and Scan and Preserve reset them.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RokAccountNotes.Services;

namespace RoKMailArchive;

public sealed class Collector(string root)
{
    /// <summary>
    /// Set after the first Replay, so journals left in state/captures are retried only once per
    /// Collector instance.
    /// </summary>
    bool replayed;
    /// <summary>
    /// Removal keys loaded from BattleArchivePolicy; a revision that matches one of them is dropped
    /// instead of published.
    /// </summary>
    HashSet<string>? removed;
    /// <summary>
    /// Cached index of published revisions keyed by RevisionKey; it is valid only while
    /// snapshotStamp matches the current index stamp.
    /// </summary>
    Dictionary<string, ArchiveRevision>? revisionSnapshot;
    string? snapshotStamp;
    /// <summary>
    /// Per-account timestamps for the source being scanned: watermarks is the cutoff base read at
    /// the start, and nextWatermarks collects the advances to write back. Both are null outside
    /// Scan, which turns off watermark filtering.
    /// </summary>
    Dictionary<string, double>? watermarks, nextWatermarks;
    /// <summary>
    /// Maps "file|sorted accounts" to the size and write ticks of its last committed read, so an
    /// unchanged file is not read again.
    /// </summary>
    readonly Dictionary<string, (long Size, long Modified)> seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaceable clock, used for the Scan observation time and the future-timestamp bound in
    /// Publish.
    /// </summary>
    public Func<DateTimeOffset> UtcNow { get; init; } =
        () => DateTimeOffset.UtcNow;
    public TimeSpan? LeaseTimeout { get; init; }
    public bool LocalProcessingOnly { get; init; }
    /// <summary>
    /// Messages for recoverable failures; Scan clears it at the start and never throws for these
    /// exception types.
    /// </summary>
    public List<string> Errors { get; } = new();
    static Dictionary<string, object?> Table(object? value) =>
        value as Dictionary<string, object?> ?? new();

    /// <summary>
    /// Replaces each character outside [a-zA-Z0-9_-] with '_'. This keeps the length, so the cut to
    /// 70 characters is in range; for example "Kill Raid" becomes "Kill_Raid".
    /// </summary>
    static string Part(string value) =>
        Regex.Replace(value, "[^a-zA-Z0-9_-]", "_")[..Math.Min(
        70,
        value.Length)];

    /// <summary>
    /// Maps a parsed mail to a relative folder path. The checks run in order and the first match
    /// wins, so a System mail that fits several rules takes the earliest one.
    /// </summary>
    public static string Category(Dictionary<string, object?> mail)
    {
        var kind = mail.GetValueOrDefault("type") as string ?? "Unbekannt";
        var body = Table(mail.GetValueOrDefault("body"));
        var title = body.GetValueOrDefault("title") as string ?? "";
        bool BodyNumberIs(string key,
            double number) =>
            body.GetValueOrDefault(key) is double value &&
            value == number;

        // A battle goes under Forts when any attack's CIdt table has IsFort set to true.
        if (kind == "Battle")
            return Table(Table(body.GetValueOrDefault("content"))
                .GetValueOrDefault("Attacks")).Values.Any(a =>
                Table(Table(a).GetValueOrDefault("CIdt")).GetValueOrDefault(
                    "IsFort") is bool value && value)
                ? "bekannt/Notes-Berichte/Forts/Kampfberichte"
                : "bekannt/Notes-Berichte/Kampfberichte";
        if (kind == "Rss")
            return "bekannt/Notes-Berichte/Sammelberichte";
        if (kind == "CarriageSentReport")
            return "bekannt/Notes-Berichte/Ressourcentransporte";
        if (kind == "System" && BodyNumberIs("subType", 11) && BodyNumberIs("subParam", 1) &&
            Regex.IsMatch(
                body.GetValueOrDefault("targetName") as string ?? "",
                "^Level\\d+$"))
            return "bekannt/Notes-Berichte/Forts/Belohnungsberichte";
        if (kind == "System" && BodyNumberIs("subType", 47) &&
            (title == "Gifts of the Nile" ||
             title == "The Peasants' King"))
            return "bekannt/Notes-Berichte/Sammelboni";
        if (kind == "System" && BodyNumberIs("subType", 26) && BodyNumberIs("subParam", 17) &&
            (body.GetValueOrDefault("subTitle") as string ?? "")
                .Contains("7-Day Material Supply", StringComparison.Ordinal))
            return "bekannt/Notes-Berichte/Materialversorgung";
        bool KindContains(string s) =>
            kind.Contains(s, StringComparison.OrdinalIgnoreCase);
        var isTradeOrTransport = new[]
        {
            "Trade", "Transport", "Carriage", "Assistance", "ResourceHelp",
            "Gathering"
        }.Any(KindContains);
        var hasLoot = Table(mail.GetValueOrDefault("attachments")).Values.Any(
            a => Table(a).GetValueOrDefault("loot") is Dictionary<string, object?>);
        // Reward reports are either a KillRaidBossReport or a system-sent mail carrying loot that
        // is not a trade or transport by type or title; Part(kind) adds one subfolder per type.
        if (kind == "KillRaidBossReport" || (
                mail.GetValueOrDefault("sender") as string == "system" &&
                hasLoot && !isTradeOrTransport &&
                !title.Contains(
                    "trade report", StringComparison.OrdinalIgnoreCase) &&
                !title.Contains(
                    "transport report", StringComparison.OrdinalIgnoreCase)))
            return "bekannt/Notes-Berichte/Belohnungsberichte/" + Part(kind);
        if (Table(body.GetValueOrDefault("kvs")).ContainsKey("rankInfo") &&
            (title.Contains("Donation") || title.Contains("Spendenrangliste")))
            return "unbekannt/Weitere-Mailtypen/Allianz/Spendenranglisten/" +
                (title.Contains("Weekly") || title.Contains("chentliche")
                    ? "Woechentlich"
                    : "Taeglich");
        // Fallback: the known body keys that are present are joined in array order. For example, a
        // System mail with param "x" and subType 11 gives
        // "unbekannt/Weitere-Mailtypen/System/param-x-subType-11".
        string Property(string k) =>
            k + "-" + Part(Convert.ToString(body[k],
                CultureInfo.InvariantCulture) ?? "");
        var properties = string.Join("-", new[]
            { "type", "param", "subType", "subParam", "msgType" }
            .Where(body.ContainsKey).Select(Property));
        return "unbekannt/Weitere-Mailtypen/" + Part(kind) + "/" +
            (properties.Length == 0 ? "Ohne-Untertyp" : properties);
    }

    public Action<string>? CaptureStage { get; init; }
    /// <summary>
    /// Counts revision snapshot reloads since the last Scan or Preserve reset.
    /// </summary>
    public int IndexLoads { get; private set; }

    static string RevisionKey(string account, string id, string hash) =>
        account + "/" + id + "/" + hash;
    string PublicationStamp() => ArchivePaths.IndexStamp(root);
    /// <summary>
    /// Returns a held lease only when the snapshot was loaded at the same index stamp the lease
    /// sees. If the stamp moves during the reload or before the lease is taken, the snapshot is
    /// discarded and the loop tries again. The caller disposes the returned lease.
    /// </summary>
    IDisposable PublicationLease(CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var before = PublicationStamp();
            if (revisionSnapshot is null ||
                snapshotStamp != before)
            {
                revisionSnapshot = ArchivePaths.IndexedRevisions(root, token)
                    .ToDictionary(r => RevisionKey(
                            r.Account,
                            r.ReportId,
                            r.Sha256),
                        StringComparer.Ordinal);
                removed = BattleArchivePolicy.Removed(root);
                IndexLoads++;
                // Another writer published during the load, so the dictionary may mix states;
                // reload it.
                if (PublicationStamp() != before)
                {
                    revisionSnapshot = null;
                    continue;
                }
                snapshotStamp = before;
            }
            var lease = ArchivePaths.Acquire(root, token, LeaseTimeout);
            try
            { if (PublicationStamp() == snapshotStamp) return lease; }
            catch { lease.Dispose(); throw; }
            lease.Dispose();
            revisionSnapshot = null;
        }
    }
    /// <summary>
    /// Valid only inside Commit after PublicationLease has filled the snapshot.
    /// </summary>
    Dictionary<string, ArchiveRevision> Revisions() =>
        revisionSnapshot ?? throw new InvalidOperationException(
            "Publication lease is required.");
    /// <summary>
    /// Publishes one file with no account filter and no watermark filtering, because watermarks
    /// stay null outside Scan. A filtered-out or removed report therefore throws instead of
    /// returning null.
    /// </summary>
    public ArchiveRevision Preserve(byte[] bytes, string sourcePath,
        DateTime modifiedUtc,
        CancellationToken token = default)
    {
        revisionSnapshot = null; snapshotStamp = null; IndexLoads = 0;
        removed = null;
        try
        {
            var mail = MailCacheReader.Read(bytes);
            var receiver = mail.GetValueOrDefault("receiver") as string ?? "";
            if (mail.GetValueOrDefault("id") is not string)
                throw new InvalidDataException("Missing report ID.");
            // The receiver must be "player_" followed by 1 to 20 digits; Publish takes the account
            // as the text after those 7 characters.
            if (!Regex.IsMatch(receiver, "^player_[0-9]{1,20}$"))
                throw new InvalidDataException("Missing receiver.");
            var hash = Convert.ToHexString(SHA256.HashData(bytes))
                .ToLowerInvariant();
            var capture = new Capture(1,
                Path.GetDirectoryName(Path.GetFullPath(sourcePath))!, [],
                Path.GetFileName(sourcePath),
                modifiedUtc.ToUniversalTime().Ticks,
                DateTime.UtcNow, hash, bytes);
            return Commit(capture, token) ?? throw new InvalidDataException(
                "Historical report was not published.");
        }
        finally { revisionSnapshot = null; }
    }
    /// <summary>
    /// Like Preserve, but it keeps the caller's observation time and account filter, and it returns
    /// null when Publish drops the report.
    /// </summary>
    public ArchiveRevision PreserveCaptured(byte[] bytes, string sourcePath,
        DateTime modifiedUtc, DateTime observedUtc, string[] accounts,
        CancellationToken token = default)
    {
        var capture = new Capture(1,
            Path.GetDirectoryName(Path.GetFullPath(sourcePath))!, accounts,
            Path.GetFileName(sourcePath), modifiedUtc.ToUniversalTime().Ticks,
            observedUtc.ToUniversalTime(),
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            bytes);
        return Commit(capture, token);
    }
    /// <summary>
    /// Exception types that are recorded in Errors instead of aborting a scan.
    /// </summary>
    static bool Recoverable(Exception e) => e is IOException or
        UnauthorizedAccessException or InvalidDataException or
        ArgumentException or OverflowException or JsonException;
    /// <summary>
    /// Quarantine copy of the raw bytes, keyed by source and hash; it stays on disk until Publish
    /// finishes or drops the report.
    /// </summary>
    string Pending(Capture item) =>
        Path.Combine(root, "state", "quarantine",
            ArchivePaths.SourceKey(item.Source), item.Hash + ".mail");
    /// <summary>
    /// Journal path; ReadCapture requires a journal to sit at exactly this path for its own
    /// contents.
    /// </summary>
    string Journal(Capture item) => Path.Combine(root, "state", "captures",
        ArchivePaths.SourceKey(item.Source) + "-" + item.Hash + ".json");
    public void Scan(IEnumerable<Source> sources,
        CancellationToken token = default)
    {
        Errors.Clear(); removed = null; revisionSnapshot = null;
        snapshotStamp = null; IndexLoads = 0;
        try
        {
            // Replay runs before any source, while watermarks are null, so journaled captures are
            // not cut by timestamps.
            if (!replayed) { Replay(token); replayed = true; }
        foreach (var source in sources)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var names = Directory.GetFiles(source.Directory,
                    "Persistent.Mail.*");
                var path = Path.Combine(root, "state", "watermarks",
                    ArchivePaths.SourceKey(source.Directory) + ".json");
                // A missing file starts an empty map; an unreadable file sends the whole source to
                // the catch below.
                watermarks = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, double>>(
                        File.ReadAllBytes(path))
                        ?? throw new InvalidDataException(
                            "Invalid import timestamps.")
                    : new();
                nextWatermarks = new(watermarks);
                foreach (var file in names)
                {
                token.ThrowIfCancellationRequested();
                try
                {
                    var info = new FileInfo(file);
                    var before = (info.Length, info.LastWriteTimeUtc.Ticks);
                    var key = file + "|" +
                        string.Join(",", source.Accounts.Order());
                    // Skips files already committed with the same size and write time for the same
                    // account set.
                    if (seen.TryGetValue(key, out var identity) && identity == before)
                        continue;
                    var bytes = File.ReadAllBytes(file);
                    info.Refresh();
                    var after = (info.Length, info.LastWriteTimeUtc.Ticks);
                    // Comparing size and write time before and after the read rejects a file that
                    // changed mid-read; the next Scan retries it because seen is cleared on
                    // errors.
                    if (before != after)
                        throw new IOException("Source changed during capture; retrying before advancing timestamps.");
                    var capture = new Capture(
                        1,
                        Path.GetFullPath(source.Directory),
                        source.Accounts,
                        Path.GetFileName(file),
                        before.Ticks,
                        UtcNow().UtcDateTime,
                        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                        bytes);
                    Commit(capture, token);
                    // Recorded even when Commit returned null for a filtered report, so that file
                    // is not reread either.
                    seen[key] = before;
                }
                catch (Exception e) when (Recoverable(e))
                {
                    revisionSnapshot = null;
                    Errors.Add(Path.GetFileName(file) + ": " + e.Message);
                }
                }
                // Errors counts every source in this scan, so an error in an earlier source also
                // holds back the watermarks of later ones.
                if (Errors.Count == 0 && nextWatermarks.Any(
                    p => !watermarks.TryGetValue(p.Key, out var old) || p.Value > old))
                {
                    using var publication = ArchivePaths.Acquire(root, token,
                        null);
                    // Reread under the lease and merged by maximum, so an advance written by
                    // another process is never lowered.
                    var latest = File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<string, double>>(
                            File.ReadAllBytes(path))
                            ?? throw new InvalidDataException(
                                "Invalid import timestamps.")
                        : new();
                    var changed = false;
                    foreach (var pair in nextWatermarks)
                        if (!latest.TryGetValue(pair.Key, out var existing) ||
                            pair.Value > existing)
                        {
                            latest[pair.Key] = pair.Value;
                            changed = true;
                        }
                    if (changed) ArchivePaths.Json(path, latest);
                }
                else if (Errors.Count > 0)
                    seen.Clear();
                watermarks = null; nextWatermarks = null;
            }
            catch (Exception e) when (Recoverable(e)) { Errors.Add(source.Directory + ": " + e.Message); }
        }
        }
        catch (Exception error) when (Recoverable(error))
        { Errors.Add(error.Message); }
        finally { revisionSnapshot = null; watermarks = null; nextWatermarks = null; }
    }
    /// <summary>
    /// Accepts a journal only if its version is 1, its fields are present, its Name is a bare file
    /// name, its ticks fit DateTime, its bytes hash to its Hash, and its path matches
    /// Journal(item).
    /// </summary>
    Capture ReadCapture(string path)
    {
        var item = JsonSerializer.Deserialize<Capture>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("Empty capture journal.");
        if (item.Version != 1 || item.Bytes is null || item.Accounts is null ||
            string.IsNullOrWhiteSpace(item.Source) ||
            string.IsNullOrWhiteSpace(item.Name) ||
            Path.GetFileName(item.Name) != item.Name ||
            item.Modified < DateTime.MinValue.Ticks ||
            item.Modified > DateTime.MaxValue.Ticks ||
            !Convert.ToHexString(SHA256.HashData(item.Bytes))
                .Equals(item.Hash, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFullPath(path).Equals(
                Path.GetFullPath(Journal(item)),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Invalid capture journal; original retained.");
        return item;
    }
    void Replay(CancellationToken token)
    {
        var dir = Path.Combine(root, "state", "captures");
        if (!Directory.Exists(dir)) return;
        // Ordinal order makes the replay sequence deterministic.
        foreach (var path in Directory.EnumerateFiles(dir, "*.json")
            .Order(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            try { Commit(ReadCapture(path), token); }
            catch (Exception e) when (Recoverable(e))
            { revisionSnapshot = null; Errors.Add(Path.GetFileName(path) + ": " + e.Message); }
        }
    }
    /// <summary>
    /// Returns null when Publish drops the report. If parsing fails, the journal and quarantine
    /// copy are kept under a lease before rethrowing, so the bytes survive for a later Replay.
    /// </summary>
    ArchiveRevision? Commit(Capture item, CancellationToken token)
    {
        Dictionary<string, object?> mail;
        string category;
        try
        {
        mail = MailCacheReader.Read(item.Bytes);
        if (!Regex.IsMatch(mail.GetValueOrDefault("receiver") as string ?? "", "^player_[0-9]{1,20}$"))
            throw new InvalidDataException("Unresolved report receiver; original retained.");
        category = Category(mail);
        }
        catch (Exception error) when (Recoverable(error))
        {
            using var _ = ArchivePaths.Acquire(root, token, LeaseTimeout);
            if (!File.Exists(Journal(item))) ArchivePaths.Json(Journal(item), item);
            if (!File.Exists(Pending(item))) ArchivePaths.Write(Pending(item), item.Bytes);
            throw;
        }
        CaptureStage?.Invoke("prepared");
        using var publishGate = PublicationLease(token);
        try
        {
        var journal = Journal(item);
        // An existing journal wins, so a retry keeps the first recorded source, accounts and
        // observation time.
        if (File.Exists(journal)) item = ReadCapture(journal); else ArchivePaths.Json(journal, item);
        if (watermarks is not null)
        {
            var durableWatermarks = Path.Combine(root, "state", "watermarks",
                ArchivePaths.SourceKey(item.Source) + ".json");
            // Raises the cutoff to any durable watermark written since Scan read it, for example
            // by a concurrent collector.
            if (File.Exists(durableWatermarks))
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, double>>(
                        File.ReadAllBytes(durableWatermarks))
                    ?? throw new InvalidDataException("Invalid import timestamps."))
                    watermarks[pair.Key] = Math.Max(
                        watermarks.GetValueOrDefault(pair.Key), pair.Value);
        }
        CaptureStage?.Invoke("journal");
            var result = Publish(item, journal, mail, category);
            // Publish changed the index stamp; taking the new stamp keeps the updated snapshot
            // valid for the next Commit without a reload.
            snapshotStamp = PublicationStamp();
            return result;
        }
        catch
        { revisionSnapshot = null; snapshotStamp = null; throw; }
    }
    /// <summary>
    /// Writes in order: the original, its markers, its metadata, the index, and then the journal
    /// deletion. A crash before the final deletes leaves the journal, which lets Replay finish the
    /// work. Each drop deletes the quarantine copy and the journal and returns null.
    /// </summary>
    ArchiveRevision? Publish(Capture item, string journal,
        Dictionary<string, object?> mail, string category)
    {
        var pending = Pending(item);
        if (!File.Exists(pending)) ArchivePaths.Write(pending, item.Bytes);
        var owner = mail.GetValueOrDefault("receiver") as string ?? "";
        var account = owner[7..];
        if (item.Accounts.Length != 0 && !item.Accounts.Contains(account))
        { File.Delete(pending); File.Delete(journal); return null; }
        var id = mail.GetValueOrDefault("id") as string ?? item.Name;
        // The time is taken as Unix microseconds, matching the milliseconds times 1000 bound. It
        // is used only when it is finite, above a fixed lower bound, and not in the future.
        double? epoch = mail.GetValueOrDefault("time") is double value &&
            double.IsFinite(value) && value > 946684800000000 &&
            value <= UtcNow().ToUnixTimeMilliseconds() * 1000 ? value : null;
        // Drops mail older than midnight UTC on the day before the watermark's date. With a
        // watermark at 15:00 on day D, a mail at 23:00 on day D−2 is dropped and one at 01:00 on
        // day D−1 is kept.
        if (epoch is double timestamp && watermarks is not null &&
            watermarks.TryGetValue(account, out var watermark) &&
            timestamp < new DateTimeOffset(
                DateTimeOffset.FromUnixTimeMilliseconds((long)(watermark / 1000d))
                    .UtcDateTime.Date.AddDays(-1), TimeSpan.Zero)
                .ToUnixTimeMilliseconds() * 1000)
        { File.Delete(pending); File.Delete(journal); return null; }
        removed ??= BattleArchivePolicy.Removed(root);
        if (removed.Contains(BattleArchivePolicy.Key(
                new(account, id, item.Hash, ""))))
        { File.Delete(pending); File.Delete(journal); return null; }
        // Layout: acc/account/category/observed yyyy-MM/sanitized id plus 12 key characters/hash.
        var directory = Path.Combine(root, "acc", account,
            category.Replace('/', Path.DirectorySeparatorChar),
            item.Observed.ToString("yyyy-MM"), Part(id) + "-" +
            ArchivePaths.Key(id)[..12], item.Hash);
        Revisions().TryGetValue(RevisionKey(account, id, item.Hash),
            out var existingRevision);
        // A known revision reuses its recorded folder and is first read through
        // ArchivePaths.ReadOriginal, so a report observed in a later month is not copied again.
        if (existingRevision is not null)
        {
            ArchivePaths.ReadOriginal(root, existingRevision);
            directory = Path.GetDirectoryName(existingRevision.File)!;
        }
        var storedPath = Path.Combine(directory, "original.mail");
        // An existing original must hash the same as the new bytes; otherwise publishing stops
        // with an exception.
        if (!File.Exists(storedPath))
            ArchivePaths.Write(storedPath, item.Bytes);
        else if (!SHA256.HashData(File.ReadAllBytes(storedPath)).SequenceEqual(SHA256.HashData(item.Bytes)))
            throw new InvalidDataException("Existing archived original failed integrity verification.");
        if (existingRevision is null)
            File.SetLastWriteTimeUtc(storedPath, new DateTime(item.Modified, DateTimeKind.Utc));
        // Marks the revision as not yet delivered unless delivery-complete is already present.
        if (!File.Exists(Path.Combine(directory, "delivery-complete")))
            ArchivePaths.Write(Path.Combine(directory, "delivery-pending"),
                Array.Empty<byte>());
        CaptureStage?.Invoke("original");
        // herkunft.json keeps the first provenance; the per-source file below is rewritten on
        // every publish from that source.
        if (!File.Exists(Path.Combine(directory, "herkunft.json")))
            ArchivePaths.Json(Path.Combine(directory, "herkunft.json"),
                new { receiver = owner, id, sha256 = item.Hash,
                    originalPath = Path.Combine(item.Source, item.Name),
                    modifiedUtc = new DateTime(item.Modified, DateTimeKind.Utc),
                    observedUtc = item.Observed });
        ArchivePaths.Json(Path.Combine(directory, "sources", ArchivePaths.SourceKey(item.Source) + ".json"),
            new { receiver = owner, id, sha256 = item.Hash,
                originalPath = Path.Combine(item.Source, item.Name),
                modifiedUtc = new DateTime(item.Modified, DateTimeKind.Utc),
                observedUtc = item.Observed });
        CaptureStage?.Invoke("metadata");
        // Each source has its own index, keyed the same way as RevisionKey.
        var entries = ArchivePaths.ReadIndex(root, item.Source);
        entries[account + "/" + id + "/" + item.Hash] = new(account, id,
            Path.GetRelativePath(root, storedPath), item.Modified);
        ArchivePaths.Json(ArchivePaths.Index(root, item.Source), entries);
        if (LocalProcessingOnly)
            ArchivePaths.Write(Path.Combine(directory, "local-processing"),
                Array.Empty<byte>());
        var revision = new ArchiveRevision(account, id, item.Hash, storedPath);
        Revisions()[RevisionKey(account, id, item.Hash)] = revision;
        CaptureStage?.Invoke("index");
        File.Delete(pending); File.Delete(journal);
        // Only published mails with a valid time move the watermark, and only upward.
        if (epoch is double committed && nextWatermarks is not null)
            nextWatermarks[account] = Math.Max(
                nextWatermarks.GetValueOrDefault(account), committed);
        return revision;
    }
    /// <summary>
    /// Serialized form of a capture journal; Hash is lowercase hex SHA-256 of Bytes, and Modified
    /// is UTC ticks.
    /// </summary>
    sealed record Capture(int Version, string Source, string[] Accounts,
        string Name, long Modified, DateTime Observed, string Hash, byte[] Bytes);
}
