namespace RokAccountNotes.Views;

/// <summary>
/// Players whose names reduce to the same key. The list shows the group as its text, for example
/// "anna: Anna (123), Ánna (456)".
/// </summary>
public sealed record IdentityConflictGroup(string? ReducedKey, IdentityConflictPlayer[] Players)
{
    public override string ToString() => $"{ReducedKey}: {string.Join(", ", Players.Select(player => player.ToString()))}";
}

/// <summary>One player of a conflict group, shown as "Name (ID)".</summary>
public sealed record IdentityConflictPlayer(string? PlayerId, string? PlayerName)
{
    public override string ToString() => $"{PlayerName} ({PlayerId})";
}
