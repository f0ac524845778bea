/*
 * Resolves the base march stats for one of the four troop types on an account. A saved manual
 * entry in BaseStatsByType wins. Otherwise the values come from the catalog unit for the account's
 * civilization and the tier chosen from its unit counts. SetSpecialUnit and UseAutomatic remove
 * the manual entry so that the automatic values apply again.
 */
namespace RokAccountNotes.Services;

public static class TroopBaseStatsService
{
    public static IReadOnlyList<string> Types { get; } =
        ["Infantry", "Cavalry", "Archer", "Siege"];

    public static Models.MarchBaseStats Get(Models.AccountSettings account, string type)
    {
        if (!Types.Contains(type)) throw new ArgumentException("Unknown troop type", nameof(type));
        return account.Troops.BaseStatsByType?.GetValueOrDefault(type) ?? Automatic(account, type);
    }

    public static int SelectedTier(Models.AccountSettings account, string type)
    {
        var index = Types.ToList().IndexOf(type);
        if (index < 0) throw new ArgumentException("Unknown troop type", nameof(type));
        // Units is indexed as [tier - 1][type index], and missing rows, missing columns or a null
        // array count as 0.
        long Units(int tier) => account.Troops.Units?.ElementAtOrDefault(tier - 1)?.ElementAtOrDefault(index) ?? 0;
        // Tier 5 is chosen whenever it has units. Otherwise the tier from 1 to 4 with the most
        // units wins, and ties go to the higher tier. With T2=500, T3=100 and T4=500 the result is
        // 4. With no units at all, FirstOrDefault yields 0.
        if (Units(5) > 0) return 5;
        return Enumerable.Range(1, 4).Where(t => Units(t) > 0)
            .OrderByDescending(Units).ThenByDescending(t => t).FirstOrDefault();
    }

    public static TroopUnit? Unit(Models.AccountSettings account, string type) =>
        CivilizationCatalog.Unit(type, SelectedTier(account, type), account.CivilizationId,
            account.Troops.UseSpecialUnitForBaseStats);

    public static TroopUnit? SpecialUnit(Models.AccountSettings account, string type) =>
        CivilizationCatalog.SpecialUnit(type, SelectedTier(account, type), account.CivilizationId);

    public static Models.MarchBaseStats Automatic(Models.AccountSettings account, string type)
    {
        var u = Unit(account, type);
        return new Models.MarchBaseStats
        {
            TroopType = type, Attack = u?.Attack, Defense = u?.Defense,
            Health = u?.Health, MarchSpeed = u?.Speed
        };
    }

    public static void UseAutomatic(Models.AccountSettings account, string type)
    {
        account.Troops.BaseStatsByType?.Remove(type);
    }

    public static void SetSpecialUnit(Models.AccountSettings account, string type, bool enabled)
    {
        // When the catalog has no special unit for this civilization, type and tier, neither the
        // flag nor the saved stats are changed.
        if (SpecialUnit(account, type) is null) return; // no special unit for this civ/type/tier
        account.Troops.UseSpecialUnitForBaseStats = enabled;
        UseAutomatic(account, type);
    }

    public static void Save(Models.AccountSettings account, Models.MarchBaseStats stats)
    {
        if (!Types.Contains(stats.TroopType)) throw new ArgumentException("Unknown troop type");
        // The dictionary is created on first save; the entry replaces any earlier one for the same
        // troop type.
        account.Troops.BaseStatsByType ??= [];
        account.Troops.BaseStatsByType[stats.TroopType] = stats;
    }
}
