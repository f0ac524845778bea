/*
 * Keeps one JSON registration per archive consumer under state/consumers in an archive root, and
 * reads the live set back. Register normalizes a consumer's sources and rewrites its file only
 * when the serialized bytes differ. Active drops registrations whose recorded executable no longer
 * exists. When a report-manager registration and a handover receipt are both present, Active also
 * removes the receipt's directories from the notes and notes-auto sources. RetireHelper deletes
 * all three registrations and the per-user Run entry.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace RoKMailArchive;

public static class ArchiveRegistry
{
    public static string DirectoryFor(string root) => Path.Combine(root, "state", "consumers");
    /// <summary>
    /// Each registration's consumer name is its file name without extension. Directories are
    /// matched through SourceKey, so case and trailing-separator differences still match: a receipt
    /// listing C:\Mail removes a notes source registered as c:\mail\ and keeps D:\Other.
    /// </summary>
    public static Registration[] Active(string root)
    {
        if (!Directory.Exists(DirectoryFor(root))) return [];
        var registered = Directory.GetFiles(DirectoryFor(root), "*.json")
            .Select(p => (Name: Path.GetFileNameWithoutExtension(p), Value: JsonSerializer.Deserialize<Registration>(File.ReadAllBytes(p))!))
            .Where(r => File.Exists(r.Value.Executable)).ToArray();
        string receipt = Path.Combine(root, "state", "source-handover", "accepted.json");
        bool manager = registered.Any(r => r.Name == "report-manager") && File.Exists(receipt);
        // A receipt whose JSON is literally null is rejected rather than treated as an empty list.
        string[] retired = manager ? JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(receipt)) ?? throw new InvalidDataException("Invalid source handover receipt.") : [];
        var keys = retired.Select(ArchivePaths.SourceKey).ToHashSet(StringComparer.Ordinal);
        return registered.Select(r => r.Name is "notes" or "notes-auto"
            ? r.Value with { Sources = r.Value.Sources.Where(s => !keys.Contains(ArchivePaths.SourceKey(s.Directory))).ToArray() }
            : r.Value).ToArray();
    }
    public static void Remove(string root, string consumer)
    {
        // Only these three consumer names are accepted, so the combined path cannot point outside
        // the consumers directory.
        if (consumer is not ("notes" or "notes-auto" or "report-manager")) throw new ArgumentException("Invalid archive consumer");
        string path = Path.Combine(DirectoryFor(root), consumer + ".json");
        if (File.Exists(path)) File.Delete(path);
    }
}
public static class ArchiveClient
{
    public static void Configure(string consumer, IEnumerable<Source> sources) => SourceHandover.Submit(ArchivePaths.NotesRoot, sources);
    public static void RetireHelper()
    {
        foreach (string owner in new[] { "notes", "notes-auto", "report-manager" }) ArchiveRegistry.Remove(ArchivePaths.NotesRoot, owner);
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue("RoKMailArchive", throwOnMissingValue: false);
    }
    public static void Register(string consumer, IEnumerable<Source> sources)
    {
        if (consumer is not ("notes" or "notes-auto" or "report-manager")) throw new ArgumentException("Invalid archive consumer");
        // Blank directories are dropped, paths are made absolute, accounts are de-duplicated and
        // sorted, and sources are ordered by directory. The same logical input therefore always
        // serializes to the same bytes, which makes the comparison below meaningful.
        var values = sources.Where(s => !string.IsNullOrWhiteSpace(s.Directory))
            .Select(s => s with { Directory = Path.GetFullPath(s.Directory), Accounts = s.Accounts.Distinct().Order().ToArray() })
            .OrderBy(s => s.Directory).ToArray();
        // The executable recorded here is the running process; Active ignores the registration
        // once that file is gone.
        var registration = new Registration(Environment.ProcessPath!, values);
        string file = Path.Combine(ArchivePaths.Root, "state", "consumers", consumer + ".json");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(registration);
        // An unchanged registration is not rewritten, so its file keeps its timestamp.
        if (!File.Exists(file) || !File.ReadAllBytes(file).SequenceEqual(bytes)) ArchivePaths.Write(file, bytes);
    }
    public static void Unregister(string consumer) => ArchiveRegistry.Remove(ArchivePaths.Root, consumer);
}
