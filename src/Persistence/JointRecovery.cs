/*
 * Builds and checks one recovery file that holds a copied Notes profile alongside a mail archive
 * backup. Create makes the three locations absolute and keeps them apart, holds a profile session,
 * stages a payload folder, hashes every payload file into a manifest, and zips the payload and
 * manifest into a partial file. That partial file is read back through Read twice, once only
 * checking and once extracting into staging, before it is moved into place. Verify and Restore
 * share Read, which checks the manifest against the zip entries and, given a target, writes each
 * member out.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RoKMailArchive;
namespace RokAccountNotes.Persistence;
public static partial class JointRecovery
{
    /// <summary>
    /// One manifest entry: a forward-slash path relative to the payload folder, a byte length, and
    /// the uppercase hex SHA-256 of the content.
    /// </summary>
    private sealed record Item(string Path, long Length, string Hash);
    /// <summary>
    /// Serialized as joint-manifest.json; Read accepts only Version 1 and a SetId in Guid "N" form
    /// of 32 hex digits.
    /// </summary>
    private sealed record Manifest(int Version, string SetId, DateTime CreatedUtc, Item[] Files);
    private static string Hash(string file)
    {
        using FileStream s = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(s));
    }
    /// <summary>
    /// True when child equals parent or lies beneath it, ignoring case; appending the separator
    /// keeps sibling prefixes from matching, so C:\data\ab is not inside C:\data\a.
    /// </summary>
    private static bool Inside(string child, string parent) =>
        child.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        child.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Recursively lists the files under root and aborts the whole walk with an IOException if root
    /// or any entry is a reparse point, such as a symlink or junction.
    /// </summary>
    private static string[] SafeFiles(string root)
    {
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Recovery cannot follow links.");
        var files = new List<string>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Recovery cannot follow links.");
            if (Directory.Exists(entry)) files.AddRange(SafeFiles(entry));
            else files.Add(entry);
        }
        return [.. files];
    }
    /// <summary>
    /// Config.json must hold a SchemaVersion from 1 to 41, and every .sqlite or .db file in the
    /// copy is passed to GatheringStore.VerifyDatabase.
    /// </summary>
    private static void VerifyNotes(string profile)
    {
        using var json = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(profile, "config.json")));
        int schema = json.RootElement.GetProperty("SchemaVersion").GetInt32();
        if (schema is < 1 or > 41)
            throw new InvalidDataException("Unsupported Notes profile schema.");
        foreach (var db in SafeFiles(profile).Where(p =>
            p.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) ||
            p.EndsWith(".db", StringComparison.OrdinalIgnoreCase)))
            GatheringStore.VerifyDatabase(db);
    }
    public static void Create(string profile, string archive, string destination)
    {
        profile = Path.GetFullPath(profile);
        archive = Path.GetFullPath(archive);
        destination = Path.GetFullPath(destination);
        // Paths are absolute by this point, so nesting either way between profile and archive, or
        // a destination inside either one, is caught.
        if (Inside(profile, archive) || Inside(archive, profile) ||
            Inside(destination, profile) || Inside(destination, archive))
            throw new ArgumentException("Profile, archive and backup must be separate locations.");
        if (!Directory.Exists(profile) || !Directory.Exists(archive))
            throw new DirectoryNotFoundException("Recovery source is missing.");
        if (File.Exists(destination) || Directory.Exists(destination))
            throw new IOException("Recovery destination already exists.");
        // Held for the whole build and released in the finally block.
        using var guard = ProfileSession.AcquireOffline(profile);
        try
        {
            // The result is discarded; this call only fails early if the live profile contains
            // links.
            SafeFiles(profile);
            // Staging sits beside the destination with a random suffix, so the final File.Move
            // stays within the same parent directory.
            string staging = destination + ".staging-" + Guid.NewGuid().ToString("N");
            string payload = Path.Combine(staging, "payload");
            Directory.CreateDirectory(payload);
            string notes = Path.Combine(payload, "notes");
            // The profile snapshot and its check run as a callback passed to
            // ArchiveRecovery.Backup.
            ArchiveRecovery.Backup(archive, Path.Combine(payload, "archive.zip"), () =>
            {
                ProtectedProfile.CopySnapshot(profile, notes, true);
                VerifyNotes(notes);
            });
            // Backslashes become forward slashes so manifest paths match zip entry names and pass
            // Read's path rules.
            var items = SafeFiles(payload).Select(p => new Item(Path.GetRelativePath(payload, p).Replace('\\', '/'), new FileInfo(p).Length, Hash(p))).ToArray();
            var manifest = new Manifest(1, Guid.NewGuid().ToString("N"), DateTime.UtcNow, items);
            string temporary = Path.Combine(staging, "recovery.partial");
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // leaveOpen is true so the file stream outlives the zip's disposal, which writes
                // the central directory, and can then be flushed to disk.
                using (var archiveOut = new ZipArchive(file, ZipArchiveMode.Create, true))
                {
                    // archive.zip is stored uncompressed; the notes files use optimal compression.
                    foreach (var item in items)
                        archiveOut.CreateEntryFromFile(Path.Combine(payload, item.Path), item.Path,
                            item.Path == "archive.zip" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                    using Stream output = archiveOut.CreateEntry("joint-manifest.json").Open();
                    JsonSerializer.Serialize(output, manifest);
                }
                file.Flush(true);
            }
            // Reading the file back before the move shows it restores cleanly before anything
            // appears at the destination.
            Verify(temporary);
            Restore(temporary, Path.Combine(staging, "verified-restore"));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(temporary, destination);
            Directory.Delete(staging, true);
        }
        finally
        {
            guard.ReleaseMutex();
        }
    }
    public static void Verify(string backup) => Read(backup, null);
    public static void Restore(string backup, string target) => Read(backup, target);
    /// <summary>
    /// With a null target this only validates; otherwise each member is also written with
    /// CreateNew, so a file already present at the target makes it throw.
    /// </summary>
    private static void Read(string backup, string? target)
    {
        using var archive = ZipFile.OpenRead(backup);
        // Entry names that differ only by case count as duplicates.
        if (archive.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != archive.Entries.Count)
            throw new InvalidDataException("Duplicate recovery entries.");
        using Stream s = (archive.GetEntry("joint-manifest.json") ?? throw new InvalidDataException("Missing joint manifest.")).Open();
        var m = JsonSerializer.Deserialize<Manifest>(s) ?? throw new InvalidDataException("Empty joint manifest.");
        // The one extra entry counted is the manifest itself.
        if (m.Version != 1 || !Guid.TryParseExact(m.SetId, "N", out _) || m.Files == null || archive.Entries.Count != m.Files.Length + 1)
            throw new InvalidDataException("Unsupported or incomplete recovery set.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in m.Files)
        {
            // Paths must be unique and use forward slashes, contain no colon or empty, "." or ".."
            // segment, and be archive.zip or lie under notes/; for example, notes/../x fails.
            if (item == null || string.IsNullOrWhiteSpace(item.Path) || !paths.Add(item.Path) ||
                item.Path.Contains('\\') || item.Path.Contains(':') || item.Path.Split('/').Any(p => p is "" or "." or "..") ||
                (item.Path != "archive.zip" && !item.Path.StartsWith("notes/", StringComparison.Ordinal)))
                throw new InvalidDataException("Invalid recovery path.");
            var entry = archive.GetEntry(item.Path) ?? throw new InvalidDataException("Missing recovery member.");
            if (entry.Length != item.Length) throw new InvalidDataException("Recovery length mismatch.");
            // The hash is compared ordinally against uppercase hex, the form Create writes.
            using (Stream data = entry.Open())
                if (!Convert.ToHexString(SHA256.HashData(data)).Equals(item.Hash, StringComparison.Ordinal)) throw new InvalidDataException("Recovery checksum mismatch.");
            if (target != null)
            {
                string destination = ArchivePaths.ContainedPath(target, item.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using Stream source = entry.Open(); using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(output); output.Flush(true);
            }
        }
        // This is checked after the loop, so members may already have been written to the target
        // when it throws.
        if (!paths.Contains("notes/config.json") || !paths.Contains("archive.zip"))
            throw new InvalidDataException("Recovery set requires Notes and archive together.");
    }
}
