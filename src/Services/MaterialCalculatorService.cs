/*
 * Works out how many gray materials and craftings are still needed to reach a target quality, and
 * writes the result to the checklist. The state-based Calculate clamps and reads saved arrays by
 * MaterialOrder index, then calls the input-based Calculate. That method adds random chests to
 * stock, carries groups of four up to the target, and spends choice chests greedily from the
 * lowest quality upward. It then turns each material's remaining shortfall into gray units and
 * craftings. ApplyToChecklist copies the craftings per material and a ready-time estimate onto
 * MaterialChecks.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed class MaterialCalculatorInput
{
    public MaterialQuality TargetQuality { get; set; } = MaterialQuality.Gold;
    /// <summary>
    /// Every kind starts at zero required, and every kind gets five quality slots in Owned.
    /// </summary>
    public Dictionary<MaterialKind, decimal> Required { get; } = Enum.GetValues<MaterialKind>().ToDictionary(x => x, _ => 0m);
    public Dictionary<MaterialKind, int[]> Owned { get; } = Enum.GetValues<MaterialKind>().ToDictionary(x => x, _ => new int[5]);
    public int[] RandomChests { get; } = new int[5];
    public int[] ChoiceChests { get; } = new int[5];
}

public sealed record MaterialCalculationRow(
    MaterialKind Material,
    decimal Required,
    int AvailableAtTarget,
    decimal MissingAtTarget,
    long MissingGray,
    long Craftings,
    int[] ChoiceChestsUsed);

public sealed class MaterialCalculationResult
{
    public required MaterialQuality TargetQuality { get; init; }
    public required IReadOnlyList<MaterialCalculationRow> Rows { get; init; }
    public required int[] ChoiceChestsRemaining { get; init; }
    /// <summary>
    /// A material is complete when its gray shortfall is zero; non-integer targets that
    /// lower-quality leftovers can cover also count.
    /// </summary>
    public bool IsComplete => Rows.All(row => row.MissingGray == 0);
}

public static class MaterialCalculatorService
{
    /// <summary>
    /// Gray materials consumed per crafting, so 31 missing gray rounds up to (31 + 14) / 15 = 3
    /// craftings.
    /// </summary>
    private const long GradeUpCost = 15;

    /// <summary>
    /// Fixes the index of each material in saved arrays and checklist flags, and breaks ties when
    /// choice chests are assigned.
    /// </summary>
    private static readonly MaterialKind[] MaterialOrder =
    [
        MaterialKind.Leather, MaterialKind.IronOre, MaterialKind.Ebony, MaterialKind.AnimalBone
    ];

    public static void ApplyToChecklist(MaterialChecks materials, MaterialCalculationResult result, int packetSeconds, DateTimeOffset now)
    {
        if (packetSeconds < 0) throw new ArgumentOutOfRangeException(nameof(packetSeconds));
        // Expects exactly one row per material in MaterialOrder, as Calculate produces; a
        // duplicate or missing material throws.
        var rows = result.Rows.ToDictionary(row => row.Material);
        var counts = MaterialOrder.Select(material => rows[material].Craftings).ToArray();
        long total = counts.Sum();
        // No work means ready now. A zero packet duration with work left gives no estimate.
        // Otherwise 3 craftings at 600 seconds lands 1800 seconds later; checked makes an
        // overflowing product throw instead of wrapping.
        DateTimeOffset? ready = total == 0 ? now : packetSeconds == 0 ? null : now.AddSeconds(checked(total * packetSeconds));
        materials.Leather = counts[0] > 0;
        materials.Iron = counts[1] > 0;
        materials.Ebony = counts[2] > 0;
        materials.AnimalBone = counts[3] > 0;
        materials.CraftingsByMaterial = counts;
        materials.TotalCraftingsRequired = total;
        materials.PacketDurationSeconds = packetSeconds;
        materials.EstimatedReadyUtc = ready;
        materials.LastUpdatedUtc = now;
    }

    public static MaterialCalculationResult Calculate(MaterialCalculatorState state)
    {
        var input = new MaterialCalculatorInput
        {
            TargetQuality = (MaterialQuality)(Enum.IsDefined((MaterialQuality)state.TargetQuality) ? state.TargetQuality : (int)MaterialQuality.Gold)
        };
        for (int material = 0; material < MaterialOrder.Length; material++)
        {
            var kind = MaterialOrder[material];
            // A null or short array reads as zero, and negatives are clamped.
            input.Required[kind] = Math.Max(0, state.Required?.ElementAtOrDefault(material) ?? 0);
            // Wishlist gray is expressed in target-quality units, which is why Required is decimal
            // and can be fractional.
            input.Required[kind] += state.WishlistGray.ElementAtOrDefault(material) / (decimal)MaterialUnits.GrayFactor((int)input.TargetQuality);
            for (int quality = 0; quality < 5; quality++)
                input.Owned[kind][quality] = Math.Max(0, state.Owned?.ElementAtOrDefault(material)?.ElementAtOrDefault(quality) ?? 0);
        }
        for (int quality = 0; quality < 5; quality++)
        {
            input.RandomChests[quality] = Math.Max(0, state.RandomChests?.ElementAtOrDefault(quality) ?? 0);
            input.ChoiceChests[quality] = Math.Max(0, state.ChoiceChests?.ElementAtOrDefault(quality) ?? 0);
        }
        return Calculate(input);
    }

    public static MaterialCalculationResult Calculate(MaterialCalculatorInput input)
    {
        int target = (int)input.TargetQuality;
        Dictionary<MaterialKind, int[]> stock = MaterialOrder.ToDictionary(material => material, material =>
            input.Owned[material].Select(value => Math.Max(0, value)).ToArray());
        Dictionary<MaterialKind, int[]> used = MaterialOrder.ToDictionary(material => material, _ => new int[5]);

        // Random chests are split evenly over the four materials with integer division, so 9
        // chests give each material 2 and one is dropped.
        foreach (var material in stock.Keys)
            for (int quality = 0; quality < 5; quality++)
                stock[material][quality] += Math.Max(0, input.RandomChests[quality]) / 4;
        foreach (var materialStock in stock.Values) Promote(materialStock, target);

        int[] choiceRemaining = input.ChoiceChests.Select(value => Math.Max(0, value)).ToArray();

        // Counts how many choice items of this quality finish one more target-quality item, after
        // crediting lower stock below the target. The count is rounded up and is never below one.
        static int ChoiceItemsForNextTarget(int[] source, int quality, int target)
        {
            int deficit = Pow4(target);
            for (int i = 0; i < target; i++) deficit -= source[i] * Pow4(i);
            int factor = Pow4(quality);
            return Math.Max(1, (deficit + factor - 1) / factor);
        }

        for (int quality = 0; quality <= target; quality++)
        {
            while (choiceRemaining[quality] > 0)
            {
                // Only materials still short of their requirement qualify. The one needing the
                // fewest chests wins, with ties going to the earlier material.
                var candidates = stock.Keys
                    .Where(material => Enumerable.Range(0, target + 1).Sum(q => (decimal)stock[material][q] * Pow4(q)) < Math.Max(0, input.Required[material]) * Pow4(target))
                    .Select(material => new { Material = material, Needed = ChoiceItemsForNextTarget(stock[material], quality, target) })
                    .OrderBy(candidate => candidate.Needed)
                    .ThenBy(candidate => Array.IndexOf(MaterialOrder, candidate.Material))
                    .ToList();
                if (candidates.Count == 0) break;
                var candidate = candidates[0];
                decimal requiredParts = input.Required[candidate.Material] * Pow4(target) -
                    Enumerable.Range(0, target + 1).Sum(q => (decimal)stock[candidate.Material][q] * Pow4(q));
                if (requiredParts <= 0) break;
                // Uses no more than is left, no more than completes the next target item, and no
                // more than the whole remaining requirement.
                int use = Math.Min(choiceRemaining[quality], Math.Min(candidate.Needed, (int)Math.Ceiling(requiredParts / Pow4(quality))));
                stock[candidate.Material][quality] += use;
                used[candidate.Material][quality] += use;
                choiceRemaining[quality] -= use;
                // Re-promoting lets the next pass see the new target count. The loop ends when
                // this quality's chests run out or no material is short.
                Promote(stock[candidate.Material], target);
            }
        }

        var rows = MaterialOrder.Select(material =>
        {
            decimal required = Math.Max(0, input.Required[material]);
            int available = stock[material][target];
            decimal missingParts = Math.Max(0, required - available);
            int factor = Pow4(target);
            long lower = 0;
            for (int quality = 0; quality < target; quality++) lower += (long)stock[material][quality] * Pow4(quality);
            // Values the fractional target shortfall in gray units, subtracts leftover
            // lower-quality stock, rounds up and floors at zero.
            long missingGray = Math.Max(0, (long)Math.Ceiling(missingParts * factor - lower));
            long craftings = (missingGray + GradeUpCost - 1) / GradeUpCost;
            return new MaterialCalculationRow(material, required, available, missingParts, missingGray, craftings, used[material]);
        }).ToList();
        // ChoiceChestsRemaining holds the per-quality chests left after all materials were served.
        return new MaterialCalculationResult { TargetQuality = input.TargetQuality, Rows = rows, ChoiceChestsRemaining = choiceRemaining };
    }

    /// <summary>
    /// Carries every four of a quality into one of the next, leaving remainders of 0 to 3 below the
    /// target. For example, [9,1,0] with target 2 becomes [1,3,0]. Counts at the target and above
    /// are untouched.
    /// </summary>
    private static void Promote(int[] values, int target)
    {
        for (int quality = 0; quality < target; quality++)
        {
            values[quality + 1] += values[quality] / 4;
            values[quality] %= 4;
        }
    }

    private static int Pow4(int exponent) => MaterialUnits.GrayFactor(exponent);
}
