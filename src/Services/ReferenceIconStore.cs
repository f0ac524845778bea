using System.IO;

namespace RokAccountNotes.Services;

/// <summary>Tracks the reference screenshots kept by the equipment and armament image stores.</summary>
public static class ReferenceIconStore
{
    private static string[] _known = [];

    /// <summary>
    /// Lists the stored screenshots off the UI thread and returns true when the list differs from
    /// the one seen by the previous call, so views refresh only when images were added or removed.
    /// </summary>
    public static async Task<bool> SynchronizeAsync()
    {
        var current = await Task.Run(() => new[] { EquipmentImageStore.DirectoryPath, ArmamentImageStore.DirectoryPath }
            .Where(Directory.Exists)
            .SelectMany(directory => Directory.GetFiles(directory))
            .Where(file => !file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray());
        if (current.SequenceEqual(_known, StringComparer.OrdinalIgnoreCase)) return false;
        _known = current;
        return true;
    }
}
