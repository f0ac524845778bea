namespace RokAccountNotes.Views;

/// <summary>Explains which screenshots the commander pairing imports read.</summary>
public sealed class PairingsScanHelpWindow : ScanHelpWindow
{
    public PairingsScanHelpWindow()
        : base("Pairing screenshot help", "Commander Pairing Screenshots",
            "Skills: open the commander's skill and capture the complete game window with the skill icon and its description visible. A skill that is already known can be chosen by its level instead.",
            "Talents: capture the complete talent-tree screenshot with the Overview visible on the left side.",
            "Museum: crop one complete museum card, with the relic at the top, the commander and all buffs below it, and the View button at the bottom.")
    {
    }
}
