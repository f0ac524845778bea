/*
 * Describes one simulator march: troop count, civilization with optional buff and
 * included-civilization ids, commander pairing, equipment, buffs, two talent sets and named extra
 * bonuses. A new march starts as "New march" with tier "Not set", kingdom stage 4 and special
 * units enabled.
 */
namespace RokAccountNotes.Models;

public sealed class SimulatorMarch
{
    public string Source { get; set; } = "New march";
    public int TroopCount { get; set; }
    public int CivilizationId { get; set; }
    public int? CivilizationBuffId { get; set; }
    public bool CivilizationIncludedInBuffs { get; set; }
    public int? IncludedCivilizationId { get; set; }
    public CommanderPairing Pairing { get; set; } = new();
    public EquipmentSet Equipment { get; set; } = EquipmentSetup.CreateSet("simulator", "Simulator");
    public BuffSetup Buffs { get; set; } = new();
    public string Tier { get; set; } = "Not set";
    public int KingdomStage { get; set; } = 4;
    public bool UseSpecialUnit { get; set; } = true;
    public SimulatorTalents PrimaryTalents { get; set; } = new();
    public SimulatorTalents SecondaryTalents { get; set; } = new();
    public Dictionary<string, decimal> ExtraBonuses { get; set; } = new();
}
