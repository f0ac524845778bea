/*
 * Holds one account's commanders, casualty totals for both sides and report and encounter counts,
 * from which a ratio is derived.
 */
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>
/// Summarizes one account's reported casualties against the opposing side.
/// </summary>
public sealed class CombatMarchBalance
{
    public CombatMarchBalance(string accountId, string accountName, string primary, string secondary)
    {
        AccountId = accountId; AccountName = accountName; PrimaryCommander = primary; SecondaryCommander = secondary;
        // Both sides start at zero; Reports and Encounters can only be set inside the assembly.
        Own = new CombatCasualties(); Opponent = new CombatCasualties();
    }
    public string AccountId { get; } public string AccountName { get; }
    public string PrimaryCommander { get; } public string SecondaryCommander { get; }
    public CombatCasualties Own { get; } public CombatCasualties Opponent { get; }
    public int Reports { get; internal set; } public int Encounters { get; internal set; }
    /// <summary>
    /// Recomputed on every read from the current totals and encounter count.
    /// </summary>
    public string Ratio => CombatBalance.CasualtyRatio(Own, Opponent, Encounters);
}
