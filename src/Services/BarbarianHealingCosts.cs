/*
 * Estimates healing cost for barbarian attacks. Wounded reads the severely wounded count from each
 * entry's raw attack JSON. Calculate keeps one entry per receiver, report and attack, then sums
 * wounded counts, potions used and resources, taking both from the ledger when it has a matching
 * entry. Summary turns these totals into display strings, prefixing "≥" when some attacks lack a
 * count.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class BarbarianHealingCosts
{
    public static long? Wounded(BarbarianEntry entry)
    {
        try
        {
            using var document = JsonDocument.Parse(entry.RawAttackJson);
            // Only a non-negative whole number that fits in a long counts, so 12.5, -3 or a string
            // all give null.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("Damage", out var damage)
                && damage.ValueKind == JsonValueKind.Object
                && damage.TryGetProperty("BadHurt", out var count)
                && count.ValueKind == JsonValueKind.Number
                && count.TryGetDecimal(out var exact)
                && exact >= 0 && exact <= long.MaxValue && exact == decimal.Truncate(exact))
                return (long)exact;
        }
        catch (JsonException)
        {
            // Preserve the row; the healing calculation below simply has no value for it yet.
        }

        return null;
    }

    public static Summary Calculate(IEnumerable<BarbarianEntry> entries, AppConfiguration? configuration = null, HealingPotionLedger.Result? ledger = null)
    {
        decimal wounded = 0; decimal potionsUsed = 0m; int known = 0, unknown = 0; decimal resources = 0;
        // Repeated rows for the same attack count once, and the last occurrence wins.
        foreach (var entry in entries.GroupBy(e => (e.Receiver, e.ReportId, e.AttackId)).Select(g => g.Last()))
        {
            // A ledger entry supplies both resources and potions; without one, resources come from
            // the wounded count and potions add zero.
            if (Wounded(entry) is { } count) { wounded += count; var used = ledger?.Entries.GetValueOrDefault((entry.Receiver, HealingPotionLedger.Key(entry))); resources += used?.Resources ?? HealingResourceCosts.Calculate(count, configuration, entry.Receiver, entry.BattleAtUtc); potionsUsed += used?.Used ?? 0m; known++; }
            else unknown++;
        }
        return new(wounded, known, unknown, resources) { PotionsUsed = potionsUsed };
    }

    public sealed record Summary(decimal Wounded, int KnownAttacks, int MissingAttacks, decimal Resources)
    {
        /// <summary>
        /// The dash appears only when every attack is missing its count; 2 known and 1 missing
        /// shows "≥ 1,234".
        /// </summary>
        public string Display => KnownAttacks == 0 && MissingAttacks > 0 ? "—" : (MissingAttacks > 0 ? "≥ " : "") + Resources.ToString("N0", CultureInfo.GetCultureInfo("en-US"));
        public string PerUnit(long count) => count <= 0 || (KnownAttacks == 0 && MissingAttacks > 0) ? "—" : (MissingAttacks > 0 ? "≥ " : "") + (Resources / count).ToString("N2", CultureInfo.GetCultureInfo("en-US"));
        public decimal PotionsUsed { get; init; }
        public string Tooltip => $"{Wounded:N0} severely wounded; {PotionsUsed:N0} healing potions used (100 per unit). Remaining units use the account's configured resource cost, without buff deductions. " +
            "Combined estimated healing cost, including partial attacks; not deducted from inventory." +
            (MissingAttacks > 0 ? $" Wounded count unavailable for {MissingAttacks} attacks; displayed cost is incomplete." : "");
    }
}
