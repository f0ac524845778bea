using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using RokAccountNotes.Views;
using RoKInstallation;

namespace RokAccountNotes.Services;

/// <summary>
/// Checks the update server at start and then once a day. A newer public release is offered to
/// the user and, when accepted, installed over the program file after a full backup.
/// </summary>
public sealed class UpdateService
{
    private const string ManifestUrl = "https://updates.example/rok-notes/latest.json";
    /// <summary>
    /// Redirects are not followed; the long timeout leaves room for the program download.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ILogService _log;
    private readonly Func<Task<string>> _backup;

    public UpdateService(ILogService log, Func<Task<string>> backup)
    {
        _log = log;
        _backup = backup;
    }

    public async Task RunDailyChecksAsync(Window? owner, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await CheckAsync(owner, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) { _log.Error("Update check deferred.", exception); }
            try { await Task.Delay(TimeSpan.FromDays(1), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The update that a manifest ({"version": …, "url": …}) offers to the running version: only a
    /// newer public release to a public build of 2.0.0 or later, else null.
    /// </summary>
    public static (string Version, Uri Download)? Offer(string manifestJson, string currentVersion)
    {
        using var manifest = JsonDocument.Parse(manifestJson);
        var version = manifest.RootElement.GetProperty("version").GetString();
        if (!UpdateVersion.IsPublicUpdate(version, currentVersion)) return null;
        return (version!, new Uri(manifest.RootElement.GetProperty("url").GetString()!));
    }

    /// <summary>
    /// Runs on the dispatcher, so the dialogs can take the workspace as their owner.
    /// </summary>
    private async Task CheckAsync(Window? owner, CancellationToken token)
    {
        var current = StartupNotices.CurrentVersion;
        if (Offer(await Client.GetStringAsync(ManifestUrl, token), current) is not { } offer) return;
        if (ToolDialog.Show(owner, $"ROK Notes {offer.Version} is available (this is {current}). Install it now? Your data is backed up first.",
                "ROK Notes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The backup comes first, so a failed download or install still leaves it behind.
        _log.Info("Backup before update: " + await _backup());
        var executable = await Client.GetByteArrayAsync(offer.Download, token);
        var changed = await Task.Run(() => ManagerInstallation.Install(executable, Environment.ProcessPath!, VersionOf, Exclusive), token);
        _log.Info(changed ? "ROK Notes " + offer.Version + " installed." : "ROK Notes update skipped; the installed program is current.");
        if (changed)
            ToolDialog.Show(owner, $"ROK Notes {offer.Version} is installed. Restart Notes to use it.", "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static Version VersionOf(string file) => Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion, out var value)
        ? value : throw new InvalidDataException("The ROK Notes version is missing.");

    /// <summary>
    /// Holds the update mutex while the program file is replaced, so two running profiles never
    /// replace it at once.
    /// </summary>
    private static IDisposable Exclusive()
    {
        var mutex = new Mutex(false, @"Local\ROKNotes.Update");
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { }
        return new Lease(mutex);
    }

    private sealed class Lease(Mutex mutex) : IDisposable
    {
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}
