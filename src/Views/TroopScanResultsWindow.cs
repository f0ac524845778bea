using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Shows a troop scan next to its screenshot without storing anything, so a new layout can be
/// checked before it is imported.
/// </summary>
public sealed class TroopScanResultsWindow : Window
{
    public TroopScanResultsWindow(TroopScanResult result, string path)
    {
        Title = "Troop scan results · " + Path.GetFileName(path);
        Width = 1000;
        Height = 640;
        MinWidth = 700;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(28, 31, 38));
        Foreground = Brushes.WhiteSmoke;

        var root = new DockPanel { Margin = new Thickness(18) };
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 90, Padding = new Thickness(15, 7, 15, 7), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        var results = new StackPanel { Width = 420, Margin = new Thickness(0, 0, 18, 0) };
        results.Children.Add(new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(158, 174, 197)), Margin = new Thickness(0, 0, 0, 12) });
        results.Children.Add(TroopImportPreviewWindow.CreateTable(result, null));
        results.Children.Add(new TextBlock { Text = TroopImportPreviewWindow.Summary(result), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        var scroll = new ScrollViewer { Content = results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Left);
        root.Children.Add(scroll);

        // OnLoad reads the file completely, so the screenshot is not kept locked while the window
        // is open.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        root.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform });
        Content = root;
    }
}
