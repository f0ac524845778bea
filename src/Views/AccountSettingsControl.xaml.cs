/*
 * Edits one AccountSettings object in a WPF user control. LoadAccount copies the account's values
 * into text boxes and copies its tasks into a private list that the task list displays. The task
 * buttons change only that private list, so nothing reaches the account until ValidateAndApply
 * checks every field and writes them all back together. The preview and position-reset buttons
 * raise events carrying the account's slot so the host can act on the window. The reset also
 * clears the stored placement right away. Until LoadAccount has run, apply, preview and reset do
 * nothing useful.
 */
using RokAccountNotes.Models;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;

namespace RokAccountNotes.Views;

public partial class AccountSettingsControl : UserControl
{
    /// <summary>
    /// Working copy of the tasks, set as the list's ItemsSource so Add, Remove and Move show up at
    /// once. Handlers that change a task's Text or IsCompleted call Items.Refresh to redraw the
    /// list.
    /// </summary>
    private readonly ObservableCollection<NoteTask> _tasks = [];
    private AccountSettings? _account;

    public event Action<int>? PreviewRequested;
    public event Action<int>? ResetPositionRequested;

    public AccountSettingsControl()
    {
        InitializeComponent();
        TaskList.ItemsSource = _tasks;
    }

    public void LoadAccount(AccountSettings account)
    {
        _account = account;
        EnabledBox.IsChecked = account.Enabled;
        InstanceText.Text = account.InstanceDescription;
        AccountNameBox.Text = account.AccountName;
        RokIdBox.Text = account.RokId;
        HeaderColorBox.Text = account.HeaderColor;
        WidthBox.Text = account.WidthPx.ToString(CultureInfo.InvariantCulture);
        HeightBox.Text = account.HeightPx.ToString(CultureInfo.InvariantCulture);
        // Indexes 0 to 4 directly, so ColumnPercentages must hold at least five entries or this
        // throws.
        Column1Box.Text = account.ColumnPercentages[0].ToString(CultureInfo.InvariantCulture);
        Column2Box.Text = account.ColumnPercentages[1].ToString(CultureInfo.InvariantCulture);
        Column3Box.Text = account.ColumnPercentages[2].ToString(CultureInfo.InvariantCulture);
        Column4Box.Text = account.ColumnPercentages[3].ToString(CultureInfo.InvariantCulture);
        Column5Box.Text = account.ColumnPercentages[4].ToString(CultureInfo.InvariantCulture);
        UpdatePositionText();

        // Each task is copied into a new NoteTask, so edits and deletions here leave account.Tasks
        // unchanged until ValidateAndApply replaces it.
        _tasks.Clear();
        foreach (var task in account.Tasks)
            _tasks.Add(new NoteTask { Id = task.Id, Text = task.Text, IsCompleted = task.IsCompleted });
    }

    /// <summary>
    /// Checks run in order and the first failure returns false with a message naming the slot.
    /// Nothing is written to the account unless every check passes.
    /// </summary>
    public bool ValidateAndApply(out string error)
    {
        error = "";
        if (_account == null) { error = "Accountdaten fehlen."; return false; }
        if (string.IsNullOrWhiteSpace(AccountNameBox.Text)) { error = $"Account {_account.Slot}: The account name cannot be empty."; return false; }
        if (!TryInt(WidthBox.Text, 300, 4000, out int width) || !TryInt(HeightBox.Text, 180, 2200, out int height))
        { error = $"Account {_account.Slot}: window size must be between 300 × 180 and 4000 × 2200 pixels."; return false; }

        var boxes = new[] { Column1Box, Column2Box, Column3Box, Column4Box, Column5Box };
        var columns = new double[5];
        for (int i = 0; i < 5; i++)
        {
            // Commas become dots, so "33,5" and "33.5" both parse under the invariant culture.
            // Zero, negative and unparsable values are rejected.
            if (!double.TryParse(boxes[i].Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out columns[i]) || columns[i] <= 0)
            { error = $"Account {_account.Slot}: all column widths must be positive numbers."; return false; }
        }
        // Allows a tolerance of 0.01. For example, 10, 20, 30, 20, 20 sums to 100 and passes, but
        // 10, 20, 30, 20, 19.9 sums to 99.9 and fails.
        if (Math.Abs(columns.Sum() - 100) > 0.01)
        { error = $"Account {_account.Slot}: column widths must add up to 100%."; return false; }
        if (!TryColor(HeaderColorBox.Text)) { error = $"Account {_account.Slot}: the header color is invalid."; return false; }
        if (_tasks.Any(x => string.IsNullOrWhiteSpace(x.Text))) { error = $"Account {_account.Slot}: Empty tasks are not allowed."; return false; }

        _account.Enabled = EnabledBox.IsChecked == true;
        _account.AccountName = AccountNameBox.Text.Trim();
        _account.RokId = RokIdBox.Text.Trim();
        // Stored as #AARRGGBB whatever form was typed. For example, "Red" becomes "#FFFF0000".
        _account.HeaderColor = NormalizeColor(HeaderColorBox.Text);
        _account.WidthPx = width;
        _account.HeightPx = height;
        _account.ColumnPercentages = columns;
        // Saves trimmed copies, so later edits in the control do not change the saved list.
        _account.Tasks = _tasks.Select(x => new NoteTask { Id = x.Id, Text = x.Text.Trim(), IsCompleted = x.IsCompleted }).ToList();
        return true;
    }

