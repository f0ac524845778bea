/*
 * Records which mail cache folder each numeric account ID imports from. The folder goes either to
 * the matching configured accounts or to the farm mail cache map. Apply checks every entry before
 * changing anything, so one bad entry throws and leaves the configuration untouched.
 */
using System.IO;
using System.Linq;
using RokAccountNotes.Models;
namespace RokAccountNotes.Services;

/// <summary>
/// Assigns MailBins to configured accounts and unlinked farm accounts.
/// Farm/source IDs are never inferred from mail contents.
/// </summary>
public static class RewardImportSetup
{
    public const string PendingFileName = "reward-import-setup.pending.json";

    public static void Apply(AppConfiguration configuration, IReadOnlyDictionary<string, string> folders)
    {
        foreach (var (id, value) in folders)
        {
            string folder = value;
            if (id.Length == 0 || !id.All(char.IsAsciiDigit) || string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
                throw new ArgumentException("Reward import setup requires numeric IDs and absolute folder paths.");
            // An ID passes if it matches a configured account or one of the farms from
            // RewardImportAccounts.Farms, which already leaves out IDs used by configured
            // accounts.
            if (configuration.Accounts.All(a => a.RokId.Trim() != id) &&
                RewardImportAccounts.Farms(configuration).All(f => f.Account != id))
                throw new ArgumentException($"Reward import account {id} is not configured or linked yet.");
        }

        foreach (var (id, value) in folders)
        {
            string folder = value;
            var accounts = configuration.Accounts.Where(a => a.RokId.Trim() == id).ToList();
            // Every configured account with this ID gets the folder; only when none match does the
            // ID go to FarmMailCaches.
            if (accounts.Count > 0)
            {
                foreach (var account in accounts) { account.MailCacheDirectory = folder; account.MailCacheImportEnabled = true; }
                continue;
            }
            // Assigning by key replaces any earlier folder stored for the same farm ID.
            configuration.FarmMailCaches[id] = new FarmMailCacheSettings { Directory = folder, Enabled = true }; // unlinked farm ID
        }
    }
}
