/*
 * Runs a pending Report Manager import offer once, saves the choice, then starts the consumers.
 * When the offer is pending it awaits discovery, asks `accept` only if something was found, and
 * swaps in a new settings object that keeps Completed, Paused and Status. Consumers start only
 * after that save succeeds.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>One-time Report Manager offer, before either background consumer exists.</summary>
public static class ReportImportStartup
{
    public static async Task InitializeAndStartAsync(
        AppConfiguration configuration, Func<Task<ReportArchiveDiscovery>> discover,
        Func<ReportArchiveDiscovery, bool> accept, Func<Task> save, Action startConsumers,
        Func<DateTimeOffset> now, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (configuration.ReportManagerImport.OfferPending)
        {
            var detected = await discover();
            token.ThrowIfCancellationRequested();
            // `accept` is never called when neither roots nor a shared archive were found; a
            // declined or empty offer stores now() as the report lower bound instead of roots.
            var enabled = (detected.SharedArchive || detected.Roots.Count > 0) && accept(detected);
            var previous = configuration.ReportManagerImport;
            configuration.ReportManagerImport = new()
            {
                OfferPending = false,
                Roots = enabled ? detected.Roots.ToList() : [],
                IncludeSharedArchive = enabled && detected.SharedArchive,
                ReportsSinceUtc = enabled ? null : now(),
                Completed = previous.Completed,
                Paused = previous.Paused,
                Status = previous.Status
            };
            try
            {
                await save();
            }
            catch
            {
                // Restoring the previous object keeps OfferPending true, so a failed save leaves
                // the offer to be repeated on the next run.
                configuration.ReportManagerImport = previous;
                throw;
            }
        }

        token.ThrowIfCancellationRequested();
        startConsumers();
    }
}
