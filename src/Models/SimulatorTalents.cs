namespace RokAccountNotes.Models;

/// <summary>
/// The selected account's alt-talent simulator state, persisted so the simulator
/// resumes where the user left it.
/// </summary>
public sealed class SimulatorTalents
{
    /// <summary>The build being previewed.</summary>
    public int CommanderId { get; set; }

    public bool Enabled { get; set; }

    /// <summary>Point budget.</summary>
    public int Budget { get; set; } = 74;

    /// <summary>Slot → invested rank.</summary>
    public System.Collections.Generic.Dictionary<int, int> Ranks { get; set; } = new();
}
