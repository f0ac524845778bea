namespace RokAccountNotes.Services;

/// <summary>One reward component, identified by a type and subtype pair, with its amount.</summary>
public sealed record BarbarianReward(int Type, int SubType, double Amount)
{
    /// <summary>
    /// Type and subtype joined by a colon, for example 3 and 12 give "3:12".
    /// </summary>
    public string Code => $"{Type}:{SubType}";
}
