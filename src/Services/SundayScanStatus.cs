/*
 * Turns a JSON Sunday scan report into a reminder text for a given instant, judged in UTC.
 * ShowTasks and ShowUrgent take that text and add hour gates on Sunday, 20:00 and 23:00 UTC, and
 * show nothing when the text is empty.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RokAccountNotes.Services;

public sealed record SundayScanStatus(DateOnly DateUtc, bool ScopeAvailable, IReadOnlyList<MissingSundayScan> Missing)
{
    public static SundayScanStatus Parse(JsonElement json) => new(
        DateOnly.ParseExact(json.GetProperty("date_utc").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
        json.GetProperty("scope_available").GetBoolean(),
        json.GetProperty("missing").EnumerateArray().Select(x => new MissingSundayScan(
            x.GetProperty("alliance").GetString()!,
            x.GetProperty("kind").GetString()!)).ToArray());

    public string Message(DateTimeOffset now)
    {
        now = now.ToUniversalTime();
        // Any weekday but Sunday, or Sunday before 01:00 UTC, yields no reminder; Sunday 00:30 UTC
        // returns empty.
        if (now.DayOfWeek != DayOfWeek.Sunday || now.Hour < 1) return "";
        // A report dated for another UTC day is treated as stale and gives the fallback text
        // instead of its list.
        if (DateUtc != DateOnly.FromDateTime(now.UtcDateTime) || !ScopeAvailable)
            return "Sunday scan status unavailable. Check the active weekly scans in A-Point Rules before midnight UTC.";
        if (Missing.Count == 0) return "";
        // One line per alliance, sorted by alliance name, with known kinds given display names and
        // repeats dropped, e.g. "A: Forts, Mad Scientist".
        return "Sunday scans still missing — save before midnight UTC:\n" + string.Join("\n", Missing
            .GroupBy(s => s.Alliance).OrderBy(g => g.Key)
            .Select(g => g.Key + ": " + string.Join(", ", g.Select(s => s.Kind switch
            {
                "mad_scientist" => "Mad Scientist",
                "forts" => "Forts",
                "master_builder" => "Master Builder",
                _ => s.Kind
            }).Distinct())));
    }

    public static bool ShowTasks(DateTimeOffset now, string message) =>
        now.UtcDateTime.DayOfWeek == DayOfWeek.Sunday && now.UtcDateTime.Hour >= 20 && message.Length > 0;

    public static bool ShowUrgent(DateTimeOffset now, string message) =>
        now.UtcDateTime.DayOfWeek == DayOfWeek.Sunday && now.UtcDateTime.Hour >= 23 && message.Length > 0;
}
