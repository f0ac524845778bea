using System.Windows.Controls;

namespace RokAccountNotes.Views;

/// <summary>
/// One equipment slot drawn from an EquipmentSlotRow set as DataContext: rarity frame, item
/// picture, iconic badge and special talent badge.
/// </summary>
public partial class EquipmentIconControl : UserControl
{
    public EquipmentIconControl()
    {
        InitializeComponent();
    }
}
