namespace RokAccountNotes.Views;

/// <summary>Explains which screenshot the troop import reads.</summary>
public sealed class TroopScanHelpWindow : ScanHelpWindow
{
    public TroopScanHelpWindow()
        : base("Troop screenshot help", "Troop Details Screenshot",
            "Open the Troop Details window in the game and capture the complete game window, at least 900 x 500 pixels.",
            "Total Number of Units and Troop Power at the top must be readable, as must every troop quantity below them. ROK Notes works out the tiers from these numbers and compares the recognized units and the calculated power with the two totals.",
            "When the layout of the screenshot is not recognized, ROK Notes asks before it reads it, and you can open a preview of the results first. Use Manual to enter or correct the numbers yourself.")
    {
    }
}
