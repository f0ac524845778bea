/*
 * Loads the application icon once, freezes it so one bitmap can serve every window, and registers
 * a class handler that assigns it to each Window when that window raises Loaded.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace RokAccountNotes.Services;

public static class ApplicationWindowIcon
{
    private static bool _registered;

    public static void Register()
    {
        // Later calls return here, so the handler is registered only once.
        if (_registered) return;
        var icon = BitmapFrame.Create(new Uri("pack://application:,,,/ROK Notes;component/Resources/RokAccountNotes.ico"));
        icon.Freeze();
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window window) window.Icon = icon;
        }));
        _registered = true;
    }
}
