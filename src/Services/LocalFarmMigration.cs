/*
 * Folds the legacy farm cache and sync drafts into the local farm list, then moves farms that
 * share an id with a main account into the archive. Cached entries are applied oldest first, and
 * drafts are applied after them, so for the same id a draft replaces cached resources and
 * checklist. A farm that already had resources or checklist items before the run is left untouched
 * by both. Both legacy collections are emptied afterwards, and the result reports whether the
 * configuration needs saving.
 */
using RokAccountNotes.Models;
namespace RokAccountNotes.Services;
public static class LocalFarmMigration
{
    public static bool Apply(AppConfiguration config)
    {
        // Any legacy content counts as a change, even when every entry is skipped, because both
        // collections are cleared below.
        var changed = config.FarmCache.Count > 0 || config.FarmSyncDrafts.Count > 0;
        // A local farm that already has resources or checklist items remains
        // authoritative; others are filled from cached imports and drafts.
        var existingDraftIds = config.LocalFarms.Where(f => f.Resources.Count > 0 || f.Checklist.Count > 0).Select(f => f.RokId).ToHashSet(StringComparer.Ordinal);
        foreach (var cached in config.FarmCache.OrderBy(f => f.CachedAtUtc))
        {
            if (existingDraftIds.Contains(cached.RokId)) continue;
            var farm = config.LocalFarms.FirstOrDefault(f => f.RokId == cached.RokId);
            if (farm == null) { farm = new LocalFarmSettings { RokId = cached.RokId }; config.LocalFarms.Add(farm); }
            farm.Name = string.IsNullOrWhiteSpace(cached.Name) ? cached.RokId : cached.Name;
            // A blank MainRokId yields no matches, leaving kingdom data to the cached values or
            // the farm's existing ones.
            var matches = config.Accounts.Where(a => cached.MainRokId.Trim().Length > 0 && a.RokId.Trim() == cached.MainRokId.Trim()).ToList();
            // With an empty cached connection id the first account matches; otherwise the
            // connection id must match or the account must be the only one with that id, e.g. two
            // accounts sharing the id with neither connection matching gives null.
            var match = matches.FirstOrDefault(a => cached.WebsiteConnectionId.Length == 0 || a.WebsiteConnectionId == cached.WebsiteConnectionId) ?? (matches.Count == 1 ? matches[0] : null);
            // Cached kingdom wins, then the matched account's, then the farm's current value.
            farm.Kingdom = string.IsNullOrWhiteSpace(cached.Kingdom) ? match?.Kingdom ?? farm.Kingdom : cached.Kingdom;
            farm.KingdomId = string.IsNullOrWhiteSpace(cached.KingdomId) ? match?.KingdomId ?? farm.KingdomId : cached.KingdomId;
            // The copy uses a case-insensitive comparer, so keys differing only in case collide
            // and the constructor throws on them.
            farm.Resources = new(cached.Resources, StringComparer.OrdinalIgnoreCase);
            farm.Checklist = Copy(cached.Checklist);
            farm.UpdatedAtUtc = cached.CachedAtUtc;
        }
        foreach (var (id, draft) in config.FarmSyncDrafts)
        {
            if (existingDraftIds.Contains(id)) continue;
            var farm = config.LocalFarms.FirstOrDefault(f => f.RokId == id);
            // Draft farms have no name in the draft, so the id is used as the name.
            if (farm == null) { farm = new LocalFarmSettings { RokId = id, Name = id }; config.LocalFarms.Add(farm); }
            farm.Resources = new(draft.Resources, StringComparer.OrdinalIgnoreCase);
            farm.Checklist = Copy(draft.Checklist);
            farm.UpdatedAtUtc = draft.UpdatedAtUtc;
        }
        config.FarmCache.Clear();
        config.FarmSyncDrafts.Clear();
        // Account entries are main settings, not farms. Farms with an account's
        // id are moved to the archive instead of being deleted.
        var accountIds = config.Accounts.Select(a => a.RokId.Trim()).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
        config.ArchivedAccountFarms ??= [];
        // ToList snapshots the matches so the list can be modified inside the loop.
        foreach (var farm in config.LocalFarms.Where(f => accountIds.Contains(f.RokId.Trim())).ToList())
        {
            config.ArchivedAccountFarms.Add(farm);
            config.LocalFarms.Remove(farm);
            changed = true;
        }
        return changed;
    }
    // Keep checklist items independent of the objects they are copied from.
    static List<FarmChecklistDraftItem> Copy(IEnumerable<FarmChecklistDraftItem> tasks) => tasks.Select(t => new FarmChecklistDraftItem { Id = t.Id, Text = t.Text, IsCompleted = t.IsCompleted, RecurrenceKey = t.RecurrenceKey, Recurrence = t.Recurrence, KeepCompletedVisible = t.KeepCompletedVisible }).ToList();
}
