/*
 * Presents a pairing's primary or secondary commander museum. On each access it looks up that
 * commander's museum levels from progression data and checks the stored level against them.
 */
using System.Collections.Generic;
using System.Linq;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public sealed record CommanderMuseumSlotRow(CommanderPairing Pairing, bool IsPrimary)
{
    public CommanderMuseum Museum => IsPrimary ? Pairing.PrimaryMuseum : Pairing.SecondaryMuseum;
    private IReadOnlyList<GameMuseumLevel> Levels => CommanderProgression.MuseumLevels(CommanderProgression.Commander(Pairing, IsPrimary));
    public bool HasMuseum => Levels.Count > 0;
    /// <summary>
    /// A stored level that is absent from the level list counts as locked, so the badge stays
    /// blank.
    /// </summary>
    public bool IsUnlocked => Levels.Any(m => m.Level == Museum.Level);
    public bool HasImage => HasMuseum;
    /// <summary>
    /// The icon comes from the first listed level. A null image result becomes an empty array,
    /// which encodes to an empty string.
    /// </summary>
    public string Image => System.Convert.ToBase64String(CommanderGameCatalog.Image(Levels.FirstOrDefault()?.IconPath) ?? []);
    public string BadgeText => IsUnlocked ? Museum.Level.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
    public string ToolTipText => CommanderProgression.MuseumDescription(Levels.FirstOrDefault(m => m.Level == Museum.Level));
}
