/*
 * Finds folders holding save/battle_reports.db without running the tool. It gathers candidates
 * from running report_manager processes, from uninstall registry entries whose name mentions
 * Report Manager, and from a bounded walk of user folders, fixed drive roots and the app's
 * ancestor folders. Candidates are normalised, deduplicated case-insensitively, kept only if
 * IsInstallation holds, and returned sorted.
 */
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using RoKMailArchive;

namespace RokAccountNotes.Services;

/// <summary>Finds Report Manager roots without launching or mutating the tool.</summary>
public static class ReportManagerDiscovery
{
    public static bool HasSharedArchive(string root, CancellationToken token = default) =>
        ArchivePaths.SnapshotRevisions(root, token).Length != 0;

    public static bool IsInstallation(string root) => File.Exists(
        Path.Combine(root, "save", "battle_reports.db"));

    public static IReadOnlyList<string> Find(CancellationToken token)
    {
        HashSet<string> candidates = new(StringComparer.OrdinalIgnoreCase);
        // Strips surrounding double quotes and converts the path to a full path; blank paths and
        // paths GetFullPath rejects are dropped silently.
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            try { candidates.Add(Path.GetFullPath(p.Trim('"'))); }
            catch (ArgumentException) { }
        }
        // Each process object is disposed, and processes whose main module cannot be read are
        // skipped.
        foreach (var process in Process.GetProcessesByName("report_manager"))
            using (process) try { Add(Path.GetDirectoryName(process.MainModule?.FileName)); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        // Both the native and WOW6432Node uninstall branches are read in both hives; if a branch
        // fails to open or read, that whole branch is skipped.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (var branch in new[]
            { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
              @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                try
                {
                    using var parent = hive.OpenSubKey(branch);
                    foreach (var name in parent?.GetSubKeyNames() ?? [])
                    {
                        token.ThrowIfCancellationRequested();
                        using var key = parent!.OpenSubKey(name);
                        if ((key?.GetValue("DisplayName") as string ?? "")
                            .Contains("Report Manager", StringComparison.OrdinalIgnoreCase))
                            Add(key?.GetValue("InstallLocation") as string);
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                    or IOException) { }
        HashSet<string> bases = new(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in new[]
        { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
          Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.DesktopDirectory,
          Environment.SpecialFolder.Personal, Environment.SpecialFolder.UserProfile })
            bases.Add(Environment.GetFolderPath(folder));
        bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        // Adds ancestors of the app folder only while the set holds fewer than 20 entries, so this
        // step contributes fewer entries the more special folders were already added.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory);
             d is not null && bases.Count < 20; d = d.Parent)
            bases.Add(d.FullName);
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            bases.Add(drive.RootDirectory.FullName);
        // Each base is also a candidate in its own right; blank entries come from special folders
        // that have no path on this system.
        foreach (var parent in bases.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray())
        {
            Add(parent);
            // Checks up to 300 subfolders of each base. Only subfolders whose name contains a
            // keyword are searched one level deeper, for up to 200 entries, so installs deeper
            // than two levels below a base are missed.
            foreach (var child in Children(parent).Take(300))
            {
                token.ThrowIfCancellationRequested();
                if (IsInstallation(child)) Add(child);
                var name = Path.GetFileName(child);
                if (!new[] { "rok", "report", "tools", "program", "eigenes" }.Any(s =>
                    name.Contains(s, StringComparison.OrdinalIgnoreCase))) continue;
                foreach (var grand in Children(child).Take(200)) if (IsInstallation(grand)) Add(grand);
            }
        }
        // Paths from processes, the registry and the bases themselves are filtered here, because
        // Add does not check them.
        return candidates.Where(IsInstallation).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Leaves out reparse points such as junctions so the walk does not loop. ToArray runs the
    /// attribute checks inside the try, so a folder that cannot be read gives no children instead
    /// of an exception.
    /// </summary>
    private static IEnumerable<string> Children(string root)
    {
        try
        {
            return Directory.GetDirectories(root).Where(p =>
                (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
