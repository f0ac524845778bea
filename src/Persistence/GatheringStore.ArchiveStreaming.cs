/*
 * Keeps a per-account activity log in the main gathering database. RecordActivity compares each
 * incoming observation with the payload last stored for its source key in activity_sources and
 * appends an activity_log row only for real changes, describing any balance differences.
 * ArchiveActivityLog moves the live log into a new archive named by a GUID and its time, and files
 * unarchived booking journal rows under the same id. Entries dated at or before the latest archive
 * are filed straight into that archive. PruneActivityAccounts sets which accounts KeepActivity
 * keeps and deletes the rows of all other accounts.
 */
namespace RokAccountNotes.Persistence;

public sealed partial class GatheringStore
{
    /// <summary>
    /// Opens the main database through Open, which may hand back a borrowed import connection, and
    /// adds the activity tables. The connection is disposed if creating the schema fails.
    /// </summary>
    private GatheringStore.Connection OpenActivity()
    {
        var db = Open();
        try
        {
            db.Execute(
                "CREATE TABLE IF NOT EXISTS activity_sources(" +
                "source_key TEXT PRIMARY KEY,payload TEXT NOT NULL)");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS activity_archives(" +
                "id TEXT PRIMARY KEY,archived_at INTEGER NOT NULL)");
            db.Execute(
                "CREATE TABLE IF NOT EXISTS activity_archive_entries(" +
                "archive_id TEXT NOT NULL,sequence INTEGER NOT NULL,account TEXT NOT NULL," +
                "at INTEGER NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(archive_id,sequence))");
            db.Execute(
                "CREATE INDEX IF NOT EXISTS activity_archive_time " +
                "ON activity_archive_entries(archive_id,at DESC,sequence DESC)");
            // AUTOINCREMENT stops sequence numbers being reused after rows move to an archive, so
            // (archive_id, sequence) stays unique.
            db.Execute(
                "CREATE TABLE IF NOT EXISTS activity_log(" +
                "sequence INTEGER PRIMARY KEY AUTOINCREMENT,account TEXT NOT NULL,at INTEGER NOT NULL,payload TEXT NOT NULL)");
            db.Execute(
                "CREATE INDEX IF NOT EXISTS activity_account_time ON activity_log(account,at DESC,sequence DESC)");
            db.Execute(
                "CREATE INDEX IF NOT EXISTS activity_time ON activity_log(at DESC,sequence DESC)");
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    public int RecordActivity(
        IEnumerable<ActivityObservation> observations,
        DateTimeOffset observedUtc)
    {
        using var db = OpenActivity();
        db.Execute("BEGIN IMMEDIATE");
        int added = 0;
        long archivedAt = 0;
        string? archiveId = null;
        // Execute passes callbacks only the first column, so id and ticks are joined with '|' here
        // and split apart again. The GUID ids contain no '|'. With no archive, archiveId stays
        // null and nothing is filed late.
        db.Execute("SELECT id || '|' || archived_at FROM activity_archives ORDER BY archived_at DESC LIMIT 1",
            value =>
            {
                int separator = value.IndexOf('|');
                archiveId = value[..separator];
                archivedAt = long.Parse(value[(separator + 1)..],
                    System.Globalization.CultureInfo.InvariantCulture);
            });

        foreach (var item in observations)
        {
            if (!KeepActivity(item.AccountId))
                continue;
            var payload = System.Text.Json.JsonSerializer.Serialize(item);
            string? previous = null;
            // An identical payload for the same source key means nothing changed since the last
            // call.
            db.Execute("SELECT payload FROM activity_sources WHERE source_key=" + Quote(item.Key),
                value => previous = value);
            if (previous == payload)
                continue;
            var old = previous is null ? null :
                System.Text.Json.JsonSerializer.Deserialize<ActivityObservation>(previous);
            // An observation that changed only its time keeps the first persisted record.
            if (old is not null &&
                System.Text.Json.JsonSerializer.Serialize(item with { AtUtc = old.AtUtc }) == previous)
                continue;
            // An entry goes into the latest archive when it was observed at or before that
            // archive's time, or when it is a first observation whose own time is at or before it.
            bool lateArchive = archiveId is not null && (observedUtc.UtcTicks <= archivedAt ||
                old is null && item.AtUtc.UtcTicks <= archivedAt);

            var details = item.Details;
            if (item.Balances is not null)
            {
                var keys = item.Balances.Keys;
                // Keys from both snapshots are compared, with a missing side counting as 0. A
                // first observation keeps only non-zero balances; a later one keeps only balances
                // that changed.
                var changes = keys
                    .Union(old?.Balances?.Keys
                           ?? Enumerable.Empty<string>())
                    .Select(key => (key,
                        before: old?.Balances?.GetValueOrDefault(key) ?? 0,
                        after: item.Balances.GetValueOrDefault(key)))
                    .Where(p => old is null ? p.after != 0 : p.before != p.after)
                    .ToList();
                // When balances and details are both unchanged, no entry is written.
                // activity_sources then keeps the older payload, because the loop continues before
                // the upsert.
                if (old is not null && changes.Count == 0 && old.Details == item.Details)
                    continue;
                // Example: old Food 100 and new Food 150, Wood 20 append "Food: +50 (100 → 150);
                // Wood: +20 (0 → 20)". A drop from 100 to 80 shows "-20", with the minus sign
                // coming from FormatAmount.
                details += "\n" + string.Join(
                    "; ",
                    changes.Select(p => old is null
                        ? $"{p.key}: {FormatAmount(p.after)}"
                        : $"{p.key}: " +
                          $"{(p.after >= p.before ? "+" : "")}" +
                          $"{FormatAmount(p.after - p.before)} " +
                          $"({FormatAmount(p.before)} → {FormatAmount(p.after)})"));
            }
            else if (old is not null)
            {
                // Observations without balances record the previous action and details instead.
                details += $"\nPrevious: {old.Action} — {old.Details}";
            }

            /*
              A first observation keeps its native time; a later change
              is dated when it was observed. A first observation older
              than a minute is marked as inferred.
            */
            bool inferred = old is null && item.AtUtc < observedUtc.AddMinutes(-1);
            string action = old is null ? item.Action : "Updated: " + item.Action;
            if (item.Balances is not null && old is null)
                action = "Initial recorded balance: " + item.Action;
            DateTimeOffset observed = old is null ? item.AtUtc : observedUtc;
            // Sequence is 0 in the stored JSON; readers replace it with the row's sequence column.
            var entry = new ActivityEntry(
                0,
                item.AccountId,
                observed,
                observedUtc,
                action,
                details.Trim(),
                inferred);
            db.Execute(
                $"INSERT INTO activity_log(account,at,payload) VALUES({Quote(item.AccountId)},{observed.UtcTicks}," +
                $"{Quote(System.Text.Json.JsonSerializer.Serialize(entry))})");
            // The row is inserted first so that AUTOINCREMENT assigns its sequence. It is then
            // copied into the archive with that sequence and removed from the live log.
            if (lateArchive)
            {
                long sequence = 0;
                db.Execute("SELECT last_insert_rowid()",
                    value => sequence = long.Parse(value,
                        System.Globalization.CultureInfo.InvariantCulture));
                db.Execute(
                    $"INSERT INTO activity_archive_entries SELECT {Quote(archiveId!)},sequence,account,at,payload FROM activity_log WHERE sequence={sequence}");
                db.Execute($"DELETE FROM activity_log WHERE sequence={sequence}");
            }
            // The source payload is updated after logging, so the next call compares against this
            // observation.
            db.Execute(
                $"INSERT INTO activity_sources(source_key,payload) VALUES({Quote(item.Key)},{Quote(payload)}) " +
                "ON CONFLICT(source_key) DO UPDATE SET payload=excluded.payload");
            added++;
        }

        db.Execute("COMMIT");
        // Returns how many entries were written, whether to the live log or to an archive.
        return added;
    }

    /// <summary>
    /// Uses the booking journal connection so both logs are archived in one transaction. No archive
    /// row is created when both are empty. Activity rows leave activity_log, while booking rows are
    /// copied to booking_journal_archive and stay in booking_journal tagged with the archive id.
    /// </summary>
    public void ArchiveActivityLog(DateTimeOffset now)
    {
        using var db = OpenBookingJournal();
        db.Execute("BEGIN IMMEDIATE");
        bool hasEntries = false;
        db.Execute("SELECT 1 FROM activity_log LIMIT 1", _ => hasEntries = true);
        db.Execute("SELECT 1 FROM booking_journal WHERE archive_id='' LIMIT 1",
            _ => hasEntries = true);
        if (hasEntries)
        {
            string id = Guid.NewGuid().ToString("N");
            db.Execute($"INSERT INTO activity_archives(id,archived_at) VALUES({Quote(id)},{now.UtcTicks})");
            db.Execute("INSERT INTO activity_archive_entries SELECT " + Quote(id) +
                ",sequence,account,at,payload FROM activity_log");
            db.Execute("DELETE FROM activity_log");
            db.Execute("INSERT INTO booking_journal_archive " +
                "SELECT " + Quote(id) + ",source_key,account,at,payload " +
                "FROM booking_journal WHERE archive_id=''");
            db.Execute("UPDATE booking_journal SET archive_id=" + Quote(id) +
                " WHERE archive_id=''");
        }
        db.Execute("COMMIT");
    }

    public List<ActivityArchive> ReadActivityArchives()
    {
        using var db = OpenActivity();
        var result = new List<ActivityArchive>();
        // Newest archives come first; archived_at holds UTC ticks.
        db.Execute("SELECT id || '|' || archived_at FROM activity_archives ORDER BY archived_at DESC",
            value =>
            {
                int separator = value.IndexOf('|');
                result.Add(new ActivityArchive(
                    value[..separator],
                    new DateTimeOffset(long.Parse(
                        value[(separator + 1)..],
                        System.Globalization.CultureInfo.InvariantCulture),
                        TimeSpan.Zero)));
            });
        return result;
    }

    /// <summary>
    /// Pages through the live log or one archive, newest first by time and then by sequence.
    /// Example: limit 0 becomes 1, limit 1000 becomes 500, and a negative offset becomes 0.
    /// </summary>
    public List<ActivityEntry> ReadActivity(
        string? account = null,
        int offset = 0,
        int limit = 200,
        string? archiveId = null,
        IReadOnlySet<string>? visibleAccounts = null,
        DateTime? utcDate = null)
    {
        using var db = OpenActivity();
        var result = new List<ActivityEntry>();
        // An empty string is added to the visible set so that entries without an account stay
        // visible.
        string scopedAccounts = visibleAccounts is null
            ? "" : "AND account IN (" + string.Join(",",
                visibleAccounts.Append("").Select(Quote)) + ")";
        // The calendar date of utcDate is read as a UTC day and matched as the half-open tick
        // range from that midnight to the next one.
        if (utcDate is { } day)
            scopedAccounts += $" AND at >= {day.Date.Ticks} AND at < {day.Date.AddDays(1).Ticks}";
        db.Execute(
            $"SELECT sequence || '|' || payload FROM {(archiveId is null ? "activity_log" : "activity_archive_entries")} " +
            $"WHERE {(archiveId is null ? "1=1" : "archive_id=" + Quote(archiveId))} " +
            $"{(account is null ? "" : "AND account=" + Quote(account))} " +
            $"{scopedAccounts} " +
            "ORDER BY at DESC,sequence DESC LIMIT " +
            $"{Math.Clamp(limit, 1, 500)} OFFSET {Math.Max(0, offset)}",
            value =>
            {
                // Splits at the first '|': the sequence never contains one, but the payload may.
                int separator = value.IndexOf('|');
                result.Add(System.Text.Json.JsonSerializer.Deserialize<ActivityEntry>(value[(separator + 1)..])!
                    with { Sequence = long.Parse(value[..separator],
                        System.Globalization.CultureInfo.InvariantCulture) });
            });
        return result;
    }

    public List<string> ActivityAccounts(string? archiveId = null)
    {
        using var db = OpenActivity();
        var accounts = new List<string>();
        db.Execute(
            $"SELECT DISTINCT account FROM {(archiveId is null ? "activity_log" : "activity_archive_entries")} " +
            $"{(archiveId is null ? "" : "WHERE archive_id=" + Quote(archiveId))} ORDER BY account",
            accounts.Add);
        return accounts;
    }

    /// <summary>
    /// Entries without an account are always kept. Before PruneActivityAccounts runs, the set is
    /// null and every account is kept. The volatile field is read once, so a single call sees one
    /// consistent set.
    /// </summary>
    private bool KeepActivity(string account)
    {
        var active = _activeActivityAccounts;
        return string.IsNullOrEmpty(account) || active is null || active.Contains(account);
    }

    /// <summary>
    /// Replaces the kept set with the trimmed, non-blank names, compared ordinally, then deletes
    /// activity and booking rows for every other account. An empty input keeps only rows whose
    /// account is empty.
    /// </summary>
    public void PruneActivityAccounts(IEnumerable<string> accounts)
    {
        var active = _activeActivityAccounts = accounts
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToHashSet(StringComparer.Ordinal);
        using var db = OpenBookingJournal();
        string quoted = string.Join(",", active.Append("").Select(Quote));
        db.Execute("BEGIN IMMEDIATE");
        foreach (string table in new[]
        {
            "activity_log", "activity_archive_entries",
            "booking_journal", "booking_journal_archive",
            "booking_balance_state"
        })
            db.Execute($"DELETE FROM {table} WHERE account NOT IN ({quoted})");
        var remove = new List<string>();
        // Keys are collected first and deleted after the SELECT finishes, so activity_sources does
        // not change while sqlite3_exec is still reading it.
        db.Execute("SELECT payload FROM activity_sources", payload =>
        {
            var observation = System.Text.Json.JsonSerializer
                .Deserialize<ActivityObservation>(payload);
            if (observation is not null && !KeepActivity(observation.AccountId))
                remove.Add(observation.Key);
        });
        foreach (string key in remove)
            db.Execute("DELETE FROM activity_sources WHERE source_key=" + Quote(key));
        db.Execute("COMMIT");
    }
}
