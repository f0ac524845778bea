/*
 * Shows one account's note in its own window, bound to a NoteViewModel that receives the account
 * settings and the change callback. ApplySettings restyles the window from general settings and
 * the account's header colour and column widths. ShowOnMonitor sizes and places the window in
 * physical pixels relative to a monitor's work area, converting to WPF units with the window's DPI
 * scale. Dragging the header writes the new offset back into the account and calls the change
 * callback. SavePosition does nothing until ShowOnMonitor has stored a monitor.
 */
using RokAccountNotes.Interop;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace RokAccountNotes.Views;

public partial class NoteWindow : Window
{
    private readonly AccountSettings _account;
    private readonly Action _changed;
    private MonitorInfo? _monitor;
    public NoteViewModel ViewModel { get; }

    public NoteWindow(AccountSettings account, Action changed)
    {
        InitializeComponent();
        _account = account;
        _changed = changed;
        // The view model is given an empty task definition list here, so it starts with no daily
        // task definitions.
        ViewModel = new NoteViewModel(account, new List<DailyTaskDefinition>(), changed);
        DataContext = ViewModel;
    }

    public void ApplySettings(GeneralSettings general)
    {
        ViewModel.Refresh();
        FontFamily = new FontFamily(general.FontFamily);
        FontSize = general.FontSize;
        Foreground = ParseBrush(general.TextColor, Brushes.WhiteSmoke);
        Background = ParseBrush(general.BodyColor, new SolidColorBrush(Color.FromRgb(32, 32, 32)));
        BodyGrid.Background = Background;
        HeaderBorder.Background = ParseBrush(_account.HeaderColor, Brushes.SlateBlue);
        HeaderTextBlock.Foreground = HeaderTextBrush(_account.HeaderColor);
        var percentages = _account.ColumnPercentages;
        // The five column widths are star proportions, so they only need to be relative: five
        // entries of 20 give equal widths. This expects at least five percentages and five grid
        // columns.
        for (var index = 0; index < 5; index++) BodyGrid.ColumnDefinitions[index].Width = new GridLength(percentages[index], GridUnitType.Star);
        UpdateEquipmentTabs();
    }

    public void ShowOnMonitor(MonitorInfo monitor)
    {
        _monitor = monitor;
        // Sizes are stored in physical pixels and divided by the DPI scale. At 144 DPI the scale
        // is 1.5, so a WidthPx of 600 becomes 400 WPF units.
        var scale = CurrentScale();
        Width = _account.WidthPx / scale;
        Height = _account.HeightPx / scale;
        // Without a saved position, slots stack down the monitor with a 20 px gap. Slot 1 sits at
        // 20, and slot 2 with a HeightPx of 300 sits at 20 + 320 = 340.
        var defaultPosition = 20 + ((_account.Slot - 1) * (_account.HeightPx + 20));
        var x = _account.Position.IsSet ? _account.Position.OffsetXPx : 20;
        var y = _account.Position.IsSet ? _account.Position.OffsetYPx : defaultPosition;
        // The clamp keeps the whole window inside the work area. If the window is larger than the
        // work area, the upper bound becomes 0 and the window is pinned to the edge.
        x = Math.Clamp(x, 0, Math.Max(0, monitor.WorkWidth - _account.WidthPx));
        y = Math.Clamp(y, 0, Math.Max(0, monitor.WorkHeight - _account.HeightPx));
        // Adding the work-area origin turns the offset into virtual-screen pixels before the DPI
        // conversion, so monitors left of or above the primary one work too.
        Left = (monitor.WorkX + x) / scale;
        Top = (monitor.WorkY + y) / scale;
        // A repeated call on a visible window only resizes and moves it.
        if (!IsVisible) Show();
    }

