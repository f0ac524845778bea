using System.Text.Json.Serialization;
using RokAccountNotes.Services;

namespace RokAccountNotes.Models;

/// <summary>Player-entered march stats for one method (Rally or Garrison).</summary>
public sealed class MarchBaseStats
{
    public string TroopType { get; set; } = "Infantry";
    /// <summary>
    /// Null means the player entered no value, which differs from zero.
    /// </summary>
    public decimal? Attack { get; set; }
    public decimal? Defense { get; set; }
    public decimal? Health { get; set; }
    public decimal? MarchSpeed { get; set; }
}

/// <summary>One Auxiliary skill selection on a commander.</summary>
public sealed class AuxiliarySkillSelection
{
    /// <summary>Catalog ID of the required parent commander.</summary>
    public int CommanderId { get; set; }

    public int Slot { get; set; }

    public int Level { get; set; }
}
