/*
 * Builds a fixed statistics snapshot of farm runs for a reporting window, with all work done in
 * the constructor. Runs that have visits are sorted newest first. The window start is taken from a
 * day count or from the earliest visit. InRange clips each visit to the window before its time is
 * summed into the totals, the completed-run average and the per-farm summaries. Per-day totals
 * cover at most the last fourteen UTC days and use FarmRunTracker.OnDay, and Duration formats
 * spans for display.
 */
namespace RokAccountNotes.Services;

public sealed class FarmRunAnalytics
{
    public List<FarmRun> Runs { get; }
    public List<FarmTimeSummary> Farms { get; }
    public List<FarmDaySummary> Days { get; }
    public TimeSpan Total { get; }
    public TimeSpan AverageRun { get; }
    public int CompletedRuns { get; }
    public int VisitCount { get; }
    public DateTimeOffset From { get; }
    public DateTimeOffset Now { get; }

    public FarmRunAnalytics(
        IEnumerable<FarmRun> source,
        DateTimeOffset now,
        int? dayCount)
    {
        Now = now.ToUniversalTime();
        var all = source
            .Where(r => r.Visits.Count > 0)
            .OrderByDescending(r => r.StartedUtc)
            .ToList();
        // With dayCount 7 and Now on the 10th (UTC), From is midnight of the 4th (10 + 1 − 7), so
        // the window is seven calendar days including today. Without a count, From is the earliest
        // visit entry, or Now when there are no visits.
        From = dayCount is { } days
            ? new DateTimeOffset(Now.UtcDateTime.Date, TimeSpan.Zero).AddDays(1 - days)
            : (all.SelectMany(r => r.Visits).Select(v => v.EnteredUtc).DefaultIfEmpty(Now).Min());

        // Only runs with some visit time inside the window are kept, and they stay in newest-first
        // order.
        Runs = all
            .Where(r => r.Visits.Any(v => InRange(v) > TimeSpan.Zero))
            .ToList();
        Total = TimeSpan.FromTicks(Runs.Sum(r => r.Visits.Sum(v => InRange(v).Ticks)));
        VisitCount = Runs.Sum(r => r.Visits.Count(v => InRange(v) > TimeSpan.Zero));
        // A run counts as completed only if it started at or after From, finished no later than
        // Now, and ended as "Finished" or "Application closed".
        var complete = Runs
            .Where(r => r.FinishedUtc is not null &&
                r.StartedUtc >= From &&
                r.FinishedUtc <= Now &&
                r.EndReason is "Finished" or "Application closed")
            .ToList();
        CompletedRuns = complete.Count;
        // Average in-window visit time per completed run, using integer tick division, and zero
        // when no run completed.
        AverageRun = TimeSpan.FromTicks(complete.Count == 0
            ? 0
            : complete.Sum(r => r.Visits.Sum(v => InRange(v).Ticks)) / complete.Count);
        // Visits are grouped by farm id, and each group takes the name from its most recently
        // entered visit. The last value is the farm's time within Runs[0], the newest run, which
        // is never read when Runs is empty because there are then no groups.
        Farms = Runs
            .SelectMany(r => r.Visits
                .Where(v => InRange(v) > TimeSpan.Zero)
                .Select(v => (Run: r, Visit: v)))
            .GroupBy(x => x.Visit.FarmId)
            .Select(g => new FarmTimeSummary(
                g.Key,
                g.OrderByDescending(x => x.Visit.EnteredUtc).First().Visit.FarmName,
                TimeSpan.FromTicks(g.Sum(x => InRange(x.Visit).Ticks)),
                g.Select(x => x.Run).Distinct().Count(),
                g.Count(),
                TimeSpan.FromTicks(g.Where(x => x.Run == Runs[0])
                    .Sum(x => InRange(x.Visit).Ticks))))
            .OrderByDescending(f => f.Total)
            .ToList();

        // The day list starts no earlier than 13 days before today, so it holds at most 14
        // entries; a From 30 days ago gives a first day of today minus 13.
        var firstDay = From.UtcDateTime.Date < Now.UtcDateTime.Date.AddDays(-13)
            ? Now.UtcDateTime.Date.AddDays(-13)
            : From.UtcDateTime.Date;
        // Each day from firstDay to today inclusive sums every visit's share of that UTC day
        // across Runs.
        Days = Enumerable.Range(0, (Now.UtcDateTime.Date - firstDay).Days + 1)
            .Select(i => firstDay.AddDays(i))
            .Select(day => new FarmDaySummary(
                day,
                TimeSpan.FromTicks(Runs.Sum(r => r.Visits.Sum(
                    v => FarmRunTracker.OnDay(v, day, Now).Ticks)))))
            .ToList();
    }

    /// <summary>
    /// The end is LeftUtc, or Now for an open visit, capped at one hour after entry and at Now. The
    /// start is raised to From. For example, a visit entered at 09:50 and left at 10:20 with From
    /// at 10:00 gives 20 minutes.
    /// </summary>
    public TimeSpan InRange(FarmVisit visit)
    {
        var stop = FarmRunTracker.ClampEnd(visit, visit.LeftUtc ?? Now);
        if (stop > Now) stop = Now;
        var start = visit.EnteredUtc > From ? visit.EnteredUtc : From;
        return stop <= start ? TimeSpan.Zero : stop - start;
    }

    /// <summary>
    /// A span of 1 hour 5 minutes 7 seconds prints as "1h 05m 07s"; 45 minutes 7 seconds prints as
    /// "45m 07s".
    /// </summary>
    public static string Duration(TimeSpan value) => value.TotalHours >= 1
        ? $"{(int)value.TotalHours}h {value.Minutes:00}m {value.Seconds:00}s"
        : $"{(int)value.TotalMinutes}m {value.Seconds:00}s";
}
