namespace RokAccountNotes.Views;

/// <summary>Explains which screenshots the equipment and armament imports read.</summary>
public sealed class EquipmentScanHelpWindow : ScanHelpWindow
{
    public EquipmentScanHelpWindow()
        : base("Equipment screenshot help", "Equipment and Armament Screenshots",
            "Equipment: open the details of the equipped item for the slot you import and capture the complete game window, at least 900 x 500 pixels. The item name and Equipment Attributes must be visible.",
            "When the description continues below the visible area, scroll down partway inside the description and add the continuation screenshot when asked. Several complete lines must overlap the previous screenshot, and every screenshot must use the same game resolution. Include all iconic tiers of the item.",
            "Armaments: open the Select Armament screen for the slot, so that the formation, the inscriptions and the attributes are visible, and capture the complete game window.")
    {
    }
}
