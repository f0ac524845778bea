/*
 * Stores the simulator state: format version 1, the own and opponent sides, and a window placement
 * that defaults to 1420 by 900.
 */
namespace RokAccountNotes.Models;

public sealed class SimulatorSettings
{
    public int FormatVersion { get; set; } = 1;
    public SimulatorSide Own { get; set; } = new();
    public SimulatorSide Opponent { get; set; } = new();
    public DashboardWindowPlacement Placement { get; set; } = new() { Width = 1420, Height = 900 };
}
