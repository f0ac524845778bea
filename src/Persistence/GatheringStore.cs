/*
 * Persists gathering, trade, reward, barbarian, bonus and fort reports in the main SQLite
 * database, one JSON payload per receiver and report id, plus attack id for barbarians. The Add
 * methods upsert inside one transaction and count the rows that sqlite3_changes reports as
 * inserted or changed. While BeginImport's transaction is open, Open hands the import thread a
 * borrowed connection so its writes join that transaction, and other threads wait on the file's
 * gate. Backup, verification and retirement of local battle-report copies also live here.
 */
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using RokAccountNotes.Services;

namespace RokAccountNotes.Persistence;

public sealed partial class GatheringStore
{
    /// <summary>
    /// Null until PruneActivityAccounts sets it, which means every account is kept.
    /// </summary>
    private volatile HashSet<string>? _activeActivityAccounts;
    private string _path;
    /// <summary>
    /// Set by BeginImport and cleared by ImportTransaction.Dispose; _importThread is the only
    /// thread that may borrow it.
    /// </summary>
    private Connection? _importConnection;
    private int _importThread;

    public GatheringStore(string path, string? sharedArchiveRoot = null)
    {
        _path = path;
        SharedArchiveRoot = sharedArchiveRoot ?? RoKMailArchive.ArchivePaths.Root;
    }
    public string SharedArchiveRoot { get; set; }

    public string DatabasePath => _path;

    /// <summary>
    /// Merges each report with its stored copy and returns how many rows were inserted or changed.
    /// </summary>
    public int AddOtherRewards(
        IEnumerable<OtherRewardReport> reports, DateTimeOffset now)
    {
        using var db = Open();
        db.Execute("BEGIN IMMEDIATE");
        int changes = 0;
        foreach (var report in reports)
        {
            OtherRewardReport? old = null;
            db.Execute("SELECT payload FROM other_rewards WHERE receiver=" +
                Quote(report.Receiver) + " AND report_id=" + Quote(report.ReportId),
                value => old = JsonSerializer.Deserialize<OtherRewardReport>(value));
            // An attachment keeps its first recorded credit time. Without one, a claimed
            // attachment already present in the stored copy is credited now, while one first seen
            // already claimed keeps the incoming value.
            var attachments = report.Attachments.Select(attachment =>
                attachment with
                {
                    CreditedAtUtc = old?.Attachments
                        .FirstOrDefault(a => a.Id == attachment.Id)?.CreditedAtUtc ??
                        (attachment.Claimed &&
                         old?.Attachments.FirstOrDefault(a => a.Id == attachment.Id) is not null
                            ? now
                            : attachment.CreditedAtUtc)
                }).ToList();
            // The two Ceroli fields keep their first stored values. LastScannedAtUtc never moves
            // back: a stored time later than now is kept.
            var combined = report with
            {
                Attachments = attachments,
                CeroliMailId = old?.CeroliMailId ?? report.CeroliMailId,
                CeroliRecipient = old?.CeroliRecipient ?? report.CeroliRecipient,
                LastScannedAtUtc = old?.LastScannedAtUtc is { } observed &&
                    observed > now
                        ? observed : now.ToUniversalTime()
            };
            // The WHERE clause skips identical payloads, so sqlite3_changes reports 0 for them.
            db.Execute(
                $"INSERT INTO other_rewards(receiver,report_id,payload) VALUES({Quote(combined.Receiver)}," +
                $"{Quote(combined.ReportId)},{Quote(JsonSerializer.Serialize(combined))}) " +
                "ON CONFLICT(receiver,report_id) DO UPDATE SET payload=excluded.payload WHERE payload<>excluded.payload");
            changes += Native.sqlite3_changes(db.Handle);
        }
        db.Execute("COMMIT");
        return changes;
    }

    public List<OtherRewardReport> ReadOtherRewards()
    {
        using var db = Open();
        var rows = new List<OtherRewardReport>();
        db.Execute("SELECT payload FROM other_rewards", value =>
            rows.Add(JsonSerializer.Deserialize<OtherRewardReport>(value)!));
        return rows;
    }

