/*
 * Parses version strings with three or four numeric parts, an optional leading v and an optional
 * -test.N suffix, then compares them so a release outranks test builds of the same number.
 */
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

internal static class UpdateVersion
{
    public static bool TryParse(string? value, out Version version, out int? test)
    {
        version = new Version(0, 0);
        test = null;
        Match match = Regex.Match((value ?? "").Trim(), @"^[vV]?(\d+\.\d+\.\d+(?:\.\d+)?)(?:-test\.(\d+))?$");
        if (!match.Success || !Version.TryParse(match.Groups[1].Value, out Version? parsed))
        {
            return false;
        }
        version = new Version(parsed.Major, parsed.Minor, parsed.Build, Math.Max(0, parsed.Revision));
        if (match.Groups[2].Success)
        {
            if (!int.TryParse(match.Groups[2].Value, out int beta) || beta < 1)
            {
                return false;
            }
            test = beta;
        }
        return true;
    }

    public static bool IsNewer(string? candidate, string? current)
    {
        if (!TryParse(candidate, out Version candidateVersion, out int? candidateTest) ||
            !TryParse(current, out Version currentVersion, out int? currentTest))
        {
            return false;
        }
        if (candidateVersion != currentVersion)
        {
            return candidateVersion > currentVersion;
        }
        // With equal numbers, a test candidate wins only over a lower current test, and a release
        // wins only over a current test: 2.1.0 beats 2.1.0-test.3, not the reverse.
        return candidateTest.HasValue
            ? currentTest.HasValue && candidateTest.Value > currentTest.Value
            : currentTest.HasValue;
    }

    public static bool IsPublicUpdate(string? candidate, string? current)
    {
        return TryParse(current, out Version currentVersion, out int? currentTest) &&
            !currentTest.HasValue &&
            currentVersion >= new Version(2, 0, 0, 0) &&
            TryParse(candidate, out _, out int? candidateTest) &&
            !candidateTest.HasValue &&
            IsNewer(candidate, current);
    }
}