    /// <summary>
    /// This replaces the stored placement without moving the window. The new placement takes effect
    /// on the next ShowOnMonitor call.
    /// </summary>
    public void ResetPosition() => _account.Position = new WindowPlacement();

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        try
        {
            // DragMove returns only after the mouse button is released, so SavePosition records
            // where the drag ended.
            DragMove();
            SavePosition();
        }
        catch
        {
            // A mouse capture race while the user releases the drag should not crash the app.
        }
    }

    private void SavePosition()
    {
        if (_monitor is null) return;
        var scale = CurrentScale();
        _account.Position.IsSet = true;
        // This reverses ShowOnMonitor: Left 400 at scale 1.5 gives 600 px, and the work-area
        // origin is subtracted. The offset is then clamped to the same range used when placing the
        // window.
        _account.Position.OffsetXPx = Math.Clamp((int)Math.Round(Left * scale) - _monitor.WorkX, 0, Math.Max(0, _monitor.WorkWidth - _account.WidthPx));
        _account.Position.OffsetYPx = Math.Clamp((int)Math.Round(Top * scale) - _monitor.WorkY, 0, Math.Max(0, _monitor.WorkHeight - _account.HeightPx));
        _changed();
    }

    private double CurrentScale()
    {
        var helper = new WindowInteropHelper(this);
        // The handle is created if needed, so the DPI can be read before the window is first shown.
        var dpi = NativeMethods.GetDpiForWindow(helper.EnsureHandle());
        // 96 DPI is 100% scaling. A zero result is treated as a scale of 1.0.
        return dpi > 0 ? dpi / 96.0 : 1.0;
    }

    private void Task_Click(object sender, RoutedEventArgs e) => ViewModel.TaskChanged();

    private void StructuredText_TextChanged(object sender, TextChangedEventArgs e) => ViewModel.StructuredChanged();

    private void ResourceText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is NoteViewModel viewModel) viewModel.ResourcesChanged();
    }

    // Keep saved tactical stats valid without a numeric up/down control. Empty is allowed so
    // the player can clear a row, but no decimal input is accepted at all.
    private void Skills_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) =>
        e.Handled = e.Text.Any(character => !char.IsDigit(character));

    // A complete stat must contain exactly four digits. Partial or pasted-over values are discarded
    // before focus leaves the cell so the notes file cannot retain a short stat string.
    private void Skills_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox && textBox.Text.Length != 0 && textBox.Text.Length != 4) textBox.Text = "";
    }

    /// <summary>
    /// Only a single typed character from 1 to 5 is accepted.
    /// </summary>
    private void Iconic_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) =>
        e.Handled = e.Text.Length != 1 || e.Text[0] is < '1' or > '5';

    private void Iconic_LostFocus(object sender, RoutedEventArgs e)
    {
        // On leaving the box, anything other than empty or a single 1 to 5 is cleared, for example
        // a pasted "7".
        if (sender is TextBox textBox && textBox.Text is not "" and not "1" and not "2" and not "3" and not "4" and not "5") textBox.Text = "";
    }

    private void EquipmentCheck_Click(object sender, RoutedEventArgs e) => ViewModel.StructuredChanged();

    private void MaterialCheck_Click(object sender, RoutedEventArgs e) => ViewModel.StructuredChanged();

    private void EquipmentSet_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the key of the equipment set it selects.
        if (sender is not Button { Tag: string key }) return;
        ViewModel.SelectEquipmentSet(key);
        UpdateEquipmentTabs();
    }

    private void UpdateEquipmentTabs()
    {
        foreach (var button in new[] { RallySetButton, GarrisonSetButton, Set1Button, Set2Button, Set3Button, Set4Button, Set5Button })
        {
            // The key comparison ignores case. The active tab reuses the header colour, and the
            // other tabs get a fixed dark grey.
            var active = string.Equals(button.Tag as string, _account.Equipment.SelectedSetKey, StringComparison.OrdinalIgnoreCase);
            button.Background = active ? HeaderBorder.Background : new SolidColorBrush(Color.FromRgb(53, 53, 53));
            button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void Value_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The first click on an unfocused box focuses it and selects all its text. Marking the
        // event handled stops that click from placing a caret, which would clear the selection.
        // Later clicks behave normally.
        if (sender is not TextBox textBox || textBox.IsKeyboardFocusWithin) return;
        e.Handled = true;
        textBox.Focus();
        textBox.SelectAll();
    }

    private static Brush ParseBrush(string value, Brush fallback)
    {
        // Any string that cannot be parsed as a brush returns the given fallback.
        try { return (Brush)new BrushConverter().ConvertFromString(value)!; } catch { return fallback; }
    }

    private static Brush HeaderTextBrush(string color)
    {
        try
        {
            var parsed = (Color)ColorConverter.ConvertFromString(color);
            // Relative luminance uses the Rec. 709 weights. Yellow (255, 255, 0) scores 0.928,
            // above 0.58, so it gets black text; darker colours and unparsable strings get white.
            var brightness = ((0.2126 * parsed.R) + (0.7152 * parsed.G) + (0.0722 * parsed.B)) / 255.0;
            return brightness > 0.58 ? Brushes.Black : Brushes.White;
        }
        catch { return Brushes.White; }
    }
}