    public int AddFortReports(
        IEnumerable<FortReport> entries, DateTimeOffset? observedAt = null)
    {
        using var db = Open();
        db.Execute("BEGIN IMMEDIATE");
        int changes = 0;
        foreach (var entry in entries)
        {
            FortReport? old = null;
            db.Execute("SELECT payload FROM fort_reports WHERE " +
                "receiver=" + Quote(entry.Receiver) + " AND report_id=" + Quote(entry.ReportId),
                value => old = JsonSerializer.Deserialize<FortReport>(value));
            // Keep the first observed action point cost.
            var stored = old is null ? entry
                : entry with { ActionPointCost = old.ActionPointCost };
            // For reward reports, credit times already stored win. A newly claimed attachment is
            // credited at the report time if the report is new or the attachment was already
            // claimed; otherwise it gets observedAt, or the current time.
            if (entry.Kind == "reward")
            {
                var oldClaims = old?.ClaimedAttachmentIds().ToHashSet() ?? [];
                var oldCredits = old?.AttachmentCredits
                    .ToDictionary(p => p.Key, p => p.Value) ?? [];
                foreach (string id in entry.ClaimedAttachmentIds())
                    oldCredits.TryAdd(id, old is null || oldClaims.Contains(id)
                        ? entry.ReportAtUtc : observedAt ?? DateTimeOffset.UtcNow);
                stored = stored with { AttachmentCredits = oldCredits };
            }
            db.Execute(
                $"INSERT INTO fort_reports(receiver,report_id,payload) VALUES({Quote(stored.Receiver)}," +
                $"{Quote(stored.ReportId)},{Quote(JsonSerializer.Serialize(stored))}) " +
                "ON CONFLICT(receiver,report_id) DO UPDATE SET payload=excluded.payload WHERE payload<>excluded.payload");
            changes += Native.sqlite3_changes(db.Handle);
        }
        // fort_controls is rebuilt from every stored fort report after each batch, inside the same
        // transaction. The returned count covers fort_reports only.
        var reports = new List<FortReport>();
        db.Execute("SELECT payload FROM fort_reports",
            value => reports.Add(JsonSerializer.Deserialize<FortReport>(value)!));
        db.Execute("CREATE TABLE IF NOT EXISTS fort_controls(" +
            "receiver TEXT NOT NULL, report_id TEXT NOT NULL, payload TEXT NOT NULL, " +
            "PRIMARY KEY(receiver,report_id))");
        db.Execute("DELETE FROM fort_controls");
        foreach (var encounter in FortReportMatcher.Match(reports))
            db.Execute("INSERT INTO fort_controls(receiver,report_id,payload) VALUES(" +
                Quote(encounter.Source.Receiver) + "," + Quote(encounter.Source.ReportId) + "," +
                Quote(JsonSerializer.Serialize(encounter)) +
                ") ON CONFLICT(receiver,report_id) DO UPDATE SET payload=excluded.payload");
        db.Execute("COMMIT");
        return changes;
    }

    public List<FortReport> ReadFortReports()
    {
        using var db = Open();
        var rows = new List<FortReport>();
        db.Execute("SELECT payload FROM fort_reports",
            value => rows.Add(JsonSerializer.Deserialize<FortReport>(value)!));
        return rows;
    }

    public int Add(IEnumerable<GatheringEntry> entries)
    {
        using var db = Open();
        db.Execute("BEGIN IMMEDIATE");
        int changes = 0;
        foreach (var entry in entries)
        {
            // Existing gathering entries are never updated; only new rows are counted.
            db.Execute($"INSERT OR IGNORE INTO gathering(receiver,report_id,payload) VALUES({Quote(entry.Receiver)}," +
                $"{Quote(entry.ReportId)},{Quote(JsonSerializer.Serialize(entry))})");
            changes += Native.sqlite3_changes(db.Handle);
        }
        db.Execute("COMMIT");
        return changes;
    }

    public List<GatheringEntry> Read()
    {
        using var db = Open();
        var rows = new List<GatheringEntry>();
        db.Execute("SELECT payload FROM gathering", value =>
            rows.Add(JsonSerializer.Deserialize<GatheringEntry>(value)!));
        return rows;
    }

    public int AddBarbarians(IEnumerable<BarbarianEntry> entries)
    {
        using var db = Open();
        db.Execute("BEGIN IMMEDIATE");
        int changes = 0;
        foreach (var entry in entries)
        {
            // Barbarian rows are keyed by attack as well, so one report can hold several of them.
            db.Execute(
                $"INSERT INTO barbarian_rewards(receiver,report_id,attack_id,payload) VALUES({Quote(entry.Receiver)}," +
                $"{Quote(entry.ReportId)},{Quote(entry.AttackId)},{Quote(JsonSerializer.Serialize(entry))}) " +
                "ON CONFLICT(receiver,report_id,attack_id) DO UPDATE SET payload=excluded.payload WHERE payload<>excluded.payload");
            changes += Native.sqlite3_changes(db.Handle);
        }
        db.Execute("COMMIT");
        return changes;
    }

