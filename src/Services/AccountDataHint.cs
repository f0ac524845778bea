/*
 * Immutable hint with text, section, optional set or buff tag; display text defaults to text.
 */
namespace RokAccountNotes.Services;

public sealed record AccountDataHint(
    string Text,
    int Section,
    string? EquipmentSetKey = null,
    BuffCategory? BuffCategory = null,
    string Group = "General")
{
    public string DisplayText { get; init; } = Text;
}
