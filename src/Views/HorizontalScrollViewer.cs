using System.Windows.Controls;
using System.Windows.Input;

namespace RokAccountNotes.Views;

/// <summary>
/// Scrolls its content sideways only. The mouse wheel is left unhandled here, so it still scrolls
/// the enclosing vertical page instead of stopping over a wide table.
/// </summary>
public sealed class HorizontalScrollViewer : ScrollViewer
{
    public HorizontalScrollViewer()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e) { }
}