    public List<BarbarianEntry> ReadBarbarians()
    {
        using var db = Open();
        var rows = new List<BarbarianEntry>();
        db.Execute("SELECT payload FROM barbarian_rewards",
            value => rows.Add(JsonSerializer.Deserialize<BarbarianEntry>(value)!));
        return rows;
    }

    public int AddGatheringBonuses(
        IEnumerable<GatheringBonusEntry> entries, DateTimeOffset? observedAt = null)
    {
        using var db = Open();
        db.Execute("BEGIN IMMEDIATE");
        int changes = 0;
        foreach (var entry in entries)
        {
            GatheringBonusEntry? old = null;
            db.Execute($"SELECT payload FROM gathering_bonuses WHERE receiver={Quote(entry.Receiver)} AND report_id={Quote(entry.ReportId)}",
                value => old = JsonSerializer.Deserialize<GatheringBonusEntry>(value));
            // Uses the same credit rule as fort rewards, with claims read from the raw mail JSON.
            // Example: an attachment unclaimed at first storage and claimed now is credited at
            // observedAt.
            var oldClaims = old is null ? []
                : MailRewardAttachments.Claimed(old.RawMailJson).Select(a => a.Item1).ToHashSet();
            var credits = old?.AttachmentCredits.ToDictionary(p => p.Key, p => p.Value) ?? [];
            foreach (var (id, _) in MailRewardAttachments.Claimed(entry.RawMailJson))
                credits.TryAdd(id, old is null || oldClaims.Contains(id)
                    ? entry.ReportAtUtc : observedAt ?? DateTimeOffset.UtcNow);
            var stored = entry with { AttachmentCredits = credits };
            db.Execute(
                $"INSERT INTO gathering_bonuses(receiver,report_id,payload) VALUES({Quote(stored.Receiver)}," +
                $"{Quote(stored.ReportId)},{Quote(JsonSerializer.Serialize(stored))}) " +
                "ON CONFLICT(receiver,report_id) DO UPDATE SET payload=excluded.payload WHERE payload<>excluded.payload");
            changes += Native.sqlite3_changes(db.Handle);
        }
        db.Execute("COMMIT");
        return changes;
    }

    public List<GatheringBonusEntry> ReadGatheringBonuses()
    {
        using var db = Open();
        var rows = new List<GatheringBonusEntry>();
        db.Execute("SELECT payload FROM gathering_bonuses",
            value => rows.Add(JsonSerializer.Deserialize<GatheringBonusEntry>(value)!));
        return rows;
    }

    public int AddTrades(IEnumerable<TradeReport> reports)
    {
        using var db = Open();
        db.Execute("BEGIN IMMEDIATE");
        int changes = 0;
        foreach (var report in reports)
        {
            db.Execute($"INSERT INTO trade_reports(receiver,report_id,payload) VALUES({Quote(report.Receiver)}," +
                $"{Quote(report.ReportId)},{Quote(JsonSerializer.Serialize(report))}) " +
                "ON CONFLICT(receiver,report_id) DO UPDATE SET payload=excluded.payload WHERE payload<>excluded.payload");
            changes += Native.sqlite3_changes(db.Handle);
        }
        db.Execute("COMMIT");
        return changes;
    }

    public List<TradeReport> ReadTrades()
    {
        using var db = Open();
        var reports = new List<TradeReport>();
        db.Execute("SELECT payload FROM trade_reports", value =>
            reports.Add(JsonSerializer.Deserialize<TradeReport>(value)!));
        return reports;
    }

    /// <summary>
    /// Writes a compacted copy with VACUUM INTO from a read-only connection, then opens the copy
    /// and requires integrity_check to return ok. VACUUM INTO needs a destination that does not
    /// exist yet or is empty.
    /// </summary>
    public static void CopyDatabase(string source, string destination)
    {
        using (var db = new Connection(source, true))
            db.Execute("VACUUM INTO " + Quote(destination));
        using var backup = new Connection(destination);
        bool valid = false;
        // integrity_check returns the single row "ok" when the database is healthy and error rows
        // otherwise; getting no row at all also fails.
        backup.Execute("PRAGMA integrity_check", value =>
        {
            if (value != "ok")
                throw new IOException(value);
            valid = true;
        });
        if (!valid)
            throw new IOException("Database backup verification failed.");
    }

