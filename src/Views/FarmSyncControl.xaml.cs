using System.Windows.Controls;

namespace RokAccountNotes.Views;

/// <summary>
/// The farm tabs: each farm (a WebsiteFarm as item) shows its name beside a compact remove icon.
/// </summary>
public partial class FarmSyncControl : UserControl
{
    public FarmSyncControl()
    {
        InitializeComponent();
    }
}
