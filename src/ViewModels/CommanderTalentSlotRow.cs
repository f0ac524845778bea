/*
 * Exposes the pairing's primary talent overview. Its lines are joined into the tooltip, with an
 * instruction text used when there are none.
 */
using System;
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.ViewModels;

public sealed record CommanderTalentSlotRow(CommanderPairing Pairing)
{
    public CommanderTalentOverview Talent => Pairing.PrimaryTalentOverview;
    public bool HasOverview => Talent.Lines.Count > 0;
    public string ToolTipText => HasOverview ? string.Join(Environment.NewLine, Talent.Lines) : "Click or right-click for talent actions, including screenshot import.";
}
