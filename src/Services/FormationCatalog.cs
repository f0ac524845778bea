/*
 * Maps numeric formation ids to display names and formation names to stored bonus text. Describe
 * collapses whitespace, drops a trailing " Formation" and looks up Descriptions ignoring case.
 */
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public static class FormationCatalog
{
    /// <summary>
    /// Unlisted ids such as 11 yield "Formation #11". Name 19 does not end in " Formation", so
    /// Describe finds no bonus for it.
    /// </summary>
    public static string Name(int id) => id switch
    {
        0 => "No formation",
        1 => "Arch Formation",
        2 => "Wedge Formation",
        3 => "V Formation",
        4 => "Echelon Formation",
        5 => "Hollow Square Formation",
        6 => "Line Formation",
        7 => "Triple Line Formation",
        8 => "Testudo Formation",
        9 => "Circle Formation",
        10 => "Staggered Formation",
        13 => "Delta Formation",
        14 => "Tercio Formation",
        16 => "Double Line Formation",
        17 => "Pincer Formation",
        19 => "Wedge Formation II (historical)",
        21 => "Delta II Formation",
        _ => $"Formation #{id}",
    };

    public static string Describe(string formation)
    {
        // Null is treated as empty, and each run of whitespace becomes one space.
        var key = Regex.Replace(formation ?? "", @"\s+", " ").Trim();
        // " Delta II  formation " becomes "Delta II", which yields "Combo attack damage +12%."
        if (key.EndsWith(" Formation", StringComparison.OrdinalIgnoreCase))
            key = key[..^" Formation".Length].Trim();
        // Empty input returns an empty string, and an unknown name returns the fallback text.
        return key.Length == 0
            ? ""
            : Descriptions.TryGetValue(key, out var description)
                ? description
                : "No stored bonus for this formation.";
    }

    /// <summary>
    /// Keys omit the " Formation" suffix and are matched case-insensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Descriptions { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Arch"] = "Normal damage +5%.",
            ["Wedge"] = "Skill damage +12%.",
            ["V"] = "Can switch to ranged mode: 1 ranged basic attack per second. During War Frenzy, automatically attacks enemies in range that are attacking friendly or allied troops. Only commanders with the Engineering talent tag can use active skills in V formation.",
            ["Echelon"] = "Percentage-based buffs granted to other troops are multiplied by 1.2, with a maximum increase of up to 5% of their original value.",
            ["Hollow Square"] = "Damage taken −2%.",
            ["Line"] = "Food, Wood, Stone and Gold gathering speed +10%.",
            ["Triple Line"] = "March speed +5%.",
            ["Testudo"] = "Damage taken −5% while shielded. All healing received +2.5%.",
            ["Circle"] = "All healing received +5%.",
            ["Staggered"] = "March speed +15% when marching to join a rallied army or garrison.",
            ["Delta"] = "Combo attack damage +10%.",
            ["Delta II"] = "Combo attack damage +12%.",
            ["Tercio"] = "While garrisoned in your city, all unit-specific Attack, Defense and Health bonuses from armaments apply to all unit types.",
            ["Double Line"] = "March speed +10% when marching towards barbarians.",
            ["Pincer"] = "Smite damage +12%."
        };
}
