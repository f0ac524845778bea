/*
 * Builds the launch message. After an update, but not on a first install, it shows a fixed summary
 * for the new version, then adds any non-blank Manager notice, with a blank line between the two.
 */
using System.Reflection;

namespace RokAccountNotes.Services;

/// <summary>Explains the current architecture once after an update and passes on Manager notices.</summary>
public static class StartupNotices
{
    /// <summary>
    /// Drops any build metadata after '+'. The literal is used when the attribute is missing.
    /// </summary>
    public static string CurrentVersion => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "2.0.3";
    public static string? Build(string previousVersion, string currentVersion, bool firstInstall, string? managerNotice)
    {
        var notices = new List<string>();
        // Versions are compared ordinally, so any difference in the string, including case, counts
        // as an update.
        if (!firstInstall && !string.Equals(previousVersion, currentVersion, StringComparison.Ordinal))
            notices.Add($"""
            ROK Notes updated to {currentVersion}.
            
            - Report Manager handles battle and IMPACT uploads; Notes processes its reports locally.
            - Activity log: use Show detected lines to show or hide detection rows. Your choice is remembered.
            """);

        if (!string.IsNullOrWhiteSpace(managerNotice))
            notices.Add(managerNotice);

        // With no notices the result is an empty string.
        return string.Join("\n\n", notices);
    }
}
