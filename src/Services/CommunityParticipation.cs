/*
 * Holds the current community-participation version and notice; NeedsAcceptance always returns
 * false, and Accept records the version and time and turns off battle-observation sharing.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Documents the complete local-processing plus community-sharing scope.</summary>
public static class CommunityParticipation
{
    public const int Version = 3;
    public const string Notice = "Notes processes reports locally. Report Manager handles authorized battle and IMPACT uploads.";

    public static bool NeedsAcceptance(AppConfiguration configuration) => false;

    public static void Accept(AppConfiguration configuration, DateTimeOffset now)
    {
        configuration.CommunityParticipationVersion = Version;
        configuration.CommunityParticipationAcceptedUtc = now;
        // Accepting also sets battle-observation sharing to off, whatever its earlier value.
        configuration.ShareBattleObservations = false;
    }
}
