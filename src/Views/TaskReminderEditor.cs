using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Settings block of the daily task reminder: on or off, the time of day (UTC), and per account
/// which of its tasks are reminded. TryBuild turns the input into new reminder settings.
/// </summary>
public sealed class TaskReminderEditor : UserControl
{
    private readonly CheckBox _enabled = new() { Content = "Daily task reminder", Foreground = Brushes.WhiteSmoke, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBox _time = new() { Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly List<(string Key, CheckBox Account, List<(string Key, CheckBox Box)> Tasks)> _accounts = [];

    public TaskReminderEditor(AppConfiguration configuration)
    {
        var settings = configuration.General.TaskReminders;
        _enabled.IsChecked = settings.Enabled;
        _time.Text = $"{settings.MinuteOfDayUtc / 60:00}:{settings.MinuteOfDayUtc % 60:00}";
        var panel = new StackPanel();
        panel.Children.Add(_enabled);
        panel.Children.Add(new TextBlock { Text = "Reminder time (UTC, HH:mm)", Margin = new Thickness(0, 4, 0, 2) });
        panel.Children.Add(_time);
        // The same accounts as the reminder itself: the first AccountCount in display order, of
        // those the enabled ones.
        foreach (var account in configuration.Accounts.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Slot).Take(configuration.General.AccountCount).Where(a => a.Enabled))
        {
            var key = TaskReminderService.AccountKey(account);
            var selection = settings.Accounts.FirstOrDefault(a => a.Key == key);
            var accountBox = new CheckBox { Content = account.AccountName, IsChecked = selection?.Enabled ?? true, Foreground = Brushes.WhiteSmoke, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) };
            panel.Children.Add(accountBox);
            var tasks = new List<(string Key, CheckBox Box)>();
            // A task without a stored choice is reminded when it is a reward task.
            foreach (var task in account.Tasks)
            {
                var taskKey = TaskReminderService.TaskKey(task);
                var box = new CheckBox { Content = task.Text, IsChecked = selection?.Tasks.GetValueOrDefault(taskKey, task.IsRewardTask) ?? task.IsRewardTask, Foreground = Brushes.WhiteSmoke, Margin = new Thickness(20, 2, 0, 0) };
                tasks.Add((taskKey, box));
                panel.Children.Add(box);
            }
            _accounts.Add((key, accountBox, tasks));
        }
        Content = panel;
    }

    public bool TryBuild(TaskReminderSettings current, out TaskReminderSettings reminders)
    {
        reminders = current;
        if (!TimeOnly.TryParseExact(_time.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return false;
        var enabled = _enabled.IsChecked == true;
        // Choices of accounts not shown here are kept, and so are stored choices of tasks that are
        // not on the checklist now.
        var accounts = current.Accounts.Where(a => _accounts.All(row => row.Key != a.Key)).ToList();
        foreach (var (key, account, tasks) in _accounts)
        {
            var choices = new Dictionary<string, bool>(current.Accounts.FirstOrDefault(a => a.Key == key)?.Tasks ?? [], StringComparer.Ordinal);
            foreach (var (taskKey, box) in tasks) choices[taskKey] = box.IsChecked == true;
            accounts.Add(new TaskReminderAccount { Key = key, Enabled = account.IsChecked == true, Tasks = choices });
        }
        reminders = new TaskReminderSettings
        {
            Enabled = enabled,
            WeeklyOnly = current.WeeklyOnly,
            MinuteOfDayUtc = time.Hour * 60 + time.Minute,
            // Switching the reminder on records the moment, so a reminder turned on after today's
            // time first fires tomorrow.
            EnabledAtUtc = enabled && !current.Enabled ? DateTimeOffset.UtcNow : current.EnabledAtUtc,
            LastProcessedDateUtc = current.LastProcessedDateUtc,
            LastSundayScanReminderDateUtc = current.LastSundayScanReminderDateUtc,
            Accounts = accounts,
        };
        return true;
    }
}