    private static bool TryInt(string text, int min, int max, out int value)
        => int.TryParse(text, out value) && value >= min && value <= max;

    private static bool TryColor(string value)
    {
        // ConvertFromString throws on text it cannot read, and any exception here counts as an
        // invalid color.
        try { ColorConverter.ConvertFromString(value); return true; }
        catch { return false; }
    }

    private static string NormalizeColor(string value)
    {
        // ValidateAndApply calls this only after TryColor has accepted the same text, so the
        // conversion is expected to succeed.
        var color = (Color)ColorConverter.ConvertFromString(value)!;
        return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private void ChooseHeaderColor_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            HeaderColorBox.Text = $"#FF{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
    }

    private void ResetPosition_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_account == null) return;
        // Clears the placement on the account immediately, without waiting for ValidateAndApply.
        _account.Position = new WindowPlacement();
        UpdatePositionText();
        ResetPositionRequested?.Invoke(_account.Slot);
    }

    private void Preview_Click(object sender, System.Windows.RoutedEventArgs e)
    { if (_account != null) PreviewRequested?.Invoke(_account.Slot); }

    /// <summary>
    /// Shows the offsets only when the placement is set. With no account loaded, it also shows "Not
    /// set yet".
    /// </summary>
    private void UpdatePositionText()
        => PositionText.Text = _account?.Position.IsSet == true
            ? $"X {_account.Position.OffsetXPx}px, Y {_account.Position.OffsetYPx}px"
            : "Not set yet";

    private void TaskList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (TaskList.SelectedItem is NoteTask task) TaskTextBox.Text = task.Text; }

    private void AddTask_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The limit of 16 is enforced only when adding. Tasks loaded from the account are not
        // capped.
        if (_tasks.Count >= 16)
        {
            ToolDialog.Show("Each account supports a maximum of 16 tasks.", "ROK Notes", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // A blank text box adds the placeholder "New task" rather than an empty task, which
        // ValidateAndApply would reject.
        var text = string.IsNullOrWhiteSpace(TaskTextBox.Text) ? "New task" : TaskTextBox.Text.Trim();
        var task = new NoteTask { Text = text };
        _tasks.Add(task);
        TaskList.SelectedItem = task;
    }

    private void ApplyTaskText_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (TaskList.SelectedItem is not NoteTask task) return;
        if (string.IsNullOrWhiteSpace(TaskTextBox.Text)) return;
        // Items.Refresh regenerates the list, so the selected index is saved here and restored
        // afterwards.
        var index = TaskList.SelectedIndex;
        task.Text = TaskTextBox.Text.Trim();
        TaskList.Items.Refresh();
        TaskList.SelectedIndex = index;
    }

    private void DeleteTask_Click(object sender, System.Windows.RoutedEventArgs e)
    { if (TaskList.SelectedItem is NoteTask task) _tasks.Remove(task); }

    private void MoveUp_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var index = TaskList.SelectedIndex;
        // Does nothing when the first item is selected (index 0) or when nothing is selected
        // (index -1).
        if (index <= 0) return;
        _tasks.Move(index, index - 1);
        TaskList.SelectedIndex = index - 1;
    }

    private void MoveDown_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var index = TaskList.SelectedIndex;
        // Does nothing when nothing is selected or when the last item is selected.
        if (index < 0 || index >= _tasks.Count - 1) return;
        _tasks.Move(index, index + 1);
        TaskList.SelectedIndex = index + 1;
    }

    private void ClearChecks_Click(object sender, System.Windows.RoutedEventArgs e)
    { foreach (var task in _tasks) task.IsCompleted = false; TaskList.Items.Refresh(); }

    /// <summary>
    /// The list is emptied only if the user answers Yes. The account itself changes only on the
    /// next successful ValidateAndApply.
    /// </summary>
    private void ClearTasks_Click(object sender, System.Windows.RoutedEventArgs e)
    { if (ToolDialog.Show("Delete all tasks for this account?", "ROK Notes", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes) _tasks.Clear(); }
}
