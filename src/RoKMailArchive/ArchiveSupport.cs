/*
 * Resolves archive paths, serializes access with a lock file, replaces files atomically and turns
 * the per-source index files under state/indices into revision lists. Each index maps
 * "account/reportId/sha256" to an Entry. ReadRevisions merges all indexes into one ordered list.
 * SnapshotRevisions repeats that read until a fingerprint of the index files is unchanged across
 * both the read and a brief lock acquisition. ContainedPath and IndexedPath reject paths that
 * resolve outside the root, and ContainedPath also rejects symbolic links and junctions.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RoKMailArchive;
public static class ArchivePaths
{
    public static ArchiveRevision[] Revisions(string root, string account, string? reportId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        return AllRevisions(root).Where(r => r.Account == account && (reportId is null || r.ReportId == reportId)).ToArray();
    }
    /// <summary>
    /// AllRevisions checks every original path for reparse points, while IndexedRevisions only
    /// checks the root prefix but can be cancelled.
    /// </summary>
    public static ArchiveRevision[] AllRevisions(string root) => ReadRevisions(root, true, default);
    public static ArchiveRevision[] IndexedRevisions(string root, CancellationToken cancellation = default) => ReadRevisions(root, false, cancellation);
    /// <summary>
    /// Builds a fingerprint from each index file's path, length, write time and creation time, plus
    /// removed.json or a missing marker. Paths are sorted ordinally, so the same directory state
    /// always yields the same string, and any write, addition or deletion changes it.
    /// </summary>
    internal static string IndexStamp(string root)
    {
        string directory = Path.Combine(root, "state", "indices");
        string[] files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json") : [];
        return string.Join("|", files.Append(Path.Combine(root, "state", "retention", "removed.json")).Order(StringComparer.Ordinal).Select(path =>
        {
            FileInfo info = new(path);
            return info.Exists ? $"{path}:{info.Length}:{info.LastWriteTimeUtc.Ticks}:{info.CreationTimeUtc.Ticks}" : $"{path}:missing";
        }));
    }
    /// <summary>
    /// A parse or IO failure is retried only when the fingerprint moved, which means a writer was
    /// mid-update; a failure on unchanged files is rethrown. Taking the lock for up to two seconds
    /// waits out an active writer. The using releases the lock at the end of each pass.
    /// </summary>
    public static ArchiveRevision[] SnapshotRevisions(string root, CancellationToken token = default)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            string before = IndexStamp(root);
            ArchiveRevision[] values;
            try { values = IndexedRevisions(root, token); }
            catch (Exception ex) when (ex is IOException or JsonException)
            { if (IndexStamp(root) == before) throw; continue; }
            using FileStream @lock = Acquire(root, token, TimeSpan.FromSeconds(2));
            if (IndexStamp(root) == before) return values;
        }
    }
    /// <summary>
    /// Index files are read in ordinal order. When two entries share an identity, the first file's
    /// path is kept but the smallest Modified wins. The result is ordered by Modified, then by
    /// identity.
    /// </summary>
    private static ArchiveRevision[] ReadRevisions(string root, bool validateOriginalPaths, CancellationToken cancellation)
    {
        string directory = Path.Combine(root, "state", "indices");
        if (!Directory.Exists(directory)) return [];
        var revisions = new Dictionary<string, ArchiveRevision>(StringComparer.Ordinal);
        var modified = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (string indexFile in Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            // The index file itself is checked for escape and reparse points; the returned path is
            // unused.
            ContainedPath(root, indexFile);
            Dictionary<string, Entry> entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(indexFile))
                ?? throw new InvalidDataException($"Archive index is empty: {indexFile}");
            foreach (var item in entries)
            {
                cancellation.ThrowIfCancellationRequested();
                Entry e = item.Value;
                if (e is null || string.IsNullOrWhiteSpace(e.Account) || string.IsNullOrWhiteSpace(e.ReportId) || string.IsNullOrWhiteSpace(e.File))
                    throw new InvalidDataException("Archive index contains an incomplete entry.");
                string prefix = e.Account + "/" + e.ReportId + "/";
                if (!item.Key.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Archive identity mismatch.");
                // Example: Account "alice" and ReportId "42" give the prefix "alice/42/", and the
                // remaining 64 hex characters are the hash. Lowercasing lets keys that differ only
                // in hash case collapse into one identity.
                string hash = item.Key[prefix.Length..];
                if (hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException("Invalid archive revision hash.");
                hash = hash.ToLowerInvariant();
                string file = validateOriginalPaths ? ContainedPath(root, e.File) : IndexedPath(root, e.File);
                string identity = prefix + hash;
                revisions.TryAdd(identity, new ArchiveRevision(e.Account, e.ReportId, hash, file));
                if (!modified.TryGetValue(identity, out long previous) || e.Modified < previous) modified[identity] = e.Modified;
            }
        }
        return revisions.OrderBy(p => modified[p.Key]).ThenBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToArray();
    }
    /// <summary>
    /// Same containment rule as ContainedPath, without the reparse-point walk.
    /// </summary>
    private static string IndexedPath(string root, string file)
    {
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string result = Path.GetFullPath(Path.Combine(fullRoot, file));
        return result.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? result : throw new InvalidDataException("Archive path escapes its root.");
    }
    public static byte[] ReadOriginal(string root, ArchiveRevision revision)
    {
        byte[] data = File.ReadAllBytes(ContainedPath(root, revision.File));
        // ToHexString yields uppercase, so the stored hash is compared ignoring case.
        return Convert.ToHexString(SHA256.HashData(data)).Equals(revision.Sha256, StringComparison.OrdinalIgnoreCase) ? data
            : throw new InvalidDataException("Archived original does not match its revision hash.");
    }
    public static string ContainedPath(string root, string file)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string result = Path.GetFullPath(Path.Combine(root, file));
        // The trailing separator stops a sibling such as C:\root2 from matching root C:\root.
        string prefix = root + Path.DirectorySeparatorChar;
        if (!result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive path escapes its root.");
        // Walks from the result up to, but not including, the root, testing each existing
        // component for the ReparsePoint attribute; components that do not exist are skipped.
        for (string current = result; current.Length > root.Length; current = Path.GetDirectoryName(current)!)
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Archive path contains a symbolic link or junction.");
        return result;
    }
    public static string NotesRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoKMailArchive");
    public static string WebsiteRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReportWebsiteArchive");
    public static string CaptureRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReportCaptureOutbox");
    public static string Root => NotesRoot;
    public static FileStream Lock(string root)
    {
        string path = ContainedPath(root, Path.Combine("state", "archive.lock"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes this handle exclusive, so any other open fails with a sharing
        // violation until the caller disposes the stream.
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static FileStream Acquire(string root, CancellationToken token = default, TimeSpan? timeout = null)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        for (int attempt = 0;; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return Lock(root); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                if (timeout.HasValue && watch.Elapsed >= timeout.Value) throw;
                // Backoff grows by 20 ms per attempt up to 100 ms, plus 0–19 ms of jitter: attempt
                // 0 waits 20–39 ms, and attempt 4 onward waits 100–119 ms. With a timeout, the
                // wait is clipped to the remaining time but kept at least 1 ms. Without one,
                // retries continue until cancellation.
                TimeSpan delay = TimeSpan.FromMilliseconds(Math.Min(20 * (attempt + 1), 100) + Random.Shared.Next(20));
                if (timeout.HasValue) delay = TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(delay.TotalMilliseconds, (timeout.Value - watch.Elapsed).TotalMilliseconds)));
                // Waiting on the token's handle ends the sleep early when cancellation is
                // requested.
                if (token.WaitHandle.WaitOne(delay)) token.ThrowIfCancellationRequested();
            }
        }
    }
    public static string Key(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// The path is made absolute, trailing slashes are trimmed and it is uppercased, so C:\Mail\
    /// and c:\mail produce the same key and index file.
    /// </summary>
    public static string SourceKey(string source) => Key(Path.GetFullPath(source).TrimEnd('\\', '/').ToUpperInvariant());
    public static string Index(string root, string source) => Path.Combine(root, "state", "indices", SourceKey(source) + ".json");
    public static void Write(string file, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The temp file sits in the target's directory, so the move below replaces the target in
        // one step.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Flush(true) pushes the data to disk before the rename makes it visible.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); }
            File.Move(temp, file, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void Json<T>(string file, T value) => Write(file, JsonSerializer.SerializeToUtf8Bytes(value));
    public static Dictionary<string, Entry> ReadIndex(string root, string source)
    {
        string file = Index(root, source);
        // A missing index reads as empty; an index containing JSON null throws.
        return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(file)) ?? throw new InvalidDataException("Empty archive index.") : new();
    }
    public static string[] Files(string source, string? owner = null, string? root = null)
    {
        root = Path.GetFullPath(root ?? Root);
        string prefix = root + Path.DirectorySeparatorChar;
        // Entries are optionally filtered by account and ordered by Modified. Each path gets the
        // root-prefix check but not the reparse-point walk.
        return ReadIndex(root, source).Values.Where(e => owner is null || e.Account == owner).OrderBy(e => e.Modified).Select(e =>
        { string file = Path.GetFullPath(Path.Combine(root, e.File)); return file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? file : throw new InvalidDataException("Archive path escapes its root."); }).ToArray();
    }
}
/// <summary>
/// One index value; its dictionary key carries the account, report id and content hash.
/// </summary>
public sealed record Entry(string Account, string ReportId, string File, long Modified);
public sealed record ArchiveRevision(string Account, string ReportId, string Sha256, string File);
