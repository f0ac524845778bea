/*
 * Stores battle reports in a separate SQLite file beside the main database and reads them back.
 * BattleArchiveWriter.Add keeps each report's original bytes in shared archive storage, records
 * revisions identified by SHA-256 hash, links each revision to its shared file and queues
 * revisions in report_manager_imports. The read methods locate an original through those links,
 * check its checksum and identity, and decode it. ReadBattleReports applies retention receipts
 * before it queries. The booking journal methods here work in the main database instead, and
 * attribute balance changes from snapshots to reports and to balance adjustments.
 */
using System.IO;
using System.Security.Cryptography;
using RokAccountNotes.Services;

namespace RokAccountNotes.Persistence;

public sealed partial class GatheringStore
{
    /// <summary>
    /// The archive file sits in the same directory as the main database; only the file name
    /// differs.
    /// </summary>
    public string BattleArchivePath => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(_path))!, "battle-reports.sqlite");

    /// <summary>
    /// Uses ArchiveJson, which allows NaN and infinity literals, so decoded mail holding such
    /// doubles serializes instead of throwing.
    /// </summary>
    private static string ArchiveSerialize(object value) =>
        System.Text.Json.JsonSerializer.Serialize(value, ArchiveJson);

    /// <summary>
    /// A missing key or a non-table value yields a new empty table, so a chain such as body →
    /// content → SelfChar never returns null and absent fields simply read as null.
    /// </summary>
    private static Dictionary<string, object?> ArchiveTable(Dictionary<string, object?> parent, string key) =>
        parent.GetValueOrDefault(key) as Dictionary<string, object?> ?? new();

    /// <summary>
    /// Any non-null value is converted with the invariant culture, so a boxed 12.5 becomes "12.5".
    /// Missing keys and null values give null.
    /// </summary>
    private static string? ArchiveText(Dictionary<string, object?> value, string key) =>
        value.GetValueOrDefault(key) is { } item
            ? Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Only a boxed finite double counts as a number; any other type, NaN or infinity gives null.
    /// </summary>
    private static double? ArchiveNumber(Dictionary<string, object?> value, string key) =>
        value.GetValueOrDefault(key) is double number && double.IsFinite(number)
            ? number
            : null;

    /// <summary>
    /// The round-trip format keeps every digit, so the stored REAL compares exactly. Null becomes
    /// SQL NULL.
    /// </summary>
    private static string SqlNumber(double? value) => value?.ToString(
        "R", System.Globalization.CultureInfo.InvariantCulture) ?? "NULL";
    private static string SqlText(string? value) => value is null ? "NULL" : Quote(value);

    /// <summary>
    /// Opens the battle archive without the in-process gate that Open uses, and makes sure its
    /// schema exists. Foreign keys are switched on per connection, and the retention deletes are
    /// ordered to satisfy them.
    /// </summary>
    private static Connection OpenBattleArchive(string archivePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
        var db = new Connection(archivePath, false, false);
        try
        {
            db.Execute("PRAGMA foreign_keys=ON");
            db.Execute("CREATE TABLE IF NOT EXISTS archive_metadata(key TEXT PRIMARY KEY,value TEXT NOT NULL)");
            // A new file is marked as version 1. Writers that use shared storage raise it to 2,
            // and any other value makes every open of the archive throw.
            db.Execute("INSERT OR IGNORE INTO archive_metadata VALUES('schema_version','1')");
            db.Execute("SELECT value FROM archive_metadata WHERE key='schema_version'",
                value =>
                {
                    if (value is not ("1" or "2"))
                        throw new InvalidDataException(
                            "Battle archive was created by a newer version of ROK Notes.");
                });
            db.Execute("CREATE TABLE IF NOT EXISTS battle_reports(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,revision INTEGER NOT NULL," +
                "hash TEXT NOT NULL,report_time REAL,player_id TEXT,primary_commander TEXT," +
                "secondary_commander TEXT,server_id TEXT,formation TEXT,role TEXT,parent_id TEXT," +
                "first_seen TEXT NOT NULL,last_changed TEXT NOT NULL,summary TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            // Revisions written through shared storage carry an empty raw_json and empty
            // original_bytes; rows that have not been retired may still hold the bytes themselves.
            db.Execute("CREATE TABLE IF NOT EXISTS battle_revisions(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,revision INTEGER NOT NULL," +
                "hash TEXT NOT NULL,observed_utc TEXT NOT NULL,source_path TEXT NOT NULL," +
                "source_modified_utc TEXT NOT NULL,decoder_version INTEGER NOT NULL," +
                "raw_json TEXT NOT NULL,original_bytes BLOB NOT NULL,PRIMARY KEY(receiver,report_id,revision)," +
                "FOREIGN KEY(receiver,report_id) REFERENCES battle_reports(receiver,report_id))");
            db.Execute("CREATE TABLE IF NOT EXISTS battle_nodes(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,path TEXT NOT NULL,kind TEXT NOT NULL," +
                "player_id TEXT,primary_commander TEXT,secondary_commander TEXT,formation TEXT," +
                "start_tick REAL,end_tick REAL,json TEXT NOT NULL,PRIMARY KEY(receiver,report_id,path)," +
                "FOREIGN KEY(receiver,report_id) REFERENCES battle_reports(receiver,report_id))");
            db.Execute("CREATE INDEX IF NOT EXISTS battle_report_time ON battle_reports(receiver,report_time DESC)");
            db.Execute("CREATE INDEX IF NOT EXISTS battle_report_commanders ON battle_reports(receiver,primary_commander,secondary_commander,report_time DESC)");
            db.Execute("CREATE INDEX IF NOT EXISTS battle_node_character ON battle_nodes(player_id,primary_commander,secondary_commander)");
            db.Execute("CREATE INDEX IF NOT EXISTS battle_node_kind ON battle_nodes(kind,receiver,report_id)");
            // A queue of revisions awaiting two separate follow-ups. Each flag becomes 1 once
            // MarkReportManagerQueued records that follow-up.
            db.Execute("CREATE TABLE IF NOT EXISTS report_manager_imports(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,revision INTEGER NOT NULL," +
                "queued_impact INTEGER NOT NULL DEFAULT 0,queued_loadout INTEGER NOT NULL DEFAULT 0," +
                "PRIMARY KEY(receiver,report_id,revision),FOREIGN KEY(receiver,report_id,revision) " +
                "REFERENCES battle_revisions(receiver,report_id,revision))");
            db.Execute("CREATE INDEX IF NOT EXISTS report_manager_pending_impact ON report_manager_imports(queued_impact)");
            db.Execute("CREATE INDEX IF NOT EXISTS report_manager_pending_loadout ON report_manager_imports(queued_loadout)");
            // A link row marks a revision whose original lives in shared storage. A file row gives
            // that original's path relative to the shared root.
            db.Execute("CREATE TABLE IF NOT EXISTS shared_battle_links(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,hash TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id,hash))");
            db.Execute("CREATE TABLE IF NOT EXISTS shared_battle_files(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,hash TEXT NOT NULL," +
                "file TEXT NOT NULL,PRIMARY KEY(receiver,report_id,hash))");
            db.Execute("CREATE TABLE IF NOT EXISTS community_archive_receipts_v1(" +
                "revision_key TEXT PRIMARY KEY)");
            // PvP classification is keyed by hash, so each new revision of a report needs its own
            // row.
            db.Execute("CREATE TABLE IF NOT EXISTS battle_pvp(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,hash TEXT NOT NULL," +
                "is_pvp INTEGER NOT NULL,PRIMARY KEY(receiver,report_id,hash))");
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }
    /// <summary>
    /// The writer keeps one archive connection open across many Add calls and must be disposed.
    /// </summary>
    public BattleArchiveWriter BeginBattleArchive() => new(BattleArchivePath, SharedArchiveRoot);

    public HashSet<string> ReadCommunityArchiveReceipts()
    {
        using var db = OpenBattleArchive(BattleArchivePath);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        db.Execute("SELECT revision_key FROM community_archive_receipts_v1",
            key => keys.Add(key));
        return keys;
    }

    /// <summary>
    /// Builds the receipt key as a JSON array with the hash lowercased, for example
    /// ["12","r1","abc"]. ReadReadyCommunityArchiveReceipts rebuilds keys in this same form.
    /// </summary>
    public static string ArchiveRevisionKey(RoKMailArchive.ArchiveRevision revision) =>
        System.Text.Json.JsonSerializer.Serialize(new[] { revision.Account, revision.ReportId,
            revision.Sha256.ToLowerInvariant() });

    /// <summary>
    /// Reads report summaries newest first; NULL report times come last because SQLite sorts NULL
    /// lowest. The limit is clamped to 1–500 and the offset to at least 0.
    /// </summary>
    public List<BattleArchiveSummary> ReadBattleReports(
        string? receiver = null,
        string? commander = null,
        int offset = 0,
        int limit = 100,
        double? from = null,
        double? until = null,
        bool pvpOnly = false)
    {
        // Retention runs first so expired revisions never appear. PvP indexing runs only when the
        // filter needs a battle_pvp row for every current hash.
        ReconcileArchiveRetention();
        if (pvpOnly) IndexPvpReports();
        using var db = OpenBattleArchive(BattleArchivePath);
        var result = new List<BattleArchiveSummary>();
        // Reports older than the policy cutoff are hidden, but reports with no time stay visible.
        var filters = new List<string> { "(report_time IS NULL OR report_time>=" +
            SqlNumber(RoKMailArchive.BattleArchivePolicy.Cutoff(DateTimeOffset.UtcNow)) + ")" };
        if (pvpOnly)
            filters.Add("EXISTS(SELECT 1 FROM battle_pvp p WHERE p.receiver=battle_reports.receiver" +
                " AND p.report_id=battle_reports.report_id AND p.hash=battle_reports.hash AND p.is_pvp=1)");
        if (receiver is not null) filters.Add("receiver=" + Quote(receiver));
        // A commander matches in either slot; from is inclusive and until is exclusive.
        if (commander is not null) filters.Add($"(primary_commander={Quote(commander)} OR secondary_commander={Quote(commander)})");
        if (from is { } fromValue) filters.Add("report_time>=" + SqlNumber(fromValue));
        if (until is { } untilValue) filters.Add("report_time<" + SqlNumber(untilValue));
        db.Execute("SELECT summary FROM battle_reports " +
            $"{(filters.Count == 0 ? "" : "WHERE " + string.Join(" AND ", filters))} " +
            $"ORDER BY report_time DESC,receiver,report_id LIMIT {Math.Clamp(limit, 1, 500)} OFFSET {Math.Max(0, offset)}",
            s => result.Add(System.Text.Json.JsonSerializer.Deserialize<BattleArchiveSummary>(s)!));
        return result;
    }

    /// <summary>
    /// Returns the requested revision, or the highest one when revision is null, as mail JSON plus
    /// the original bytes. It returns null only when no such revision row exists; every other
    /// failure throws.
    /// </summary>
    public BattleArchiveRevision? ReadBattleRevision(string receiver, string reportId, int? revision = null)
    {
        using var db = OpenBattleArchive(BattleArchivePath);
        string? hash = null; byte[]? legacy = null;
        db.Execute($"SELECT hash FROM battle_revisions WHERE receiver={Quote(receiver)} AND report_id={Quote(reportId)} " +
            $"{(revision is null ? "" : "AND revision=" + revision.Value)} ORDER BY revision DESC LIMIT 1", s => hash = s);
        if (hash is null) return null;
        bool linked = false;
        db.Execute($"SELECT 1 FROM shared_battle_links WHERE receiver={Quote(receiver)} AND report_id={Quote(reportId)} AND hash={Quote(hash)}",
            _ => linked = true);
        string? relative = null;
        db.Execute($"SELECT file FROM shared_battle_files WHERE receiver={Quote(receiver)} AND report_id={Quote(reportId)} AND hash={Quote(hash)}",
            s => relative = s);
        // A recorded shared file takes priority; otherwise the report's revision folder is scanned
        // for a case-insensitive hash match.
        var archived = relative is null
            ? RoKMailArchive.ArchivePaths.Revisions(SharedArchiveRoot, receiver, reportId)
                .FirstOrDefault(r => r.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))
            : new RoKMailArchive.ArchiveRevision(receiver, reportId, hash,
                RoKMailArchive.ArchivePaths.ContainedPath(SharedArchiveRoot, relative));
        byte[] bytes;
        if (archived is not null) bytes = RoKMailArchive.ArchivePaths.ReadOriginal(SharedArchiveRoot, archived);
        else
        {
            // Linked rows intentionally have no per-report BLOB. Missing
            // shared storage proves deletion of a possibly-shared original.
            if (linked)
                throw new IOException("The referenced shared archive report is unavailable. Restore the archive and retry.");
            // Rows that were never linked fall back to the BLOB in battle_revisions. An emptied
            // BLOB decodes to zero bytes and then fails the checksum below.
            db.Execute($"SELECT hex(original_bytes) FROM battle_revisions WHERE receiver={Quote(receiver)} AND report_id={Quote(reportId)} AND hash={Quote(hash)} LIMIT 1",
                hex => legacy = Convert.FromHexString(hex));
            bytes = legacy ?? throw new IOException("Legacy report is unavailable.");
        }
        // The SHA-256 of whatever bytes were found must match the stored hash, and the mail must
        // name the same receiver and report id.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Battle report checksum mismatch.");
        var mail = MailCacheReader.Read(bytes);
        if (ArchiveText(mail, "receiver") != "player_" + receiver ||
            ArchiveText(mail, "id") != reportId)
            throw new InvalidDataException("Battle report identity mismatch.");
        return new BattleArchiveRevision(ArchiveSerialize(mail), bytes);
    }

    public string? ReadBattleJson(string receiver, string reportId, int revision) =>
        ReadBattleRevision(receiver, reportId, revision)?.Json;
    public List<string> ReadBattleAccountIds()
    {
        using var db = OpenBattleArchive(BattleArchivePath);
        var result = new List<string>();
        db.Execute("SELECT DISTINCT receiver FROM battle_reports ORDER BY receiver", result.Add);
        return result;
    }

    /// <summary>
    /// Lists pending revisions for the chosen flag in queue insertion order, with the limit clamped
    /// to 1–100, then loads each one's JSON. A single unreadable revision makes the whole call
    /// throw.
    /// </summary>
    public List<(string Event, string Report, int Revision, string Json)> ReadPendingReportManagerImports(
        bool impact, int limit = 25)
    {
        using var db = OpenBattleArchive(BattleArchivePath);
        var rows = new List<(string, string, int, string)>();
        string column = impact ? "queued_impact" : "queued_loadout";
        db.Execute(
            $"SELECT json_array(v.receiver,v.report_id,v.revision) FROM report_manager_imports m " +
            "JOIN battle_revisions v ON v.receiver=m.receiver AND v.report_id=m.report_id " +
            $"AND v.revision=m.revision WHERE m.{column}=0 ORDER BY m.rowid " +
            $"LIMIT {Math.Clamp(limit, 1, 100)}",
            s =>
            {
                using var d = System.Text.Json.JsonDocument.Parse(s);
                rows.Add((d.RootElement[0].GetString()!, d.RootElement[1].GetString()!,
                    d.RootElement[2].GetInt32(), ""));
            });
        // The JSON is read only after the queue rows are collected; ReadBattleJson opens its own
        // archive connection.
        return rows.Select(r => (
            r.Item1, r.Item2, r.Item3,
            ReadBattleJson(r.Item1, r.Item2, r.Item3) ?? throw new IOException("Pending report is unavailable."))).ToList();
    }
    /// <summary>
    /// Updating a row that is not queued changes nothing and raises no error.
    /// </summary>
    public void MarkReportManagerQueued(string receiver, string reportId, int revision, bool impact)
    {
        using var db = OpenBattleArchive(BattleArchivePath);
        db.Execute($"UPDATE report_manager_imports SET {(impact ? "queued_impact" : "queued_loadout")}=1 " +
            $"WHERE receiver={Quote(receiver)} AND report_id={Quote(reportId)} AND revision={revision}");
    }

    /// <summary>
    /// A receipt counts as ready only when no queue row for its revision still has either flag at
    /// 0. Each SQL row is deserialized and serialized again so its text matches ArchiveRevisionKey
    /// exactly.
    /// </summary>
    public HashSet<string> ReadReadyCommunityArchiveReceipts()
    {
        var completed = ReadCommunityArchiveReceipts();
        using var db = OpenBattleArchive(BattleArchivePath);
        db.Execute("SELECT json_array(v.receiver,v.report_id,lower(v.hash)) FROM report_manager_imports m JOIN battle_revisions v " +
            "ON v.receiver=m.receiver AND v.report_id=m.report_id AND v.revision=m.revision " +
            "WHERE m.queued_impact=0 OR m.queued_loadout=0",
            s => completed.Remove(System.Text.Json.JsonSerializer.Serialize(
                System.Text.Json.JsonSerializer.Deserialize<string[]>(s))));
        return completed;
    }

    /// <summary>
    /// Walks the original mail of the latest revision from body/content and returns, ordered by
    /// path, the JSON of each table whose kind equals kind. Returns an empty list when the report
    /// has no revision.
    /// </summary>
    public List<string> ReadBattleNodes(string receiver, string reportId, string kind)
    {
        var original = ReadBattleRevision(receiver, reportId)?.OriginalBytes;
        if (original is null)
            return new List<string>();
        var nodes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Walk(Dictionary<string, object?> table, string pointer, string? nodeKind = null)
        {
            // A table with PId or HId is a character. The kind is not passed down to its
            // descendants, which start again with no kind.
            if (table.ContainsKey("PId") || table.ContainsKey("HId"))
                nodeKind = "character";
            if (nodeKind == kind)
                nodes[pointer] = ArchiveSerialize(table);
            foreach (var child in table)
            {
                if (child.Value is not Dictionary<string, object?> next)
                    continue;
                // Path segments are escaped as in JSON Pointer, with '~' replaced before '/', so
                // "a/b" becomes "a~1b" and "~1" becomes "~01".
                string childPointer = pointer + "/" + child.Key.Replace("~", "~0").Replace("/", "~1");
                // Each entry directly under Attacks is walked with kind "attack", for example
                // /body/content/Attacks/3, unless it has PId or HId. The Attacks table itself is
                // not a node.
                if (child.Key == "Attacks")
                {
                    foreach (var attack in next)
                        if (attack.Value is Dictionary<string, object?> value)
                            Walk(value,
                                childPointer + "/" + attack.Key.Replace("~", "~0").Replace("/", "~1"),
                                "attack");
                }
                else
                    Walk(next, childPointer);
            }
        }
        Walk(ArchiveTable(ArchiveTable(MailCacheReader.Read(original), "body"), "content"), "/body/content");
        return nodes.Values.ToList();
    }

    /// <summary>
    /// Adds the booking tables to the activity connection. booking_journal rows with archive_id ''
    /// form the live journal; archived rows keep their id there and are also copied to
    /// booking_journal_archive.
    /// </summary>
    private Connection OpenBookingJournal()
    {
        var db = OpenActivity();
        try
        {
            db.Execute(
                "CREATE TABLE IF NOT EXISTS booking_balance_state(" +
                "account TEXT PRIMARY KEY,payload TEXT NOT NULL)");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS booking_scan_state(" +
                "account TEXT PRIMARY KEY,scan_at TEXT NOT NULL)");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS booking_journal(" +
                "source_key TEXT PRIMARY KEY,account TEXT NOT NULL,at INTEGER NOT NULL,archive_id TEXT NOT NULL DEFAULT '',payload TEXT NOT NULL)");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS booking_journal_archive(" +
                "archive_id TEXT NOT NULL,source_key TEXT NOT NULL,account TEXT NOT NULL," +
                "at INTEGER NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(archive_id,source_key))");
            db.Execute(
                "CREATE INDEX IF NOT EXISTS booking_journal_page " +
                "ON booking_journal(archive_id,at DESC,source_key)");
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Records a detection placeholder for each source of a kept account: amounts and status are
    /// cleared, and no change is booked yet. INSERT OR IGNORE leaves any existing row for the key
    /// untouched, so a booked record is never reset.
    /// </summary>
    public void RecordBookingDetection(IEnumerable<BookingSource> sources, DateTimeOffset now)
    {
        using var db = OpenBookingJournal();
        db.Execute("BEGIN IMMEDIATE");
        // Entries at or before a later archive's cutoff join that archive.
        string? lateArchive = null;
        // Picks the earliest archive made at or after now. Every unarchived row at or before now
        // is then filed into it, not only the rows added here.
        db.Execute(
            $"SELECT id FROM activity_archives WHERE archived_at>={now.UtcTicks} ORDER BY archived_at LIMIT 1",
            p => lateArchive = p);
        foreach (var source in sources)
        {
            if (!KeepActivity(source.Account)) continue;
            var dto = source with { Amounts = [], Status = "" };
            var record = new BookingRecord(
                dto, now, null, [], source.ReportAt < now.AddMinutes(-1));
            db.Execute(
                $"INSERT OR IGNORE INTO booking_journal(source_key,account,at,payload) VALUES({Quote(dto.Key)},{Quote(dto.Account)},{now.UtcTicks}," +
                $"{Quote(System.Text.Json.JsonSerializer.Serialize(record))})");
        }
        if (lateArchive is not null)
        {
            db.Execute(
                $"INSERT OR REPLACE INTO booking_journal_archive SELECT {Quote(lateArchive)},source_key,account,at,payload FROM booking_journal WHERE archive_id='' AND at<={now.UtcTicks}");
            db.Execute(
                $"UPDATE booking_journal SET archive_id={Quote(lateArchive)} WHERE archive_id='' AND at<={now.UtcTicks}");
        }
        db.Execute("COMMIT");
    }

    /// <summary>
    /// Books the balance changes of a snapshot into the journal in one transaction. The new amounts
    /// of each changed source are subtracted from the current balances to recover the balances
    /// before the reports. Any difference between those and the stored balance state becomes a
    /// scan-update or manual-adjustment record. The sources are then replayed in report order on
    /// top of the recovered balances, and each account's balance state and scan time are stored.
    /// </summary>
    public void RecordBookingJournal(BookingSnapshot snapshot, DateTimeOffset now)
    {
        using var db = OpenBookingJournal();
        db.Execute("BEGIN IMMEDIATE");
        // Entries at or before a later archive's cutoff join that archive.
        string? lateArchive = null;
        db.Execute(
            $"SELECT id FROM activity_archives WHERE archived_at>={now.UtcTicks} ORDER BY archived_at LIMIT 1",
            p => lateArchive = p);
        var existing = new Dictionary<string, BookingRecord>();
        // Archived rows are loaded too, so a source already journaled in an archive is recognised.
        db.Execute("SELECT payload FROM booking_journal", p =>
        {
            var record = System.Text.Json.JsonSerializer.Deserialize<BookingRecord>(p)!;
            existing[record.Source.Key] = record;
        });
        var attributions = new List<(
            BookingSource Source,
            BookingRecord? Existing,
            Dictionary<string, decimal> Appeared)>();
        // Sources are processed by report time and then by key, which is also the order their
        // changes are applied to the running balances below.
        foreach (var source in snapshot.Sources.Where(s => KeepActivity(s.Account)).OrderBy(s => s.ReportAt)
                     .ThenBy(s => s.Key, StringComparer.Ordinal))
        {
            existing.TryGetValue(source.Key, out var before);
            // A source whose serialized form equals the stored one adds nothing.
            if (before is not null &&
                System.Text.Json.JsonSerializer.Serialize(before.Source) ==
                System.Text.Json.JsonSerializer.Serialize(source))
                continue;
            var appeared = new Dictionary<string, decimal>();
            foreach (var (name, amount) in source.Amounts)
            {
                var old = before?.Source.Amounts.GetValueOrDefault(name);
                // An old amount counts only when its Epoch matches. Example: Food 100 → 150 in the
                // same epoch gives +50, while 150 in a new epoch gives +150. Zero deltas are
                // dropped.
                decimal delta = amount.Value - (old?.Epoch == amount.Epoch
                    ? old.Value : 0m);
                if (delta != 0) appeared[name] = delta;
            }
            attributions.Add((source, before, appeared));
        }
        var resources = snapshot.Balances.ToDictionary(
            p => p.Key,
            p => new Dictionary<string, decimal>(p.Value));
        // Every source account that has appeared amounts must be a key of snapshot.Balances, or
        // this lookup throws KeyNotFoundException.
        foreach (var (source, _, appeared) in attributions)
            foreach (var (name, amount) in appeared)
                // Remove report amounts to recover the balances before the reports.
                resources[source.Account][name] =
                    resources[source.Account].GetValueOrDefault(name) - amount;
        // Balance changes without a report of their own are journaled
        // as a scan update or a manual adjustment.
        foreach (var account in snapshot.Balances.Where(p => KeepActivity(p.Key)).Select(p => p.Key))
        {
            var current = snapshot.Balances[account];
            // Without a stored scan time, the prior scan is the latest booking or detection time
            // among the account's records, or the minimum date when it has none.
            DateTimeOffset priorScan = existing.Values.Where(r => r.Source.Account == account)
                .Select(r => r.BookedAt ?? r.DetectedAt).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
            db.Execute("SELECT scan_at FROM booking_scan_state WHERE account=" + Quote(account),
                p => priorScan = DateTimeOffset.Parse(p, System.Globalization.CultureInfo.InvariantCulture));
            var currentScan = snapshot.ScanTimes.GetValueOrDefault(account);
            // A newer scan time in the snapshot labels unexplained differences as a scan update
            // instead of a manual adjustment. An account missing from ScanTimes gets the default
            // value, which never counts as newer.
            bool scanUpdate = currentScan > priorScan;
            Dictionary<string, decimal>? previous = null;
            db.Execute("SELECT payload FROM booking_balance_state WHERE account=" + Quote(account),
                p => previous = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, decimal>>(p));
            // The first snapshot of an account only stores its balances as the baseline; no
            // adjustment is recorded.
            if (previous is not null)
            {
                var attributed = new Dictionary<string, decimal>();
                // Amounts that newly appear on an already-journaled manual source, for resources
                // already present in the stored balances, are taken off the stored baseline before
                // comparing. Existing is non-null in this loop because Manual can only be true
                // through it.
                foreach (var (_, old, appeared) in attributions.Where(t =>
                             t.Source.Account == account && (t.Existing?.Source.Manual ?? false)))
                    foreach (var (name, amount) in appeared.Where(p =>
                                 !old!.Source.Amounts.ContainsKey(p.Key) && previous.ContainsKey(p.Key)))
                        attributed[name] = attributed.GetValueOrDefault(name) + amount;
                decimal prior(string name) => previous.GetValueOrDefault(name) -
                    attributed.GetValueOrDefault(name);
                // Only resources present in the current snapshot are compared. Example: stored
                // Food 1000 and snapshot Food 1200, with a new report adding 150, give a recovered
                // 1050. So +50 is booked here, and the report books 1050 → 1200 below.
                var manualChanges = resources[account]
                    .Where(c => prior(c.Key) != c.Value)
                    .Select(c => new BookingChange(c.Key, prior(c.Key),
                        c.Value - prior(c.Key), c.Value, ""))
                    .ToList();
                if (manualChanges.Count > 0)
                {
                    // The key includes now in round-trip format, and DO NOTHING prevents a second
                    // record for the same account and time.
                    string key = System.Text.Json.JsonSerializer.Serialize(
                        new[] { "balance-change", account, now.ToString("O") });
                    var record = new BookingRecord(
                        new BookingSource(key, account, now,
                            "Balance", scanUpdate ? "Scan Update" : "Manual Adjustment",
                            "", "", [], "", true),
                        now, now,
                        manualChanges, false);
                    db.Execute(
                        $"INSERT INTO booking_journal(source_key,account,at,payload) VALUES(" +
                        $"{Quote(key)},{Quote(account)},{now.UtcTicks}," +
                        $"{Quote(System.Text.Json.JsonSerializer.Serialize(record))}) " +
                        "ON CONFLICT(source_key) DO NOTHING");
                }
            }
            // Balance state and scan time are stored even for a first snapshot and become the
            // baseline for the next call.
            db.Execute("INSERT INTO booking_balance_state(account,payload) VALUES(" +
                Quote(account) + "," + Quote(System.Text.Json.JsonSerializer.Serialize(current)) +
                ") ON CONFLICT(account) DO UPDATE SET payload=excluded.payload");
            db.Execute("INSERT INTO booking_scan_state(account,scan_at) VALUES(" +
                Quote(account) + "," + Quote(currentScan.ToString("O")) +
                ") ON CONFLICT(account) DO UPDATE SET scan_at=excluded.scan_at");
        }
        foreach (var (source, before, appeared) in attributions)
        {
            var changes = new List<BookingChange>();
            foreach (var (name, delta) in appeared)
            {
                // resources is the running balance: each report starts from the previous report's
                // result for that resource.
                var prior = resources[source.Account].GetValueOrDefault(name);
                var current = prior + delta;
                resources[source.Account][name] = current;
                // Packages are kept only when the delta equals the whole amount, as when the
                // resource is new to this source or its epoch changed.
                changes.Add(new BookingChange(name, prior, delta, current,
                    delta == source.Amounts[name].Value
                        ? source.Amounts[name].Packages : ""));
            }

            // Earlier changes for resources this update does not touch are kept. Earlier changes
            // for resources it does touch move to PreviousChanges, and the new changes follow.
            var correctionsConvergedIntoThisReport = (before?.Changes
                ?? []).Where(c => changes.All(next => next.Name != c.Name)).ToList();
            var allChanges = correctionsConvergedIntoThisReport;
            allChanges.AddRange(changes);
            var enriched = source with
            {
                ReportAt = before?.Source.ReportAt ?? source.ReportAt
            };
            // The report time, detection time, booking time and historical flag stay as they were
            // in the first record. BookedAt is set only once some change is booked.
            var record = new BookingRecord(
                enriched,
                before?.DetectedAt ?? now,
                before?.BookedAt ?? (changes.Count > 0 ? now : null),
                allChanges, before?.Historical ?? source.ReportAt < now.AddMinutes(-1))
            {
                PreviousChanges = (before?.PreviousChanges ?? [])
                    .Concat((before?.Changes ?? [])
                        .Where(c => changes.Any(next => next.Name == c.Name))).ToList()
            };
            var at = record.BookedAt ?? record.DetectedAt;
            // The row is dated by its booking time, or else its detection time. A record with new
            // changes returns to the live journal because archive_id is reset; its earlier archive
            // copy remains.
            db.Execute(
                $"INSERT INTO booking_journal(source_key,account,at,payload) VALUES(" +
                $"{Quote(enriched.Key)},{Quote(enriched.Account)},{at.UtcTicks}," +
                $"{Quote(System.Text.Json.JsonSerializer.Serialize(record))}) " +
                "ON CONFLICT(source_key) DO UPDATE SET at=excluded.at,payload=excluded.payload," +
                $"archive_id=CASE WHEN {(changes.Count > 0 ? 1 : 0)}=1 THEN '' ELSE booking_journal.archive_id END");
        }
        if (lateArchive is not null)
        {
            db.Execute(
                $"INSERT OR REPLACE INTO booking_journal_archive SELECT {Quote(lateArchive)},source_key,account,at,payload FROM booking_journal WHERE archive_id='' AND at<={now.UtcTicks}");
            db.Execute(
                $"UPDATE booking_journal SET archive_id={Quote(lateArchive)} WHERE archive_id='' AND at<={now.UtcTicks}");
        }
        db.Execute("COMMIT");
    }

    /// <summary>
    /// Loads every payload of the live journal or of one archive, then filters, sorts by report
    /// time and then key, and pages in memory. The limit is clamped to 1–500.
    /// </summary>
    public List<BookingRecord> ReadBookingJournal(
        string? account = null,
        int offset = 0,
        int limit = 101,
        string? archiveId = null,
        IReadOnlySet<string>? visibleAccounts = null,
        DateTime? utcDate = null,
        bool forDisplay = false)
    {
        using var db = OpenBookingJournal();
        var result = new List<BookingRecord>();
        db.Execute(
            $"SELECT payload FROM {(archiveId is null ? "booking_journal" : "booking_journal_archive")} " +
            $"WHERE archive_id={Quote(archiveId ?? "")} " +
            $"{(account is null ? "" : "AND account=" + Quote(account))}",
            p => result.Add(System.Text.Json.JsonSerializer.Deserialize<BookingRecord>(p)!));
        // Records without an account stay visible under any account filter. forDisplay drops
        // estimate reconciliations, and utcDate is compared with the UTC date of the report time.
        return result
            .Where(r => visibleAccounts is null || r.Source.Account.Length == 0 ||
                        visibleAccounts.Contains(r.Source.Account))
            .Where(r => !forDisplay || !BookingJournal.IsEstimateReconciliation(r))
            .Where(r => utcDate is null ||
                        r.Source.ReportAt.UtcDateTime.Date == utcDate.Value.Date)
            .OrderByDescending(r => r.Source.ReportAt).ThenBy(r => r.Source.Key, StringComparer.Ordinal)
            .Skip(Math.Max(0, offset)).Take(Math.Clamp(limit, 1, 500)).ToList();
    }

    public List<string> BookingJournalAccounts(string? archiveId = null)
    {
        using var db = OpenBookingJournal();
        var accounts = new List<string>();
        db.Execute(
            $"SELECT DISTINCT account FROM {(archiveId is null ? "booking_journal" : "booking_journal_archive")} " +
            $"WHERE archive_id={Quote(archiveId ?? "")} ORDER BY account",
            accounts.Add);
        return accounts;
    }

    /// <summary>
    /// Returns up to the five most recently booked records of the account whose changes matching
    /// key have a non-zero net delta. archive_id is not filtered, so archived rows still in
    /// booking_journal count too.
    /// </summary>
    public List<BookingRecord> ReadBalanceBookings(string account, string key)
    {
        if (string.IsNullOrWhiteSpace(account))
            return [];
        using var db = OpenBookingJournal();
        var result = new List<BookingRecord>();
        db.Execute(
            "SELECT payload FROM booking_journal WHERE account=" + Quote(account),
            payload =>
            {
                var record = System.Text.Json.JsonSerializer.Deserialize<BookingRecord>(payload);
                if (record?.BookedAt is not null &&
                    !BookingJournal.IsEstimateReconciliation(record) &&
                    record.Changes.Where(c =>
                        BalanceQuickView.Matches(c.Name, key))
                        .Sum(c => c.Delta) != 0)
                    result.Add(record);
            });
        return result.OrderByDescending(r => r.BookedAt)
            .ThenBy(r => r.Source.Key, StringComparer.Ordinal)
            .Take(5).ToList();
    }

    /// <summary>
    /// Collects battle JSON for the given accounts' reports in a time window that reaches back no
    /// more than 28 days. report_time is compared in Unix milliseconds × 1000, so 1,000 ms becomes
    /// 1,000,000. Reports known to be non-PvP are excluded, while unclassified reports are kept.
    /// </summary>
    public CombatBalance ReadCombatBalance(
        DateTimeOffset from,
        DateTimeOffset until,
        IReadOnlySet<string> accountIds,
        CancellationToken token)
    {
        var result = new CombatBalance();
        if (accountIds.Count == 0)
            return result;
        var cutoff = DateTimeOffset.UtcNow.AddDays(-28);
        if (from < cutoff)
            from = cutoff;
        var reports = new List<BattleArchiveSummary>();
        using (var db = OpenBattleArchive(BattleArchivePath))
        {
            db.Execute(
                "SELECT summary FROM battle_reports b " +
                $"WHERE receiver IN ({string.Join(",", accountIds.Select(Quote))}) " +
                $"AND report_time >= {SqlNumber(from.ToUnixTimeMilliseconds() * 1000d)} " +
                $"AND report_time < {SqlNumber(until.ToUnixTimeMilliseconds() * 1000d)} " +
                "AND NOT EXISTS (SELECT 1 FROM battle_pvp p WHERE p.receiver=b.receiver " +
                "AND p.report_id=b.report_id AND p.hash=b.hash AND p.is_pvp=0) " +
                "ORDER BY receiver,report_id", raw =>
                reports.Add(System.Text.Json.JsonSerializer.Deserialize<BattleArchiveSummary>(raw)!));
        }
        // Cancellation is checked before each report. Expected read and decode failures increment
        // Unavailable instead of aborting, while other exceptions propagate.
        foreach (var row in reports)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (ReadBattleJson(row.Receiver, row.ReportId, row.Revision) is { } raw)
                    result.Add(row.Receiver, row.ReportId, raw);
                else
                    result.Unavailable++;
            }
            catch (Exception ex) when (
                ex is IOException or System.Text.Json.JsonException or
                InvalidDataException or UnauthorizedAccessException)
            {
                result.Unavailable++;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes battle reports through one archive connection; Changed counts the Add calls that
    /// stored a new revision.
    /// </summary>
    public sealed class BattleArchiveWriter : IDisposable
    {
        private readonly Connection _db;
        private readonly string _archiveRoot;
        public int Changed { get; private set; }
        internal BattleArchiveWriter(string filename, string archiveRoot) { _db = OpenBattleArchive(filename); _archiveRoot = archiveRoot; }
        /// <summary>
        /// Records a community revision receipt in its own statement; a repeated key is ignored.
        /// </summary>
        public void CompleteSharedRevision(RoKMailArchive.ArchiveRevision revision) =>
            _db.Execute("INSERT OR IGNORE INTO community_archive_receipts_v1 VALUES(" +
                Quote(ArchiveRevisionKey(revision)) + ")");
        /// <summary>
        /// Adds one decoded mail and its bytes. Non-battle mail and imports rejected by policy
        /// return without error. A shared-archive source skips the policy and is used in place; any
        /// other source is first preserved into shared storage.
        /// </summary>
        public void Add(Dictionary<string, object?> mail, byte[] bytes, string sourcePath,
            DateTime modifiedUtc, bool historicalImport = false, bool communityImport = false,
            bool sharedArchive = false)
        {
            if (ArchiveText(mail, "type") != "Battle") return;
            if (!sharedArchive && RoKMailArchive.BattleArchivePolicy.RejectImport(mail, DateTimeOffset.UtcNow, sourcePath))
                return;
            string receiver = ArchiveText(mail, "receiver") ?? "";
            string id = ArchiveText(mail, "id") ?? "";
            // receiver must be "player_" followed by one or more ASCII digits, so "player_123"
            // becomes "123". The length test requires at least one digit after the 7-character
            // prefix.
            if (!receiver.StartsWith("player_", StringComparison.Ordinal) ||
                receiver.Length <= 7 || !receiver[7..].All(char.IsAsciiDigit) ||
                string.IsNullOrWhiteSpace(id))
                throw new InvalidDataException("Missing battle archive identity.");
            receiver = receiver[7..];
            // The uppercase hex SHA-256 of the incoming bytes, together with receiver and report
            // id, identifies the revision.
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            var archived = sharedArchive
                ? new RoKMailArchive.ArchiveRevision(receiver, id, hash,
                    RoKMailArchive.ArchivePaths.ContainedPath(_archiveRoot, sourcePath))
                : new RoKMailArchive.Collector(_archiveRoot) { LocalProcessingOnly = true }
                    .Preserve(bytes, sourcePath, modifiedUtc);
            var archivedMail = MailCacheReader.Read(
                RoKMailArchive.ArchivePaths.ReadOriginal(_archiveRoot, archived));
            // Verify that the preserved original carries the same identity.
            if (ArchiveText(archivedMail, "receiver") != "player_" + receiver ||
                ArchiveText(archivedMail, "id") != id)
                throw new InvalidDataException("Shared original identity mismatch.");
            // From here on, the preserved copy supplies the stored fields instead of the caller's
            // mail, and the policy is checked again against the preserved file's path.
            mail = archivedMail;
            if (!sharedArchive && RoKMailArchive.BattleArchivePolicy.RejectImport(
                    mail, DateTimeOffset.UtcNow, archived.File))
                return;
            // The PvP classification is written in its own statement, before the transaction
            // begins.
            _db.Execute($"INSERT OR REPLACE INTO battle_pvp VALUES({Quote(receiver)},{Quote(id)},{Quote(hash)},{(RoKMailArchive.BattleArchivePolicy.IsPvp(mail) ? 1 : 0)})");
            string key = "receiver=" + Quote(receiver) + " AND report_id=" + Quote(id);
            int linkedRevision = 0;
            // A revision already linked to this hash and to this exact relative file means the
            // original is already stored, so at most queue work is added.
            _db.Execute("SELECT r.revision FROM battle_revisions r " +
                "JOIN shared_battle_links l ON l.receiver=r.receiver AND l.report_id=r.report_id AND l.hash=r.hash " +
                "JOIN shared_battle_files f ON f.receiver=r.receiver AND f.report_id=r.report_id AND f.hash=r.hash " +
                $"WHERE r.receiver={Quote(receiver)} AND r.report_id={Quote(id)} AND r.hash={Quote(hash)} " +
                $"AND f.file={Quote(Path.GetRelativePath(_archiveRoot, archived.File))} " +
                "ORDER BY r.revision DESC LIMIT 1", value => linkedRevision = int.Parse(value));
            if (linkedRevision > 0)
            {
                // Historical import queues Manager work even when that
                // exact content already exists.
                if (historicalImport || communityImport)
                    _db.Execute(
                        $"INSERT OR IGNORE INTO report_manager_imports(receiver,report_id,revision) " +
                        $"VALUES({Quote(receiver)},{Quote(id)},{linkedRevision})");
                return;
            }
            // Every step from here runs in one transaction, and each early return commits first.
            _db.Execute("BEGIN IMMEDIATE");
            try
            {
                _db.Execute("UPDATE archive_metadata SET value='2' WHERE key='schema_version'");
                _db.Execute($"INSERT OR IGNORE INTO shared_battle_links VALUES({Quote(receiver)},{Quote(id)},{Quote(hash)})");
                _db.Execute($"INSERT OR REPLACE INTO shared_battle_files VALUES({Quote(receiver)},{Quote(id)},{Quote(hash)},{Quote(Path.GetRelativePath(_archiveRoot, archived.File))})");
                BattleArchiveSummary? previous = null;
                _db.Execute("SELECT summary FROM battle_reports WHERE " + key,
                    s => previous = System.Text.Json.JsonSerializer.Deserialize<BattleArchiveSummary>(s));
                if (historicalImport)
                {
                    // Repeated current/full imports queue the same old file.
                    // `receiver,report,hash` is the durable identity.
                    int known = 0;
                    _db.Execute($"SELECT revision FROM battle_revisions WHERE {key} AND hash={Quote(hash)} ORDER BY revision DESC LIMIT 1",
                        s => known = int.Parse(s));
                    if (known > 0)
                    {
                        _db.Execute(
                            $"INSERT OR IGNORE INTO report_manager_imports(receiver,report_id,revision) " +
                            $"VALUES({Quote(receiver)},{Quote(id)},{known})");
                        _db.Execute("COMMIT"); return;
                    }
                    if (previous is not null)
                    {
                        // Handles an older file arriving for a report that already has newer
                        // content. The old content becomes revision n+1 and the current content is
                        // copied to n+2, so the latest revision stays current. Example: current
                        // revision 3 with hash B and a historical file A give 4 = A and 5 = a copy
                        // of 3; the report points at 5, and 4 is queued.
                        int nextRevision = previous.Revision + 1;
                        var observedNow = DateTimeOffset.UtcNow;
                        _db.Execute(
                            $"INSERT INTO battle_revisions VALUES({Quote(receiver)}," +
                            $"{Quote(id)},{nextRevision},{Quote(hash)}," +
                            $"{Quote(observedNow.ToString("O"))}," +
                            $"{Quote(Path.GetFullPath(sourcePath))}," +
                            $"{Quote(modifiedUtc.ToUniversalTime().ToString("O"))},1,'',X'')");
                        _db.Execute(
                            $"INSERT INTO battle_revisions SELECT receiver," +
                            $"report_id,{nextRevision + 1},hash,observed_utc,source_path," +
                            $"source_modified_utc,decoder_version,raw_json,original_bytes " +
                            $"FROM battle_revisions WHERE {key} AND revision={previous.Revision}");
                        // Only the revision number changes; the summary keeps the current hash and
                        // times.
                        var updated = previous with { Revision = nextRevision + 1 };
                        _db.Execute(
                            $"UPDATE battle_reports SET revision={nextRevision + 1}," +
                            $"summary={Quote(ArchiveSerialize(updated))} WHERE {key}");
                        _db.Execute(
                            $"INSERT OR IGNORE INTO report_manager_imports(receiver,report_id,revision) " +
                            $"VALUES({Quote(receiver)},{Quote(id)},{nextRevision})");
                        _db.Execute("COMMIT"); Changed++; return;
                    }
                }
                // Content equal to the current revision writes no new revision.
                if (previous?.Hash == hash)
                {
                    // Community drops queue Manager work even when the
                    // same content was already present.
                    if (communityImport)
                        _db.Execute(
                            $"INSERT OR IGNORE INTO report_manager_imports(receiver,report_id,revision) " +
                            $"VALUES({Quote(receiver)},{Quote(id)},{previous.Revision})");
                    _db.Execute("COMMIT"); return;
                }
                if (previous is not null)
                {
                    // Content matching an older retained revision also writes no new revision, and
                    // the current pointer is left unchanged.
                    int retained = 0;
                    _db.Execute($"SELECT revision FROM battle_revisions WHERE {key} AND hash={Quote(hash)} ORDER BY revision DESC LIMIT 1",
                        s => retained = int.Parse(s));
                    if (retained > 0)
                    {
                        if (communityImport)
                            _db.Execute(
                                $"INSERT OR IGNORE INTO report_manager_imports(receiver,report_id,revision) " +
                                $"VALUES({Quote(receiver)},{Quote(id)},{retained})");
                        _db.Execute("COMMIT");
                        return;
                    }
                }
                var body = ArchiveTable(ArchiveTable(mail, "body"), "content");
                var battle = ArchiveTable(body, "SelfChar");
                var now = DateTimeOffset.UtcNow;
                // The new revision number is one above the current one, or 1 for a new report.
                var report = new BattleArchiveSummary(receiver, id, (previous?.Revision ?? 0) + 1, hash,
                    ArchiveNumber(mail, "time"), ArchiveText(battle, "PId"), ArchiveText(battle, "HId"),
                    ArchiveText(battle, "HId2"), Path.GetFullPath(sourcePath), now);
                string nowJson = Quote(now.ToString("O"));
                // On conflict, every non-key column except first_seen is replaced, so first_seen
                // keeps the report's first storage time.
                _db.Execute(
                    $"INSERT INTO battle_reports VALUES({Quote(receiver)},{Quote(id)},{report.Revision},{Quote(hash)}," +
                    $"{SqlNumber(report.ReportTime)},{SqlText(report.PlayerId)},{SqlText(report.PrimaryCommander)},{SqlText(report.SecondaryCommander)}," +
                    $"{SqlText(ArchiveText(mail, "serverId"))},{SqlText(ArchiveText(battle, "HFMs"))},{SqlText(ArchiveText(body, "Role"))}," +
                    $"{SqlText(ArchiveText(mail, "parentId"))},{nowJson},{nowJson},{Quote(ArchiveSerialize(report))}) " +
                    "ON CONFLICT(receiver,report_id) DO UPDATE SET revision=excluded.revision,hash=excluded.hash,report_time=excluded.report_time," +
                    "player_id=excluded.player_id,primary_commander=excluded.primary_commander,secondary_commander=excluded.secondary_commander," +
                    "server_id=excluded.server_id,formation=excluded.formation,role=excluded.role,parent_id=excluded.parent_id," +
                    "last_changed=excluded.last_changed,summary=excluded.summary");
                // The new revision row holds no raw JSON or bytes; the original is reached through
                // the link and file rows written above.
                _db.Execute($"INSERT INTO battle_revisions VALUES({Quote(receiver)},{Quote(id)},{report.Revision},{Quote(hash)}," +
                    $"{nowJson},{Quote(report.SourcePath)},{Quote(modifiedUtc.ToUniversalTime().ToString("O"))},1,'',X'')");
                // Nodes stored for the report are cleared once its current revision changes.
                _db.Execute("DELETE FROM battle_nodes WHERE " + key);
                if (historicalImport || communityImport)
                    _db.Execute(
                        $"INSERT OR IGNORE INTO report_manager_imports(receiver,report_id,revision) " +
                        $"VALUES({Quote(receiver)},{Quote(id)},{report.Revision})");
                _db.Execute("COMMIT"); Changed++;
            }
            catch { _db.Execute("ROLLBACK"); throw; }
        }
        public void Dispose() => _db.Dispose();
    }
}
