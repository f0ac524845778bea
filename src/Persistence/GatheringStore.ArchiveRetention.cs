/*
 * Applies a retention receipt file from shared archive storage to the battle archive database.
 * Each listed (receiver, report id, hash) version is removed from every per-version table, and
 * reports left with no version are dropped. Reports whose current version was removed are
 * re-pointed at their newest remaining version, rebuilt from its original mail. The receipt file's
 * SHA-256 is kept in archive_metadata, so an unchanged file is applied only once. IndexPvpReports
 * separately fills in missing battle_pvp classifications for each report's current hash.
 */
using System.IO;
using System.Security.Cryptography;
using RokAccountNotes.Services;

namespace RokAccountNotes.Persistence;

public sealed partial class GatheringStore
{
    public void ReconcileArchiveRetention()
    {
        string receipt = RoKMailArchive.BattleArchivePolicy.RemovedPath(SharedArchiveRoot);
        // No receipt file means nothing has been expired, and the archive is left as it is.
        if (!File.Exists(receipt))
            return;
        byte[] bytes = File.ReadAllBytes(receipt);
        // Convert.ToHexString gives uppercase hex. The same string is written to archive_metadata
        // at the end, so an identical file is recognised here and skipped.
        string digest = Convert.ToHexString(SHA256.HashData(bytes));
        using var db = OpenBattleArchive(BattleArchivePath);
        string? previous = null;
        db.Execute("SELECT value FROM archive_metadata WHERE key='retention_receipts_hash'", v => previous = v);
        if (previous == digest)
            return;
        // The file is a JSON array of strings, and each string is itself a JSON array of three
        // strings. A null top level is rejected here; a bad element throws inside the transaction,
        // so nothing is applied.
        string[]? removed = System.Text.Json.JsonSerializer.Deserialize<string[]>(bytes)
            ?? throw new InvalidDataException("Invalid retention receipts.");
        db.Execute("BEGIN IMMEDIATE");
        try
        {
            // The temporary table exists only on this connection and goes away when it closes. Its
            // primary key collapses duplicate receipts.
            db.Execute(
                "CREATE TEMP TABLE expired_versions(" +
                "receiver TEXT,report_id TEXT,hash TEXT,PRIMARY KEY(receiver,report_id,hash))");
            foreach (var payload in removed)
            {
                string[]? key = System.Text.Json.JsonSerializer.Deserialize<string[]>(payload);
                if (key is null || key.Length != 3 || key.Any(string.IsNullOrEmpty))
                    throw new InvalidDataException("Invalid retention identity.");
                // Hashes are uppercased here and compared with upper(hash) below, so lowercase and
                // uppercase receipts match the same stored row.
                db.Execute(
                    $"INSERT OR IGNORE INTO expired_versions VALUES({Quote(key[0])},{Quote(key[1])},{Quote(key[2].ToUpperInvariant())})");
            }
            // Queue rows are deleted first because foreign keys are on and report_manager_imports
            // references battle_revisions; deleting the revisions first would fail.
            db.Execute(
                "DELETE FROM report_manager_imports WHERE (receiver,report_id,revision) IN " +
                "(SELECT v.receiver,v.report_id,v.revision FROM battle_revisions v JOIN expired_versions e " +
                "ON e.receiver=v.receiver AND e.report_id=v.report_id AND e.hash=upper(v.hash))");
            foreach (string table in new[] { "battle_revisions", "shared_battle_links", "shared_battle_files", "battle_pvp" })
                db.Execute(
                    $"DELETE FROM {table} WHERE EXISTS(SELECT 1 FROM expired_versions e " +
                    $"WHERE e.receiver={table}.receiver AND e.report_id={table}.report_id AND e.hash=upper({table}.hash))");
            // Nodes and reports are removed only when no revision of the report remains. Nodes go
            // before reports because they reference them.
            db.Execute("DELETE FROM battle_nodes WHERE NOT EXISTS(SELECT 1 FROM battle_revisions v " +
                "WHERE v.receiver=battle_nodes.receiver AND v.report_id=battle_nodes.report_id)");
            db.Execute("DELETE FROM battle_reports WHERE NOT EXISTS(SELECT 1 FROM battle_revisions v " +
                "WHERE v.receiver=battle_reports.receiver AND v.report_id=battle_reports.report_id)");
            var repair = new List<BattleArchiveSummary>();
            // Finds reports that still have revisions but whose recorded current revision and hash
            // are gone. Example: revisions 1 (hash A) and 2 (hash B) with B expired leave the
            // report pointing at 2/B, so it is rebuilt from 1/A.
            db.Execute("SELECT summary FROM battle_reports b WHERE NOT EXISTS(" +
                "SELECT 1 FROM battle_revisions v WHERE v.receiver=b.receiver AND v.report_id=b.report_id AND v.revision=b.revision AND v.hash=b.hash)",
                s => repair.Add(System.Text.Json.JsonSerializer.Deserialize<BattleArchiveSummary>(s)!));
            foreach (var old in repair)
            {
                string key = "receiver=" + Quote(old.Receiver) + " AND report_id=" + Quote(old.ReportId);
                int revision = 0; string hash = "";
                // At least one revision exists for every report here, because reports with none
                // were deleted above, so these defaults are always overwritten.
                db.Execute("SELECT json_array(revision,hash) FROM battle_revisions WHERE " + key + " ORDER BY revision DESC LIMIT 1",
                    s => { using var d = System.Text.Json.JsonDocument.Parse(s); revision = d.RootElement[0].GetInt32(); hash = d.RootElement[1].GetString()!; });
                string? relative = null;
                db.Execute("SELECT file FROM shared_battle_files WHERE " + key + " AND hash=" + Quote(hash),
                    s => relative = s);
                // The original is found through its recorded shared file, or else by scanning the
                // report's revision folder for a matching hash. If neither turns it up, the whole
                // reconciliation rolls back.
                var archived = relative is null
                    ? RoKMailArchive.ArchivePaths.Revisions(SharedArchiveRoot, old.Receiver, old.ReportId)
                        .FirstOrDefault(r => r.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))
                      ?? throw new IOException("Retained revision unavailable.")
                    : new RoKMailArchive.ArchiveRevision(old.Receiver, old.ReportId, hash,
                        RoKMailArchive.ArchivePaths.ContainedPath(SharedArchiveRoot, relative));
                var mail = MailCacheReader.Read(RoKMailArchive.ArchivePaths.ReadOriginal(SharedArchiveRoot, archived));
                if (ArchiveText(mail, "receiver") != "player_" + old.Receiver ||
                    ArchiveText(mail, "id") != old.ReportId)
                    throw new InvalidDataException("Retained identity mismatch.");
                var battle = ArchiveTable(ArchiveTable(ArchiveTable(mail, "body"), "content"), "SelfChar");
                // Only revision, hash, report time, player and commander fields are refreshed from
                // the original. The server, formation, role and parent columns keep their earlier
                // values.
                var summary = old with {
                    Revision = revision, Hash = hash, ReportTime = ArchiveNumber(mail, "time"),
                    PlayerId = ArchiveText(battle, "PId"), PrimaryCommander = ArchiveText(battle, "HId"),
                    SecondaryCommander = ArchiveText(battle, "HId2") };
                db.Execute($"UPDATE battle_reports SET revision={revision},hash={Quote(hash)},report_time={SqlNumber(summary.ReportTime)}," +
                    $"player_id={SqlText(summary.PlayerId)},primary_commander={SqlText(summary.PrimaryCommander)}," +
                    $"secondary_commander={SqlText(summary.SecondaryCommander)},summary={Quote(ArchiveSerialize(summary))} WHERE {key}");
            }
            // The digest is written inside the same transaction, so any failure leaves no digest
            // behind and the next call retries the whole file.
            db.Execute("INSERT OR REPLACE INTO archive_metadata VALUES('retention_receipts_hash'," +
                Quote(digest) + ")");
            db.Execute("COMMIT");
        }
        catch
        {
            db.Execute("ROLLBACK");
            throw;
        }
    }

    /// <summary>
    /// For every report without a battle_pvp row for its current hash, classifies the current
    /// revision as PvP or not. Reports whose revision row cannot be found are skipped; read and
    /// checksum errors propagate. Each insert commits on its own.
    /// </summary>
    private void IndexPvpReports()
    {
        using var db = OpenBattleArchive(BattleArchivePath);
        var missing = new List<BattleArchiveSummary>();
        db.Execute("SELECT summary FROM battle_reports b WHERE NOT EXISTS(" +
            "SELECT 1 FROM battle_pvp p WHERE p.receiver=b.receiver AND p.report_id=b.report_id AND p.hash=b.hash)",
            s => missing.Add(System.Text.Json.JsonSerializer.Deserialize<BattleArchiveSummary>(s)!));
        foreach (var r in missing)
            if (ReadBattleRevision(r.Receiver, r.ReportId, r.Revision) is { } archived)
            {
                bool pvp = RoKMailArchive.BattleArchivePolicy.IsPvp(
                    MailCacheReader.Read(archived.OriginalBytes));
                db.Execute($"INSERT OR REPLACE INTO battle_pvp VALUES({Quote(r.Receiver)},{Quote(r.ReportId)},{Quote(r.Hash)},{(pvp ? 1 : 0)})");
            }
    }
}
