using System.Collections;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Data;
using RokAccountNotes.Models;

namespace RokAccountNotes.Services;

/// <summary>Counts armaments from inventory screenshots.</summary>
public static class EquipmentInventoryManager
{
    /// <summary>
    /// Counts each catalog armament name across the screenshots. A name found replaces the stored
    /// quantity of that armament; names not found keep theirs.
    /// </summary>
    public static void ImportArmaments(EquipmentSetup equipment, IReadOnlyList<string> paths) =>
        Count(equipment.ArmamentInventory, string.Join('\n', Ocr.GetText(paths)), CatalogSelection.Entries("Armaments").Select(entry => CatalogSelection.Text(entry, "NameText")));

    /// <summary>
    /// Counts each catalog name in the text. A name found replaces the stored quantity of that name
    /// for the account id; names not found keep theirs. Returns the number of names found.
    /// </summary>
    public static int Count(List<InventoryItem> inventory, string text, IEnumerable<string> names, string rokId = "")
    {
        var found = 0;
        foreach (var name in names.Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var quantity = Regex.Matches(text, Regex.Escape(name), RegexOptions.IgnoreCase).Count;
            if (quantity == 0) continue;
            inventory.RemoveAll(item => item.RokId == rokId && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            inventory.Add(new InventoryItem { RokId = rokId, Name = name, Quantity = quantity });
            found++;
        }
        return found;
    }
}

/// <summary>The shared view over an inventory list that item lists bind to.</summary>
public static class EquipmentInventoryView
{
    public static ICollectionView View(IEnumerable items) => CollectionViewSource.GetDefaultView(items);
}
