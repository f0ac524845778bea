/*
 * A borderless modal WPF dialog collects either a to-do (future mode) or a task with its target
 * groups, kind, optional alarm and schedule. The private constructor builds the whole visual tree
 * in code, and the two public constructors pick an account or a farm context. Checked, Unchecked,
 * SelectionChanged and Loaded events call RefreshScheduleVisibility so that only the schedule
 * fields that matter for the current choice are shown. Save validates the inputs, and
 * TryBuildSchedule turns the date and time boxes into a UTC TaskSchedule. Only when every check
 * passes does Save set DailyRequest or FutureRequest and set DialogResult to true, which closes
 * the modal dialog.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

/// <summary>
/// Callers should read DailyRequest or FutureRequest only after ShowDialog returns true; at most
/// one of them is set per successful Save.
/// </summary>
public sealed class TaskCreationWindow : Window
{
    readonly TextBox _name = new();
    readonly CheckBox _thisAccount = new() { Content = "This Account" };
    readonly CheckBox _mainAndLinked = new() { Content = "Main & Linked Accounts" };
    readonly CheckBox _farms = new() { Content = "Farm Accounts" };
    readonly RadioButton _daily = new() { Content = "Daily Task", GroupName = "TaskKind" };
    readonly RadioButton _weekly = new() { Content = "Weekly Task", GroupName = "TaskKind" };
    readonly RadioButton _single = new() { Content = "Single Task", GroupName = "TaskKind" };
    readonly RadioButton _individual = new() { Content = "Individual Task", GroupName = "TaskKind" };
    /// <summary>
    /// The FutureScope pair is added to the window only in future mode, and neither button starts
    /// checked, so the user must pick one.
    /// </summary>
    readonly RadioButton _futureLocal = new() { Content = "This Account", GroupName = "FutureScope" };
    readonly RadioButton _futureAll = new() { Content = "All Accounts", GroupName = "FutureScope" };
    readonly CheckBox _addAlarm = new() { Content = "Add alarm to this task" };
    /// <summary>
    /// Shared by BuildSchedulePanel, which fills it, and RefreshScheduleVisibility, which shows or
    /// collapses it; it is placed in the tree only outside future mode.
    /// </summary>
    readonly Border _schedulePanel = new();
    readonly ComboBox _scheduleMode = new() { Width = 150 };
    readonly ComboBox _weekday = new() { Width = 125 };
    /// <summary>
    /// Parsed only for an Individual task in Interval mode, where it must be 1 to 999.
    /// </summary>
    readonly TextBox _intervalValue = new() { Width = 52, Text = "1" };
    readonly ComboBox _intervalUnit = new() { Width = 90 };
    /// <summary>
    /// Must stay in dd.MM.yyyy form because TryBuildSchedule parses it with that exact pattern.
    /// </summary>
    readonly TextBox _firstDate = new() { Width = 104, TextAlignment = TextAlignment.Center };
    readonly TextBox _hours = new() { Width = 42, MaxLength = 2, TextAlignment = TextAlignment.Center };
    readonly TextBox _minutes = new() { Width = 42, MaxLength = 2, TextAlignment = TextAlignment.Center };
    readonly StackPanel _weeklyFields = new() { Orientation = Orientation.Horizontal };
    readonly StackPanel _intervalFields = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Decides which branch Save takes and makes RefreshScheduleVisibility do nothing, since the
    /// schedule panel is absent in future mode.
    /// </summary>
    readonly bool _future;
    /// <summary>
    /// Relabels the three group checkboxes and remaps the first two into farm-specific flags when
    /// the request is built.
    /// </summary>
    readonly bool _farmContext;
    public DailyTaskCreationRequest? DailyRequest { get; private set; }
    public FutureTaskCreationRequest? FutureRequest { get; private set; }

    public TaskCreationWindow(AccountSettings account, bool future)
        : this(account.AccountName, future, false) { }

    /// <summary>
    /// A farm window is never in future mode.
    /// </summary>
    public TaskCreationWindow(WebsiteFarm farm)
        : this(farm.Name, false, true) { }

    private TaskCreationWindow(string targetName, bool future, bool farmContext)
    {
        _future = future;
        _farmContext = farmContext;
        // The default first run is one minute from now in UTC with the seconds cut off, e.g.
        // 14:37:45 becomes 14:38:00, so a Single or Individual task saved within that minute
        // passes the future-time check.
        var now0 = DateTimeOffset.UtcNow;
        var first = now0.AddMinutes(1);
        first = new DateTimeOffset(first.Year, first.Month, first.Day, first.Hour, first.Minute, 0, TimeSpan.Zero);
        _firstDate.Text = first.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        _hours.Text = first.Hour.ToString("00", CultureInfo.InvariantCulture);
        _minutes.Text = first.Minute.ToString("00", CultureInfo.InvariantCulture);
        // Title is set here because the custom title bar's TextBlock copies it further down.
        Title = future ? "Add To Do for " + targetName : "Add Task for " + targetName;
        Width = 470; SizeToContent = SizeToContent.Height; MaxHeight = 760;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With WindowStyle.None there is no system chrome, which is why a custom title bar with
        // drag and close handling is built below.
        ShowInTaskbar = false; WindowStyle = WindowStyle.None;
        Background = Brush("#FF1C1F26"); Foreground = Brushes.WhiteSmoke;
        // The shared dark style is applied only if the application defines it; otherwise the combo
        // boxes keep their default look.
        if (Application.Current.TryFindResource("DarkComboBox") is Style darkCombo)
            _scheduleMode.Style = _weekday.Style = _intervalUnit.Style = darkCombo;
        foreach (var box in new[] { _firstDate, _hours, _minutes, _intervalValue })
        {
            box.Background = Brush("#FF2B3038");
            box.Foreground = Brushes.WhiteSmoke;
            box.CaretBrush = Brushes.White;
            box.BorderBrush = Brush("#FF6E819D");
        }

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        panel.Children.Add(SectionLabel(future ? "To-do name" : "Task name"));
        _name.Margin = new Thickness(0, 4, 0, 14);
        _name.Background = Brush("#FF252A32");
        _name.Foreground = Brushes.WhiteSmoke;
        _name.CaretBrush = Brushes.White;
        _name.BorderBrush = Brush("#FF657185");
        panel.Children.Add(_name);

        panel.Children.Add(SectionLabel(future ? "Where" : "Accounts"));
        // Every toggle is styled, including those that the current mode never adds to the panel.
        foreach (var toggle in new System.Windows.Controls.Primitives.ToggleButton[] { _thisAccount, _mainAndLinked, _farms, _daily, _weekly, _single, _individual, _futureLocal, _futureAll, _addAlarm })
        {
            toggle.Foreground = Brushes.WhiteSmoke;
            toggle.Margin = new Thickness(1, 3, 0, 3);
        }
        // In future mode the task type, alarm and schedule controls are never added, so Save only
        // uses the name and the scope radios.
        if (future) { panel.Children.Add(_futureLocal); panel.Children.Add(_futureAll); }
        else
        {
            if (farmContext)
            {
                _thisAccount.Content = "This Farm";
                _mainAndLinked.Content = "Farms in this Kingdom";
                _farms.Content = "All Farms";
            }
            panel.Children.Add(_thisAccount); panel.Children.Add(_mainAndLinked); panel.Children.Add(_farms);
            panel.Children.Add(SectionLabel("Task type", new Thickness(0, 14, 0, 2)));
            panel.Children.Add(_daily); panel.Children.Add(_weekly); panel.Children.Add(_single); panel.Children.Add(_individual);
            panel.Children.Add(_addAlarm);
            panel.Children.Add(BuildSchedulePanel());
            // Daily is checked before any Checked handler is attached, so no refresh runs here;
            // the Loaded handler does the first refresh.
            _daily.IsChecked = true;
        }

        // Radio buttons need only Checked, because checking another button in the group raises
        // Checked on that one; the alarm checkbox needs Unchecked too.
        _daily.Checked += (_, _) => RefreshScheduleVisibility();
        _weekly.Checked += (_, _) => RefreshScheduleVisibility();
        _single.Checked += (_, _) => RefreshScheduleVisibility();
        _individual.Checked += (_, _) => RefreshScheduleVisibility();
        _addAlarm.Checked += (_, _) => RefreshScheduleVisibility();
        _addAlarm.Unchecked += (_, _) => RefreshScheduleVisibility();
        _scheduleMode.SelectionChanged += (_, _) => RefreshScheduleVisibility();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // IsDefault lets Enter trigger Save even while focus is in the name box.
        var save = new Button { Content = future ? "Save to-do" : "Save task", IsDefault = true, Padding = new Thickness(14, 6, 14, 6), Background = Brush("#FF007E98"), Foreground = Brushes.White, BorderBrush = Brush("#FF00B8D4") };
        save.Click += Save;
        // IsCancel makes Escape or a click close the modal dialog with a false result and no
        // request set.
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0), Background = Brush("#FF2E3C52"), Foreground = Brushes.White, BorderBrush = Brush("#FF64748B") });
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        var titleBar = new Border
        {
            Background = Brush("#FF252A32"),
            BorderBrush = Brush("#FF414A58"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 7, 7, 7)
        };
        var titleGrid = new Grid();
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition());
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = new TextBlock
        {
            Text = Title,
            Foreground = Brushes.WhiteSmoke,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Dragging works only from the title text itself, not from the padding or empty area of
        // the bar.
        titleText.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        };
        titleGrid.Children.Add(titleText);
        // The close button is also IsCancel, so it behaves the same as Cancel.
        var close = new Button
        {
            Content = "×",
            Width = 27,
            Height = 25,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Brushes.Transparent,
            Foreground = Brush("#FFFF7777"),
            BorderBrush = Brush("#FF6D3740"),
            IsCancel = true
        };
        Grid.SetColumn(close, 1);
        titleGrid.Children.Add(close);
        titleBar.Child = titleGrid;
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(titleBar);
        Grid.SetRow(panel, 1);
        root.Children.Add(panel);
        // The outer border draws the one-pixel frame that the removed system chrome would
        // otherwise provide.
        Content = new Border { Background = Brush("#FF1C1F26"), BorderBrush = Brush("#FF67408A"), BorderThickness = new Thickness(1), Child = root };
        // Focus goes to the name once the window is shown, and the schedule fields get their first
        // correct visibility.
        Loaded += (_, _) => { _name.Focus(); RefreshScheduleVisibility(); };
    }

    /// <summary>
    /// Called once, only outside future mode. Index 0 of the mode combo means weekday and time and
    /// index 1 means interval; RefreshScheduleVisibility and TryBuildSchedule both rely on these
    /// positions.
    /// </summary>
    private Border BuildSchedulePanel()
    {
        _scheduleMode.Items.Add("Weekday and time");
        _scheduleMode.Items.Add("Interval");
        _scheduleMode.SelectedIndex = 0;
        // The items are stored as enum values, so the SelectedItem type checks in TryBuildSchedule
        // match them directly.
        foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek))) _weekday.Items.Add(day);
        _weekday.SelectedItem = DayOfWeek.Monday;
        foreach (TaskIntervalUnit unit in Enum.GetValues(typeof(TaskIntervalUnit))) _intervalUnit.Items.Add(unit);
        _intervalUnit.SelectedItem = TaskIntervalUnit.Days;
        var content = new StackPanel();
        content.Children.Add(SectionLabel("Schedule", new Thickness(0, 0, 0, 5)));
        content.Children.Add(_scheduleMode);
        _weeklyFields.Margin = new Thickness(0, 8, 0, 0);
        _weeklyFields.Children.Add(new TextBlock { Text = "Weekday", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        _weeklyFields.Children.Add(_weekday);
        content.Children.Add(_weeklyFields);
        _intervalFields.Margin = new Thickness(0, 8, 0, 0);
        _intervalFields.Children.Add(new TextBlock { Text = "Every", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        _intervalFields.Children.Add(_intervalValue);
        _intervalFields.Children.Add(_intervalUnit);
        content.Children.Add(_intervalFields);
        var dateTime = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        dateTime.Children.Add(new TextBlock { Text = "First date", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        dateTime.Children.Add(_firstDate);
        dateTime.Children.Add(new TextBlock { Text = "Time", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 7, 0) });
        dateTime.Children.Add(_hours);
        dateTime.Children.Add(new TextBlock { Text = ":", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0) });
        dateTime.Children.Add(_minutes);
        content.Children.Add(dateTime);
        content.Children.Add(new TextBlock { Text = "All times use the shared ROK Notes game clock.", Foreground = Brush("#FF9EAEC5"), FontSize = 11, Margin = new Thickness(0, 5, 0, 0) });
        _schedulePanel.Child = content;
        _schedulePanel.Background = Brush("#FF252A32");
        _schedulePanel.BorderBrush = Brush("#FF414A58");
        _schedulePanel.BorderThickness = new Thickness(1);
        _schedulePanel.Padding = new Thickness(10);
        _schedulePanel.Margin = new Thickness(0, 8, 0, 0);
        return _schedulePanel;
    }

    /// <summary>
    /// Individual shows the panel, the mode selector and either the weekday or the interval fields.
    /// Any other kind shows the panel with only date and time when the alarm is checked, and hides
    /// it otherwise.
    /// </summary>
    private void RefreshScheduleVisibility()
    {
        if (_future) return;
        var showTime = _individual.IsChecked == true;
        _schedulePanel.Visibility = showTime || _addAlarm.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        _scheduleMode.Visibility = showTime ? Visibility.Visible : Visibility.Collapsed;
        var interval = showTime && _scheduleMode.SelectedIndex == 1;
        _intervalFields.Visibility = interval ? Visibility.Visible : Visibility.Collapsed;
        _weeklyFields.Visibility = showTime && !interval ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Margin defaults to zero when none is given.
    /// </summary>
    private static TextBlock SectionLabel(string text, Thickness? margin = null) => new() { Text = text, Foreground = Brush("#FF7FD5DE"), FontWeight = FontWeights.SemiBold, Margin = margin ?? new Thickness(0) };
    /// <summary>
    /// Parses an ARGB hex string; an invalid string would make the cast throw.
    /// </summary>
    private static SolidColorBrush Brush(string value) => new((Color)ColorConverter.ConvertFromString(value));
    /// <summary>
    /// Each failed check shows a message and returns, leaving the dialog open and both request
    /// properties unset.
    /// </summary>
    private void Save(object sender, RoutedEventArgs e)
    {
        // The name is trimmed, so a name of only whitespace is rejected.
        var name = _name.Text.Trim();
        if (name.Length == 0) { ToolDialog.Show(this, "Enter a name.", "ROK Notes"); return; }
        if (_future)
        {
            if (_futureLocal.IsChecked != true && _futureAll.IsChecked != true)
            {
                ToolDialog.Show(this, "Select This Account or All Accounts.", "ROK Notes");
                return;
            }
            // The boolean is true only when All Accounts is chosen.
            FutureRequest = new FutureTaskCreationRequest(name, _futureAll.IsChecked == true);
            DialogResult = true;
            return;
        }
        if (_thisAccount.IsChecked != true && _mainAndLinked.IsChecked != true && _farms.IsChecked != true)
        { ToolDialog.Show(this, "Select at least one account group.", "ROK Notes"); return; }
        // The null case is reached only if no task-type radio is checked.
        var kind = _daily.IsChecked == true ? DailyTaskKind.Daily
            : _weekly.IsChecked == true ? DailyTaskKind.Weekly
            : _single.IsChecked == true ? DailyTaskKind.Single
            : _individual.IsChecked == true ? DailyTaskKind.Individual : (DailyTaskKind?)null;
        if (kind == null) { ToolDialog.Show(this, "Select a task type.", "ROK Notes"); return; }
        // TryBuildSchedule shows its own message before returning false.
        if (!TryBuildSchedule(kind.Value, out var schedule)) return;
        // In a farm context the first two checkboxes fill the farm flags and the account flags are
        // false; _farms maps to the same flag in both contexts. For example, This Farm checked in
        // a farm window gives false, false, then the farms value, then true.
        DailyRequest = new DailyTaskCreationRequest(
            name,
            !_farmContext && _thisAccount.IsChecked == true,
            !_farmContext && _mainAndLinked.IsChecked == true,
            _farms.IsChecked == true,
            _farmContext && _thisAccount.IsChecked == true,
            _farmContext && _mainAndLinked.IsChecked == true,
            kind.Value, false,
            _addAlarm.IsChecked == true,
            schedule);
        DialogResult = true;
    }
    /// <summary>
    /// When no time is needed (not Individual and no alarm) it succeeds with an empty TaskSchedule
    /// and reads none of the fields.
    /// </summary>
    private bool TryBuildSchedule(DailyTaskKind kind, out TaskSchedule schedule)
    {
        schedule = new TaskSchedule();
        if (kind != DailyTaskKind.Individual && _addAlarm.IsChecked != true) return true;
        // Hour must be 0 to 23 and minute 0 to 59; a single digit such as "7" parses as 7.
        if (!int.TryParse(_hours.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour)
            || hour is < 0 or > 23
            || !int.TryParse(_minutes.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute)
            || minute is < 0 or > 59)
        { ToolDialog.Show(this, "Enter a valid time.", "ROK Notes"); return false; }
        // The pattern is strict, so a one-digit day or month fails because dd and MM need two
        // digits.
        if (!DateTime.TryParseExact(_firstDate.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        { ToolDialog.Show(this, "Enter the date as DD.MM.YYYY.", "ROK Notes"); return false; }
        // The chosen date and time are taken as UTC, with a zero offset.
        var firstDue = new DateTimeOffset(day.Year, day.Month, day.Day, hour, minute, 0, TimeSpan.Zero);
        // Only Single and Individual tasks must start in the future; Daily and Weekly accept a
        // past start and are rolled forward below.
        if (firstDue <= DateTimeOffset.UtcNow && kind is DailyTaskKind.Single or DailyTaskKind.Individual)
        { ToolDialog.Show(this, "The first date and time must be in the future.", "ROK Notes"); return false; }
        // Minutes since midnight, e.g. 14:38 gives 14 * 60 + 38 = 878.
        schedule.TimeOfDayMinutes = hour * 60 + minute;
        if (kind == DailyTaskKind.Daily)
        {
            schedule.Kind = TaskScheduleKind.DailyAtTime;
            // A future firstDue is moved back one second so firstDue itself lies after the
            // starting point; a past firstDue is replaced by now so the result is computed from
            // the current moment.
            var calculationStart = firstDue > DateTimeOffset.UtcNow ? firstDue.AddSeconds(-1) : DateTimeOffset.UtcNow;
            schedule.NextDueUtc = TaskScheduleService.NextDue(schedule, calculationStart);
        }
        else if (kind == DailyTaskKind.Weekly)
        {
            schedule.Kind = TaskScheduleKind.WeeklyAtTime;
            // For Weekly the weekday comes from the chosen date (Sunday is 0), not from the
            // weekday combo, which stays hidden for this kind.
            schedule.Weekday = (int)day.DayOfWeek;
            var calculationStart = firstDue > DateTimeOffset.UtcNow ? firstDue.AddSeconds(-1) : DateTimeOffset.UtcNow;
            schedule.NextDueUtc = TaskScheduleService.NextDue(schedule, calculationStart);
        }
        else if (kind == DailyTaskKind.Single)
        {
            // Single keeps the default Kind and sets only the due time.
            schedule.NextDueUtc = firstDue;
        }
        else
        {
            if (_scheduleMode.SelectedIndex == 1)
            {
                // This check runs only after the time, date and future checks have passed.
                if (!int.TryParse(_intervalValue.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval) || interval is < 1 or > 999)
                { ToolDialog.Show(this, "Enter an interval from 1 to 999.", "ROK Notes"); return false; }
                schedule.Kind = TaskScheduleKind.Interval;
                schedule.IntervalValue = interval;
                // Falls back to Days if nothing valid is selected.
                schedule.IntervalUnit = _intervalUnit.SelectedItem is TaskIntervalUnit unit ? unit : TaskIntervalUnit.Days;
                schedule.NextDueUtc = firstDue;
            }
            else
            {
                // Here the weekday comes from the combo and the date and time only give the
                // starting point, so the two need not fall on the same day.
                schedule.Kind = TaskScheduleKind.WeeklyAtTime;
                schedule.Weekday = _weekday.SelectedItem is DayOfWeek selected ? (int)selected : (int)DayOfWeek.Monday;
                schedule.NextDueUtc = TaskScheduleService.NextDue(schedule, firstDue.AddSeconds(-1));
            }
        }
        return true;
    }
}
