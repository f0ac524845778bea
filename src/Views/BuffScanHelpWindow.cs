namespace RokAccountNotes.Views;

/// <summary>Explains which screenshots the buff import reads.</summary>
public sealed class BuffScanHelpWindow : ScanHelpWindow
{
    public BuffScanHelpWindow()
        : base("Buff screenshot help", "City Hall Buff Screenshots",
            "Open the buff overview of your City Hall and select the Economic or the Military tab. Capture the complete game window; screenshots smaller than 800 x 450 pixels are skipped.",
            "Each buff name with its total and the rows of its sources must be fully visible. Expand the buffs you want to import, and when the list is longer than one screen, add one screenshot before and one after scrolling.",
            "Economic and Military screenshots can be added in one go; ROK Notes tells the two tabs apart and merges rows that appear on several screenshots.")
    {
    }
}
