/*
 * Works out what training or upgrading troops costs per unit and in total, finds how many units a
 * points target or a budget allows, and warns when planned upgrades exceed stored troops. PerUnit
 * looks up one operation's cost, and Calculate, ForPoints and ForBudget all build on it. Calculate
 * and ForBudget take the speed bonus as a percentage that scales only time. The last helpers parse
 * percentage text, match buff sources and format durations.
 */
using System.Globalization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class TrainingCalculator
{
    public static readonly string[] Types = ["Infantry", "Cavalry", "Archer", "Siege"];
    public static readonly string[] Resources = ["Food", "Wood", "Stone", "Gold"];
    /// <summary>
    /// For each target tier 1 to 5, this lists training from scratch first and then each lower
    /// tier's upgrade: Train T1, Train T2, T1 → T2, Train T3, and so on, 15 entries in all.
    /// </summary>
    public static readonly TrainingCalculator.Operation[] Operations = Enumerable.Range(1, 5).SelectMany(to => new[] { new Operation(0, to) }.Concat(Enumerable.Range(1, to - 1).Select(from => new Operation(from, to)))).ToArray();
    /// <summary>
    /// These three tables are indexed by tier, and an operation earns the To value minus the From
    /// value; for T2 → T4, points are 40 − 10 = 30.
    /// </summary>
    private static readonly int[] Points = [0, 5, 10, 20, 40, 100];
    private static readonly int[] Kvk = [0, 1, 2, 4, 8, 20];
    private static readonly int[] Power = [0, 1, 2, 3, 4, 10];

    public sealed record Operation(int From, int To)
    {
        public string Name => From == 0 ? $"Train T{To}" : $"T{From} → T{To}";
        public override string ToString() => Name;
    }

    public sealed record Cost(decimal[] Resources, decimal Seconds, int Mge, int Kvk, int Power);
    public sealed record Plan(Operation Operation, int Type, long Count);
    public sealed record Result(decimal[] Resources, decimal Seconds, decimal Mge, decimal Kvk, decimal Power, decimal Count);

    public static Cost PerUnit(Operation op, int type)
    {
        if (type is < 0 or > 3 || op.To is < 1 or > 5 || op.From < 0 || op.From >= op.To) throw new ArgumentOutOfRangeException(nameof(op));
        var (basic, stone, siegeBasic, siegeStone, gold, seconds) = (op.From, op.To) switch {
            (0, 1) => (50, 0, 60, 0, 0, 15),
            (0, 2) => (100, 75, 65, 50, 0, 30),
            (1, 2) => (50, 75, 5, 50, 0, 15),
            (0, 3) => (150, 112, 100, 75, 10, 60),
            (1, 3) => (100, 112, 40, 75, 10, 45),
            (2, 3) => (50, 37, 35, 25, 10, 30),
            (0, 4) => (300, 225, 200, 150, 20, 80),
            (1, 4) => (250, 225, 140, 150, 20, 65),
            (2, 4) => (200, 150, 135, 100, 20, 50),
            (3, 4) => (150, 113, 100, 75, 10, 20),
            (0, 5) => (800, 600, 500, 400, 400, 120),
            (1, 5) => (750, 600, 440, 400, 400, 115),
            (2, 5) => (700, 525, 435, 350, 400, 80),
            (3, 5) => (650, 488, 400, 325, 390, 60),
            (4, 5) => (500, 375, 300, 250, 380, 40),
            _ => throw new ArgumentOutOfRangeException(nameof(op))
        };
        // Entries follow the Resources order Food, Wood, Stone, Gold. For cavalry T1 → T3, basic
        // 100 becomes food 90 (minus 10 because From is 1), wood 0, stone 112, gold 10. Archers
        // mirror cavalry with food and wood swapped, and siege uses its own columns.
        var r = type switch {
            0 => new decimal[] { basic, basic, 0, gold },
            1 => new decimal[] { op.To == 1 ? 60 : op.From == 1 ? basic - 10 : basic, op.To == 1 ? 40 : 0, stone, gold },
            2 => new decimal[] { op.To == 1 ? 40 : 0, op.To == 1 ? 60 : op.From == 1 ? basic - 10 : basic, stone, gold },
            _ => new decimal[] { siegeBasic, siegeBasic, siegeStone, gold }
        };
        return new Cost(r, seconds, Points[op.To] - Points[op.From], Kvk[op.To] - Kvk[op.From], Power[op.To] - Power[op.From]);
    }

    /// <summary>
    /// Counts are multiplied into every total, but the bonus only divides the summed seconds at the
    /// end; 1000 s at 25% becomes 800 s. A negative count throws partway through the fold.
    /// </summary>
    public static Result Calculate(IEnumerable<Plan> plans, decimal bonus) => bonus < 0 ? throw new ArgumentOutOfRangeException(nameof(bonus)) : plans.Aggregate(new Result(new decimal[4], 0, 0, 0, 0, 0), (a, p) => { if (p.Count < 0) throw new ArgumentOutOfRangeException(nameof(plans)); var c = PerUnit(p.Operation, p.Type); var n = p.Count; return a with { Resources = a.Resources.Zip(c.Resources, (x, y) => x + n * y).ToArray(), Seconds = a.Seconds + n * c.Seconds, Mge = a.Mge + n * c.Mge, Kvk = a.Kvk + n * c.Kvk, Power = a.Power + n * c.Power, Count = a.Count + n }; }, a => a with { Seconds = a.Seconds / (1 + bonus / 100) });

    /// <summary>
    /// Rounds up so the target is reached: 100 points with Train T4 at 40 per unit gives 2.5, which
    /// becomes 3 units. Mge is never zero because From &lt; To and Points rises with each tier.
    /// </summary>
    public static long ForPoints(Operation op, int type, decimal target) => target < 0 ? throw new ArgumentOutOfRangeException(nameof(target)) : (long)decimal.Ceiling(target / PerUnit(op, type).Mge);
    public static long ForBudget(Operation op, int type, decimal bonus, decimal[]? resources, decimal? seconds)
    {
        if (bonus < 0 || resources is null && seconds is null || resources is not null && resources.Length != 4 || resources is not null && resources.Any(v => v < 0) || seconds < 0) throw new ArgumentException("Choose a non-negative resource or speedup budget.");
        // Count starts at long.MaxValue so each budget given can only lower it, and resources that
        // cost nothing per unit are skipped.
        var c = PerUnit(op, type); var count = (decimal)long.MaxValue;
        if (resources is not null) for (var i = 0; i < 4; i++) if (c.Resources[i] > 0) count = Math.Min(count, decimal.Floor(resources[i] / c.Resources[i]));
        // The bonus stretches the speedups: 3600 s at 50% is 5400 s, which pays for 360 Train T1
        // units at 15 s each.
        if (seconds is not null) count = Math.Min(count, decimal.Floor(seconds.Value * (1 + bonus / 100) / c.Seconds));
        return (long)count;
    }

    /// <summary>
    /// Training from scratch has no source troops, so From 0 returns 0. Missing rows or columns
    /// also give 0, and negative stored values are clamped to 0.
    /// </summary>
    public static long Owned(AccountSettings account, Operation op, int type) => op.From > 0 && account.Troops.Units.Length >= op.From && account.Troops.Units[op.From - 1].Length > type ? Math.Max(0, account.Troops.Units[op.From - 1][type]) : 0;
    /// <summary>
    /// Plans that draw on the same source tier and type are summed before the comparison, so two
    /// upgrades from T3 Infantry share one stock.
    /// </summary>
    public static IReadOnlyList<string> StockWarnings(AccountSettings account, IEnumerable<Plan> plans) => plans.Where(p => p.Operation.From > 0 && p.Count > 0).GroupBy(p => (p.Operation.From, p.Type)).Where(g => g.Sum(p => (decimal)p.Count) > Owned(account, g.First().Operation, g.Key.Type)).Select(g => $"T{g.Key.From} {Types[g.Key.Type]}: planned {g.Sum(p => (decimal)p.Count):N0}, stored {Owned(account, g.First().Operation, g.Key.Type):N0}.").ToArray();
    public static BuffModule? TrainingBuff(AccountSettings account) => CivilizationBuffSelection.TrainingBuff(account);
    /// <summary>
    /// Commas count as decimal points, so "12,5%" parses as 12.5. Negative values make the call
    /// return false.
    /// </summary>
    public static bool Percent(string text, out decimal value) => decimal.TryParse(text.Replace("%", "").Replace(",", ".").Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value >= 0;
    public static bool Included(BuffModule? buff, string extra) => buff?.Sources.Any(s => Percent(s.Value, out var v) && v > 0 && extra switch { "Rune" => s.Name.Contains("rune", StringComparison.OrdinalIgnoreCase), "Duke" => s.Name.Contains("duke", StringComparison.OrdinalIgnoreCase), "Kingdom" => s.Name.Contains("kingdom", StringComparison.OrdinalIgnoreCase), _ => false }) == true;
    /// <summary>
    /// Rounds up to whole seconds first: 90061.2 becomes 90062, shown as "1d 1h 1m 2s".
    /// </summary>
    public static string Duration(decimal seconds) => $"{decimal.Floor((seconds = decimal.Ceiling(seconds)) / 86400):N0}d {decimal.Floor(seconds % 86400 / 3600):0}h {decimal.Floor(seconds % 3600 / 60):0}m {seconds % 60:0}s";
}