    /// <summary>
    /// Runs the same check on an existing file, opened read-only.
    /// </summary>
    public static void VerifyDatabase(string path)
    {
        using var db = new Connection(path, true);
        bool valid = false;
        db.Execute("PRAGMA integrity_check", value =>
        {
            if (value != "ok")
                throw new IOException(value);
            valid = true;
        });
        if (!valid)
            throw new IOException("Database integrity check returned no result.");
    }

    /// <summary>
    /// On the import thread during an import, returns a borrowed connection that shares the import
    /// handle. Otherwise it opens a gated connection, so connections opened here are serialized
    /// across threads, and creates the report tables.
    /// </summary>
    private Connection Open()
    {
        if (_importConnection is not null &&
            _importThread == Environment.CurrentManagedThreadId)
            return new Connection(_importConnection.Handle);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var db = new Connection(_path, false, true);
        try
        {
            db.Execute(
                "CREATE TABLE IF NOT EXISTS gathering(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS trade_reports(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS other_rewards(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS fort_reports(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS barbarian_rewards(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,attack_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id,attack_id))");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS gathering_bonuses(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Doubles single quotes for SQL literals, so it's becomes 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Starts the single allowed import: creates the receipt and purchase tables, begins the
    /// transaction and publishes the connection. The caller must dispose the returned transaction
    /// on this thread, which ends the borrowing and releases the gate.
    /// </summary>
    public ImportTransaction BeginImport()
    {
        if (_importConnection is not null)
            throw new InvalidOperationException("An import is already running.");
        var db = Open();
        try
        {
            db.Execute("CREATE TABLE IF NOT EXISTS archive_import_receipts_v1(" +
                "revision_key TEXT PRIMARY KEY,payload TEXT NOT NULL)");
            db.Execute("CREATE TABLE IF NOT EXISTS archive_material_purchases(" +
                "receiver TEXT NOT NULL,report_id TEXT NOT NULL,payload TEXT NOT NULL," +
                "PRIMARY KEY(receiver,report_id))");
            db.Execute("BEGIN IMMEDIATE");
            _importThread = Environment.CurrentManagedThreadId;
            _importConnection = db;
            return new ImportTransaction(this);
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the distinct (basedir, filename) pairs from the battle_report table of another SQLite
    /// file, opened read-only, checking the token on each row. Null values become empty strings.
    /// </summary>
    public static List<(string Key, string Stem)> ReadReportManagerIndex(
        string database,
        CancellationToken token)
    {
        using var db = new Connection(database, true);
        var rows = new List<(string, string)>();
        db.Execute("SELECT DISTINCT json_array(basedir,filename) FROM battle_report", json =>
        {
            token.ThrowIfCancellationRequested();
            using var document = System.Text.Json.JsonDocument.Parse(json);
            rows.Add((document.RootElement[0].GetString() ?? "",
                document.RootElement[1].GetString() ?? ""));
        });
        return rows;
    }
    /// <summary>
    /// Serializer options for archived mail: NaN and infinity literals are allowed, and nesting may
    /// go up to 128 levels.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ArchiveJson = new System.Text.Json.JsonSerializerOptions { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals, MaxDepth = 128 };
/// <summary>
/// Formats with en-US grouping and up to two decimals, so 1234.567 gives "1,234.57", 0.5 gives
/// "0.5" and -20 gives "-20".
/// </summary>
internal static string FormatAmount(decimal n) => n.ToString("#,0.##", CultureInfo.GetCultureInfo("en-US"));
    /// <summary>
    /// Checks that the archive is fully retired: integrity passes, no local copies or nodes remain,
    /// every revision has link and file rows, and every report's current revision exists. Every
    /// referenced shared original must also name its receiver and report id. Returns how many
    /// originals were checked and reports progress every 5000.
    /// </summary>
    public int VerifyRetiredBattleReports(Action<int>? progress = null)
    {
        VerifyDatabase(BattleArchivePath);
        using var db = OpenBattleArchive(BattleArchivePath);
        void Check(string sql)
        {
            db.Execute(sql, value =>
            {
                if (value != "0")
                    throw new InvalidDataException("Retired report database is incomplete.");
            });
        }
        Check("SELECT COUNT(*) FROM battle_revisions WHERE length(raw_json)>0 OR length(original_bytes)>0");
        Check("SELECT COUNT(*) FROM battle_nodes");
        // Counts revisions that lack a file row or a link row.
        Check("SELECT COUNT(*) FROM battle_revisions v LEFT JOIN shared_battle_files f ON f.receiver=v.receiver AND f.report_id=v.report_id AND f.hash=v.hash LEFT JOIN shared_battle_links l ON l.receiver=v.receiver AND l.report_id=v.report_id AND l.hash=v.hash WHERE f.file IS NULL OR l.hash IS NULL");
        // Counts reports whose current revision and hash have no matching revision row.
        Check("SELECT COUNT(*) FROM battle_reports b LEFT JOIN battle_revisions v ON v.receiver=b.receiver AND v.report_id=b.report_id AND v.revision=b.revision AND v.hash=b.hash WHERE v.hash IS NULL");
        var originals = new List<RoKMailArchive.ArchiveRevision>();
        db.Execute("SELECT json_array(receiver,report_id,hash,file) FROM shared_battle_files",
            value =>
            {
                using var document = System.Text.Json.JsonDocument.Parse(value);
                originals.Add(new RoKMailArchive.ArchiveRevision(
                    document.RootElement[0].GetString()!, document.RootElement[1].GetString()!,
                    document.RootElement[2].GetString()!,
                    RoKMailArchive.ArchivePaths.ContainedPath(SharedArchiveRoot, document.RootElement[3].GetString()!)));
            });
        int verified = 0;
        foreach (var original in originals)
        {
            var mail = MailCacheReader.Read(RoKMailArchive.ArchivePaths.ReadOriginal(
                SharedArchiveRoot, original));
            if (ArchiveText(mail, "receiver") != "player_" + original.Account ||
                ArchiveText(mail, "id") != original.ReportId)
                throw new InvalidDataException("Reference identity mismatch.");
            if (++verified % 5000 == 0)
                progress?.Invoke(verified);
        }
        return verified;
    }

    public int RetireBattleReportCopies(string backupFile, Action<int>? progress = null)
    {
        // Create the backup before acquiring the original-store lock and before opening
        // the local index. A backup failure must not abandon reconstruction locks or
        // leave the index transaction open.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(backupFile))!);
        CopyDatabase(BattleArchivePath, backupFile);
        // The shared store stays locked until the method returns, and its revisions are indexed by
        // account/report/hash.
        using var l = RoKMailArchive.ArchivePaths.Lock(SharedArchiveRoot);
        var files = RoKMailArchive.ArchivePaths.AllRevisions(SharedArchiveRoot)
            .ToDictionary(r => r.Account + "/" + r.ReportId + "/" + r.Sha256,
                r => r, StringComparer.Ordinal);
        using var db = OpenBattleArchive(BattleArchivePath);
        db.Execute("BEGIN IMMEDIATE");
        var keys = new List<(string Account, string Report, string Hash)>();
        try
        {
            db.Execute("SELECT DISTINCT json_array(receiver,report_id,hash) FROM battle_revisions",
                json =>
                {
                    using var document = System.Text.Json.JsonDocument.Parse(json);
                    keys.Add((document.RootElement[0].GetString()!,
                        document.RootElement[1].GetString()!,
                        document.RootElement[2].GetString()!));
                });
            int count = 0;
            foreach (var (account, id, hash) in keys)
            {
                // The stored hash is lowercased for the lookup, so a match needs the shared
                // listing's Sha256 in that form. Any missing original aborts the method before
                // local data changes.
                if (!files.TryGetValue(account + "/" + id + "/" + hash.ToLowerInvariant(), out var original))
                    throw new IOException("A shared original is missing; duplicate retirement was cancelled.");
                var mail = MailCacheReader.Read(RoKMailArchive.ArchivePaths.ReadOriginal(
                    SharedArchiveRoot, original));
                if (ArchiveText(mail, "receiver") != "player_" + account ||
                    ArchiveText(mail, "id") != id)
                    throw new InvalidDataException("Shared original identity mismatch.");
                // A local copy, when present, must hash to the recorded value before it may be
                // dropped.
                db.Execute(
                    $"SELECT hex(original_bytes) FROM battle_revisions WHERE receiver={Quote(account)} " +
                    $"AND report_id={Quote(id)} AND hash={Quote(hash)} AND length(original_bytes)>0",
                    hex =>
                    {
                        if (!Convert.ToHexString(SHA256.HashData(Convert.FromHexString(hex)))
                            .Equals(hash, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Local original differs from its recorded hash.");
                    });
                db.Execute($"INSERT OR IGNORE INTO shared_battle_links VALUES({Quote(account)},{Quote(id)},{Quote(hash)})");
                db.Execute(
                    $"INSERT OR REPLACE INTO shared_battle_files VALUES({Quote(account)},{Quote(id)},{Quote(hash)},{Quote(Path.GetRelativePath(SharedArchiveRoot, original.File))})");
                if (++count % 1000 == 0)
                    progress?.Invoke(count);
            }
            // Local copies and nodes are removed only after every revision has been linked and
            // checked.
            db.Execute("UPDATE battle_revisions SET raw_json='',original_bytes=X''");
            db.Execute("DELETE FROM battle_nodes");
            db.Execute("UPDATE archive_metadata SET value='2' WHERE key='schema_version'");
            db.Execute("COMMIT");
        }
        catch { db.Execute("ROLLBACK"); throw; }
        // VACUUM cannot run inside a transaction, so space is reclaimed after COMMIT and the file
        // is then checked again. Returns the number of revisions linked.
        db.Execute("VACUUM");
        VerifyDatabase(BattleArchivePath);
        return keys.Count;
    }
}

public sealed partial class GatheringStore
{
    /// <summary>
    /// A handle on the import transaction. Every method uses the store's import connection, which
    /// must still be open.
    /// </summary>
    public sealed class ImportTransaction : IDisposable
    {
        private readonly GatheringStore store;
        private bool committed;

        internal ImportTransaction(GatheringStore store) => this.store = store;

        /// <summary>
        /// Returns the receipts by key. Complete stores each receipt under its own key, so
        /// Dictionary.Add sees no duplicates.
        /// </summary>
        public Dictionary<string, ImportReceipt> Receipts()
        {
            var rows = new Dictionary<string, ImportReceipt>(StringComparer.Ordinal);
            store._importConnection!.Execute("SELECT payload FROM archive_import_receipts_v1", json =>
            {
                var receipt = JsonSerializer.Deserialize<ImportReceipt>(json)
                    ?? throw new InvalidDataException("Invalid import receipt.");
                rows.Add(receipt.Key, receipt);
            });
            return rows;
        }

        /// <summary>
        /// A receipt with a known key replaces the old one, while the first purchase stored for a
        /// report is kept.
        /// </summary>
        public void Complete(
            IEnumerable<ImportReceipt> receipts,
            IEnumerable<MaterialSupplyPurchase> purchases)
        {
            foreach (var receipt in receipts)
                store._importConnection!.Execute(
                    "INSERT OR REPLACE INTO archive_import_receipts_v1 VALUES(" +
                    Quote(receipt.Key) + "," + Quote(JsonSerializer.Serialize(receipt)) + ")");
            foreach (var purchase in purchases)
                store._importConnection!.Execute(
                    "INSERT OR IGNORE INTO archive_material_purchases VALUES(" +
                    Quote(purchase.Receiver) + "," + Quote(purchase.ReportId) + "," +
                    Quote(JsonSerializer.Serialize(purchase)) + ")");
        }

        public List<MaterialSupplyPurchase> Purchases()
        {
            var result = new List<MaterialSupplyPurchase>();
            store._importConnection!.Execute("SELECT payload FROM archive_material_purchases",
                value => result.Add(JsonSerializer.Deserialize<MaterialSupplyPurchase>(value)!));
            return result;
        }

        /// <summary>
        /// COMMIT runs on the owning connection, so the skip for borrowed connections does not
        /// apply.
        /// </summary>
        public void Commit()
        {
            store._importConnection!.Execute("COMMIT");
            committed = true;
        }

        /// <summary>
        /// Rolls back an uncommitted import, then closes the connection, which releases the gate,
        /// and clears the import fields so Open returns to normal. A second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            var db = store._importConnection;
            if (db is null)
                return;
            try
            {
                if (!committed)
                    db.Execute("ROLLBACK");
            }
            finally
            {
                db.Dispose();
                store._importConnection = null;
                store._importThread = 0;
            }
        }
    }
}
