namespace RokAccountNotes.Views;

/// <summary>
/// Explains which screenshots the Resources and Speedups import reads; opened by the "?" button of
/// the screenshot dialog.
/// </summary>
public sealed class ResourcesSpeedupsHelpWindow : ScanHelpWindow
{
    public ResourcesSpeedupsHelpWindow()
        : base("Resources and Speedups screenshot help", "How it works",
            "1. In the game, open the Your Resources & Speedups window and select the Resources tab.\n2. Take a screenshot of the whole game window, then select the Speedups tab and take a second one.\n3. Add both screenshots here with Choose files… or from the clipboard (Ctrl+V), then click Start scan.",
            "ROK Notes tells the two tabs apart by the selected tab, so the order does not matter. It reads Food, Wood, Stone, Gold and Crystals (from items and total) and the Building, Research, Training, Healing and Universal speedups.",
            "Use uncropped screenshots of at least 800 × 450 pixels. If you add two screenshots of the same tab, the last one is used. You can check every value before it is saved.")
    {
    }
}
