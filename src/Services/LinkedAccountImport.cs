/*
 * Merges website account rows into the configuration. Rows are ordered main, fillers, then others,
 * one row per RokId. A farm row without an account becomes a local farm, and any other unknown row
 * takes an empty slot or a new one among slots 1 to 8. The method then replaces the stored links
 * per connection and owner, ensures single-kingdom settings and returns a status message.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Adds linked website accounts by stable SFP/player id without disturbing existing farms or overrides.</summary>
public static class LinkedAccountImport
{
    public static string Apply(AppConfiguration configuration, IReadOnlyList<LinkedWebsiteAccount> rows)
    {
        // DistinctBy keeps the first row, so a RokId listed as both main and farm is treated as
        // main.
        var accounts = rows.OrderBy(r => r.Kind == "main" ? 0 : r.Kind == "fillers" ? 1 : 2)
            .DistinctBy(r => r.RokId).ToList();
        var additionalSlots = accounts.Where(r => r.Kind != "farms" && !configuration.Accounts.Any(a => a.RokId == r.RokId)).ToList();
        var unassignedSlots = configuration.Accounts.Count(a => string.IsNullOrWhiteSpace(a.RokId));
        // Capacity is the empty slots plus the slots left under eight; with 6 accounts, one of
        // them empty, 3 new rows fit (1 + 2) and 4 throw before anything changes.
        if (additionalSlots.Count > unassignedSlots + Math.Max(0, 8 - configuration.Accounts.Count))
            throw new InvalidOperationException("The X88 accounts exceed the eight account slots. Existing accounts were retained; free an unused slot before refreshing.");

        foreach (var row in accounts)
        {
            var account = configuration.Accounts.FirstOrDefault(a => a.RokId == row.RokId);
            if (account is null && row.Kind == "farms")
            {
                // A farm already stored locally is skipped, so its local data stays.
                if (configuration.LocalFarms.Any(f => f.RokId == row.RokId)) continue;
                var owner = configuration.Accounts.FirstOrDefault(a => a.RokId == row.OwnerRokId);
                configuration.LocalFarms.Add(new() { RokId = row.RokId, Name = row.Name, Kingdom = owner?.Kingdom ?? "", KingdomId = owner?.KingdomId ?? "" });
                continue;
            }
            if (account is null)
            {
                // A newly named previous main takes over the unnamed slot created during setup.
                // Farms remain owned by their original account and cannot replace a main account.
                account = configuration.Accounts.FirstOrDefault(a => string.IsNullOrWhiteSpace(a.RokId));
                if (account is null)
                {
                    // Takes the lowest slot number from 1 to 8 that no account uses.
                    var slot = Enumerable.Range(1, 8).First(n => configuration.Accounts.All(a => a.Slot != n));
                    account = AccountSettings.Create(slot, RokInstanceType.Normal, null, "#FF8064A2");
                    // DefaultIfEmpty yields 0 when there are no accounts, so the first account
                    // gets display order 1.
                    account.DisplayOrder = configuration.Accounts.Select(a => a.DisplayOrder).DefaultIfEmpty().Max() + 1;
                    configuration.Accounts.Add(account);
                }
                account.RokId = row.RokId;
                account.AccountName = row.Name;
                account.Mode = row.Kind == "fillers" ? AccountMode.Farm : AccountMode.Normal;
            }
            account.WebsiteConnectionId = row.WebsiteConnectionId;
            account.UseKingdomWebsite = true;
            // AccountCount is only raised, never lowered, so the account at display index 5 makes
            // it at least 6 and keeps it inside the shown accounts.
            var accountIndex = configuration.Accounts.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Slot).ToList().IndexOf(account);
            configuration.General.AccountCount = Math.Max(configuration.General.AccountCount, accountIndex + 1);
        }
        foreach (var owner in rows.Select(r => (r.WebsiteConnectionId, r.OwnerRokId)).Distinct())
        {
            // Links for each connection and owner pair are replaced as a whole, while other pairs
            // keep their rows.
            configuration.WebsiteAccountLinks.RemoveAll(r => r.WebsiteConnectionId == owner.WebsiteConnectionId && r.OwnerRokId == owner.OwnerRokId);
            configuration.WebsiteAccountLinks.AddRange(rows.Where(r => r.WebsiteConnectionId == owner.WebsiteConnectionId && r.OwnerRokId == owner.OwnerRokId).DistinctBy(r => r.RokId));
        }
        SingleKingdomSettings.Ensure(configuration);
        // The count includes farm identities as well as accounts.
        return accounts.Count == 0 ? "No linked player accounts returned. Local data was retained." : $"X88 accounts and farms refreshed ({accounts.Count} identities). Local Notes data was retained.";
    }
}
