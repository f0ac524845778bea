/*
 * Test support shared by the classes above: a module initializer that redirects the SQLite import
 * before any test runs, a temporary folder type, and a log that keeps only error messages.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RokAccountNotes.Persistence;

namespace RokAccountNotes.Tests;

/// <summary>Test-only: resolves the app's Windows SQLite (winsqlite3) to Debian's libsqlite3.</summary>
static class LinuxNative
{
    /// <summary>
    /// ModuleInitializer runs when the test assembly loads. The resolver covers only the assembly
    /// that holds GatheringStore. Returning IntPtr.Zero for any other name leaves those imports to
    /// default resolution.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() =>
        NativeLibrary.SetDllImportResolver(typeof(GatheringStore).Assembly, (name, assembly, path) =>
            name == "winsqlite3" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
}

/// <summary>A temporary folder, removed after the test.</summary>
sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own new subdirectory with the "rok-notes-" prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("rok-notes-").FullName;
    /// <summary>
    /// Joins a name onto the folder; it does not create the file.
    /// </summary>
    public string this[string name] => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Recursive, so files and subfolders that tests created are removed with it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

sealed class NullLog : RokAccountNotes.Services.ILogService
{
    /// <summary>
    /// Filled only by Error; Info is discarded.
    /// </summary>
    public List<string> Errors { get; } = [];
    public void Info(string message) { }
    public void Error(string message, Exception? exception = null) => Errors.Add(message);
}
