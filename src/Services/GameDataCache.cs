/*
 * Positional records describe commander data: each commander holds a list of skills and may hold a
 * list of museum levels, and each museum level holds its own list of bonuses.
 */
using System.Collections.Generic;

namespace RokAccountNotes.Services;

/// <summary>
/// AwakeTarget is the only optional parameter here and defaults to 0.
/// </summary>
public sealed record GameCommanderSkill(
    int Slot,
    int Level,
    int Class,
    string IconPath,
    string Name,
    string Description,
    string GermanDescription,
    Dictionary<string, double> Parameters,
    string DescriptionKey,
    string SourceTable,
    int AwakeTarget = 0);

/// <summary>
/// Museum and GermanName default to null, so readers must handle their absence.
/// </summary>
public sealed record GameCommander(
    int CommanderId,
    string OriginalName,
    string Rarity,
    string PortraitPath,
    string FullBodyPath,
    List<GameCommanderSkill> Skills,
    List<GameMuseumLevel>? Museum = null,
    string? GermanName = null);

public sealed record GameMuseumBonus(
    int BuffId,
    string Key,
    string DescriptionKey,
    double Value,
    string? Label = null);

public sealed record GameMuseumLevel(
    int Id,
    int ItemId,
    int Level,
    string IconPath,
    string DisplayTime,
    string Zone,
    List<GameMuseumBonus> Bonuses,
    int SkillSlot,
    string SkillParameter,
    double SkillParameterAddition);
