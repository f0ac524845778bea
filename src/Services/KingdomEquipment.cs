/*
 * Resolves an account's KVK stage from its kingdom and rebuilds the iconic attributes of
 * catalog-linked equipment for that stage. Refresh walks every piece of equipment on every
 * selected account, or on one slot. It matches each piece to a catalog entry by slot and by id
 * code or name, and writes the attributes back only when they differ.
 */
using System.Text.Json;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Keeps full equipment definitions aligned with their configured KVK equipment stage.</summary>
public static class KingdomEquipment
{
    public static int Stage(AppConfiguration config, AccountSettings account)
    {
        var kingdom = config.Kingdoms.FirstOrDefault(k => k.Number.Trim().Equals(account.Kingdom.Trim(), StringComparison.OrdinalIgnoreCase))
                      ?? config.Kingdoms.FirstOrDefault(k => k.Id == account.KingdomId);
        // The kingdom is found by trimmed, case-insensitive number first and by id second; a
        // missing kingdom or stage defaults to 4, and values are clamped, so 6 reads as 4 and 0 as
        // 1.
        return Math.Clamp(kingdom?.KvkStage ?? 4, 1, 4);
    }

    /// <summary>Recomputes the iconic attributes of catalog equipment for the account's KVK stage.</summary>
    public static void Refresh(AppConfiguration config, int? accountSlot = null)
    {
        foreach (var account in config.Accounts.Where(a => accountSlot is null || a.Slot == accountSlot))
            foreach (var set in account.Equipment.Sets)
                foreach (var piece in set.Entries)
                {
                    // Pieces with no numeric iconic level, or a level of 0 or below, are left as
                    // they are.
                    if (!int.TryParse(piece.IconicLevel, out var level) || level <= 0) continue;
                    var entry = EquipmentGameCatalog.Entries.FirstOrDefault(e => CatalogSelection.Text(e, "Slot") == CatalogSelection.Slot(piece.Key) &&
                        (piece.Code == $"catalog:{CatalogSelection.Text(e, "Id")}" || CatalogSelection.Text(e, "Name").Equals(piece.Name, StringComparison.OrdinalIgnoreCase)));
                    if (entry.ValueKind is JsonValueKind.Undefined) continue;
                    var refreshed = CatalogSelection.Equipment(entry, piece.Key, level,
                        piece.HasSpecialTalent ? "Infantry" : "None", Stage(config, account), false);
                    // Comparing serialized JSON catches any change in content, and the property is
                    // only reassigned when something changed.
                    if (JsonSerializer.Serialize(piece.IconicAttributes) != JsonSerializer.Serialize(refreshed.IconicAttributes))
                        piece.IconicAttributes = refreshed.IconicAttributes;
                }
    }
}
