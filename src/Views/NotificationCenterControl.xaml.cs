/*
 * Lists website notifications, merging those with identical message text into one row and naming
 * every account that received it. SetNotifications rebuilds the observable collection bound to the
 * list and writes a status line. Deleting a row asks for confirmation, then raises DeleteRequested
 * once for each notification in the group through a handler supplied by the host. Failures are
 * collected and shown together.
 */
using RokAccountNotes.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace RokAccountNotes.Views;

/// <summary>
/// The constructor reads notifications[0], so it needs a non-empty list. The groups built below are
/// never empty. Message, timestamp and type come from the first notification.
/// </summary>
public sealed class WebsiteNotificationGroup
{
    public WebsiteNotificationGroup(IReadOnlyList<WebsiteNotification> notifications)
    {
        Notifications = notifications;
        var first = notifications[0];
        // Account labels are de-duplicated ignoring case and joined with a middle dot.
        AccountsLabel = string.Join("  ·  ", notifications.Select(item => item.AccountLabel).Distinct(StringComparer.CurrentCultureIgnoreCase));
        Message = first.Message;
        Timestamp = first.Timestamp;
        Type = first.Type;
    }

    public IReadOnlyList<WebsiteNotification> Notifications { get; }
    public string AccountsLabel { get; }
    public string Message { get; }
    public string Timestamp { get; }
    public string Type { get; }
}

public partial class NotificationCenterControl : UserControl
{
    private readonly ObservableCollection<WebsiteNotificationGroup> _notificationGroups = new();

    public NotificationCenterControl()
    {
        InitializeComponent();
        NotificationList.ItemsSource = _notificationGroups;
        // Starting with an empty, non-loading state shows the "No notifications" text before any
        // data arrives.
        SetNotifications(Array.Empty<WebsiteNotification>(), false);
    }

    public event Func<WebsiteNotification, Task<NotificationDeleteResult>>? DeleteRequested;

    public void SetNotifications(IEnumerable<WebsiteNotification> notifications, bool loading)
    {
        var notificationList = notifications.ToList();
        // Linked accounts are counted as distinct connection and account id pairs, so two messages
        // for the same account count as 1.
        var linkedAccountCount = notificationList
            .Select(notification => $"{notification.WebsiteConnectionId}:{notification.AccountRokId}")
            .Distinct(StringComparer.Ordinal)
            .Count();
        _notificationGroups.Clear();
        foreach (var group in GroupNotifications(notificationList)) _notificationGroups.Add(group);
        // While loading, the updating text replaces both the empty and the count messages.
        StatusText.Text = loading
            ? "Updating automatically..."
            : notificationList.Count == 0
                ? "No notifications. Updates are checked automatically every minute."
                : $"{_notificationGroups.Count} message(s) for {linkedAccountCount} linked account(s) · updates automatically";
    }

    /// <summary>
    /// Counts one notification for each distinct message, even when several accounts
    /// received the same text.
    /// </summary>
    public static int CountDisplayGroups(IEnumerable<WebsiteNotification> notifications) =>
        notifications.Select(notification => notification.Message).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// The result is lazy and is enumerated once, when SetNotifications copies it into the
    /// collection.
    /// </summary>
    private static IEnumerable<WebsiteNotificationGroup> GroupNotifications(IEnumerable<WebsiteNotification> notifications)
    {
        var grouped = notifications.GroupBy(notification => notification.Message, StringComparer.Ordinal);

        // Keep the incoming order. Grouping only merges notifications with exactly identical text
        // and keeps every notification, with its account, inside its group.
        return grouped.Select(group => new WebsiteNotificationGroup(group.ToList()));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the group. Without a subscriber, nothing happens.
        if (sender is not Button { Tag: WebsiteNotificationGroup group } button || DeleteRequested is null) return;
        var owner = Window.GetWindow(this);
        if (ToolDialog.Show(owner, $"Delete this notification for {group.AccountsLabel} from ROK Notes and the website dashboard?", "Delete notification", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The button's original content is kept so the finally block can restore it whether or not
        // the delete succeeds.
        var originalContent = button.Content;
        button.IsEnabled = false;
        button.Content = "Deleting...";
        try
        {
            var failures = new List<string>();
            // Deletes run one at a time. A failed result is recorded and the loop continues, but a
            // thrown exception skips the remaining notifications and shows the generic message
            // instead.
            foreach (var notification in group.Notifications)
            {
                var result = await DeleteRequested(notification);
                if (!result.Success)
                    failures.Add($"{notification.AccountLabel}: {result.Error}");
            }
            // The error dialog shows one line per failed account, with the error that account's
            // delete returned.
            if (failures.Count > 0) ToolDialog.Show(owner, string.Join(Environment.NewLine, failures), "Some notifications could not be deleted", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception)
        {
            ToolDialog.Show(owner, "The notification could not be deleted.", "ROK Notes", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.Content = originalContent;
            button.IsEnabled = true;
        }
    }
}
