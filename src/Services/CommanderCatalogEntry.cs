using System.Text.Json.Serialization;

namespace RokAccountNotes.Services;

/// <summary>
/// A catalog record for one commander. RokBattlesName and SkillCommanderId may be absent; without a
/// skill commander id, TalentTreeIds is empty. JsonIgnore keeps the derived tree ids out of
/// serialized output.
/// </summary>
public sealed record CommanderCatalogEntry(
    string Id,
    string Name,
    string Rarity,
    string ImagePath,
    string ImageSourceUrl,
    string? RokBattlesName = null,
    int? SkillCommanderId = null,
    bool IsLegacy = false)
{
    /// <summary>
    /// Ids of the talent trees this commander unlocks, derived from the
    /// skill commander id; empty when that id is not set.
    /// </summary>
    [JsonIgnore] public int[] TalentTreeIds
        => SkillCommanderId is { } id ? TalentCatalog.CommanderTrees(id) : [];
}
