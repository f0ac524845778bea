/*
 * Keeps a JSON journal on disk of farm runs, each run a list of timed farm visits. The constructor
 * loads the journal and closes any run left open at its last-seen time with reason "Interrupted".
 * Select opens a run when none is active and switches the open visit. Tick enforces a one-hour cap
 * per visit and refreshes the last-seen time at most every 15 seconds. Finish closes the active
 * run. Each change is followed by Save, which writes a temporary file and moves it over the
 * journal.
 */
using System.IO;
using System.Text.Json;

namespace RokAccountNotes.Services;

/// <summary>
/// A null LeftUtc marks the visit still in progress.
/// </summary>
public sealed class FarmVisit
{
    public string FarmId { get; set; } = "";
    public string FarmName { get; set; } = "";
    public DateTimeOffset EnteredUtc { get; set; }
    public DateTimeOffset? LeftUtc { get; set; }
}

/// <summary>
/// A null FinishedUtc marks the run active, and LastSeenUtc is the heartbeat used to close it after
/// a restart.
/// </summary>
public sealed class FarmRun
{
    public int Number { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public string EndReason { get; set; } = "";
    public List<FarmVisit> Visits { get; set; } = [];
}

public sealed class FarmRunTracker
{
    private readonly string _path;

    public List<FarmRun> Runs { get; }
    /// <summary>
    /// Active is the last unfinished run, and Visit is the open visit inside it.
    /// </summary>
    public FarmRun? Active => Runs.LastOrDefault(run => run.FinishedUtc is null);
    public FarmVisit? Visit => Active?.Visits.LastOrDefault(visit => visit.LeftUtc is null);

    public FarmRunTracker(string path)
    {
        _path = path;
        // A missing file gives an empty list, while a file that deserializes to null throws.
        Runs = File.Exists(path)
            ? JsonSerializer.Deserialize<List<FarmRun>>(File.ReadAllText(path)) ??
                throw new InvalidDataException("The farm run journal is empty.")
            : [];
        // Closing at LastSeenUtc rather than the current time keeps the period when the app was
        // not running out of the run.
        if (Active is { } unfinished)
            Finish(unfinished.LastSeenUtc, "Interrupted");
    }

    /// <summary>
    /// Only closes any open run, with reason "Restarted"; the next Select opens a new run.
    /// </summary>
    public void Start(DateTimeOffset now) => Finish(now, "Restarted");

    public void Select(string id, string name, DateTimeOffset now)
    {
        now = now.ToUniversalTime();
        // Tick runs first, so if the open visit has passed its hour, the run ends and this
        // selection is dropped; reselecting the current farm also does nothing.
        if (Tick(now) || Visit?.FarmId == id) return;
        if (Active is null)
            Runs.Add(new()
            {
                Number = Runs.Count == 0 ? 1 : Runs.Max(run => run.Number) + 1,
                StartedUtc = now,
                LastSeenUtc = now,
            });
        // The previous visit ends at the switch time, capped at one hour after its entry.
        if (Visit is { } previous) previous.LeftUtc = ClampEnd(previous, now);
        // Active is not null here because a run was just added if none existed.
        Active!.Visits.Add(new()
        {
            FarmId = id,
            FarmName = name,
            EnteredUtc = now,
        });
        Active.LastSeenUtc = now;
        Save();
    }

    public void Finish(DateTimeOffset now, string reason = "Finished")
    {
        if (Active is not { } run) return;
        // The run ends at the open visit's clamped end, so it cannot outlast that visit's one-hour
        // cap; with no open visit it ends now.
        var stop = Visit is { } visit ? ClampEnd(visit, now) : now.ToUniversalTime();
        if (Visit is { } current) current.LeftUtc = stop;
        run.FinishedUtc = stop;
        run.LastSeenUtc = stop;
        run.EndReason = reason;
        Save();
    }

    public bool Tick(DateTimeOffset now)
    {
        if (Visit is not { } current || Active is not { } run) return false;
        // Example: for a visit entered at 10:00 and a tick at 11:02, the run is finished at 11:00
        // with "60-minute limit" and true is returned.
        if (now >= current.EnteredUtc.AddHours(1))
        {
            var limit = current.EnteredUtc.AddHours(1);
            Finish(limit, "60-minute limit");
            return true;
        }
        // The heartbeat is written at most once per 15 seconds.
        if (now >= run.LastSeenUtc.AddSeconds(15))
        {
            run.LastSeenUtc = now.ToUniversalTime();
            Save();
        }
        return false;
    }

    /// <summary>
    /// The result always lies between EnteredUtc and one hour later: for entry at 10:00, 09:59
    /// gives 10:00 and 11:30 gives 11:00.
    /// </summary>
    public static DateTimeOffset ClampEnd(FarmVisit visit, DateTimeOffset now)
    {
        if (now < visit.EnteredUtc) return visit.EnteredUtc;
        return now > visit.EnteredUtc.AddHours(1)
            ? visit.EnteredUtc.AddHours(1)
            : now.ToUniversalTime();
    }

    /// <summary>
    /// An open visit is measured up to now.
    /// </summary>
    public static TimeSpan Duration(FarmVisit visit, DateTimeOffset now)
        => ClampEnd(visit, visit.LeftUtc ?? now) - visit.EnteredUtc;

    /// <summary>
    /// Returns the overlap of the visit with the UTC day from midnight to midnight; a visit from
    /// 23:30 to 00:20 gives 30 minutes to the first day and 20 to the next.
    /// </summary>
    public static TimeSpan OnDay(FarmVisit visit, DateTime utcDay, DateTimeOffset now)
    {
        var start = new DateTimeOffset(DateTime.SpecifyKind(utcDay.Date, DateTimeKind.Utc));
        var end = start.AddDays(1);
        var stop = ClampEnd(visit, visit.LeftUtc ?? now);
        var from = visit.EnteredUtc > start ? visit.EnteredUtc : start;
        var to = stop < end ? stop : end;
        return to <= from ? TimeSpan.Zero : to - from;
    }

    /// <summary>
    /// The flushed temporary file replaces the journal in one move instead of the journal being
    /// rewritten in place.
    /// </summary>
    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        using (var stream = new FileStream(
            temp,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            JsonSerializer.Serialize(
                stream,
                Runs,
                new JsonSerializerOptions { WriteIndented = true });
            stream.Flush(true);
        }
        File.Move(temp, _path, overwrite: true);
    }
}
