/*
 * Rewrites one no-shield attack sentence into "Attack +N%." form and declares records for a march
 * choice, a bonus and a stats result.
 */
using System.Text.RegularExpressions;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class MarchStartingState
{
    /// <summary>
    /// With (?m), only a sentence starting a line is rewritten.
    /// </summary>
    public static string SkillDescription(string description) => Regex.Replace(description, @"(?m)^If this commander['’]s troop does not have a shield, it gains (?<value>\d+(?:\.\d+)?)% Attack\.", "Attack +${value}%.");
    
}

public sealed record MarchChoice(string Label, CommanderPairing Pairing, EquipmentSet Equipment);
public sealed record MarchBonus(string Source, string Stat, decimal Value, bool Percent, string? Detail = null);
public sealed record MarchStatsResult(List<MarchBonus> Bonuses, List<string> Excluded);
