/*
 * Turns one JSON character object into a normalized loadout and throws InvalidDataException at the
 * first field that is missing, malformed or out of range. The small readers Field, Integer, Text
 * and Flag do all the typed access. Check only screens an object: it looks at the player id, CT,
 * the primary's tree path and four fields that must be zero or absent. Loadout builds the result,
 * and neither method calls the other. Catalog and tree lookups come from the caller as delegates,
 * and BattleObservationSync reads an uploader password from the credential store.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RokAccountNotes.Services;

public sealed record ObservationLoadout(
    int version,
    string mode,
    ObservationCommander primary,
    ObservationCommander secondary,
    int formation,
    ObservationEquipment[] equipment,
    ObservationArmament[] armaments);

public sealed record BattleObservation(
    string player_token,
    string report_token,
    long observed_at,
    ObservationLoadout loadout);

public sealed record ObservationExtraction(
    IReadOnlyList<BattleObservation> Observations,
    int Rejected);

public static class BattleObservations
{
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as lowercase hex, so equal strings always give the
    /// same 64-character digest.
    /// </summary>
    public static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    static JsonElement Field(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;
    /// <summary>
    /// Whole numbers that TryGetInt32 rejects (for example 5.0 written with a zero fraction) fall
    /// back to the decimal path; 5.5, text, or anything outside int range throws.
    /// </summary>
    static int Integer(JsonElement e, string key)
    {
        if (Field(e, key).ValueKind == JsonValueKind.Number && Field(e, key).TryGetInt32(out var v)) return v;
        if (Field(e, key).ValueKind != JsonValueKind.Number || !Field(e, key).TryGetDecimal(out var d) || d != decimal.Truncate(d) || d < int.MinValue || d > int.MaxValue) throw new InvalidDataException("Missing integer: " + key);
        return (int)d;
    }
    static string Text(JsonElement e, string key) => Field(e, key).ValueKind == JsonValueKind.String ? Field(e, key).GetString()! : throw new InvalidDataException("Missing string: " + key);
    static bool Flag(JsonElement e, string key) => Field(e, key).ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new InvalidDataException("Missing flag: " + key) };
    /// <summary>
    /// Accepts only a positive whole JSON number and returns it as invariant digits, so 12345.0
    /// becomes "12345"; zero, negatives and fractions throw.
    /// </summary>
    static string Player(JsonElement e) { var v = Field(e, "PId"); if (v.ValueKind != JsonValueKind.Number || !v.TryGetDecimal(out var d) || d <= 0 || d != decimal.Truncate(d)) throw new InvalidDataException("Not a player."); return d.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
    internal static void Check(JsonElement c, Func<int, int[]?> trees)
    {
        Player(c);
        if (Integer(c, "CT") != 1) throw new InvalidDataException("Not a normal march.");
        var path = trees(Integer(c, "HId"));
        // The primary must have a non-empty path from the trees delegate with no 9, and a path
        // containing 8 is allowed only when HId is 7 or 9.
        if (path is null || path.Length == 0 || path.Contains(9) || (path.Contains(8) && Integer(c, "HId") is not 7 and not 9)) throw new InvalidDataException("Excluded or unknown primary.");
        // Each of these keys passes when absent, null, false, 0, 0.0 or an empty string; true or
        // any other value throws.
        foreach (var key in new[] { "NpcBType", "NpcType", "IsRally", "BuildingId" }) if (Field(c, key).ValueKind is not (JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null) && Field(c, key).ToString() is not ("0" or "0.0" or "")) throw new InvalidDataException("Non-open-field character.");
    }
    static ObservationCommander Commander(JsonElement c, bool secondary, Func<int, GameCommander?> catalog)
    {
        var suffix = secondary ? "2" : "";
        var id = Integer(c, "HId" + suffix);
        // An empty secondary slot (HId2 of 0) gets a zero placeholder with skills "0000" and skips
        // every other check.
        if (secondary && id == 0) return new(0, 0, "0000", false);
        var level = Integer(c, "HLv" + suffix);
        var definition = catalog(id) ?? throw new InvalidDataException("Unknown commander.");
        if (level is < 1 or > 60) throw new InvalidDataException("Invalid commander level.");
        var exp = Flag(c, "HAw" + suffix);
        var skills = Field(c, "HSS" + suffix);
        if (skills.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Missing skills.");
        var levels = new Dictionary<int, int>();
        foreach (var item in skills.EnumerateObject())
        {
            var skillId = Integer(item.Value, "SkillId"); var lv = Integer(item.Value, "SkillLevel");
            var skill = definition.Skills.FirstOrDefault(s => s.Class == skillId) ?? throw new InvalidDataException("Unknown skill.");
            if (lv is < 1 or > 5) throw new InvalidDataException("Invalid skill level.");
            // Slot 5 is allowed only when the expertise flag is set. For slots 1 to 4, a repeated
            // slot must carry the same level or the record is rejected.
            if (skill.Slot == 5) { if (!exp) throw new InvalidDataException("Inconsistent expertise."); }
            else if (!levels.TryAdd(skill.Slot, lv) && levels[skill.Slot] != lv) throw new InvalidDataException("Conflicting skills.");
        }
        // With expertise, every listed slot must already be 5, and then slots 1 to 4 are all
        // forced to 5.
        if (exp) { if (levels.Values.Any(l => l != 5)) throw new InvalidDataException("Inconsistent expertise."); for (var i = 1; i <= 4; i++) levels[i] = 5; }
        if (Enumerable.Range(1, 4).Any(i => !levels.ContainsKey(i))) throw new InvalidDataException("Incomplete skills.");
        // Levels are concatenated in slot order, one digit each because levels are capped at 5;
        // levels 5,5,3,1 give "5531".
        return new(id, level, string.Concat(Enumerable.Range(1, 4).Select(i => levels[i])), exp);
    }
    static ObservationLoadout Loadout(JsonElement c, Func<int, GameCommander?> catalog)
    {
        var equipment = new List<ObservationEquipment>(); var raw = Text(c, "HEq");
        // The whole string must be braces around comma-separated n:n_n:n groups, and "{}" is valid
        // and yields eight empty slots.
        if (!Regex.IsMatch(raw, @"^\{(?:\d+:\d+_\d+:\d+(?:,\d+:\d+_\d+:\d+)*)?\}$")) throw new InvalidDataException("Unsupported equipment encoding.");
        foreach (Match match in Regex.Matches(raw, @"(\d+):(\d+)_(\d+):(\d+)"))
        {
            // The third number is not read. An encoded value of 23 gives 3 (last digit, at most 5)
            // and 2 (tens, at most 4) as the last two constructor arguments.
            var slot = int.Parse(match.Groups[1].Value); var tid = int.Parse(match.Groups[2].Value); var encoded = int.Parse(match.Groups[4].Value);
            if (slot is < 1 or > 8 || tid <= 0 || encoded % 10 > 5 || encoded / 10 > 4) throw new InvalidDataException("Unsupported equipment.");
            equipment.Add(new(slot, tid, encoded % 10, encoded / 10));
        }
        if (equipment.Select(e => e.slot).Distinct().Count() != equipment.Count) throw new InvalidDataException("Duplicate equipment slot.");
        // Slots with nothing listed are filled with zeros so the result always has slots 1 to 8.
        foreach (var slot in Enumerable.Range(1, 8)) if (equipment.All(e => e.slot != slot)) equipment.Add(new(slot, 0, 0, 0));
        var armament = Field(c, "HWBs"); if (armament.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Missing armaments.");
        var armaments = new List<ObservationArmament>();
        foreach (var item in armament.EnumerateObject())
        {
            // The property name is the slot number (1 to 4), and only the part of Id before the
            // underscore is kept, so "123_4" stores 123.
            var slot = int.Parse(item.Name); var id = Text(item.Value, "Id");
            if (slot is < 1 or > 4 || !Regex.IsMatch(id, @"^\d+_\d+$")) throw new InvalidDataException("Unsupported armament.");
            var buffs = new List<ObservationBuff>();
            foreach (var pair in Text(item.Value, "Buffs").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('_'); if (parts.Length != 2) throw new InvalidDataException("Invalid buff.");
                var bid = int.Parse(parts[0]); var value = decimal.Parse(parts[1], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);
                if (bid <= 0 || value < 0 || value > 100 || decimal.Round(value, 6) != value) throw new InvalidDataException("Invalid buff value.");
                // Invariant formatting drops trailing zeros, so "3.50" is stored as "3.5"; values
                // may have at most six decimals and must lie between 0 and 100.
                buffs.Add(new(bid, value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (buffs.Count > 8 || buffs.Select(b => b.id).Distinct().Count() != buffs.Count) throw new InvalidDataException("Invalid buff list.");
            // A -1 entry is dropped and the rest are sorted, so "-1;5;3" gives [3,5].
            var affixes = Text(item.Value, "Affix").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Where(i => i != -1).Order().ToArray();
            if (affixes.Length > 4 || affixes.Any(i => i <= 0) || affixes.Distinct().Count() != affixes.Length) throw new InvalidDataException("Invalid inscriptions.");
            // Buffs are stored sorted by id, so "12_3.5;7_10" is stored as 7 then 12.
            armaments.Add(new(slot, int.Parse(id.Split('_')[0]), affixes, buffs.OrderBy(b => b.id).ToArray()));
        }
        if (armaments.Select(a => a.slot).Distinct().Count() != armaments.Count) throw new InvalidDataException("Duplicate armament slot.");
        foreach (var slot in Enumerable.Range(1, 4)) if (armaments.All(a => a.slot != slot)) armaments.Add(new(slot, 0, Array.Empty<int>(), Array.Empty<ObservationBuff>()));
        var formation = Integer(c, "HFMs"); if (formation < 0) throw new InvalidDataException("Invalid formation.");
        // The commanders are parsed last, so an equipment or armament error is reported before any
        // commander error.
        return new(1, "openfield", Commander(c, false, catalog), Commander(c, true, catalog), formation, equipment.OrderBy(e => e.slot).ToArray(), armaments.OrderBy(a => a.slot).ToArray());
    }
}

public sealed class BattleObservationSync(string profileDirectory)
{
    public string Status => "Battle data uploads are handled by Report Manager.";
    /// <summary>
    /// Returns null when the credential store has no entry for this target and user.
    /// </summary>
    public static string? UploadToken() => new RokAccountNotes.Persistence.WindowsCredentialStore().Read("notes-observations", "uploader")?.Password;
    public Task RunAsync(IReadOnlyList<GatheringSource> sources, Func<bool> enabled, CancellationToken token) => Task.CompletedTask;
}
