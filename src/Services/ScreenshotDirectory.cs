using System.IO;

namespace RokAccountNotes.Services;

/// <summary>Picks single screenshots, starting in the folder where the last one was picked.</summary>
public static class ScreenshotDirectory
{
    private static string? _lastDirectory;

    /// <summary>
    /// The first pick starts in the Windows screenshots folder when it exists. Returns null when
    /// the dialog is cancelled.
    /// </summary>
    public static string? PickImage(string kind)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Import {kind} screenshot",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*"
        };
        var start = _lastDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        if (Directory.Exists(start)) dialog.InitialDirectory = start;
        if (dialog.ShowDialog() != true) return null;
        _lastDirectory = Path.GetDirectoryName(dialog.FileName);
        return dialog.FileName;
    }
}
