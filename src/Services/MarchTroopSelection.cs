/*
 * Decides which troop types a march is evaluated for, using the troop filter flags on its
 * equipment set. CheckedTypes reads the flags and Options falls back to every known type. Resolve
 * keeps the pairing's stored type when it is allowed, and Synchronize writes that choice back into
 * each pairing.
 */
using RokAccountNotes.Models;
namespace RokAccountNotes.Services;
public static class MarchTroopSelection
{
    public static string[] Options(EquipmentSet? set)
    {
        string[] selected = CheckedTypes(set);
        return selected.Length == 0 ? TroopBaseStatsService.Types.ToArray() : selected;
    }

    public static string[] CheckedTypes(EquipmentSet? set)
    {
        var options = new List<string>();
        if (set?.FilterInfantry == true) options.Add("Infantry");
        if (set?.FilterCavalry == true) options.Add("Cavalry");
        if (set?.FilterArcher == true) options.Add("Archer");
        if (set?.FilterSiege == true) options.Add("Siege");
        return options.ToArray();
    }
    public static string Resolve(CommanderPairing pairing, EquipmentSet? set)
    {
        string[] options = Options(set);
        // A stored type outside the options is replaced by the first option.
        return options.FirstOrDefault(type => type == pairing.BaseStats.TroopType) ?? options[0];
    }
    public static bool Synchronize(AccountSettings account)
    {
        bool changed = false;
        foreach (var entry in MarchVisibilityService.Entries(account))
        {
            var set = account.Equipment.Sets.FirstOrDefault(set => set.Key == entry.SetKey);
            string resolved = Resolve(entry.Pairing, set);
            if (entry.Pairing.BaseStats.TroopType == resolved) continue;
            entry.Pairing.BaseStats.TroopType = resolved;
            changed = true;
        }
        // Returns true if any pairing's troop type was rewritten.
        return changed;
    }
}
public sealed record MarchEntry(string Label, string SetKey, CommanderPairing Pairing);
