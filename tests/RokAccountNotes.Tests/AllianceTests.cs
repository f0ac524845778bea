/*
 * Builds a weekly scan status from inline JSON and checks the reminder text it produces for a
 * given time. The JSON lists AA2 twice with the same kind, so the message has to collapse
 * duplicates and group kinds per alliance.
 */
using System.Text.Json;
using RokAccountNotes.Services;
using Xunit;

namespace RokAccountNotes.Tests;

/// <summary>The alliance website's weekly scan status turned into the Sunday reminder.</summary>
public sealed class AllianceTests
{
    /// <summary>
    /// The raw string uses $$, so single braces stay literal JSON and only double braces
    /// interpolate the date and the scope flag.
    /// </summary>
    private static SundayScanStatus Status(string date, bool scope) => SundayScanStatus.Parse(JsonDocument.Parse($$"""
        { "date_utc": "{{date}}", "scope_available": {{(scope ? "true" : "false")}}, "missing": [
          { "alliance": "ZZ1", "kind": "forts" }, { "alliance": "AA2", "kind": "mad_scientist" },
          { "alliance": "AA2", "kind": "mad_scientist" }, { "alliance": "AA2", "kind": "master_builder" } ] }
        """).RootElement);

    [Fact]
    public void WeeklyStatusListsTheMissingSundayScansPerAlliance()
    {
        var sunday = new DateTimeOffset(2026, 3, 8, 21, 0, 0, TimeSpan.Zero);

        // AA2 comes before ZZ1, its mad_scientist entry appears once, and the kind keys are shown
        // as title-case names.
        Assert.Equal("Sunday scans still missing — save before midnight UTC:\nAA2: Mad Scientist, Master Builder\nZZ1: Forts",
            Status("2026-03-08", true).Message(sunday));
        // A day before the status date, the message is empty.
        Assert.Equal("", Status("2026-03-08", true).Message(sunday.AddDays(-1)));
    }

    [Fact]
    public void StatusOfAnotherDayGivesTheGenericWarning()
    {
        // The status is dated a week before the time it is checked against.
        var message = Status("2026-03-01", true).Message(new DateTimeOffset(2026, 3, 8, 12, 0, 0, TimeSpan.Zero));

        Assert.StartsWith("Sunday scan status unavailable.", message);
    }
}
