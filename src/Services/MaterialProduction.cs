using RokAccountNotes.Models;

namespace RokAccountNotes.Services
{
    /// <summary>Converts the configured packet timer into a continuously computed raw-material yield.</summary>
    public static class MaterialProduction
    {
        /// <summary>Whole daily packets available for a packet duration in seconds below one day.</summary>
        public static int DailyPacks(int packetSeconds) => packetSeconds <= 0 ? 0 : 86400 / packetSeconds;

        /// <summary>Starts or cancels continuous production and settles backlog under the old settings first.</summary>
        public static void Configure(AccountSettings account, int? materialIndex, int packetSeconds, DateTimeOffset now)
        {
            // Material index 0 to 3 selects leather, iron ore, ebony or animal bone; null stops
            // production.
            if (materialIndex is < 0 or > 3 || packetSeconds < 0) throw new ArgumentOutOfRangeException();
            // Settling first credits elapsed days at the old material and packet rate before the
            // new settings apply.
            Tick(account, now);
            var materials = account.Materials;
            materials.ProducingMaterialIndex = materialIndex;
            materials.ProductionPacketSeconds = packetSeconds;
            materials.ProductionLastDayUtc = DateOnly.FromDateTime(now.UtcDateTime);
        }

        /// <summary>Adds gray production completed since the last settlement, without overlapping the reward log.</summary>
        public static bool Tick(AccountSettings account, DateTimeOffset now)
        {
            var materials = account.Materials;
            var today = DateOnly.FromDateTime(now.UtcDateTime);
            // The first tick only sets the starting day; nothing is credited for time before
            // production was tracked.
            if (materials.ProductionLastDayUtc is not { } previous) { materials.ProductionLastDayUtc = today; return true; }
            if (today <= previous) return false;
            var calculator = materials.Calculator;
            var rewardedThrough = calculator.RewardBaselineUtc ?? calculator.LastScanUtc;
            // Days already covered by a reward baseline or last scan are skipped, but never
            // earlier than the last settled day.
            var first = rewardedThrough is { } t ? DateOnly.FromDateTime(t.UtcDateTime) : previous;
            if (first < previous) first = previous;
            // Do not double count the day already accounted for by a scan-derived
            // production baseline.
            var days = Math.Max(0, today.DayNumber - first.DayNumber);
            if (materials.ProducingMaterialIndex is { } m && m is >= 0 and <= 3)
            {
                // Each daily pack gives 15 gray units; for example 4 packs a day over 3 days adds
                // 180.
                var gray = checked(days * (DailyPacks(materials.ProductionPacketSeconds) * 15));
                if (gray > 0)
                {
                    calculator.Owned[m][0] = checked(calculator.Owned[m][0] + gray);
                    var names = new[] { "Leather", "Iron Ore", "Ebony", "Animal Bone" };
                    // Each day is logged under its own production key, so the log holds one entry
                    // per day next to the single bulk stock change.
                    for (var day = first.AddDays(1); day <= today; day = day.AddDays(1))
                        MaterialStockCredit.Add(account, $"production:{day:yyyy-MM-dd}",
                            new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), "Material production",
                            names[m] + " (gray)", checked(DailyPacks(materials.ProductionPacketSeconds) * 15));
                    MaterialCalculatorService.ApplyToChecklist(materials, MaterialCalculatorService.Calculate(calculator), calculator.PacketDurationSeconds, now);
                    materials.ProductionLastDayUtc = today;
                    MaterialRewardBalance.NotifyChanged(account);
                    return true;
                }
            }
            // Even with no output the day advances, so later production does not back-credit idle
            // days.
            materials.ProductionLastDayUtc = today;
            return true;
        }
    }
}
