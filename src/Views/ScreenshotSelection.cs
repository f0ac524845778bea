using System.IO;
using RokAccountNotes.Models;

namespace RokAccountNotes.Views;

/// <summary>
/// What the screenshot dialog returns: the chosen paths, manual entry, or an existing skill.
/// Disposing deletes the temporary folder that holds accepted clipboard images.
/// </summary>
public sealed class ScreenshotSelection(string[] paths, string? temporaryDirectory, bool isManual) : IDisposable
{
    public string[] Paths { get; } = paths;
    public bool IsManual { get; } = isManual;
    public CommanderSkill? ExistingSkill { get; init; }

    public void Dispose()
    {
        if (string.IsNullOrWhiteSpace(temporaryDirectory) || !Directory.Exists(temporaryDirectory))
        {
            return;
        }
        try
        {
            // As in the dialog, a folder that cannot be deleted stays in the temp path.
            Directory.Delete(temporaryDirectory, true);
        }
        catch
        {
        }
    }
}
