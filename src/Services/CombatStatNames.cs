/*
 * Maps numeric buff ids to troop and stat labels.
 */
namespace RokAccountNotes.Services;

/// <summary>Converts numeric buff identifiers in report samples into display labels.</summary>
internal static class CombatStatNames
{
    internal static string? BuffName(int id)
    {
        if (id == 10002) return "All Damage";
        // The thousands digit gives the stat and the rest gives the troop: 4002 gives "Cavalry
        // Defense", and ids outside these ranges return null.
        int type = id % 1000, effect = id / 1000;
        if (type is < 1 or > 4 || effect is < 3 or > 5) return null;
        string[] troop = ["", "Infantry", "Cavalry", "Archer", "Siege"];
        string[] stat = ["Attack", "Defense", "Health"];
        return $"{troop[type]} {stat[effect - 3]}";
    }
}
