namespace RokAccountNotes.Models;

/// <summary>
/// Account-wide gem wallet: the captured amount and the additions recorded with it.
/// </summary>
public sealed class GemWalletState
{
    /// <summary>
    /// Additions recorded alongside the captured amount.
    /// </summary>
    public List<GemWalletAddition> Additions { get; set; } = new();
    public DateTimeOffset CapturedAtUtc { get; set; }
    /// <summary>
    /// Wallet amount at CapturedAtUtc.
    /// </summary>
    public decimal Amount { get; set; }
}

public sealed record GemWalletAddition(string Id, DateTimeOffset AtUtc, decimal Amount);
