/*
 * Keeps an Original and a Draft march for one side.
 */
namespace RokAccountNotes.Models;

public sealed class SimulatorSide
{
    public SimulatorMarch Original { get; set; } = new();
    public SimulatorMarch Draft { get; set; } = new();
}
