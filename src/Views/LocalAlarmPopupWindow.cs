using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// A popup in the notification corner for a due local alarm, or for the daily task reminder with
/// a check box for each due task and the Sunday scan text.
/// </summary>
public sealed class LocalAlarmPopupWindow : Window
{
    private readonly StackPanel _content = new();
    private readonly string _monitorDeviceName;
    private readonly NotificationPopupPosition _position;

    public LocalAlarmPopupWindow(TaskReminderBatch reminder, Action<TaskReminderGroup, TaskReminderItem> complete,
        string monitorDeviceName, NotificationPopupPosition position, Func<string> scanReminder)
        : this("Task reminder", monitorDeviceName, position)
    {
        foreach (var group in reminder.Accounts)
        {
            _content.Children.Add(Text(group.Account, Brushes.Goldenrod, FontWeights.SemiBold));
            foreach (var item in group.Items)
            {
                var check = new CheckBox { Content = item.Text, Foreground = Brushes.White, Margin = new Thickness(0, 2, 0, 2) };
                check.Checked += (_, _) =>
                {
                    try { complete(group, item); check.IsEnabled = false; }
                    catch (InvalidOperationException exception) { check.IsChecked = false; check.ToolTip = exception.Message; }
                };
                _content.Children.Add(check);
            }
        }
        if (reminder.IncludesScanCheck && scanReminder() is { Length: > 0 } scan)
            _content.Children.Add(Text(scan, Brushes.Orange, FontWeights.Normal));
    }

    public LocalAlarmPopupWindow(string location, string reason, string monitorDeviceName, NotificationPopupPosition position, bool showOpenButton)
        : this("Alarm", monitorDeviceName, position)
    {
        _content.Children.Add(Text(location, Brushes.Goldenrod, FontWeights.SemiBold));
        _content.Children.Add(Text(reason, Brushes.White, FontWeights.Normal));
        if (!showOpenButton) return;
        var open = new Button { Content = "Open", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right };
        open.Click += (_, _) => { Application.Current.MainWindow?.Show(); Application.Current.MainWindow?.Activate(); Close(); };
        _content.Children.Add(open);
    }

    private LocalAlarmPopupWindow(string title, string monitorDeviceName, NotificationPopupPosition position)
    {
        _monitorDeviceName = monitorDeviceName;
        _position = position;
        Title = title;
        Width = 380; SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var close = new Button { Content = "✕", Padding = new Thickness(6, 0, 6, 0) };
        close.Click += (_, _) => Close();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Text(title, Brushes.LightGray, FontWeights.Normal));
        _content.Children.Add(header);
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x22, 0x26, 0x2C)), BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB8, 0x4D)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Child = _content
        };
        Loaded += (_, _) => NotificationPopupWindow.Place(this, _monitorDeviceName, _position);
        SizeChanged += (_, _) => NotificationPopupWindow.Place(this, _monitorDeviceName, _position);
    }

    private static TextBlock Text(string text, Brush foreground, FontWeight weight) =>
        new() { Text = text, Foreground = foreground, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
}
