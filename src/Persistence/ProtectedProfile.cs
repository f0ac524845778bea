/*
 * Manages the profile directory: it picks the folder (an environment override or a fixed roaming
 * folder), moves a legacy profile there once, and copies profile trees while skipping temporary,
 * journal and backup material. CreateArchive zips such a copy with a manifest of SHA-256 hashes
 * and re-verifies it before naming it final; RetainLatestDailyBackup re-checks a daily zip against
 * that manifest before deleting older ones, so both must agree on the manifest layout.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RokAccountNotes.Persistence
{
    public static class ProtectedProfile
    {
        /// <summary>
        /// An unset or empty ROK_NOTES_CONFIG_DIR falls back to the same roaming folder that
        /// ProfileSession.Name treats as the default profile.
        /// </summary>
        public static string DirectoryPath =>
            Environment.GetEnvironmentVariable("ROK_NOTES_CONFIG_DIR") is { Length: > 0 } value
                ? Path.GetFullPath(value)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RokNotesProtected");
        public static void Initialize()
        {
            // With an override set no migration runs, so custom profiles never receive legacy
            // data.
            if (!string.IsNullOrWhiteSpace(
                    Environment.GetEnvironmentVariable("ROK_NOTES_CONFIG_DIR")))
                return;
            var destination = DirectoryPath;
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            MigrateLegacyProfile(Path.Combine(roaming, "RokAccountNotes"), destination);
        }
        public static void MigrateLegacyProfile(string legacy, string destination)
        {
            // An existing destination, even an empty one, stops migration, as does a legacy folder
            // without config.json.
            if (Directory.Exists(destination)) return;
            if (!File.Exists(Path.Combine(legacy, "config.json"))) return;
            // Copying into a unique sibling and then moving it means the destination appears only
            // after the whole copy succeeded.
            var staging = destination + ".migration-" + Guid.NewGuid().ToString("N");
            CopySnapshot(legacy, staging);
            Directory.Move(staging, destination);
        }
        public static void CopySnapshot(
            string source, string destination, bool compactBackup = false)
        {
            // File.Copy without overwrite throws if the destination already holds a file of that
            // name.
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.EnumerateFiles(source))
            {
                var name = Path.GetFileName(file);
                if (compactBackup && IsHistoricalConfiguration(name)) continue;
                // Temporary files and SQLite write-ahead, shared-memory and rollback-journal
                // sidecars are left out; database files go through GatheringStore.CopyDatabase
                // rather than a raw copy.
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("-wal", StringComparison.Ordinal) ||
                    name.EndsWith("-shm", StringComparison.Ordinal) ||
                    name.EndsWith("-journal", StringComparison.Ordinal)) continue;
                var dst = Path.Combine(destination, name);
                if (name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    GatheringStore.CopyDatabase(file, dst);
                else File.Copy(file, dst, false);
            }
            foreach (var child in Directory.EnumerateDirectories(source))
            {
                var name = Path.GetFileName(child);
                if (compactBackup &&
                    (name.Equals("ocr", StringComparison.OrdinalIgnoreCase) ||
                     name.Equals("ocr-runtime-5.2.0", StringComparison.OrdinalIgnoreCase))) continue;
                // Backup, recovery and log folders are skipped in every mode, so a snapshot never
                // nests earlier backups.
                if (name is "daily-backups" or "update-backups" or "migration-backups" or "recovery" or "logs")
                    continue;
                // A junction or symbolic-link directory stops the whole copy instead of being
                // followed or skipped.
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Backup cannot follow directory links: " + child);
                CopySnapshot(child, Path.Combine(destination, name), compactBackup);
            }
        }
        /// <summary>
        /// Steps: compact snapshot into a hidden staging folder, hash each file by path relative to
        /// staging, add the manifest, zip to a .partial file, re-hash every entry, then rename to
        /// name.zip. For a staging folder holding config.json and notes\a.txt, the manifest lists
        /// two files and the zip holds three entries, the manifest being the third.
        /// </summary>
        public static string CreateArchive(string source, string category, string name)
        {
            var directory = Path.Combine(source, category);
            Directory.CreateDirectory(directory);
            var staging = Path.Combine(directory, ".staging-" + Guid.NewGuid().ToString("N"));
            var partial = Path.Combine(directory, name + "." + Guid.NewGuid().ToString("N") + ".partial");
            try
            {
                CopySnapshot(source, staging, compactBackup: true);
                var files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories)
                    .ToDictionary(file => Path.GetRelativePath(staging, file), HashFile);
                var manifest = Path.Combine(staging, "backup-manifest.json");
                File.WriteAllText(manifest, JsonSerializer.Serialize(new { Created = DateTimeOffset.UtcNow, Files = files }));
                ZipFile.CreateFromDirectory(staging, partial, CompressionLevel.SmallestSize, false);
                using (var archive = ZipFile.OpenRead(partial))
                {
                    foreach (var (file, hash) in files)
                    {
                        // Zip entry names use forward slashes, so the relative path is converted
                        // before lookup.
                        using var stream = (archive.GetEntry(file.Replace('\\', '/')) ??
                            throw new IOException("Missing archive entry: " + file)).Open();
                        if (Convert.ToHexString(SHA256.HashData(stream)) != hash)
                            throw new IOException("Backup verification failed: " + file);
                    }
                }
                var final = Path.Combine(directory, name + ".zip");
                // File.Move without overwrite throws if name.zip already exists, and the finally
                // block then deletes the partial.
                File.Move(partial, final);
                return final;
            }
            finally
            {
                // After a successful move the partial is gone, so this only clears leftovers of a
                // failed run, along with staging.
                if (File.Exists(partial)) File.Delete(partial);
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        private static string HashFile(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so each StartsWith/EndsWith pair is tested together;
        /// matches are dropped from compact backups.
        /// </summary>
        private static bool IsHistoricalConfiguration(string name) =>
            name.Equals("config.json.bak", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("config.json.layout-sync.bak", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("config.before-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("config.damaged-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("config.json.before-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Older daily zips are deleted only once the retained zip proves complete: it sits
        /// directly in the directory, has a valid daily name, has a manifest listing config.json,
        /// holds exactly one entry more than the manifest, and matches every recorded hash.
        /// </summary>
        public static void RetainLatestDailyBackup(string directory, string retained)
        {
            var root = Path.GetFullPath(directory);
            retained = Path.GetFullPath(retained);
            if (!string.Equals(Path.GetDirectoryName(retained), root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Daily backup is outside the backup directory.");
            if (!TryDailyDate(Path.GetFileName(retained), out var retainedDate))
                throw new IOException("Invalid daily backup name.");
            // Only names matching daily-yyyy-MM-dd.zip exactly take part; other files and same-day
            // or later backups are never deleted.
            var older = Directory.EnumerateFiles(root, "daily-*.zip")
                .Where(file => TryDailyDate(Path.GetFileName(file), out var date) && date < retainedDate)
                .ToArray();
            // With nothing to delete, the retained archive is not opened or verified.
            if (older.Length == 0) return;
            using var archive = ZipFile.OpenRead(retained);
            using var manifestStream = (archive.GetEntry("backup-manifest.json") ??
                throw new IOException("Missing backup manifest.")).Open();
            using var document = JsonDocument.Parse(manifestStream);
            var expected = document.RootElement.GetProperty("Files").EnumerateObject()
                .ToDictionary(
                    p => p.Name.Replace('\\', '/'),
                    p => p.Value.GetString()!,
                    StringComparer.Ordinal);
            if (!expected.ContainsKey("config.json"))
                throw new IOException("Missing configuration in backup.");
            // Folder entries, whose names end in '/', are ignored; a duplicate entry name makes
            // ToDictionary throw.
            var actualEntries = archive.Entries.Where(e => !e.FullName.EndsWith('/'))
                .ToDictionary(e => e.FullName, e => e, StringComparer.Ordinal);
            // The one extra entry is the manifest, which does not list itself.
            if (actualEntries.Count != expected.Count + 1) throw new IOException("Backup contents do not match manifest.");
            foreach (var (file, hash) in expected)
            {
                if (!actualEntries.TryGetValue(file, out var entry))
                    throw new IOException("Missing backup entry: " + file);
                using var stream = entry.Open();
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), hash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Backup checksum mismatch: " + file);
            }
            foreach (var file in older) File.Delete(file);
        }
        private static bool TryDailyDate(string name, out DateTime date) =>
            DateTime.TryParseExact(
                name, "'daily-'yyyy-MM-dd'.zip'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out date);
    }
}
