/*
 * Loads a fixed catalog of civilizations and troop units from an embedded JSON resource and
 * answers lookups against it. The catalog is deserialized once, when the class is first used, and
 * every lookup scans the in-memory lists in order. Unit lookups prefer a civilization's special
 * unit when asked and otherwise use the standard unit. DirectBonus turns a numeric effect id and a
 * fractional parameter into a percentage bonus for a march.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public sealed record CivilizationEffect(int BuffId, decimal Parameter);

public sealed class CivilizationEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string SpecialUnitType { get; set; } = "";
    public string SpecialUnitName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Strips every angle-bracket tag, then fills {p1}, {p2} and so on from Buffs in order as
    /// percentages; a first buff of 0.125 turns {p1} into 12.5%, and placeholders with no matching
    /// buff stay as written.
    /// </summary>
    public string DisplayDescription
    {
        get
        {
            string text = Regex.Replace(Description, "<[^>]+>", "");
            for (int i = 0; i < Buffs.Count; i++)
                text = text.Replace("{p" + (i + 1) + "}",
                    (Buffs[i].Parameter * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%");
            return text;
        }
    }
    public string FlagIcon { get; set; } = "";
    public string ArmyIcon { get; set; } = "";
    public List<CivilizationEffect> Buffs { get; set; } = [];
}

public sealed class TroopUnit
{
    public int Id { get; set; }
    public int CivId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public int Tier { get; set; }
    public decimal Attack { get; set; }
    public decimal Defense { get; set; }
    public decimal Health { get; set; }
    public decimal Speed { get; set; }
    public string Icon { get; set; } = "";
}

public static class CivilizationCatalog
{
    private sealed class Data
    {
        public List<CivilizationEntry> Civilizations { get; set; } = [];
        public List<TroopUnit> Standard { get; set; } = [];
        public List<TroopUnit> Special { get; set; } = [];
    }

    /// <summary>
    /// Read during static initialization, so a missing resource or malformed JSON surfaces as a
    /// type initialization failure on first use of any member.
    /// </summary>
    private static readonly Data Catalog = JsonSerializer.Deserialize<Data>(
        typeof(CivilizationCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.CivilizationCatalog")!)!;

    public static IReadOnlyList<CivilizationEntry> Entries => Catalog.Civilizations;
    /// <summary>
    /// Unknown ids fall back to the first entry, so the catalog must hold at least one
    /// civilization.
    /// </summary>
    public static CivilizationEntry Get(int id) => Entries.FirstOrDefault(c => c.Id == id) ?? Entries[0];
    public static string Image(string icon) => "pack://application:,,,/ROK Notes;component/Resources/CivilizationCatalog/Images/" + icon + ".png";
    public static TroopUnit? Unit(SimulatorMarch march)
    {
        // Tier text such as T5 loses its leading T characters and parses to 5; anything
        // non-numeric yields no unit.
        if (!int.TryParse(march.Tier.TrimStart('T'), out int tier)) return null;
        return Unit(march.Pairing.BaseStats.TroopType, tier, march.CivilizationId, march.UseSpecialUnit);
    }
    public static TroopUnit? SpecialUnit(string type, int tier, int civilizationId) =>
        Catalog.Special.FirstOrDefault(u => u.CivId == civilizationId && u.Type == type && u.Tier == tier);
    /// <summary>
    /// When no special unit matches, this falls back to the standard unit of the same type and
    /// tier.
    /// </summary>
    public static TroopUnit? Unit(string type, int tier, int civilizationId = 0, bool useSpecial = false) =>
        (useSpecial ? SpecialUnit(type, tier, civilizationId) : null)
        ?? Catalog.Standard.FirstOrDefault(u => u.Type == type && u.Tier == tier);

    /// <summary>Translates a directly applicable RoK parameter.</summary>
    public static MarchBonus? DirectBonus(int id, decimal parameter, string troop, string source)
    {
        string? basic = id switch
        {
            10002 => "All Damage",
            10006 => "Normal Damage",
            10007 => "Skill Damage",
            10008 => "Counterattack Damage",
            10102 => "Damage Taken",
            10103 => "Normal Damage Taken",
            12005 => "Troop Capacity",
            8000 => "Load",
            2000 => "Gathering Speed",
            _ => null
        };
        // Listed ids scale the fraction to a percentage, so 0.05 becomes 5; only 10103 is negated,
        // so 0.1 becomes -10.
        if (basic is not null)
            return new MarchBonus(source, basic,
                parameter * 100 * (id == 10103 ? -1 : 1), true);

        // Other ids split into thousands and remainder: 4002 gives group 4 (Defense) and slot 2
        // (Cavalry), which applies only when troop is Cavalry. Slot 0 applies to any troop, and
        // groups outside 3–6 or slots above 4 give no bonus.
        int prefix = id / 1000, unit = id % 1000;
        if (prefix is < 3 or > 6 || unit > 4) return null;
        if (unit != 0 && new[] { "", "Infantry", "Cavalry", "Archer", "Siege" }[unit] != troop)
            return null;
        string stat = prefix switch { 3 => "Attack", 4 => "Defense", 5 => "Health", _ => "March Speed" };
        return new MarchBonus(source, stat, parameter * 100, true);
    }
}
