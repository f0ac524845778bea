/*
 * Contract for the configuration store: load and save the current configuration, write recovery
 * snapshots, back up to and restore from a path, plus a Changed event alongside NotifyChanged.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Persistence;

public interface ISettingsService
{
    AppConfiguration Current { get; }
    string ConfigurationDirectory { get; }
    event EventHandler? Changed;
    Task<LoadResult> LoadAsync();
    Task SaveAsync(CancellationToken cancellationToken = default);
    Task<string> SaveRecoverySnapshotAsync(string reason, CancellationToken cancellationToken = default);
    Task<string> BackupAsync(string destination, CancellationToken cancellationToken = default);
    Task RestoreAsync(string source, CancellationToken cancellationToken = default);
    void NotifyChanged();
}
