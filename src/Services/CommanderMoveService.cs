/*
 * Swaps one commander slot of a pairing with another slot, possibly in the same pairing, moving
 * name, catalog id, skill code, skill details, museum and talent overview together.
 */
using System;
using System.Collections.Generic;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class CommanderMoveService
{
    public static void Move(CommanderPairing source, bool sourcePrimary, CommanderPairing target, bool targetPrimary)
    {
        // The same pairing and the same slot is a no-op and leaves timestamps untouched.
        if (ReferenceEquals(source, target) && sourcePrimary == targetPrimary) return;
        // Both slots are read before either is written, so the second write restores the target's
        // original values instead of copying the source back.
        var sourceData = Read(source, sourcePrimary);
        var targetData = Read(target, targetPrimary);
        Write(target, targetPrimary, sourceData);
        Write(source, sourcePrimary, targetData);
        source.LastUpdatedUtc = target.LastUpdatedUtc = DateTimeOffset.UtcNow;
    }

    private static CommanderData Read(CommanderPairing row, bool primary) => primary
        ? new(row.PrimaryCommander, row.PrimaryCatalogId, row.PrimarySkills, row.PrimarySkillDetails, row.PrimaryMuseum, row.PrimaryTalentOverview)
        : new(row.SecondaryCommander, row.SecondaryCatalogId, row.SecondarySkills, row.SecondarySkillDetails, row.SecondaryMuseum, row.SecondaryTalentOverview);

    private static void Write(CommanderPairing row, bool primary, CommanderData data)
    {
        // The lists and the museum and talent objects move by reference, so each now belongs to
        // the other slot.
        if (primary) (row.PrimaryCommander, row.PrimaryCatalogId, row.PrimarySkills, row.PrimarySkillDetails, row.PrimaryMuseum, row.PrimaryTalentOverview) = (data.Name, data.CatalogId, data.Skills, data.Details, data.Museum, data.Talent);
        else (row.SecondaryCommander, row.SecondaryCatalogId, row.SecondarySkills, row.SecondarySkillDetails, row.SecondaryMuseum, row.SecondaryTalentOverview) = (data.Name, data.CatalogId, data.Skills, data.Details, data.Museum, data.Talent);
    }

    private sealed record CommanderData(string Name, string CatalogId, string Skills, List<CommanderSkill> Details, CommanderMuseum Museum, CommanderTalentOverview Talent);
}
