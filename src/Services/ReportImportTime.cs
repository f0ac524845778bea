/*
 * Turns the report lower bound into second-precision UTC text in one invariant pattern, and parses
 * it back.
 */
using System.Globalization;

namespace RokAccountNotes.Services;

/// <summary>Stable UTC serializer for the inclusive report-creation lower bound.</summary>
public static class ReportImportTime
{
    private const string Pattern = "yyyy-MM-dd HH:mm:ss";

    public static string Format(DateTimeOffset value) => value.UtcDateTime.ToString(
        Pattern, CultureInfo.InvariantCulture);

    /// <summary>
    /// Input is trimmed and, since the pattern has no offset, is read as UTC.
    /// </summary>
    public static bool TryParse(string text, out DateTimeOffset value) => DateTimeOffset.TryParseExact(
        text.Trim(), Pattern, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
}
