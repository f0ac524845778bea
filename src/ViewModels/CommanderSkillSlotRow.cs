/*
 * Turns one imported commander skill into badge, level and note texts. Slots 1 to 4 are levelled
 * skills. Any other slot is treated as expertise, where level 1 means unlocked.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public sealed record CommanderSkillSlotRow(CommanderPairing Pairing, bool IsPrimary, CommanderSkill Skill)
{
    public bool HasLevel => Skill.Slot is >= 1 and <= 4;
    /// <summary>
    /// Slot 5 shows a check mark instead of its level, and unassigned skills show nothing.
    /// </summary>
    public string BadgeText => Skill.IsAssigned
        ? Skill.Slot == 5 ? "✓" : Skill.Level.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "";
    public string LevelText => !Skill.IsAssigned
        ? ""
        : !HasLevel ? Skill.Level == 1 ? "Expertise unlocked" : "Expertise not imported"
        : Skill.Level is >= 1 and <= 5 ? $"Stored level: {Skill.Level}" : "Level not recognized";
    public bool HasImage => !string.IsNullOrWhiteSpace(Skill.EffectiveImagePngBase64);
    /// <summary>
    /// Any one of these counts as imported data: assignment, a raw image or a description.
    /// </summary>
    public bool HasLocalImport => Skill.IsAssigned || !string.IsNullOrWhiteSpace(Skill.ImagePngBase64) || !string.IsNullOrWhiteSpace(Skill.Description);
    public string Placeholder => Skill.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Requirement and upgrade texts appear only for assigned skills that have no catalog text.
    /// </summary>
    public string RequirementText => Skill.IsAssigned && Skill.CatalogText is null ? Skill.Requirement : "";
    public string UpgradePreviewText => Skill.IsAssigned && Skill.CatalogText is null
        ? RokAccountNotes.Services.CommanderScreenshotScanner.CurrentUpgradeValues(Skill.UpgradePreview)
        : "";
}
