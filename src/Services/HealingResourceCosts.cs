/*
 * Multiplies a wounded count by the receiver's per-unit resource rate from combat settings at the
 * given time, defaulting to now.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services
{
    public static class HealingResourceCosts
    {
        public const int PerWounded = 400;
        public static decimal Calculate(decimal wounded, AppConfiguration configuration, string receiver, DateTimeOffset? at = null) => wounded * CombatSettings.At(configuration, receiver, at ?? DateTimeOffset.UtcNow).ResourcesPerUnit;
    }
}
