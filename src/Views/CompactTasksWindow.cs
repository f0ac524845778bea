/*
 * Shows a small always-on-top checklist for one account at a time. It gets the account list from
 * the supplied reader delegate on every refresh instead of keeping its own copy. A one-second
 * timer calls Refresh, which rebuilds the task rows only when a JSON signature of the selected
 * account and its visible tasks has changed, so ticks with no change leave the existing checkboxes
 * alone. The arrow buttons and SelectAccount change the selection, report it through the optional
 * navigate callback and force a rebuild. Ticking a task finds that task again through the reader
 * and completes it there.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Media.TextFormatting;
using System;
using System.Collections.Generic;
using System.Linq;
using RokAccountNotes.Views;

namespace RokAccountNotes.Views;

public sealed class CompactTasksWindow : Window
{
    /// <summary>
    /// Called on every refresh, every move and every checkbox click, so each of them sees the
    /// reader's current accounts.
    /// </summary>
    private readonly Func<IReadOnlyList<CompactTaskAccount>> _read;
    private readonly Action<string>? _navigate;
    private readonly TextBlock _name = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _status = new()
    {
        FontSize = 11,
        Margin = new Thickness(0, 4, 0, 7)
    };
    private readonly StackPanel _rows = new();
    private readonly CheckBox _showCompleted = new()
    {
        Content = "Show completed",
        FontSize = 11,
        Foreground = Brushes.WhiteSmoke
    };
    private readonly Button _previous = new() { Content = "‹", Width = 27, ToolTip = "Previous account / farm" };
    private readonly Button _next = new() { Content = "›", Width = 27, ToolTip = "Next account / farm" };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Id of the shown account; Refresh replaces it with the first account's id when it is null or
    /// no longer in the list.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Last serialized view state; Refresh compares against it to decide whether the rows need
    /// rebuilding.
    /// </summary>
    private string _signature = "";
    public CompactTasksWindow(Func<IReadOnlyList<CompactTaskAccount>> read, Action<string>? navigate = null)
    {
        _read = read;
        _navigate = navigate;
        Title = "Quick checklist";
        Width = 300;
        Height = 430;
        MinWidth = 240;
        MinHeight = 220;
        Background = new SolidColorBrush(Color.FromRgb(32, 35, 42));
        Foreground = Brushes.WhiteSmoke;
        Topmost = true;

        var panel = new DockPanel { Margin = new Thickness(8) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        var header = new DockPanel();
        DockPanel.SetDock(_previous, Dock.Left);
        DockPanel.SetDock(_next, Dock.Right);
        _name.Margin = new Thickness(7, 0, 7, 0);
        header.Children.Add(_previous);
        header.Children.Add(_next);
        header.Children.Add(_name);
        top.Children.Add(header);
        top.Children.Add(_status);
        panel.Children.Add(top);

        var controls = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
        DockPanel.SetDock(controls, Dock.Bottom);
        var pin = new CheckBox
        {
            Content = "On top",
            IsChecked = true,
            Foreground = Brushes.WhiteSmoke,
            FontSize = 11
        };
        // Topmost starts true in the constructor, which matches the box's initial checked state.
        pin.Click += (_, _) => Topmost = pin.IsChecked == true;
        DockPanel.SetDock(pin, Dock.Right);
        controls.Children.Add(pin);
        controls.Children.Add(_showCompleted);
        panel.Children.Add(controls);
        panel.Children.Add(new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = panel;

        _previous.Click += (_, _) => Move(-1);
        _next.Click += (_, _) => Move(1);
        _showCompleted.Click += (_, _) => Refresh(true);
        _timer.Tick += (_, _) => Refresh();
        // The first forced refresh fills the window before the timer takes over polling; the timer
        // is stopped again when the window closes.
        Loaded += (_, _) => { Refresh(true); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Passing navigate as false changes the selection without invoking the navigate callback; a
    /// minimized window is restored as well.
    /// </summary>
    public void SelectAccount(string? id, bool navigate = true)
    {
        _selected = id;
        if (navigate && id is not null) _navigate?.Invoke(id);
        Refresh(true);
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
    }

    private void Move(int direction)
    {
        var accounts = _read();
        // With an empty list there is nothing to step through, and the modulo below would divide
        // by zero.
        if (accounts.Count == 0) return;
        var index = accounts.ToList().FindIndex(account => account.Id == _selected);
        // An unknown selection counts as index 0. Adding Count keeps the sum non-negative before
        // the modulo: with 3 accounts, index 0 and direction -1 gives (0 - 1 + 3) % 3 = 2, and
        // index 2 with +1 wraps to 0.
        _selected = accounts[(Math.Max(index, 0) + direction + accounts.Count) % accounts.Count].Id;
        _navigate?.Invoke(_selected);
        Refresh(true);
    }

    private void Refresh(bool force = false)
    {
        var accounts = _read();
        var account = accounts.FirstOrDefault(item => item.Id == _selected) ?? accounts.FirstOrDefault();
        _selected = account?.Id;
        // The header, tooltip and open-task count are written on every call, even when the row
        // list below is left as it is.
        _previous.IsEnabled = _next.IsEnabled = accounts.Count > 1;
        _name.Text = account?.Name ?? "No accounts";
        _name.ToolTip = account is null ? null : $"{account.Name}\n{account.Detail}";
        _status.Text = account is null ? "No checklist available" : $"{account.Detail} · {account.Tasks.Count(task => !task.Completed)} open";
        var visible = account?.Tasks.Where(task => !task.Completed || _showCompleted.IsChecked == true).ToList() ?? [];
        // Only the account id and each visible task's Id, Text and Completed go into the
        // signature, so changes to other task data do not rebuild the rows unless the refresh is
        // forced.
        var signature = JsonSerializer.Serialize(new { account = _selected, tasks = visible.Select(task => new { task.Id, task.Text, task.Completed }) });
        if (!force && signature == _signature) return;
        _signature = signature;
        _rows.Children.Clear();
        foreach (var task in visible)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 25 };
            row.ToolTip = new TextBlock { Text = task.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
            ToolTipService.SetInitialShowDelay(row, 250);
            ToolTipService.SetShowDuration(row, 60000);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var check = new CheckBox
            {
                IsChecked = task.Completed,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 7, 0)
            };
            AutomationProperties.SetName(check, task.Text);
            var text = new TextBlock
            {
                Text = task.Text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = task.Completed ? .55 : 1,
                TextDecorations = task.Completed ? TextDecorations.Strikethrough : null
            };
            Grid.SetColumn(text, 1);
            check.Click += (_, _) =>
            {
                // account cannot be null here because rows are only built from its tasks. The
                // account and task are looked up again by id through the reader instead of calling
                // Complete on the task captured when the row was built.
                var itemAccount = _read().FirstOrDefault(item => item.Id == account!.Id);
                var itemTask = itemAccount?.Tasks.FirstOrDefault(item => item.Id == task.Id);
                if (itemTask is not null)
                    itemTask.Complete(check.IsChecked == true);
                // The forced refresh redraws the rows with the new state, which drops a newly
                // completed task when completed tasks are hidden.
                Refresh(true);
            };
            row.Children.Add(check);
            row.Children.Add(text);
            _rows.Children.Add(row);
        }
        // Shown when no rows were added. Two specific account ids get their own messages;
        // otherwise the text depends on whether any account exists.
        if (visible.Count == 0) _rows.Children.Add(new TextBlock
        {
            Text = account?.Id == "farm-run:start" ? "Select a farm to begin a new run." : account?.Id == "farm-run:overview" ? "Run finished. Times are saved in Farms → Overview." : account is null ? "No tasks available" : "All done — no open tasks",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3, 12, 3, 0)
        });
    }
}
