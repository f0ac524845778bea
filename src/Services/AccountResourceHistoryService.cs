/*
 * Stores resource-history snapshots per account in configuration, under either the old slot-number
 * keys or the newer identity keys. Migrate copies slot entries to identity keys once and then sets
 * the flag, and Read picks the key scheme from that flag.
 */
using System.Globalization;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class AccountResourceHistoryService
{
    /// <summary>
    /// Uses the trimmed RokId, for example "rok:123", and falls back to the slot, for example
    /// "slot:3".
    /// </summary>
    public static string Key(AccountSettings account) =>
        !string.IsNullOrWhiteSpace(account.RokId)
            ? "rok:" + account.RokId.Trim()
            : "slot:" + account.Slot.ToString(CultureInfo.InvariantCulture);

    public static void Migrate(AppConfiguration configuration)
    {
        if (configuration.AccountResourceHistoryUsesIdentities)
            return;

        foreach (var account in configuration.Accounts)
        {
            var legacyKey = account.Slot.ToString(CultureInfo.InvariantCulture);

            // TryAdd keeps any entry already stored under the new key, and the old slot entry
            // stays in place.
            if (configuration.AccountResourceHistory.TryGetValue(legacyKey, out var snapshots))
                configuration.AccountResourceHistory.TryAdd(Key(account), snapshots.ToList());
        }

        configuration.AccountResourceHistoryUsesIdentities = true;
    }

    public static IReadOnlyList<FarmResourceSnapshot> Read(
        AppConfiguration configuration,
        AccountSettings account)
    {
        var key = configuration.AccountResourceHistoryUsesIdentities
            ? Key(account)
            : account.Slot.ToString(CultureInfo.InvariantCulture);

        // An unknown key gives an empty list.
        return configuration.AccountResourceHistory.GetValueOrDefault(key)
               ?? [];
    }
}
