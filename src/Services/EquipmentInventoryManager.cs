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
    public static void ImportArmaments(EquipmentSetup equipment, IReadOnlyList<string> paths)
    {
        var text = string.Join('\n', Ocr.GetText(paths));
        foreach (var name in CatalogSelection.Entries("Armaments").Select(entry => CatalogSelection.Text(entry, "NameText")).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var quantity = Regex.Matches(text, Regex.Escape(name), RegexOptions.IgnoreCase).Count;
            if (quantity == 0) continue;
            equipment.ArmamentInventory.RemoveAll(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            equipment.ArmamentInventory.Add(new InventoryItem { Name = name, Quantity = quantity });
        }
    }
}

/// <summary>The shared view over an inventory list that item lists bind to.</summary>
public static class EquipmentInventoryView
{
    public static ICollectionView View(IEnumerable items) => CollectionViewSource.GetDefaultView(items);
}
