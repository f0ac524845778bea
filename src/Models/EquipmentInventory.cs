namespace RokAccountNotes.Models;

/// <summary>One item counted from an inventory screenshot.</summary>
public sealed class InventoryItem
{
    /// <summary>Trimmed ROK id of the account the item was counted for.</summary>
    public string RokId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
}

/// <summary>Equipment counted from inventory screenshots.</summary>
public sealed class EquipmentInventory : List<InventoryItem>
{
    /// <summary>Removes every item counted for the account id.</summary>
    public void ClearRokId(string rokId) => RemoveAll(item => item.RokId == rokId);
}
