namespace RokAccountNotes.Services;

/// <summary>Decides whether the main window is shown at launch.</summary>
public static class StartupVisibility
{
    public static bool ShouldShow(IReadOnlyList<string> args, bool startInTray)
    {
        // --show beats --tray. --startup hides only when start-in-tray is enabled.
        if (args.Contains("--show")) return true;
        if (args.Contains("--tray")) return false;
        return !args.Contains("--startup") || !startInTray;
    }
}
