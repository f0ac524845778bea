using System.IO;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>Keeps copies of imported equipment screenshots, with their recognized text, in the profile folder.</summary>
public static class EquipmentImageStore
{
    public static string DirectoryPath => Path.Combine(ProtectedProfile.DirectoryPath, "equipment-images");

    /// <summary>
    /// Copies the screenshot under a UTC time stamp name and writes the text that readText returns
    /// for it next to the copy, with the same name and a .txt extension.
    /// </summary>
    public static void Add(string path, Func<IReadOnlyList<string>, IReadOnlyList<string>> readText)
    {
        Directory.CreateDirectory(DirectoryPath);
        var target = Path.Combine(DirectoryPath, $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}{Path.GetExtension(path)}");
        File.Copy(path, target, true);
        File.WriteAllText(Path.ChangeExtension(target, ".txt"), string.Join(Environment.NewLine, readText([path])));
    }
}
