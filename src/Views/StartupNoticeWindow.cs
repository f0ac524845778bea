/*
 * Shows a caller-supplied message in a fixed-width, non-resizable "What's new" window with a
 * single button that closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RokAccountNotes.Views;

public sealed class StartupNoticeWindow : Window
{
    public StartupNoticeWindow(string message)
    {
        Title = "ROK Notes · What's new";
        Width = 430;
        // Height follows the message, capped at 420.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 420;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "What's new", FontSize = 20, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 18), LineHeight = 21 });
        // IsDefault and IsCancel let both Enter and Escape trigger the button, whose handler
        // closes the window.
        var close = new Button { Content = "Got it", Padding = new Thickness(18, 6, 18, 6), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }
}
