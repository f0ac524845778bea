/*
 * Tests check report storage: a SQLite-backed gathering store that counts and skips duplicate
 * entries, a zip backup of an archive folder that is verified and rejects altered content, and a
 * joint recovery zip built from a profile folder and an archive folder and restored into one
 * folder. Every path comes from a TempFolder indexed by file name, so tests never share files.
 */
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using RoKMailArchive;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>Report storage: GatheringStore on SQLite, the mail archive backup and the joint recovery set.</summary>
public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose afterwards, so each test gets
    /// its own folder.
    /// </summary>
    private readonly TempFolder _folder = new();
    public void Dispose() => _folder.Dispose();

    [Fact]
    public void GatheringReportsAreStoredOnce()
    {
        var store = new GatheringStore(_folder["gathering.sqlite"]);
        var at = new DateTimeOffset(2026, 10, 1, 12, 0, 0, TimeSpan.Zero);
        var entry = new GatheringEntry("42", "r1", at, 1, 150000.7, 0);
        // The second entry differs only in Amount and still is not counted, so Amount is not part
        // of what makes an entry a duplicate; Add returns the number of new rows, 1 here.
        Assert.Equal(1, store.Add([entry, entry with { Amount = 1 }]));
        // Adding an entry already stored adds nothing and returns 0.
        Assert.Equal(0, store.Add([entry]));
        var read = Assert.Single(store.Read());
        // 150000.7 reads back as 150000, not 150001, so the fraction is dropped rather than
        // rounded.
        Assert.Equal(150000, read.GatheredAmount);
        Assert.Equal("Food", read.Resource);
        // Expected not to throw on the file the store has just written.
        GatheringStore.VerifyDatabase(_folder["gathering.sqlite"]);
    }

    [Fact]
    public void ArchiveBackupVerifiesAndRejectsTampering()
    {
        var root = _folder["archive"];
        // Inside the backup the file sits under a data/ prefix, which is why the entry name at 42
        // is data/state/indices/a.json.
        var original = Path.Combine(root, "state", "indices", "a.json");
        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        File.WriteAllText(original, "{}");
        var backup = _folder["backup.zip"];
        ArchiveRecovery.Backup(root, backup);
        ArchiveRecovery.Verify(backup);

        // Swapping the entry's content from "{}" to "[]" while keeping its name shows Verify
        // checks content, not only the list of names.
        using (var zip = System.IO.Compression.ZipFile.Open(backup, System.IO.Compression.ZipArchiveMode.Update))
        {
            zip.GetEntry("data/state/indices/a.json")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("data/state/indices/a.json").Open());
            writer.Write("[]");
        }
        Assert.Throws<InvalidDataException>(() => ArchiveRecovery.Verify(backup));
        // Backup to an existing destination throws IOException instead of overwriting it.
        Assert.Throws<IOException>(() => ArchiveRecovery.Backup(root, _folder["backup.zip"]));
    }

    [Fact]
    public void JointRecoverySetHoldsNotesAndArchive()
    {
        var profile = _folder["profile"];
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, "config.json"), "{\"SchemaVersion\": 41}");
        Directory.CreateDirectory(_folder["archive"]);
        var destination = _folder["joint.zip"];
        JointRecovery.Create(profile, _folder["archive"], destination);
        JointRecovery.Restore(destination, _folder["restored"]);
        // The restored profile goes under notes/ with its content unchanged, next to archive.zip.
        Assert.Equal("{\"SchemaVersion\": 41}", File.ReadAllText(Path.Combine(_folder["restored"], "notes", "config.json")));
        Assert.True(File.Exists(Path.Combine(_folder["restored"], "archive.zip")));
        // Passing the same folder as profile and archive is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => JointRecovery.Create(profile, profile, _folder["other.zip"]));
    }
}
