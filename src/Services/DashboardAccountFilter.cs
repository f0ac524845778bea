using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

// Pure selection/filter logic behind the dashboard account tabs' filter strip, kept free of
// WPF/services so the rules can be unit-tested
// directly: the available choices' identity keys (OCR account vs a farm only tracked
// via the website snapshot), the initial "checked" set, and filtering a dashboard
// data snapshot down to that set.
public static class DashboardAccountFilter
{
    // One per OCR-tracked account (RokId when the slot has a profile, else the slot
    // number as a fallback, since DashboardHiddenAccounts persists this key), plus
    // one per website farm whose game account isn't already tracked by OCR.
    // Key/Name/Color drive the filter strip's chip so a website-only account's
    // label reads the way its tab does, not by raw game id.
    public record Choice(string Key, string RokId, string Name, string Color);

    /// <summary>
    /// A blank RokId falls back to the slot number, so slot 3 keys as "slot:3"; trimming makes "
    /// 123 " and "123" the same key.
    /// </summary>
    public static string Key(AccountSettings account) =>
        string.IsNullOrWhiteSpace(account.RokId) ? $"slot:{account.Slot}" : account.RokId.Trim();

    /// <summary>
    /// Accounts come before farms, so when a farm shares an account's RokId, DistinctBy keeps the
    /// OCR entry. Farms with a blank RokId give an empty key and are dropped.
    /// </summary>
    public static IReadOnlyList<Choice> Choices(NotesDataSnapshot snapshot) =>
        snapshot.VisibleAccounts.Select(a => new Choice(Key(a), a.RokId.Trim(), a.AccountName, a.HeaderColor))
                                .Concat(snapshot.Farms.Select(f => new Choice(f.RokId.Trim(), f.RokId.Trim(), f.Name, f.AccentColor)))
                                .Where(a => a.Key.Length > 0)
                                .DistinctBy(a => a.Key)
                                .ToList();

    /// <summary>
    /// Returns RokIds rather than keys, so an account that is keyed only by its slot never counts
    /// as selected, even when it isn't hidden.
    /// </summary>
    public static HashSet<string> SelectedIds(NotesDataSnapshot snapshot)
    {
        var hidden = snapshot.Configuration.General.DashboardHiddenAccounts;
        // Only keys that name a live choice (a VisibleAccounts key or a Farms RokId)
        // feed this set. DashboardHiddenAccounts keeps keys of accounts that were
        // deleted or renamed, so counting those too would let the selected count
        // exceed the number of live choices.
        return Choices(snapshot)
            .Where(a => !hidden.Contains(a.Key) && a.RokId.Length > 0)
            .Select(a => a.RokId)
            .ToHashSet();
    }

    public static NotesDataSnapshot Filter(NotesDataSnapshot snapshot)
    {
        var hidden = snapshot.Configuration.General.DashboardHiddenAccounts;
        // The copy gets new filtered lists, but it shares the same Configuration as the original.
        return snapshot with
        {
            VisibleAccounts = snapshot.VisibleAccounts.Where(a => !hidden.Contains(Key(a))).ToList(),
            Farms = snapshot.Farms.Where(f => !hidden.Contains(f.RokId.Trim())).ToList()
        };
    }

    // Persists durably (the caller saves) so the same set seeds the next startup
    // and the footer reopens already filtered.
    public static void Apply(NotesDataSnapshot snapshot, IReadOnlySet<string> selected)
    {
        var hidden = snapshot.Configuration.General.DashboardHiddenAccounts;
        // Only live choices are added or removed, so hidden keys of deleted accounts stay as they
        // are. Any choice whose Key is missing from selected becomes hidden.
        foreach (var choice in Choices(snapshot))
        {
            if (selected.Contains(choice.Key)) hidden.Remove(choice.Key);
            else hidden.Add(choice.Key);
        }
    }
}
