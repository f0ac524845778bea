/*
 * Shows one website notification at a time in a popup window and keeps it in a corner or the
 * centre of a chosen monitor's working area. The window is repositioned on load, on every size
 * change, when placement settings change and after each new notification. Opening the notification
 * list and deleting a notification are handed to event subscribers. A delete awaits the
 * subscriber's result, closes the popup on success and otherwise shows the error and re-enables
 * the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using DrawingRect = System.Drawing.Rectangle;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace RokAccountNotes.Views;

public partial class NotificationPopupWindow : Window
{
    /// <summary>
    /// Matched case-insensitively against the screen device names in Place; an unknown name falls
    /// back to the primary screen, then to the first screen.
    /// </summary>
    private string _monitorDeviceName;
    private NotificationPopupPosition _position;
    private WebsiteNotification? _notification;

    public event Action? OpenNotificationsRequested;
    public event Func<WebsiteNotification, Task<NotificationDeleteResult>>? DeleteRequested;

    public NotificationPopupWindow(string monitorDeviceName, NotificationPopupPosition position)
    {
        _monitorDeviceName = monitorDeviceName;
        _position = position;
        InitializeComponent();
        // Size changes matter because the bottom and right placements use the window's actual
        // size, so longer text would otherwise push the popup past the screen edge.
        Loaded += (_, _) => PositionPopup();
        SizeChanged += (_, _) => PositionPopup();
    }

    public void ApplyPlacement(string monitorDeviceName, NotificationPopupPosition position)
    {
        _monitorDeviceName = monitorDeviceName;
        _position = position;
        PositionPopup();
    }

    public void ShowNotification(WebsiteNotification notification, int additionalCount)
    {
        _notification = notification;
        AccountText.Text = notification.AccountLabel;
        TimestampText.Text = notification.Timestamp;
        MessageText.Text = notification.Message;
        TypeText.Text = notification.Type.Replace('_', ' ');
        AdditionalText.Text = additionalCount > 0
            ? $"+ {additionalCount} additional new notification(s)"
            : "";
        AdditionalText.Visibility = additionalCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The window is reused for later notifications, so any status left over from an earlier
        // failed delete is cleared and the button is enabled again.
        DeleteStatusText.Text = "";
        DeleteStatusText.Visibility = Visibility.Collapsed;
        DeleteButton.IsEnabled = true;
        if (!IsVisible)
        {
            Show();
        }
        PositionPopup();
    }

    private void PositionPopup() => Place(this, _monitorDeviceName, _position);

    /// <summary>Puts a popup window in the chosen corner of the chosen monitor.</summary>
    internal static void Place(Window window, string monitorDeviceName, NotificationPopupPosition position)
    {
        // Before the window is loaded, ActualWidth and ActualHeight are not yet measured, so
        // placing it here would be wrong; the Loaded handler places it once it is loaded.
        if (!window.IsLoaded)
        {
            return;
        }
        var screens = WinFormsScreen.AllScreens;
        var screen = screens.FirstOrDefault(candidate =>
            string.Equals(
                candidate.DeviceName,
                monitorDeviceName,
                StringComparison.OrdinalIgnoreCase))
            ?? screens.FirstOrDefault(candidate => candidate.Primary)
            ?? screens.First();
        var area = screen.WorkingArea;
        double width = window.ActualWidth;
        double height = window.ActualHeight;
        // Example: working area 0,0 to 1920×1040 with a 360×120 popup at BottomRight (the default
        // arm) gives Left 1920−360−18 = 1542 and Top 1040−120−18 = 902. Any enum value not listed
        // also ends up bottom-right.
        var point = position switch
        {
            NotificationPopupPosition.TopLeft => (area.Left + 18.0, area.Top + 18.0),
            NotificationPopupPosition.TopRight => (area.Right - width - 18.0, area.Top + 18.0),
            NotificationPopupPosition.BottomLeft => (area.Left + 18.0, area.Bottom - height - 18.0),
            NotificationPopupPosition.Center => (
                area.Left + ((area.Width - width) / 2.0),
                area.Top + ((area.Height - height) / 2.0)),
            _ => (area.Right - width - 18.0, area.Bottom - height - 18.0)
        };
        window.Left = point.Item1;
        window.Top = point.Item2;
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_notification is null || DeleteRequested is null)
        {
            return;
        }
        // Disabling the button while the awaited delete runs stops a second click from sending a
        // second request for the same notification.
        DeleteButton.IsEnabled = false;
        DeleteStatusText.Text = "Deleting notification from website...";
        DeleteStatusText.Visibility = Visibility.Visible;
        try
        {
            var result = await DeleteRequested(_notification);
            if (result.Success)
            {
                // The method returns after closing, so a successful delete never reaches the line
                // that re-enables the button.
                Close();
                return;
            }
            DeleteStatusText.Text = result.Error;
        }
        catch (Exception)
        {
            DeleteStatusText.Text = "The notification could not be deleted.";
        }
        DeleteButton.IsEnabled = true;
    }

    private void OpenNotifications_Click(object sender, RoutedEventArgs e)
    {
        OpenNotificationsRequested?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
