using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RokAccountNotes.Views;

/// <summary>
/// Explains which screenshots the Resources and Speedups import reads; opened by the "?" button of
/// the screenshot dialog.
/// </summary>
public sealed class ResourcesSpeedupsHelpWindow : Window
{
    public ResourcesSpeedupsHelpWindow()
    {
        Title = "ROK Notes - Resources and Speedups screenshot help";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "How it works", FontSize = 20, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = """
1. In the game, open the Your Resources & Speedups window and select the Resources tab.
2. Take a screenshot of the whole game window, then select the Speedups tab and take a second one.
3. Add both screenshots here with Choose files… or from the clipboard (Ctrl+V), then click Start scan.

ROK Notes tells the two tabs apart by the selected tab, so the order does not matter. It reads Food, Wood, Stone, Gold and Crystals (from items and total) and the Building, Research, Training, Healing and Universal speedups.

Use uncropped screenshots of at least 800 × 450 pixels. If you add two screenshots of the same tab, the last one is used. You can check every value before it is saved.
""",
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Margin = new Thickness(0, 14, 0, 18)
        });
        // Both default and cancel, so Enter and Esc close the window.
        var close = new Button { Content = "Close", Padding = new Thickness(18, 6, 18, 6), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }
}
