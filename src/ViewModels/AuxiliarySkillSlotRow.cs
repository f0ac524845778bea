/*
 * Adapts one of a pairing's two auxiliary skill choices for display. The selection is read from
 * the pairing again on every property access. Its image, commander name and skill description are
 * looked up in the game catalogs.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.ViewModels;

public sealed record AuxiliarySkillSlotRow(CommanderPairing Pairing, int Index)
{
    /// <summary>
    /// Only index 1 maps to the first auxiliary skill; any other value, not just 2, reads the
    /// second.
    /// </summary>
    public AuxiliarySkillSelection? Selection => Index == 1 ? Pairing.AuxiliarySkill1 : Pairing.AuxiliarySkill2;
    public string Placeholder => $"A{Index}";
    public string BadgeText => Selection?.Level.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public string Image
    {
        get
        {
            var selection = Selection;
            var bytes = selection is null ? null : CommanderGameCatalog.SkillImage(selection.CommanderId, selection.Slot);
            // When there is no selection or no catalog image, the result is an empty string rather
            // than null.
            return bytes is null ? "" : System.Convert.ToBase64String(bytes);
        }
    }
    public string ToolTipText => Selection is null
        ? $"Auxiliary skill {Index} — select commander, skill and level."
        : $"Auxiliary skill {Index}: {CommanderGameCatalog.Get(Selection.CommanderId)?.OriginalName}\nSkill {Selection.Slot} · Level {Selection.Level}\n{CommanderSkillCatalog.Get(Selection.CommanderId, Selection.Slot, Selection.Level)?.Description}\nClick to change or clear.";
}
