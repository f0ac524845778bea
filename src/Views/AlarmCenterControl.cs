/*
 * Shows a scrolling list of future alarms for accounts and farms, with edit and delete buttons on
 * each row. SetConfiguration must come first: until it is called, the farm methods return without
 * doing anything and Refresh lists nothing. Every add, edit or delete changes the alarm objects
 * held by the configuration or its accounts. It then runs the owner's change callback given to the
 * constructor. After that, Refresh rebuilds every row from scratch and raises ActiveCountsChanged.
 * Alarms are entered through modal AlarmEditorWindow dialogs, and cancelling a dialog leaves all
 * data untouched.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class AlarmCenterControl : UserControl
{
    /// <summary>
    /// Raised at the end of every Refresh, after the rows are rebuilt, so listeners can recount the
    /// shown alarms.
    /// </summary>
    public event Action? ActiveCountsChanged;
    private readonly StackPanel _rows = new();
    private AppConfiguration? _configuration;
    /// <summary>
    /// Owner callback, run after each change to alarm data and before the list is rebuilt.
    /// </summary>
    private readonly Action _changed;

    public AlarmCenterControl(Action changed)
    {
        _changed = changed;
        var root = new DockPanel { Margin = new Thickness(16) };
        var heading = new TextBlock { Text = "Account alarms", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    public void SetConfiguration(AppConfiguration configuration)
    {
        _configuration = configuration;
        Refresh();
    }

    public void Add(AccountSettings account)
    {
        Edit(account, null);
    }

    /// <summary>
    /// Converts the due time to UTC, then replaces account.Alarms with a new list sorted by due
    /// time so the account keeps its alarms in due order.
    /// </summary>
    public void Add(AccountSettings account, DateTimeOffset dueAtUtc, string reason)
    {
        account.Alarms.Add(new AccountAlarm { DueAtUtc = dueAtUtc.ToUniversalTime(), Reason = reason });
        account.Alarms = account.Alarms.OrderBy(item => item.DueAtUtc).ToList();
        _changed();
        Refresh();
    }

    /// <summary>
    /// Same path as the reasoned overload, with a fixed "All troops are back!" reason.
    /// </summary>
    public void AddAuto(AccountSettings account, DateTimeOffset dueAtUtc)
    {
        account.Alarms.Add(new AccountAlarm { DueAtUtc = dueAtUtc.ToUniversalTime(), Reason = "All troops are back!" });
        account.Alarms = account.Alarms.OrderBy(item => item.DueAtUtc).ToList();
        _changed();
        Refresh();
    }

    /// <summary>
    /// The throwaway AccountSettings only gives the editor a display name; the new alarm goes into
    /// the configuration's FarmAlarms, not into any account.
    /// </summary>
    public void AddFarm(WebsiteFarm farm)
    {
        if (_configuration is null) return;
        var account = new AccountSettings { AccountName = $"Farm: {farm.Name}" };
        var editor = new AlarmEditorWindow(account, null) { Owner = Window.GetWindow(this) };
        if (editor.ShowDialog() != true) return;
        _configuration.FarmAlarms.Add(new FarmAlarm
        {
            FarmRokId = farm.RokId,
            FarmName = farm.Name,
            Alarm = new AccountAlarm { DueAtUtc = editor.DueAtUtc, Reason = editor.Reason }
        });
        _configuration.FarmAlarms = _configuration.FarmAlarms.OrderBy(item => item.Alarm.DueAtUtc).ToList();
        _changed();
        Refresh();
    }

    /// <summary>
    /// Stores dueAtUtc exactly as passed and re-sorts FarmAlarms by due time.
    /// </summary>
    public void AddFarmAuto(WebsiteFarm farm, DateTimeOffset dueAtUtc)
    {
        if (_configuration is null) return;
        _configuration.FarmAlarms.Add(new FarmAlarm
        {
            FarmRokId = farm.RokId,
            FarmName = farm.Name,
            Alarm = new AccountAlarm { DueAtUtc = dueAtUtc, Reason = "All troops are back!" }
        });
        _configuration.FarmAlarms = _configuration.FarmAlarms.OrderBy(item => item.Alarm.DueAtUtc).ToList();
        _changed();
        Refresh();
    }

    /// <summary>
    /// A null alarm means create. Otherwise the editor's values are written onto the existing
    /// object, so the same instance stays in account.Alarms before the re-sort.
    /// </summary>
    private void Edit(AccountSettings account, AccountAlarm? alarm)
    {
        var editor = new AlarmEditorWindow(account, alarm) { Owner = Window.GetWindow(this) };
        if (editor.ShowDialog() != true) return;
        if (alarm is null) account.Alarms.Add(new AccountAlarm { DueAtUtc = editor.DueAtUtc, Reason = editor.Reason });
        else { alarm.DueAtUtc = editor.DueAtUtc; alarm.Reason = editor.Reason; }
        account.Alarms = account.Alarms.OrderBy(item => item.DueAtUtc).ToList();
        _changed();
        Refresh();
    }

    public void Refresh()
    {
        _rows.Children.Clear();
        // Flattens each account's alarms into (account, alarm) pairs and keeps only those due
        // after now. Past alarms stay stored but drop out of the list. A null configuration yields
        // an empty sequence.
        var accountAlarms = (_configuration?.Accounts ?? []).SelectMany(account => account.Alarms.Select(alarm => (account, alarm)))
            .Where(item => item.alarm.DueAtUtc > DateTimeOffset.UtcNow)
            .OrderBy(item => item.alarm.DueAtUtc)
            .ToList();
        var farmAlarms = (_configuration?.FarmAlarms ?? [])
            .Where(item => item.Alarm.DueAtUtc > DateTimeOffset.UtcNow)
            .OrderBy(item => item.Alarm.DueAtUtc)
            .ToList();
        // The placeholder appears only when both the account and farm lists are empty.
        if (accountAlarms.Count == 0 && farmAlarms.Count == 0)
            _rows.Children.Add(new TextBlock { Text = "No future alarms.", Foreground = Brushes.Gray });
        foreach (var (account, alarm) in accountAlarms)
        {
            _rows.Children.Add(CreateRow(alarm, account.AccountName,
                () => Edit(account, alarm),
                () => { account.Alarms.RemoveAll(item => item.Id == alarm.Id); _changed(); Refresh(); }));
        }
        foreach (var item in farmAlarms)
        {
            _rows.Children.Add(CreateRow(item.Alarm, item.FarmName,
                () => EditFarm(item),
                () => { _configuration!.FarmAlarms.RemoveAll(candidate => candidate.Alarm.Id == item.Alarm.Id); _changed(); Refresh(); }));
        }
        ActiveCountsChanged?.Invoke();
    }

    /// <summary>
    /// Edits the FarmAlarm's alarm in place and does not re-sort FarmAlarms; Refresh orders the
    /// displayed rows by due time anyway.
    /// </summary>
    private void EditFarm(FarmAlarm item)
    {
        var temporary = new AccountSettings { AccountName = item.FarmName };
        var editor = new AlarmEditorWindow(temporary, item.Alarm) { Owner = Window.GetWindow(this) };
        if (editor.ShowDialog() != true) return;
        item.Alarm.DueAtUtc = editor.DueAtUtc;
        item.Alarm.Reason = editor.Reason;
        _changed();
        Refresh();
    }

    /// <summary>
    /// Six columns: fixed 125, 170 and 140 widths, a star column for the reason that takes the
    /// rest, then two 42-wide button columns. NaN in the width array marks the star column.
    /// </summary>
    private static FrameworkElement CreateRow(AccountAlarm alarm, string accountName, Action editAction, Action deleteAction)
    {
        var row = new Grid
        {
            Height = 42,
            Margin = new Thickness(0, 0, 0, 4),
            Background = new SolidColorBrush(Color.FromRgb(38, 43, 53))
        };
        foreach (var width in new[] { 125d, 170d, 140d, double.NaN }) row.ColumnDefinitions.Add(new ColumnDefinition { Width = double.IsNaN(width) ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        // Shown in UTC as day.month. hour:minute, for example "05.03. 14:30".
        AddCell(row, 0, alarm.DueAtUtc.ToUniversalTime().ToString("dd.MM. HH:mm"));
        AddCell(row, 1, accountName);
        // The third column shows TaskScheduleService.Describe's text for the alarm's repeat
        // schedule.
        AddCell(row, 2, TaskScheduleService.Describe(alarm.RepeatSchedule));
        AddCell(row, 3, alarm.Reason);
        var edit = IconButton("📝", "Edit alarm", false);
        edit.Click += (_, _) => editAction();
        Grid.SetColumn(edit, 4);
        row.Children.Add(edit);
        var delete = IconButton("×", "Delete alarm", true);
        delete.Click += (_, _) => deleteAction();
        Grid.SetColumn(delete, 5);
        row.Children.Add(delete);
        return row;
    }

    private static void AddCell(Grid row, int column, string text)
    {
        var cell = new TextBlock { Text = text, Margin = new Thickness(10, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    /// <summary>
    /// The destructive flag picks the red foreground and border. MinHeight 0 and zero padding let
    /// the 28-high button fit inside the 42-high row with its 3 margin.
    /// </summary>
    private static Button IconButton(string content, string tooltip, bool destructive)
    {
        var button = new Button
        {
            Content = content,
            ToolTip = tooltip,
            Width = 30,
            Height = 28,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(3),
            Foreground = destructive ? Brushes.IndianRed : Brushes.WhiteSmoke,
            Background = Brushes.Transparent,
            BorderBrush = destructive ? new SolidColorBrush(Color.FromRgb(154, 60, 60)) : new SolidColorBrush(Color.FromRgb(100, 116, 139))
        };
        return button;
    }
}
