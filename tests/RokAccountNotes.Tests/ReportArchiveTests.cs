/*
 * Writes mail files in the cache's binary table format and preserves them into an archive under a
 * temporary folder through Collector. It then runs the gathering importer, the report-manager pass
 * and archive registration over them. Preserve is the one path every fixture takes, and Gathering
 * wraps it for resource mails. The second test depends on order: it archives the reports,
 * registers a scope, refreshes processing before and after the gathering import, then changes the
 * scope.
 */
using System.Buffers.Binary;
using System.Text;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using RoKMailArchive;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>The report archive side of the start: registration, the two import passes and processing.</summary>
public sealed class ReportArchiveTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// The time one day back, in milliseconds times 1000, kept as a double because Mail writes
    /// numbers only as doubles.
    /// </summary>
    private readonly double _time = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds() * 1000d;
    public void Dispose() => _folder.Dispose();

    private string Root => _folder["archive"];

    /// <summary>
    /// The receiver becomes "player_" plus the account, and the cache path is
    /// mailcache/Persistent.Mail.&lt;id&gt;; each call uses a new Collector on the same Root.
    /// </summary>
    private ArchiveRevision Preserve(string account, string id, string type, Dictionary<string, object> body) =>
        new Collector(Root).Preserve(Mail(new()
        {
            ["type"] = type, ["receiver"] = "player_" + account, ["id"] = id, ["time"] = _time, ["body"] = body
        }), Path.Combine(_folder["mailcache"], "Persistent.Mail." + id), DateTime.UtcNow);

    /// <summary>
    /// The test below reads ResType 2 back as Wood with 1200 gathered.
    /// </summary>
    private ArchiveRevision Gathering(string account, string id) => Preserve(account, id, "Rss",
        new() { ["content"] = new Dictionary<string, object> { ["ResType"] = 2d, ["ResValue"] = 1200d } });

    [Fact]
    public void GatheringImportReadsEachOriginalOnce()
    {
        Gathering("42", "g1");
        // A second receiver whose mail the run limited to account 42 must leave out.
        Gathering("7", "g2");
        var store = new GatheringStore(_folder["gathering.sqlite"], Root);
        var importer = new GatheringImportService(store);
        var first = importer.Run([new GatheringSource("42", "")], default, 140, ["42"]);
        // Only account 42's mail is added: one entry, no errors, archive not busy.
        Assert.Equal((1, 0, false), (first.Added, first.Errors, first.ArchiveBusy));
        var entry = Assert.Single(store.Read());
        Assert.Equal(("42", "Wood", 1200d), (entry.Receiver, entry.Resource, entry.GatheredAmount));
        var second = importer.Run([new GatheringSource("42", "")], default, 140, ["42"]);
        // A repeat run finds nothing new, and OriginalReads stays 1, so each archived original was
        // read once.
        Assert.False(second.HasChanges);
        Assert.Equal(1, importer.OriginalReads);
    }

    [Fact]
    public async Task CommunityPassArchivesBattlesAndProcessingCompletesThem()
    {
        // A battle report whose SelfChar PId matches the receiver 42.
        var battle = Preserve("42", "b1", "Battle", new()
            {
                ["content"] = new Dictionary<string, object>
                    { ["SelfChar"] = new Dictionary<string, object> { ["PId"] = 42d }, ["Attacks"] = new Dictionary<string, object>() }
            });
        var gathering = Gathering("42", "g1");
        var configuration = new AppConfiguration { Accounts = [new AccountSettings { RokId = "42" }] };
        var profile = _folder["profile"];
        // The store lives inside the profile folder that the registration session and Refresh use
        // later.
        var store = new GatheringStore(Path.Combine(profile, "gathering.sqlite"), Root);
        var pass = new ReportManagerImportService(store);
        var first = await pass.RunAsync([], new Progress<ReportManagerProgress>(), () => false, default, [], null);
        // Both archived reports are processed: one is imported and one is counted as existing.
        Assert.Equal((2, 1, 1, 0), (first.Processed, first.Imported, first.Existing, first.Failed));
        Assert.Equal("b1", Assert.Single(store.ReadBattleReports()).ReportId);
        // A second pass imports nothing and counts both as existing.
        var again = await pass.RunAsync([], new Progress<ReportManagerProgress>(), () => false, default, [], null);
        Assert.Equal((0, 2), (again.Imported, again.Existing));

        var session = new ArchiveRegistrationSession(Root, profile);
        Assert.True(await session.StartAsync("startup-1", NotesArchiveProcessing.Scope(configuration), default));
        // Before the gathering import, only what no import account received may be released.
        NotesArchiveProcessing.Refresh(profile, configuration, Root);
        // Before the gathering import, no report is marked completed.
        Assert.Empty(Assert.Single(ArchiveProcessing.Snapshot(Root)).Completed);
        // Imports account 42's gathering mail into the store, which lets the next Refresh complete
        // both reports.
        new GatheringImportService(store).Run(RewardImportAccounts.Accounts(configuration), default, 140, ["42"]);
        NotesArchiveProcessing.Refresh(profile, configuration, Root);
        var consumer = Assert.Single(ArchiveProcessing.Snapshot(Root));
        // The scope is the JSON array of the configured account ids.
        Assert.Equal("[\"42\"]", consumer.Scope);
        // Order() sorts the keys, so the comparison does not depend on completion order.
        Assert.Equal(new[] { BattleArchivePolicy.Key(battle), BattleArchivePolicy.Key(gathering) }, consumer.Completed.Order());
        // A changed scope (another account set) starts the registration with nothing completed.
        Assert.True(await session.EnsureAsync("[\"42\",\"7\"]", default));
        // After the scope change the consumer holds no completed keys.
        Assert.Empty(Assert.Single(ArchiveProcessing.Snapshot(Root)).Completed);
    }

    /// <summary>Writes a table in the game's mail cache format (see MailCacheReader).</summary>
    private static byte[] Mail(Dictionary<string, object> table)
    {
        // A nine-byte header, 0xFF then eight zeros, precedes the table.
        var output = new MemoryStream();
        output.Write([0xFF, 0, 0, 0, 0, 0, 0, 0, 0]);
        void Write(object value)
        {
            switch (value)
            {
                // Tag 0x03: the double's bits as eight big-endian bytes.
                case double number:
                    output.WriteByte(0x03);
                    var bits = new byte[8];
                    BinaryPrimitives.WriteInt64BigEndian(bits, BitConverter.DoubleToInt64Bits(number));
                    output.Write(bits);
                    break;
                // Tag 0x04: a byte length from BitConverter, in the machine's byte order, then the
                // UTF-8 bytes.
                case string text:
                    output.WriteByte(0x04);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    output.Write(BitConverter.GetBytes(bytes.Length));
                    output.Write(bytes);
                    break;
                // Tag 0x05: key and value pairs in dictionary order, closed by 0xFF.
                case Dictionary<string, object> nested:
                    output.WriteByte(0x05);
                    foreach (var (key, item) in nested) { Write(key); Write(item); }
                    output.WriteByte(0xFF);
                    break;
            }
        }
        // Any value that is not a double, string or dictionary writes nothing.
        Write(table);
        return output.ToArray();
    }
}
