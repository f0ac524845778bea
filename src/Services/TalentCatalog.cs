/*
 * Reads the talent catalog from an embedded JSON resource once, indexing nodes by MapId and trees
 * by Id. It answers questions about commander trees, node limits and prerequisites, renders
 * English descriptions for a rank, and validates or edits a talent allocation. Change applies a
 * rank step only when the whole build stays valid, and AddBonuses turns allocated ranks into march
 * bonuses, listing effects it cannot map as exclusions.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class TalentCatalog
{
    private static readonly JsonDocument Document = JsonDocument.Parse(typeof(TalentCatalog).Assembly.GetManifestResourceStream("RokAccountNotes.TalentCatalog")!);
    public static readonly IReadOnlyDictionary<int, JsonElement> Nodes = Document.RootElement.GetProperty("Nodes").EnumerateArray().ToDictionary(n => n.GetProperty("MapId").GetInt32());
    public static readonly IReadOnlyDictionary<int, JsonElement> Trees = Document.RootElement.GetProperty("Trees").EnumerateArray().ToDictionary(n => n.GetProperty("Id").GetInt32());

    public static int[] CommanderTrees(int commander) =>
        Document.RootElement.GetProperty("Commanders").EnumerateArray()
            .Where(c => c.GetProperty("CommanderId").GetInt32() == commander)
            .SelectMany(c => c.GetProperty("TreeIds").EnumerateArray().Select(t => t.GetInt32()))
            .ToArray();
    public static string Name(JsonElement node) => node.GetProperty("Name").GetProperty("en").GetString() ?? "";
    public static int Max(int id) => Nodes[id].GetProperty("MaxRank").GetInt32();
    public static int[] Parents(int id) => Nodes[id].GetProperty("PrerequisiteIds").EnumerateArray().Select(p => p.GetInt32()).ToArray();

    /// <summary>
    /// Uses the first English template whose key lacks "UPDATE", falling back to the node name when
    /// none is a string.
    /// </summary>
    public static string Description(int id, int rank)
    {
        var node = Nodes[id];
        var template = node.GetProperty("DescriptionTemplates").GetProperty("en").EnumerateObject().ToArray()
            .FirstOrDefault(t => !t.Name.Contains("UPDATE")).Value;
        if (template.ValueKind != JsonValueKind.String) return Name(node);
        var text = template.GetString()!;
        // Rank is clamped to 1..MaxRank before indexing the zero-based Ranks array.
        var parameters = node.GetProperty("Ranks")[Math.Clamp(rank, 1, Max(id)) - 1].GetProperty("TextParameters");
        for (var i = 0; i < parameters.GetArrayLength(); i++)
        {
            var value = parameters[i].GetDecimal();
            // {sN} takes the value times 100 and {pN} the raw value, so 0.05 renders as "5" and
            // "0.05".
            text = text.Replace("{s" + (i + 1) + "}", (value * 100).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{p" + (i + 1) + "}", value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
        }
        // Strips markup tags such as colour tags from the finished text.
        return Regex.Replace(text, "<[^>]+>", "");
    }

    public static bool Valid(SimulatorTalents build)
    {
        // Budget must lie in 0..74 and the summed ranks must not exceed it.
        if (build.Budget is < 0 or > 74 || build.Ranks is null || build.Ranks.Values.Sum() > build.Budget) return false;
        var trees = CommanderTrees(build.CommanderId);
        // Each allocated node must exist in one of the commander's trees, have a rank within
        // 0..MaxRank, and, when nonzero, be unlocked.
        return build.Ranks.All(r =>
            Nodes.TryGetValue(r.Key, out var node) && trees.Contains(node.GetProperty("TreeId").GetInt32())
            && r.Value >= 0 && r.Value <= Max(r.Key)
            && (r.Value == 0 || Unlocked(build, r.Key)));
    }

    /// <summary>
    /// A node is unlocked when it has no prerequisites or when any one prerequisite is at its
    /// maximum rank.
    /// </summary>
    public static bool Unlocked(SimulatorTalents build, int id) =>
        Parents(id).Length == 0 || Parents(id).Any(p => build.Ranks.GetValueOrDefault(p) == Max(p));

    /// <summary>
    /// Applies the delta tentatively and keeps it only if the whole build stays valid, so lowering
    /// a maxed parent fails while a child still depends on it. Zero ranks are removed rather than
    /// stored.
    /// </summary>
    public static bool Change(SimulatorTalents build, int id, int delta)
    {
        var old = build.Ranks.GetValueOrDefault(id);
        build.Ranks[id] = old + delta;
        if (Valid(build)) { if (build.Ranks[id] == 0) build.Ranks.Remove(id); return true; }
        if (old == 0) build.Ranks.Remove(id); else build.Ranks[id] = old;
        return false;
    }

    public static void AddBonuses(SimulatorTalents build, string troop, MarchStatsResult result)
    {
        foreach (var (id, rank) in build.Ranks.Where(r => r.Value > 0))
        {
            var node = Nodes[id];
            var name = "Talent · " + Name(node);
            var conditional = false;
            // Rank is 1-based, so rank 1 reads Ranks[0].
            foreach (var effect in node.GetProperty("Ranks")[rank - 1].GetProperty("Effects").EnumerateArray())
            {
                // Effects that DirectBonus cannot map return null and mark the node as
                // conditional.
                var stat = CivilizationCatalog.DirectBonus(effect.GetProperty("BuffId").GetInt32(), effect.GetProperty("Parameter").GetDecimal(), troop, name);
                if (stat != null) result.Bonuses.Add(stat);
                else conditional = true;
            }
            // A node with any unmapped effect is listed once as excluded, with its rendered
            // description.
            if (conditional) result.Excluded.Add($"{name}: {Description(id, rank)} [conditional or not yet calculated]");
        }
    }
}
