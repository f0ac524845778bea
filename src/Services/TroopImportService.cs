namespace RokAccountNotes.Services;

/// <summary>Reads Troop Details screenshots for the import from a picked file.</summary>
public static class TroopImportService
{
    /// <summary>True when the scanner finds the Troop Details window in the screenshot.</summary>
    public static bool IsKnown(string path) => TroopScreenshotScanner.HasDialog(path);

    public static TroopScanResult Parse(string path) => TroopScreenshotScanner.Scan(path);

    /// <summary>Reads the whole screenshot as the Troop Details window, for layouts the window search does not find.</summary>
    public static TroopScanResult ParseUnknownLayout(string path) => TroopScreenshotScanner.Scan(path, wholeImage: true);
}
