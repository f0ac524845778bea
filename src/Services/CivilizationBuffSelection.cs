/*
 * Swaps the civilization buff contained in imported buff totals for a selected one.
 * RememberImported records which civilization an import included; ApplyMilitary adds march bonuses
 * that subtract that contribution and add the selected civilization's effects; TrainingBuff
 * rebuilds the training speed module the same way. The imported contribution comes from a module's
 * Civilization Feature source when it parses, otherwise from the catalog using the remembered
 * civilization id.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class CivilizationBuffSelection
{
    /// <summary>
    /// Only fills gaps: ids already set are kept, so modules keep the civilization they were
    /// imported with.
    /// </summary>
    public static void RememberImported(AccountSettings account)
    {
        account.CivilizationBuffId ??= account.CivilizationId;
        foreach (var module in account.Buffs.Military.Concat(account.Buffs.Economic))
            module.IncludedCivilizationBuffId ??= account.CivilizationBuffId;
    }

    public static void ApplyMilitary(
        MarchStatsResult result,
        IReadOnlyList<BuffModule> modules,
        int selectedId,
        IEnumerable<string> troopTypes,
        bool included,
        int? fallbackIncludedId)
    {
        var types = troopTypes.Distinct().ToArray();
        // Each module's imported contribution is subtracted once, using the first troop type whose
        // parsed stat is a rate; the break stops further types for that module.
        if (included)
        {
            foreach (var module in modules)
            {
                foreach (var type in types)
                {
                    if (!MarchStatsCalculator.TryParse(module.Name + " " + module.Total, type, out var stat, out _, out var rateStat) || !rateStat)
                        continue;
                    var feature = module.Sources.FirstOrDefault(s =>
                        s.Name.Equals("Civilization Feature", StringComparison.OrdinalIgnoreCase));
                    if (feature is not null && TrainingCalculator.Percent(feature.Value, out var imported))
                        result.Bonuses.Add(new("Civilization Buff · remove imported contribution", stat, -imported, true, null));
                    else
                    {
                        // Without a parseable Civilization Feature source, negated catalog effects
                        // for the matching stat are used, from the module's remembered
                        // civilization, else the fallback id, else id 0.
                        foreach (var effect in CivilizationCatalog.Get(
                            module.IncludedCivilizationBuffId ?? fallbackIncludedId ?? 0).Buffs)
                        {
                            var bonus = CivilizationCatalog.DirectBonus(effect.BuffId, effect.Parameter, type, "");
                            if (bonus is not null && bonus.Stat == stat)
                                result.Bonuses.Add(bonus with
                                {
                                    Source = "Civilization Buff · remove imported contribution",
                                    Value = -bonus.Value
                                });
                        }
                    }
                    break;
                }
            }
        }
        // Each selected effect is added for the first troop type giving a direct bonus; effects no
        // type can use are listed as excluded.
        var selected = CivilizationCatalog.Get(selectedId);
        foreach (var effect in selected.Buffs)
        {
            var bonus = types.Select(t => CivilizationCatalog.DirectBonus(
                effect.BuffId, effect.Parameter, t, "Civilization Buff · " + selected.Name)).FirstOrDefault(b => b is not null);
            if (bonus is not null) result.Bonuses.Add(bonus);
            else result.Excluded.Add($"Civilization Buff · {selected.Name}: effect {effect.BuffId} is not calculated automatically for this march.");
        }
    }

    public static BuffModule? TrainingBuff(AccountSettings account)
    {
        var existing = account.Buffs.Economic.FirstOrDefault(b =>
            b.Name.Equals("Training Speed", StringComparison.OrdinalIgnoreCase) ||
            b.Key == "training-speed");
        // Sums a civilization's effects whose BuffId is 2200, scaling each Parameter by 100, so
        // 0.05 contributes 5.
        decimal Bonus(int id) => CivilizationCatalog.Get(id).Buffs
            .Where(b => b.BuffId == 2200)
            .Sum(b => b.Parameter * 100);
        var selectedId = account.CivilizationBuffId ?? account.CivilizationId;
        var current = Bonus(selectedId);
        // Without an existing module, one is created only when the selected civilization gives a
        // nonzero bonus.
        if (existing is null)
            return current == 0 ? null : new BuffModule
            {
                Key = "training-speed",
                Name = "Training Speed",
                Total = BuffImportService.Format(current, true)
            };

        // A total that does not parse is returned unchanged, with no adjustment.
        if (!TrainingCalculator.Percent(existing.Total, out var total))
            return existing;
        var feature = existing.Sources.FirstOrDefault(s =>
            s.Name.Equals("Civilization Feature", StringComparison.OrdinalIgnoreCase));
        var imported = feature is not null && TrainingCalculator.Percent(feature.Value, out var value)
            ? value
            : Bonus(existing.IncludedCivilizationBuffId ?? selectedId);
        // Returns a new module and leaves the existing one untouched: total 20 with 5 imported and
        // 3 selected gives 18, and the Civilization Feature source is replaced by the selected
        // bonus.
        return new BuffModule
        {
            Key = existing.Key,
            Name = existing.Name,
            Total = BuffImportService.Format(total - imported + current, true),
            IncludedCivilizationBuffId = selectedId,
            LastImportUtc = existing.LastImportUtc,
            Sources = existing.Sources.Where(s =>
                    !s.Name.Equals("Civilization Feature", StringComparison.OrdinalIgnoreCase))
                .Select(s => new BuffSourceValue { Name = s.Name, Value = s.Value })
                .Append(new BuffSourceValue
                    { Name = "Civilization Feature", Value = BuffImportService.Format(current, true) })
                .ToList()
        };
    }
}
