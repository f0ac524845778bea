using System;

namespace RokAccountNotes.Services;

/// <summary>Totaled state-farm visit time for one tracked farm.</summary>
public sealed record FarmTimeSummary(string Id, string Name, TimeSpan Total, int Runs, int Visits, TimeSpan LatestRun)
{
	/// <summary>
	/// Math.Max avoids division by zero, so with zero runs Total is returned unchanged; 90 minutes
	/// over 3 runs averages 30 minutes.
	/// </summary>
	public TimeSpan Average => TimeSpan.FromTicks(Total.Ticks / Math.Max(1, Runs));
}

/// <summary>One calendar day of recorded farm use for an individual tracked state.</summary>
public sealed record FarmDaySummary(DateTime Day, TimeSpan Total);
