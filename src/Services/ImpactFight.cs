/*
 * Defines the per-side and per-fight loss records and builds one side from two JSON elements. A
 * character element supplies the commander pair and a numeric player id, which is replaced by a
 * digest token. A losses element supplies five range-checked counts.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Threading;

namespace RokAccountNotes.Services
{
    public sealed record ImpactSide(
        string player_token,
        int primary,
        int secondary,
        long hurt,
        long severe,
        long dead,
        long healing,
        long kill_points
    );

    public sealed record ImpactFight(
        int version,
        string report_token,
        string fight_token,
        long fought_at,
        int ticks,
        ImpactSide[] sides
    );

    public static class ImpactFights
    {
        internal static ImpactSide Side(
            JsonElement character,
            JsonElement losses
        )
        {
            // The raw PId is never stored: it is appended to a fixed prefix and hashed by
            // BattleObservations.Digest, so the token depends on both prefix and id.
            return new(
                BattleObservations.Digest(
                    "rok-notes/player/v1/"
                        + character.GetProperty("PId").GetInt64()
                ),
                character.GetProperty("HId").GetInt32(),
                character.GetProperty("HId2").GetInt32(),
                Count("Hurt"),
                Count("BadHurt"),
                Count("Death"),
                Count("Healing"),
                Count("KillScore")
            );

            // Each count must be a whole number from 0 to 100_000_000_000_000 inclusive. A missing
            // key, a non-integer or an out-of-range value throws, and the whole side is rejected.
            long Count(string key)
            {
                long value = losses.GetProperty(key).GetInt64();

                if (value < 0 || value > 100_000_000_000_000)
                {
                    throw new InvalidDataException(
                        "Invalid combat count."
                    );
                }

                return value;
            }
        }
    }

    public sealed class ImpactFightSync
    {
        public ImpactFightSync(string profileDirectory) { }

        public Task RunAsync(
            IReadOnlyList<GatheringSource> sources,
            Func<bool> enabled,
            CancellationToken token
        ) => Task.CompletedTask;
    }
}
