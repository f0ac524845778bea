namespace RokAccountNotes.Services;

public sealed class TroopScanResult
{
    public long TotalUnits { get; set; }
    public long TroopPower { get; set; }
    public double Confidence { get; set; }
    // In-game troop power factor: T1=1, T2=2, T3=3, T4=4, T5=10.
    public static int PowerFactor(int tier) => tier == 5 ? 10 : tier;
    public long RecognizedUnits => Units.Sum(row => row.Sum());
    public long CalculatedPower => Units.Select((row, index) => row.Sum() * PowerFactor(index + 1)).Sum();
    /// <summary>
    /// A zero total from the screen counts as no match rather than as equal to an empty scan.
    /// </summary>
    public bool UnitsMatch => TotalUnits > 0 && RecognizedUnits == TotalUnits;
    public bool PowerMatches => TroopPower > 0 && CalculatedPower == TroopPower;
    /// <summary>
    /// Five tier rows by four type columns, in the same order as TroopBaseStatsService.Types.
    /// </summary>
    public long[][] Units { get; set; } = Enumerable.Range(0, 5).Select(_ => new long[4]).ToArray();
    public string[] HighestTierImages { get; set; } = new string[4];
    /// <summary>The image for a troop type index, or "" when the scan has none for it.</summary>
    public string HighestTierImage(int index) => HighestTierImages.ElementAtOrDefault(index) ?? "";
    public List<string> Warnings { get; set; } = [];
}
