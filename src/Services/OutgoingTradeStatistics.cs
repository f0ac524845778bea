/*
 * Builds per-account trade statistics for one direction: each configured account with a game id
 * gets its own totals plus a breakdown per counterparty. Build removes duplicate reports, keeps
 * those of the requested direction and groups them by receiving account. Sum then totals each
 * resource and counts the reports, shrinking outgoing amounts through Delivered. The nested
 * records carry the results, with recipients ordered by total.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class OutgoingTradeStatistics
{
    public static IReadOnlyList<Account> Build(
        AppConfiguration configuration,
        IEnumerable<TradeReport> reports,
        bool outgoing = true)
    {
        // Blank ids are dropped, and when trimmed ids repeat, the first account is kept, which
        // also keeps the ToDictionary below from throwing on a repeated key.
        var accounts = RewardImportAccounts.DisplayAccounts(configuration)
            .Where(a => !string.IsNullOrWhiteSpace(a.RokId))
            .DistinctBy(a => a.RokId.Trim())
            .ToList();
        var names = accounts.ToDictionary(a => a.RokId.Trim(), a => a.AccountName);
        // A report seen more than once under the same receiver and report id counts once, as its
        // last occurrence; the direction filter runs after that, so the last copy decides.
        var directional = reports
            .GroupBy(t => (t.Receiver, t.ReportId))
            .Select(g => g.Last())
            .Where(t => t.Outgoing == outgoing)
            .ToLookup(t => t.Receiver);

        return accounts.Select(account =>
        {
            var id = account.RokId.Trim();
            var sent = directional[id].ToList();
            var recipients = sent
                .GroupBy(t => t.CounterpartyId)
                .Select(group =>
                {
                    var name = names.GetValueOrDefault(group.Key);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // Counterparties that are not configured accounts take the newest
                        // non-blank name found in their own reports.
                        name = group.OrderByDescending(t => t.ReportAtUtc)
                            .Select(t => t.CounterpartyName)
                            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
                    }
                    return new Recipient(
                        group.Key,
                        string.IsNullOrWhiteSpace(name) ? outgoing ? "Unknown recipient" : "Unknown sender" : name,
                        Sum(group));
                })
                .OrderByDescending(r => r.Amounts.Total)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
                .ToList();

            return new Account(id, account.AccountName, Sum(sent), recipients);
        }).ToList();
    }

    private static Totals Sum(IEnumerable<TradeReport> reports)
    {
        var list = reports.ToList();
        return new(
            list.Sum(t => t.Outgoing ? Delivered(t.Food) : t.Food),
            list.Sum(t => t.Outgoing ? Delivered(t.Wood) : t.Wood),
            list.Sum(t => t.Outgoing ? Delivered(t.Stone) : t.Stone),
            list.Sum(t => t.Outgoing ? Delivered(t.Gold) : t.Gold),
            list.Count);
    }
    /// <summary>
    /// Outgoing amounts lose a floored 8% share: 1005 gives floor(80.4) = 80, so 925 is counted.
    /// </summary>
    private static decimal Delivered(decimal amount)
        => amount - decimal.Floor(amount * 0.08m);

    public sealed record Totals(decimal Food, decimal Wood, decimal Stone, decimal Gold, int Reports)
    { public decimal Total => Food + Wood + Stone + Gold; }
    public sealed record Recipient(string Id, string Name, Totals Amounts);
    public sealed record Account(
        string Id, string Name, Totals Amounts, IReadOnlyList<Recipient> Recipients);
}
