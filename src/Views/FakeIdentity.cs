/*
 * Pairs a fake ID with a player name and optional, display-formatted power.
 */
using System.Globalization;

namespace RokAccountNotes.Views;

public sealed record FakeIdentity(string FakeId, string PlayerName, ulong? Power = null)
{
    public string PowerText => Power?.ToString("N0", CultureInfo.InvariantCulture) ?? "—";
}
