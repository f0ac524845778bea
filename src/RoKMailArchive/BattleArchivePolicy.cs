/*
 * Decides from a mail's time and battle content how long an archived report is kept and whether it
 * may still be imported, and removes expired revisions from the archive. Prune runs inside
 * ArchivePaths.Lock and first resumes any leftover journal at state/retention/pending.json. It
 * then walks the indexed revisions, using an expiry cache to avoid rereading originals, and writes
 * the expired ones to a new journal. Finish checks every journaled path and report again, drops
 * the matching index entries, records their keys in removed.json and deletes the folders. A
 * revision is held back while its folder has a delivery-pending marker, while some processing
 * consumer has not completed it, or while its path lies under an unbekannt folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Services;

namespace RoKMailArchive
{
    public static class BattleArchivePolicy
    {
        public const int RetentionDays = 28;
        public const int ImportDays = 24;
        public const int OtherRetentionDays = 14;
        public const int OtherImportDays = 10;

        /// <summary>
        /// True when any segment of the path relative to root is named unbekannt, ignoring case;
        /// such revisions are never expired.
        /// </summary>
        private static bool Unclassified(string root, string file) =>
            Path.GetRelativePath(root, file)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Contains("unbekannt", StringComparer.OrdinalIgnoreCase);

        public static bool DeliveryPending(string original) =>
            File.Exists(Path.Combine(Path.GetDirectoryName(original), "delivery-pending"));

        public static bool RejectImport(Dictionary<string, object> mail, DateTimeOffset now, string original) =>
            RejectImport(mail, now) && !DeliveryPending(original);

        public static bool RejectImport(Dictionary<string, object> mail, DateTimeOffset now)
        {
            // Times are in microseconds since the Unix epoch, as the comparison with milliseconds
            // times 1000 shows. Missing, non-finite or below-threshold times never reject.
            // Example: a PvP battle is rejected once it is older than 24 days, and any other mail
            // once it is older than 10.
            if (mail.GetValueOrDefault("time") is double time && double.IsFinite(time) && time > 9.466848e+14)
                return time < now.AddDays(-(IsPvp(mail) ? ImportDays : OtherImportDays)).ToUnixTimeMilliseconds() * 1000d;
            return false;
        }

        public static double Cutoff(DateTimeOffset now) => now.AddDays(-RetentionDays).ToUnixTimeMilliseconds() * 1000d;

        /// <summary>
        /// Same rule as RejectImport with the longer windows of 28 days for PvP and 14 otherwise,
        /// so an accepted import still has at least four days before it can expire.
        /// </summary>
        public static bool IsExpired(Dictionary<string, object> mail, DateTimeOffset now)
        {
            if (mail.GetValueOrDefault("time") is double time && double.IsFinite(time) && time > 9.466848e+14)
                return time < now.AddDays(-(IsPvp(mail) ? RetentionDays : OtherRetentionDays)).ToUnixTimeMilliseconds() * 1000d;
            return false;
        }

        /// <summary>
        /// A player opponent has a positive finite PId, is not flagged IsFort true, and has no
        /// nonzero NpcBType or NpcType; absent keys count as zero.
        /// </summary>
        public static bool IsPlayerOpponent(Dictionary<string, object> opponent) =>
            opponent.GetValueOrDefault("PId") is double id && double.IsFinite(id) && id > 0d
            && opponent.GetValueOrDefault("IsFort") is not true
            && !new[] { "NpcBType", "NpcType" }.Any(k => opponent.GetValueOrDefault(k) is double value && value != 0d);

        /// <summary>
        /// Same test over raw JSON; a non-object, or a missing or non-numeric PId, yields false.
        /// </summary>
        public static bool IsPlayerOpponent(JsonElement opponent)
        {
            if (opponent.ValueKind != JsonValueKind.Object || !opponent.TryGetProperty("PId", out JsonElement id)
                || id.ValueKind != JsonValueKind.Number || !id.TryGetDouble(out double value) || value <= 0d)
                return false;
            if (opponent.TryGetProperty("IsFort", out JsonElement fort) && fort.ValueKind == JsonValueKind.True) return false;
            return !new[] { "NpcBType", "NpcType" }.Any(k =>
                opponent.TryGetProperty(k, out JsonElement npc) && npc.ValueKind == JsonValueKind.Number
                && npc.TryGetDouble(out double type) && type != 0d);
        }

        /// <summary>
        /// PvP means a Battle mail whose body.content.Attacks holds at least one attack whose CIdt
        /// is a player opponent; a missing or wrongly typed level anywhere yields false.
        /// </summary>
        public static bool IsPvp(Dictionary<string, object> mail)
        {
            if (mail.GetValueOrDefault("type") as string != "Battle") return false;
            if (mail.GetValueOrDefault("body") is not Dictionary<string, object> body) return false;
            if (body.GetValueOrDefault("content") is not Dictionary<string, object> content) return false;
            if (content.GetValueOrDefault("Attacks") is not Dictionary<string, object> attacks) return false;
            return attacks.Values.OfType<Dictionary<string, object>>()
                .Any(a => a.GetValueOrDefault("CIdt") is Dictionary<string, object> opponent && IsPlayerOpponent(opponent));
        }

        /// <summary>
        /// The key is a JSON array of account, report id and lower-cased hash, so one revision
        /// gives the same string whatever the case of its hash. This is the form stored in consumer
        /// sets, receipts and the expiry cache.
        /// </summary>
        public static string Key(ArchiveRevision revision) =>
            JsonSerializer.Serialize(new[] { revision.Account, revision.ReportId, revision.Sha256.ToLowerInvariant() });

        public static string RemovedPath(string root) => Path.Combine(root, "state", "retention", "removed.json");

        public static HashSet<string> Removed(string root)
        {
            if (!File.Exists(RemovedPath(root))) return new HashSet<string>();
            return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllBytes(RemovedPath(root)))
                ?? throw new InvalidDataException("Invalid retention receipts.");
        }

        public static int Prune(string root, DateTimeOffset now)
        {
            using (ArchivePaths.Lock(root))
            {
                ArchiveProcessing.Consumer[] consumers = ArchiveProcessing.Snapshot(root);
                string pending = Path.Combine(root, "state", "retention", "pending.json");
                int removed = 0;
                // A leftover journal is finished first. If Finish declined it, the file remains
                // and this run stops without scanning, so a second journal is never written over
                // it.
                if (File.Exists(pending)) removed += Finish(root, pending);
                if (File.Exists(pending)) return removed;

                string cachePath = Path.Combine(root, "state", "retention", "expiry-v2.json");
                // The cache maps revision keys to expiry times in microseconds, or to null when
                // there is no usable time. It is rebuilt as next on each run, so keys for vanished
                // or expired revisions drop out.
                Dictionary<string, double?> cache = File.Exists(cachePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, double?>>(File.ReadAllBytes(cachePath)) ?? throw new InvalidDataException("Invalid retention cache.")
                    : new Dictionary<string, double?>();
                var next = new Dictionary<string, double?>();
                var expired = new List<ArchiveRevision>();

                foreach (ArchiveRevision revision in ArchivePaths.IndexedRevisions(root, default))
                {
                    string key = Key(revision);
                    if (Unclassified(root, revision.File))
                    {
                        // A null expiry never compares below now, so unclassified revisions stay
                        // cached and untouched.
                        next[key] = null;
                        continue;
                    }
                    if (!cache.TryGetValue(key, out double? expiry))
                    {
                        Dictionary<string, object> mail = MailCacheReader.Read(ArchivePaths.ReadOriginal(root, revision));
                        CheckIdentity(mail, revision);
                        // Expiry adds the retention days converted at 8.64e+10 microseconds per
                        // day; for example, a PvP mail at time t expires at t + 28 × 8.64e+10.
                        expiry = mail.GetValueOrDefault("time") is double time && double.IsFinite(time) && time > 9.466848e+14
                            ? time + (IsPvp(mail) ? RetentionDays : OtherRetentionDays) * 8.64e+10
                            : null;
                    }
                    // A null expiry makes the lifted comparison false, so reports without a valid
                    // time are kept.
                    if (!DeliveryPending(revision.File) && !ArchiveProcessing.Pending(consumers, revision)
                        && expiry < now.ToUnixTimeMilliseconds() * 1000d)
                    {
                        // The cached expiry is used only to pick candidates. The original is
                        // reread and must still be expired; otherwise the whole run throws before
                        // anything is deleted.
                        Dictionary<string, object> mail = MailCacheReader.Read(ArchivePaths.ReadOriginal(root, revision));
                        CheckIdentity(mail, revision);
                        if (!IsExpired(mail, now)) throw new InvalidDataException("Retention metadata differs from original.");
                        expired.Add(revision);
                        continue;
                    }
                    next[key] = expiry;
                }

                if (expired.Count > 0)
                {
                    // The journal stores paths relative to root so that Finish can resolve them
                    // again through ContainedPath.
                    ArchivePaths.Json(pending, expired.Select(r => r with { File = Path.GetRelativePath(root, r.File) }).ToArray());
                    removed += Finish(root, pending);
                }
                // The cache is written after Finish, so if Finish throws, the old cache remains.
                ArchivePaths.Json(cachePath, next);
                return removed;
            }
        }

        private static void CheckIdentity(Dictionary<string, object> mail, ArchiveRevision revision)
        {
            if (mail.GetValueOrDefault("receiver") as string != "player_" + revision.Account
                || mail.GetValueOrDefault("id") as string != revision.ReportId)
                throw new InvalidDataException("Retention identity mismatch.");
        }

        private static int Finish(string root, string pending)
        {
            ArchiveProcessing.Consumer[] consumers = ArchiveProcessing.Snapshot(root);
            ArchiveRevision[] journal = JsonSerializer.Deserialize<ArchiveRevision[]>(File.ReadAllBytes(pending))
                ?? throw new InvalidDataException("Invalid retention journal.");
            // If any journaled report still on disk has become pending for a consumer or lies
            // under an unbekannt folder, the whole journal is left for a later run and 0 is
            // returned.
            if (journal.Any(r => File.Exists(ArchivePaths.ContainedPath(root, r.File))
                && (ArchiveProcessing.Pending(consumers, r) || Unclassified(root, ArchivePaths.ContainedPath(root, r.File)))))
                return 0;

            HashSet<string> keys = journal.Select(Key).ToHashSet();
            var directories = new List<string>();
            foreach (ArchiveRevision revision in journal)
            {
                string original = ArchivePaths.ContainedPath(root, revision.File);
                string folder = Path.GetDirectoryName(original);
                string accountPrefix = "acc" + Path.DirectorySeparatorChar + revision.Account + Path.DirectorySeparatorChar;
                // Each entry must point at an original.mail inside a folder named after its hash,
                // under acc/<account>/ relative to root; anything else aborts before any change is
                // made.
                if (Path.GetFileName(original) != "original.mail"
                    || !Path.GetFileName(folder).Equals(revision.Sha256, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetRelativePath(root, original).StartsWith(accountPrefix, StringComparison.Ordinal))
                    throw new InvalidDataException("Unsafe retention directory.");
                // A missing original is accepted, so a journal that was interrupted after deletion
                // can be finished again.
                if (File.Exists(original))
                {
                    Dictionary<string, object> mail = MailCacheReader.Read(ArchivePaths.ReadOriginal(root, revision));
                    CheckIdentity(mail, revision);
                    if (!IsExpired(mail, DateTimeOffset.UtcNow) || DeliveryPending(original))
                        throw new InvalidDataException("Retention journal contains an unexpired report.");
                }
                if (Directory.Exists(folder)) ValidateTree(root, folder);
                directories.Add(folder);
            }

            var indices = new Dictionary<string, Dictionary<string, Entry>>();
            HashSet<string> expiredDirectories = directories.ToHashSet(StringComparer.OrdinalIgnoreCase);
            string indexDirectory = Path.Combine(root, "state", "indices");
            foreach (string indexPath in Directory.Exists(indexDirectory) ? Directory.GetFiles(indexDirectory, "*.json") : Array.Empty<string>())
            {
                ArchivePaths.ContainedPath(root, indexPath);
                Dictionary<string, Entry> index = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(indexPath))
                    ?? throw new InvalidDataException("Invalid archive index.");
                foreach (KeyValuePair<string, Entry> item in index.ToArray())
                {
                    Entry entry = item.Value;
                    // The hash is taken from the index key after its last slash, so an index entry
                    // is matched to the journal through the same Key format.
                    var revision = new ArchiveRevision(entry.Account, entry.ReportId, item.Key.Substring(item.Key.LastIndexOf('/') + 1), entry.File);
                    if (keys.Contains(Key(revision)))
                        index.Remove(item.Key);
                    else if (expiredDirectories.Contains(Path.GetDirectoryName(ArchivePaths.ContainedPath(root, entry.File))))
                        throw new InvalidDataException("Retained report shares an expired directory.");
                }
                indices[indexPath] = index;
            }

            // Receipts and rewritten indices are saved before folders are deleted, and the journal
            // is removed last, so an interruption leaves the journal for Prune to resume.
            HashSet<string> receipts = Removed(root);
            receipts.UnionWith(keys);
            ArchivePaths.Json(RemovedPath(root), receipts);
            foreach (KeyValuePair<string, Dictionary<string, Entry>> index in indices)
                ArchivePaths.Json(index.Key, index.Value);
            foreach (string folder in directories.Distinct(StringComparer.OrdinalIgnoreCase))
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            File.Delete(pending);
            return journal.Length;
        }

        /// <summary>
        /// Recursively passes every entry under the folder through ContainedPath before the tree is
        /// deleted.
        /// </summary>
        private static void ValidateTree(string root, string folder)
        {
            ArchivePaths.ContainedPath(root, folder);
            foreach (string child in Directory.EnumerateFileSystemEntries(folder))
            {
                ArchivePaths.ContainedPath(root, child);
                if (Directory.Exists(child)) ValidateTree(root, child);
            }
        }
    }
}
