using System.IO;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Services;

/// <summary>Keeps copies of imported armament screenshots in the profile folder.</summary>
public static class ArmamentImageStore
{
    public static string DirectoryPath => Path.Combine(ProtectedProfile.DirectoryPath, "armament-images");

    /// <summary>Copies the screenshot under a UTC time stamp name.</summary>
    public static void Add(string path)
    {
        Directory.CreateDirectory(DirectoryPath);
        File.Copy(path, Path.Combine(DirectoryPath, $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}{Path.GetExtension(path)}"), true);
    }
}
