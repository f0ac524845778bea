/*
 * Describes possible random attribute rolls for an armament from an embedded JSON table that is
 * parsed lazily once. Options filters the table by the armament's AttrShowGroupID and a row from 1
 * to 3, orders by OrderID and builds options with a name, a range string and a chance as a
 * fraction. Name turns stat ids into display names. TryRead splits a typed "name: value%" line and
 * canonicalizes a few names, and Format checks a value against an option's range and builds the
 * canonical attribute line.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public sealed record ArmamentRollOption(int Id, string Name, string Range, decimal Chance)
{
    /// <summary>
    /// Lets lists that display items by ToString show the attribute name.
    /// </summary>
    public override string ToString() => Name;
}

public static class ArmamentRollCatalog
{
    private static readonly Lazy<JsonDocument> Data = new(() => JsonDocument.Parse(typeof(ArmamentRollCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.ArmamentRolls")));

        public static IReadOnlyList<ArmamentRollOption> Options(JsonElement armament, int row)
    {
        // A row outside 1–3 throws; an armament without AttrShowGroupID yields an empty list.
        if (row is < 1 or > 3) throw new ArgumentOutOfRangeException("row");
        if (!armament.TryGetProperty("AttrShowGroupID", out JsonElement group)) return Array.Empty<ArmamentRollOption>();
        return Data.Value.RootElement.GetProperty("Rows").EnumerateArray()
            .Where(e => e.GetProperty("GroupID").GetInt32() == group.GetInt32() && e.GetProperty("Text1").GetInt32() == row)
            .OrderBy(e => e.GetProperty("OrderID").GetInt32())
            .Select(e => new ArmamentRollOption(
                e.GetProperty("EffectID").GetInt32(),
                Name(e.GetProperty("EffectID").GetInt32()),
                e.GetProperty("Text2").GetString(),
                e.GetProperty("Probability").GetDecimal() / 100m))
            .ToArray();
    }

    public static string Name(int id)
    {
        // Ids combine family and troop, so 3002 is troop 2, family 3 ("Cavalry Attack") and 6004
        // is "Siege Unit March Speed"; index 0 of the troop array is never reached.
        int troop = id % 1000, family = id / 1000;
        if (troop is >= 1 and <= 4 && family is >= 3 and <= 6)
            return new[] { "", "Infantry", "Cavalry", "Archer", "Siege Unit" }[troop] + " " + new[] { "Attack", "Defense", "Health", "March Speed" }[family - 3];
        // Any other id throws, so Options fails if the table holds an effect id not listed here.
        return id switch
        {
            2004 => "Gold Gathering Speed",
            8000 => "Troop Load",
            10002 => "All Damage",
            10101 => "Damage Reduction vs Barbarians",
            10016 => "Damage to Barbarians",
            _ => throw new InvalidDataException("Unknown armament stat " + id)
        };
    }

    public static bool TryRead(string text, out string name, out string value)
    {
        // The name allows only letters and spaces; "Siege Attack: +2.5%" gives name "Siege Attack"
        // and value "2.5", which the next lines turn into "Siege Unit Attack".
        Match match = Regex.Match(text.Trim(), @"^(?<name>[A-Za-z ]+?)\s*(?::\s*)?\+?\s*(?<value>\d+(?:[.,]\d+)?)\s*%$");
        name = match.Groups["name"].Value.Trim(); value = match.Groups["value"].Value;
        if (name.StartsWith("Siege ", StringComparison.Ordinal) && !name.StartsWith("Siege Unit ", StringComparison.Ordinal)) name = name.Replace("Siege ", "Siege Unit ");
        if (name == "Load") name = "Troop Load";
        // On failure both outputs are empty strings, so callers must check the return value.
        return match.Success;
    }

    public static string Format(ArmamentRollOption option, string value)
    {
        // AllowDecimalPoint rejects signs and thousands separators; "2,3" is read as 2.3, and
        // anything outside 0–100 throws.
        if (!decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number) || number < 0 || number > 100)
            throw new InvalidDataException("Enter a percentage between 0 and 100, for example 2.3 or 2,3.");
        // The range must have the form min%~max% with dot decimals, otherwise no value can be
        // accepted.
        Match range = Regex.Match(option.Range, @"^(?<min>\d+(?:\.\d+)?)%~(?<max>\d+(?:\.\d+)?)%$");
        if (!range.Success) throw new InvalidDataException("The allowed range for this attribute is unavailable.");
        decimal minimum = decimal.Parse(range.Groups["min"].Value, CultureInfo.InvariantCulture), maximum = decimal.Parse(range.Groups["max"].Value, CultureInfo.InvariantCulture);
        if (number < minimum || number > maximum)
            throw new InvalidDataException($"{option.Name}: enter a value between {minimum.ToString("0.##", CultureInfo.CurrentCulture)}% and {maximum.ToString("0.##", CultureInfo.CurrentCulture)}%.");
        // Trailing zeros are dropped and the invariant culture is used, so 2.50 becomes "Cavalry
        // Attack: 2.5%" whatever the user's culture.
        return option.Name + ": " + number.ToString("0.######", CultureInfo.InvariantCulture) + "%";
    }
}
