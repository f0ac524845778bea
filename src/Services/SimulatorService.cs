/*
 * Builds and evaluates a two-sided march comparison: Copy turns a saved march plus the account's
 * buffs into a side holding an untouched Original and an editable Draft, and Reset restores the
 * Draft from it. Calculate works on a JSON clone of a march, checks and attaches talents and
 * commander skills, runs the shared march calculator, then adds talent, civilization and manual
 * adjustment bonuses. Read accepts only a file with both Own and Opponent sides and format version
 * 1. It checks every snapshot's structure, civilizations, tier and talent ownership before
 * returning a copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class SimulatorService
{
    /// <summary>
    /// Deep copies by serializing to JSON and back, so only what the serializer writes survives the
    /// copy.
    /// </summary>
    public static T Clone<T>(T value)
    {
        var json = JsonSerializer.Serialize(value);
        return JsonSerializer.Deserialize<T>(json)!;
    }

    /// <summary>Deep working copy of a saved march plus the account's current complete buff setup.</summary>
    public static SimulatorSide Copy(AccountSettings account, MarchChoice march)
    {
        // A missing civilization buff id falls back to the civilization id. For example, with
        // CivilizationBuffId null, CivilizationId 3 and two military buffs, IncludedCivilizationId
        // becomes 3. With no military buffs, or an effective id of 0 or less, it stays null.
        var stored = new SimulatorMarch
        {
            Source = account.AccountName + " · " + march.Label,
            Pairing = Clone(march.Pairing),
            Equipment = march.Equipment == null ? EquipmentSetup.CreateSet("simulator", "Simulator") : Clone(march.Equipment),
            Buffs = Clone(account.Buffs),
            CivilizationId = account.CivilizationId,
            CivilizationBuffId = account.CivilizationBuffId ?? account.CivilizationId,
            UseSpecialUnit = account.UseSpecialUnit,
            CivilizationIncludedInBuffs = account.Buffs.Military.Count > 0,
            IncludedCivilizationId = account.Buffs.Military.Count > 0 && (account.CivilizationBuffId ?? account.CivilizationId) > 0
                ? account.CivilizationBuffId ?? account.CivilizationId : null
        };
        // BaseStats is created if absent so the troop type below can always be assigned.
        stored.Pairing.BaseStats ??= new();
        stored.Pairing.BaseStats.TroopType = MarchTroopSelection.Resolve(stored.Pairing, stored.Equipment);
        // The battle import is cleared on the stored copy before cloning, so neither Original nor
        // Draft carries it.
        stored.Equipment.BattleImport = null;
        // Draft is a separate clone, so edits to it leave Original intact for Reset.
        return new() { Original = stored, Draft = Clone(stored) };
    }

    /// <summary>
    /// Replaces the draft with a fresh clone, so later edits cannot reach Original.
    /// </summary>
    public static void Reset(SimulatorSide side) => side.Draft = Clone(side.Original);

    public static MarchStatsResult Calculate(SimulatorMarch march, AppConfiguration configuration)
    {
        // Works on a clone so that clearing overview lines and troop filters never changes the
        // caller's march.
        var catalogMarch = Clone(march);
        if (catalogMarch.PrimaryTalents.Enabled)
        {
            // An enabled primary allocation must pass the catalog rules and belong to the skill
            // commander of the primary catalog entry; otherwise calculation stops with an
            // exception.
            if (!TalentCatalog.Valid(catalogMarch.PrimaryTalents) || catalogMarch.PrimaryTalents.CommanderId != CommanderCatalog.ById(catalogMarch.Pairing.PrimaryCatalogId)?.SkillCommanderId)
                throw new InvalidDataException("The talent allocation does not match this commander or its prerequisites.");
            // Imported overview lines are cleared so the primary talents are represented only by
            // the allocation bonuses added after calculation.
            catalogMarch.Pairing.PrimaryTalentOverview.Lines.Clear();
        }
        CommanderSkillCatalog.Attach(catalogMarch.Pairing, configuration);
        // All four troop filters are switched off before the shared calculator runs.
        catalogMarch.Equipment.FilterInfantry = catalogMarch.Equipment.FilterCavalry = catalogMarch.Equipment.FilterArcher = catalogMarch.Equipment.FilterSiege = false;
        var result = MarchStatsCalculator.Calculate(new AccountSettings { Buffs = catalogMarch.Buffs },
            new MarchChoice(catalogMarch.Source, catalogMarch.Pairing, catalogMarch.Equipment), true);
        if (catalogMarch.PrimaryTalents.Enabled)
        {
            // The calculator's note about a missing overview is dropped, because the allocation
            // now supplies the primary talent bonuses.
            result.Excluded.Remove("Primary talents: no overview has been imported.");
            TalentCatalog.AddBonuses(catalogMarch.PrimaryTalents, catalogMarch.Pairing.BaseStats.TroopType, result);
        }
        var civilization = catalogMarch.CivilizationBuffId ?? catalogMarch.CivilizationId;
        // Military civilization buffs are applied for the march's single troop type, using the
        // buff civilization when one is set.
        CivilizationBuffSelection.ApplyMilitary(result, catalogMarch.Buffs.Military, civilization, [catalogMarch.Pairing.BaseStats.TroopType], catalogMarch.CivilizationIncludedInBuffs,
            catalogMarch.IncludedCivilizationId ?? civilization);
        // Manual adjustments of zero are skipped; the rest are appended as simulator bonuses.
        result.Bonuses.AddRange(catalogMarch.ExtraBonuses.Where(p => p.Value != 0)
            .Select(p => new MarchBonus("Simulator adjustment", p.Key, p.Value, true)));
        return result;
    }

    public static SimulatorSettings Read(string json)
    {
        // A JSON null document yields a null result and is rejected as an empty file.
        var result = JsonSerializer.Deserialize<SimulatorSettings>(json) ?? throw new InvalidDataException("Empty simulator file.");
        using var document = JsonDocument.Parse(json);
        // The raw JSON is parsed again so that absent Own or Opponent properties are rejected
        // rather than left as defaults.
        if (!document.RootElement.TryGetProperty("Own", out _) || !document.RootElement.TryGetProperty("Opponent", out _) || result.FormatVersion != 1)
            throw new InvalidDataException("Select a pairing exported by the Simulator (format 1).");
        foreach (var side in new[] { result.Own, result.Opponent })
        {
            if (side?.Original == null || side.Draft == null) throw new InvalidDataException("Missing march snapshot.");
            foreach (var march in new[] { side.Original, side.Draft })
            {
                // The buff civilization falls back to the civilization before validation, so the
                // checks below always see a value.
                march.CivilizationBuffId ??= march.CivilizationId;
                if (march.Pairing?.BaseStats == null || march.Equipment?.Entries == null || march.Equipment.Armaments?.Slots == null || march.Buffs?.Military == null
                    || march.ExtraBonuses == null || march.TroopCount < 0 || !TroopBaseStatsService.Types.Contains(march.Pairing.BaseStats.TroopType))
                    throw new InvalidDataException("Invalid simulator march.");
                if (march.PrimaryTalents == null || march.SecondaryTalents == null || !TalentCatalog.Valid(march.PrimaryTalents)
                    || !TalentCatalog.Valid(march.SecondaryTalents) || !CivilizationCatalog.Entries.Any(c => c.Id == march.CivilizationId)
                    || march.CivilizationBuffId != null && !CivilizationCatalog.Entries.Any(c => c.Id == march.CivilizationBuffId)
                    || march.IncludedCivilizationId != null && !CivilizationCatalog.Entries.Any(c => c.Id == march.IncludedCivilizationId)
                    || !new[] { "Not set", "T1", "T2", "T3", "T4", "T5" }.Contains(march.Tier))
                    throw new InvalidDataException("Invalid civilization, troop tier or talent allocation.");
                // Applies to both commander slots: a build that is enabled or has any ranks must
                // belong to the skill commander of that slot's catalog entry.
                foreach (var (build, catalogId) in new[] { (march.PrimaryTalents, march.Pairing.PrimaryCatalogId), (march.SecondaryTalents, march.Pairing.SecondaryCatalogId) })
                    if ((build.Enabled || build.Ranks.Count > 0) && build.CommanderId != CommanderCatalog.ById(catalogId)?.SkillCommanderId)
                        throw new InvalidDataException("Talent allocation belongs to a different commander.");
            }
        }
        // Returns a serializer round-trip copy of the validated settings.
        return Clone(result);
    }
}
