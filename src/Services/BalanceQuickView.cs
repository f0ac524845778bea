using System.Globalization;
using System.Linq;
using System;

namespace RokAccountNotes.Services;

/// <summary>Formats recent recorded movements for a balance tile. It reads the journal only and
/// performs no emulator or game action.</summary>
public static class BalanceQuickView
{
    // Aggregate tiles include related movement rows. Exact is case-sensitive so tiles for
    // individual bag rows never appear to contain another row's value.
    public static bool Matches(string balance, string key) =>
        balance == key ||
        ((key is "Food" or "Wood" or "Stone" or "Gold") && (balance == "Bag / " + key || balance == "City / " + key));

    public static string Format(System.Collections.Generic.IEnumerable<BookingRecord> records,
        string account, string key)
    {
        // Only booked movements of this account count; estimate reconciliations are excluded.
        var recent = records.Where(r => r.Source.Account == account && r.BookedAt is not null
                && !BookingJournal.IsEstimateReconciliation(r))
            .Select(r => (Record: r, Amount: r.Changes.Where(c => Matches(c.Name, key)).Sum(c => c.Delta)))
            .Where(x => x.Amount != 0).OrderByDescending(x => x.Record.BookedAt).ThenBy(x => x.Record.Source.Key, StringComparer.Ordinal)
            .Take(5).Select(x =>
            {
                var s = x.Record.Source;
                var label = s.Category == "Manual" ? "Manual Adjustment"
                    : s.Category == "Balance" && s.Kind == "Inventory / starting balance change" ? "Manual Adjustment" : s.Kind;
                // Collapses any whitespace run to one space before truncating to 64 characters.
                label = string.Join(" ", label.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
                if (label.Length > 64) label = label[..61] + "…";
                // Unit suffix follows the key name: "(min)" keys show min, "(gray)" keys gray,
                // Bottled AP shows AP.
                var type = key.EndsWith(" (min)") ? " min" : key.EndsWith(" (gray)") ? " gray" : key == "Bottled AP" ? " AP" : "";
                return $"{x.Record.BookedAt!.Value.ToLocalTime():dd.MM. HH:mm}  {x.Amount.ToString("+0.###;-0.###", CultureInfo.CurrentCulture)}{type}  {label}";
            }).ToArray();
        return key + " · Last bookings\n" + (recent.Length == 0 ? "No recorded bookings yet." : string.Join("\n", recent));
    }
}
