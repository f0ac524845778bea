using System.IO;
using System.Text.Json;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RoKMailArchive;

namespace RokAccountNotes.Services;

/// <summary>Tells the shared archive which originals this Notes profile has finished processing.</summary>
public static class NotesArchiveProcessing
{
    /// <summary>
    /// The sorted import accounts, so adding or removing one registers the profile afresh with
    /// nothing completed.
    /// </summary>
    public static string Scope(AppConfiguration configuration) => JsonSerializer.Serialize(
        RewardImportAccounts.Accounts(configuration).Select(a => a.RokId).Order(StringComparer.Ordinal));

    /// <summary>
    /// An original counts as completed once the community pass has archived it and, when an import
    /// account received it, the gathering import has read it. The set replaces the registered one,
    /// and the originals Notes preserved itself are released for delivery.
    /// </summary>
    public static void Refresh(string configurationDirectory, AppConfiguration configuration,
        string? archiveRoot = null, CancellationToken cancellationToken = default)
    {
        var store = new GatheringStore(Path.Combine(configurationDirectory, "gathering.sqlite"), archiveRoot);
        var accounts = RewardImportAccounts.Accounts(configuration).Select(a => a.RokId).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, ImportReceipt> receipts;
        // The import transaction is only opened to read the receipts and is rolled back.
        using (var import = store.BeginImport()) receipts = import.Receipts();
        var completed = store.ReadReadyCommunityArchiveReceipts().Where(key =>
                !accounts.Contains(JsonSerializer.Deserialize<string[]>(key)![0]) ||
                receipts.GetValueOrDefault(key)?.OwnerDone == true)
            .ToHashSet(StringComparer.Ordinal);
        ArchiveProcessing.Complete(store.SharedArchiveRoot, configurationDirectory, Scope(configuration),
            completed, cancellationToken);
        ArchiveProcessing.CompleteLocalDelivery(store.SharedArchiveRoot, completed, cancellationToken);
    }
}
