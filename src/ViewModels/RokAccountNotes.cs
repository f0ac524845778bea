/*
 * Immutable positional records carry dashboard figures for an account, its marches and resource
 * shares, mostly as preformatted text beside integer percentages; each account nests its marches
 * as a read-only list.
 */
using System.Collections.Generic;

namespace RokAccountNotes.ViewModels
{
    /// <summary>
    /// Record equality compares Marches with the list's own Equals, which for List&lt;T&gt; or
    /// arrays is reference identity, so accounts holding equal but separate lists compare unequal.
    /// </summary>
    public sealed record DashboardAccountProgression(
        int Slot,
        string Name,
        string Identity,
        string AccentColor,
        int OverallPercent,
        string OverallText,
        int TaskPercent,
        string TaskText,
        string OpenFieldText,
        string OpenFieldUpdated,
        string OpenFieldUpdateColor,
        string EquipmentText,
        string EquipmentUpdated,
        string EquipmentUpdateColor,
        IReadOnlyList<DashboardMarchProgression> Marches);

    /// <summary>
    /// Constructor argument order follows this parameter order, so reordering fields breaks
    /// positional construction calls.
    /// </summary>
    public sealed record DashboardMarchProgression(
        int Slot,
        int Number,
        string CommanderText,
        string SetLabel,
        int LegendaryEquipment,
        int Armaments,
        int Parts,
        int SetPercent,
        int SlotPercent,
        string PartsText,
        string MarchUpdated,
        string MarchUpdateColor,
        string EquipmentUpdated,
        string EquipmentUpdateColor);

    /// <summary>
    /// Percent is a double, unlike the integer percentages in the other records.
    /// </summary>
    public sealed record DashboardResourceShare(
        string Name,
        string Value,
        double Percent,
        string AccentColor);
}
