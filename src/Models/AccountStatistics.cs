namespace RokAccountNotes.Models;

/// <summary>Values read from the in-game statistics screens; null means never read.</summary>
public sealed class AccountStatistics
{
    public long? SeriouslyInjured { get; set; }
    /// <summary>Seriously injured troops of the second hospital group.</summary>
    public long? SeriouslyInjuredExtra { get; set; }
    /// <summary>Trap count, as shown on the Trap screen.</summary>
    public long? Walls { get; set; }
    public ChestCounts Chests { get; set; } = new();
    public int? ScienceLevel { get; set; }
    public int? TechLevel { get; set; }
    public long? Contribution { get; set; }
    public int? CityCenterUpgradesToGo { get; set; }
    /// <summary>General Information values by their in-game label, for example "Kill Points".</summary>
    public Dictionary<string, long> GeneralInfo { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Time of the last import per screen, keyed by the screen name such as "Trap".</summary>
    public Dictionary<string, DateTimeOffset> LastImportedUtc { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Chest counts read from the Chests screen.</summary>
public sealed class ChestCounts
{
    public long Bronze { get; set; }
    public long Silver { get; set; }
    public long Gold { get; set; }
    public long RedElite { get; set; }
    public long Purple { get; set; }
    /// <summary>Commanders whose cards the chest screenshots show.</summary>
    public List<string> IrladChests { get; set; } = new();
    public List<string> IrladChestCards { get; set; } = new();
}
