/*
 * Groups the display rows for one labelled pairing. The skill rows for both commanders and the
 * talent row are built once in the constructor. The auxiliary and museum rows are created anew on
 * each property read.
 */
using System.Collections.Generic;
using System.Linq;
using RokAccountNotes.Models;

namespace RokAccountNotes.ViewModels;

public sealed class CommanderPairingRow
{
    public CommanderPairingRow(string label, CommanderPairing pairing)
    {
        Label = label;
        Pairing = pairing;
        // ToList snapshots the skill details at construction, so later changes to the pairing's
        // lists show up only in a newly built row.
        PrimarySkills = Enumerable.Select(pairing.PrimarySkillDetails, skill =>
            new CommanderSkillSlotRow(pairing, IsPrimary: true, Skill: skill)).ToList();
        SecondarySkills = Enumerable.Select(pairing.SecondarySkillDetails, skill =>
            new CommanderSkillSlotRow(pairing, IsPrimary: false, Skill: skill)).ToList();
        Talent = new CommanderTalentSlotRow(pairing);
    }

    public string Label { get; }
    public CommanderPairing Pairing { get; }
    public List<CommanderSkillSlotRow> PrimarySkills { get; }
    public List<CommanderSkillSlotRow> SecondarySkills { get; }
    public CommanderTalentSlotRow Talent { get; }
    /// <summary>
    /// A fresh two-element array with indices 1 and 2 is built on every read.
    /// </summary>
    public AuxiliarySkillSlotRow[] AuxiliarySkills => [new(Pairing, 1), new(Pairing, 2)];
    public CommanderMuseumSlotRow PrimaryMuseum => new(Pairing, IsPrimary: true);
    public CommanderMuseumSlotRow SecondaryMuseum => new(Pairing, IsPrimary: false);
}
