/*
 * Builds the kingdom filter's choices from the first AccountCount accounts, taken in display
 * order, and from all local farms; blanks are dropped, case-insensitive duplicates are merged, and
 * the rest is sorted. The filter applies only when enabled with at least two kingdoms, and an
 * empty selection shows everything.
 */
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

public static class KingdomFilterService
{
    public static IReadOnlyList<string> AvailableKingdoms(AppConfiguration configuration)
    {
        return configuration.Accounts
            .OrderBy(account => account.DisplayOrder)
            .ThenBy(account => account.Slot)
            .Take(configuration.General.AccountCount)
            .Select(account => account.Kingdom)
            .Concat(configuration.LocalFarms.Select(farm => farm.Kingdom))
            .Select(Normalize)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static bool IsActive(AppConfiguration configuration) =>
        configuration.General.EnableKingdomFilter && AvailableKingdoms(configuration).Count >= 2;

    public static bool IsVisible(AppConfiguration configuration, string? kingdom)
    {
        if (!IsActive(configuration)) return true;
        var selected = configuration.General.SelectedKingdoms;
        if (selected.Count == 0) return true;
        var normalized = Normalize(kingdom);
        // While the filter is active with a selection, a blank or null kingdom is always hidden.
        return normalized.Length > 0 && selected.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    public static string Normalize(string? value) => (value ?? "").Trim();
}
