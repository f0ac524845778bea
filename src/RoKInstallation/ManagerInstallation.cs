/*
 * Installs or updates the manager executable in the user's local application data folder from a
 * byte array, and reports what changed. Ensure makes installers wait on each other through a
 * session-wide named mutex, records the old version, and calls Install with file-version reading
 * and StopAndLease as the exclusive step. Install checks and stages the bytes, then takes the
 * lease, which holds the running manager's mutex, before swapping files. Start launches the
 * installed copy in tray mode.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace RoKInstallation;

public static class ManagerInstallation
{
    public static string Target => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReportManager", "ReportManager.exe");

    public static ManagerInstallationResult Ensure(byte[] executable)
    {
        // The mutex name is session-local, so only installers in the same Windows session exclude
        // each other; it is held across the read, the install and the re-read.
        using var mutex = new Mutex(false, @"Local\ReportManager.Install");
        Acquire(mutex);
        try
        {
            var version = File.Exists(Target) ? VersionOf(Target).ToString(3) : null;
            var changed = Install(executable, Target, VersionOf, StopAndLease);
            return new(changed, version, VersionOf(Target).ToString(3));
        }
        finally { mutex.ReleaseMutex(); }
    }

    public static void Start()
    {
        Process.Start(new ProcessStartInfo(Target, "--tray")
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    static Version VersionOf(string file) => Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion, out var value)
        ? value : throw new InvalidDataException("Report Manager version is missing.");

    /// <summary>
    /// Waits at most 60 seconds. An abandoned mutex still hands ownership to this thread, so that
    /// exception counts as acquired.
    /// </summary>
    static void Acquire(Mutex mutex)
    {
        try
        {
            if (!mutex.WaitOne(TimeSpan.FromSeconds(60)))
                throw new IOException("Close Report Manager and retry the installation. Your settings have not been changed.");
        }
        catch (AbandonedMutexException) { }
    }

    sealed class Lease(Mutex mutex) : IDisposable
    {
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }

    static IDisposable StopAndLease()
    {
        using (var request = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ReportManager.Update", out var existed))
            if (!existed) request.Set();
        // The lease releases and disposes this mutex when Install returns; if waiting fails, the
        // mutex is disposed here before rethrowing.
        var mutex = new Mutex(false, @"Local\ReportManager");
        try { Acquire(mutex); return new Lease(mutex); }
        catch { mutex.Dispose(); throw; }
    }

    public static bool Install(byte[] bytes, string target, Func<string,Version> version, Func<IDisposable> exclusive)
    {
        target = Path.GetFullPath(target);
        var directory = Path.GetDirectoryName(target)!;
        // No existing ancestor directory, and not the target itself, may be a reparse point such
        // as a link or junction.
        for (var current = new DirectoryInfo(directory); current != null; current = current.Parent)
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked installation directories are not supported.");
        if (File.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked executable is not supported.");
        if (bytes.Length < 2 || bytes[0] != 'M' || bytes[1] != 'Z') throw new InvalidDataException("Invalid Report Manager executable.");
        // Identical bytes mean there is nothing to do, so no lease is taken. Equal versions with
        // different bytes are still installed.
        if (File.Exists(target) && SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(bytes))) return false;
        Directory.CreateDirectory(directory);
        var staging = target + ".staging-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        var incoming = version(staging);
        // A newer installed version wins and the staged file is removed. The check is repeated
        // after the lease, since another writer may have installed while this one waited.
        if (File.Exists(target) && version(target) > incoming) { File.Delete(staging); return false; }
        using var lease = exclusive();
        if (File.Exists(target) && version(target) > incoming) { File.Delete(staging); return false; }
        // File.Replace keeps the previous executable under a unique rollback name.
        if (File.Exists(target)) File.Replace(staging, target, target + ".rollback-" + Guid.NewGuid().ToString("N"));
        else File.Move(staging, target);
        return true;
    }
}

public sealed record ManagerInstallationResult(bool Changed, string? Before, string After)
{
    /// <summary>
    /// Example: Changed true with Before 1.0.3 and After 1.0.4 gives the updated text. Before 1.0.4
    /// equal to After reads refreshed, and a null Before means a first install.
    /// </summary>
    public string? Notice => !Changed ? null : Before is null ? "Report Manager installed (" + After + ")." : Before == After ? "Report Manager refreshed (" + After + ")." : $"Report Manager updated from {Before} to {After}.";
}
