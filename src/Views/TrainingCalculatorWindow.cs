/*
 * Plans troop training for one account in a WPF window built entirely in code, with three modes
 * chosen by the top buttons. Mode 0 takes counts per operation and troop type from a grid. Mode 1
 * derives a count for one operation and type from resource and speedup budgets. Mode 2 derives
 * that count from an MGE points target. Calculate turns the inputs into TrainingCalculator plans,
 * prices them at the combined training bonus, and writes either a summary or an error into the
 * result text. Editing inputs, checkboxes or selections clears the shown result so that stale
 * output does not sit beside changed inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.ViewModels;

namespace RokAccountNotes.Views;

public sealed class TrainingCalculatorWindow : Window
{
    /// <summary>
    /// Supplies the account data, stored troop counts and recorded balances; the constructor and
    /// LoadBudget call RefreshRewardBalances on it before reading any balances.
    /// </summary>
    private readonly NoteViewModel _model;
    /// <summary>
    /// _body is the scrolled content; SelectMode shows or hides the amount, single-choice, budget
    /// and target panels inside it.
    /// </summary>
    private readonly StackPanel _body = new(), _amountPanel = new(), _singlePanel = new(), _budgetPanel = new(), _targetPanel = new();
    private readonly TextBlock _totalBonus = Label("", 14), _result = Label("", 14), _owned = Label("", 14);
    /// <summary>
    /// Optional bonus checkboxes with their values in percentage points; Bonus adds only boxes that
    /// are both enabled and checked.
    /// </summary>
    private readonly List<(CheckBox Box, decimal Amount)> _extras = [];
    /// <summary>
    /// One row per operation and troop type, so four entries per operation; only mode 0 reads them.
    /// </summary>
    private readonly List<(TrainingCalculator.Operation Op, int Type, TextBox Input)> _amounts = [];
    /// <summary>
    /// Indexed by mode number 0 to 2, matching the values SelectMode receives.
    /// </summary>
    private readonly Button[] _modes = new Button[3];
    private readonly ComboBox _operation, _type;
    private readonly TextBox _target, _minutes;
    private readonly TextBox[] _resources;
    private readonly CheckBox _useRss, _useTime, _bag, _universal, _limitOwned;
    /// <summary>
    /// Null when the account has no training buff whose total Percent can parse; Calculate refuses
    /// to run in that case.
    /// </summary>
    private decimal? _baseBonus;
    private int _mode;

    public TrainingCalculatorWindow(NoteViewModel model)
    {
        _model = model; model.RefreshRewardBalances();
        Title = "Training Calculator"; Width = 1000; Height = 810; MinWidth = 900; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(29, 34, 41));
        Foreground = Brushes.WhiteSmoke;
        // Starts on the operation at index 6 of TrainingCalculator.Operations and on the first
        // troop type.
        _operation = new ComboBox { ItemsSource = TrainingCalculator.Operations, DisplayMemberPath = "Name", SelectedIndex = 6, Width = 175 };
        _type = new ComboBox { ItemsSource = TrainingCalculator.Types, SelectedIndex = 0, Width = 150 };
        _target = Input("1000000");
        _useRss = new CheckBox { Content = "Use resource budget", IsChecked = true };
        _useTime = new CheckBox { Content = "Use speedup budget", IsChecked = true };
        _bag = new CheckBox { Content = "Include bag resources" };
        _universal = new CheckBox { Content = "Include universal speedups" };
        _limitOwned = new CheckBox { Content = "Limit upgrades to owned troops", IsChecked = true };
        // Four resource boxes whose indexes line up with TrainingCalculator.Resources and with
        // cost.Resources in Calculate.
        _resources = [.. Enumerable.Range(0, 4).Select(_ => Input(""))];
        _minutes = Input("");

        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var header = new StackPanel { };
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(Label(model.Account.AccountName + " · Training Calculator", 22));
        var modes = new WrapPanel { Margin = new Thickness(0, 12, 0, 14) };
        header.Children.Add(modes);
        string[] names = ["Troop amount", "Resources / speedups", "MGE target"];
        // Copying i into mode gives each lambda its own value; capturing the shared for-loop
        // variable would make every button call SelectMode(3) once the loop had finished.
        for (var i = 0; i < 3; i++) { var mode = i; _modes[i] = ActionButton(names[i], () => SelectMode(mode)); modes.Children.Add(_modes[i]); }

        var totalBuff = TrainingCalculator.TrainingBuff(model.Account);
        // The base bonus is set only when a buff exists and its total parses as a percent;
        // otherwise it stays null and the label below asks for Training Speed.
        _baseBonus = totalBuff is not null && TrainingCalculator.Percent(totalBuff.Total, out var trainingSpeedTotal)
            ? trainingSpeedTotal
            : null;
        var baseText = _baseBonus is not null
            ? $"Account training speed: +{_baseBonus:0.##}%"
            : "Training speed is missing. Import or enter Training Speed on the Buffs page.";
        var baseLabel = Label(baseText, 14);
        // The tooltip lists every source that feeds the saved total, one "name: value" per line.
        baseLabel.ToolTip = totalBuff is null ? null : string.Join("\n", totalBuff.Sources.Select(s => s.Name + ": " + s.Value));
        header.Children.Add(baseLabel);
        var extras = new WrapPanel { Margin = new Thickness(0, 10, 0, 8) };
        header.Children.Add(extras);
        foreach (var (name, label, amount) in new[] { ("Rune", "Rune +15%", 15m), ("Duke", "Duke title +10%", 10m), ("Kingdom", "Kingdom buff +10%", 10m) })
        {
            // A bonus already counted in the saved total is shown checked but disabled and faded.
            // Bonus skips disabled boxes, so it is not added twice. Example: base 50% with Rune
            // included and Duke ticked gives 50 + 10 = 60%.
            var included = TrainingCalculator.Included(totalBuff, name);
            var box = new CheckBox { Content = label, Foreground = Brushes.WhiteSmoke, IsChecked = included, IsEnabled = !included, Opacity = included ? .45 : 1, Margin = new Thickness(0, 0, 22, 0), ToolTip = included ? "Already included in the saved account bonus." : "Add this bonus to this plan." };
            _extras.Add((box, amount)); extras.Children.Add(box);
            box.Click += (_, _) => { UpdateBonus(); ClearResult(); };
        }
        header.Children.Add(_totalBonus);
        header.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 12) });
        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);

        // The order of these additions fixes the vertical layout: amount grid, single selector,
        // target, budget, Calculate button, result, then the planning note.
        BuildAmounts();
        _body.Children.Add(_amountPanel);
        var single = new WrapPanel();
        _operation.SetResourceReference(StyleProperty, "DarkComboBox");
        _type.SetResourceReference(StyleProperty, "DarkComboBox");
        single.Children.Add(_operation); _type.Margin = new Thickness(12, 0, 0, 0); single.Children.Add(_type);
        _singlePanel.Children.Add(single); _singlePanel.Children.Add(_owned); _body.Children.Add(_singlePanel);
        _targetPanel.Children.Add(Label("MGE training points to earn (K / M accepted)"));
        _targetPanel.Children.Add(_target); _body.Children.Add(_targetPanel);
        BuildBudget();
        _body.Children.Add(_budgetPanel);
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 10) };
        var calculate = ActionButton("Calculate", Calculate); calculate.IsDefault = true; actions.Children.Add(calculate);
        _body.Children.Add(actions);
        _result.Margin = new Thickness(0, 0, 0, 14); _body.Children.Add(_result);
        _body.Children.Add(Label("Planning only · no resources, speedups or troops are changed. Time is total training work, not elapsed time across parallel queues.", 12));

        // Changing the operation or type refreshes the stored-count line and whether the
        // owned-troop limit applies.
        _operation.SelectionChanged += (_, _) => { UpdateOwned(); ClearResult(); };
        _type.SelectionChanged += (_, _) => { UpdateOwned(); ClearResult(); };
        _target.TextChanged += (_, _) => ClearResult();
        // UpdateBonus fills the total label and LoadBudget fills the budget fields and their
        // enabled states. SelectMode(0) then sets panel visibility and calls UpdateOwned, which
        // needs the combo selections set above.
        UpdateBonus();
        LoadBudget();
        SelectMode(0);
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private static TextBlock Label(string text, double size = 14) => new()
    { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
    private static TextBox Input(string text) => new()
    { Text = text, MinWidth = 90, Padding = new Thickness(6), Margin = new Thickness(0, 4, 6, 4), Foreground = Brushes.WhiteSmoke, CaretBrush = Brushes.White,
      Background = new SolidColorBrush(Color.FromRgb(43, 48, 56)) };
    private static Button ActionButton(string text, Action action)
    { var b = new Button { Content = text, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) }; b.Click += (_, _) => action(); return b; }
    private void ClearResult() => _result.Text = "";
    /// <summary>
    /// The base bonus counts as 0 when unknown. Calculate has already stopped by then, so the
    /// fallback only affects the total label.
    /// </summary>
    private decimal Bonus => (_baseBonus ?? 0m) + _extras.Where(e => e.Box.IsEnabled && e.Box.IsChecked == true).Sum(e => e.Amount);
    /// <summary>
    /// With no base bonus the label says "unknown" even when extra boxes are ticked.
    /// </summary>
    private void UpdateBonus() => _totalBonus.Text = _baseBonus is null ? "Total training speed: unknown" : $"Total training speed: +{Bonus:0.##}%";

    private void BuildAmounts()
    {
        _amountPanel.Children.Add(Label("Enter new troops or upgrades. Use owned copies the stored starting-tier count; you can edit it afterwards.", 12));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(105) });
        // The first fixed column holds operation names; the four star columns share the remaining
        // width, one per troop type.
        for (var i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        void Place(UIElement element, int row, int col) { Grid.SetRow(element, row); Grid.SetColumn(element, col); grid.Children.Add(element); }
        for (var i = 0; i < 4; i++)
        {
            var header = Label(TrainingCalculator.Types[i], 14); header.FontWeight = FontWeights.SemiBold; header.HorizontalAlignment = HorizontalAlignment.Left;
            Place(header, 0, i + 1);
        }
        // Row 0 holds the type headers, so operation rows start at 1.
        var row = 1;
        foreach (var op in TrainingCalculator.Operations)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Place(Label(op.Name), row, 0);
            for (var t = 0; t < 4; t++)
            {
                var input = Input("");
                input.ToolTip = op.Name + " · " + TrainingCalculator.Types[t] + " · whole troops (K / M accepted)";
                input.TextChanged += (_, _) => ClearResult();
                _amounts.Add((op, t, input));
                var cell = new DockPanel { Margin = new Thickness(0, 2, 8, 2) };
                // Only operations that start from an existing tier (From > 0) get a "Use owned"
                // button. It fills the cell with the stored starting-tier count, written in
                // invariant culture so Number can parse it back.
                if (op.From > 0)
                {
                    var type = t;
                    var owned = ActionButton("Use owned", () => input.Text = TrainingCalculator.Owned(_model.Account, op, type).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    owned.FontSize = 10; owned.Padding = new Thickness(4); owned.Margin = new Thickness(0, 4, 0, 4);
                    // This tooltip count is computed once when the grid is built, while the button
                    // reads the count at click time.
                    owned.ToolTip = $"Stored: {TrainingCalculator.Owned(_model.Account, op, t):N0}";
                    DockPanel.SetDock(owned, Dock.Right); cell.Children.Add(owned);
                }
                cell.Children.Add(input);
                Place(cell, row, t + 1);
            }
            row++;
        }
        _amountPanel.Children.Add(grid);
    }

    private void BuildBudget()
    {
        var checks = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        // Each budget checkbox re-applies the enabled states and clears the result.
        foreach (var check in new[] { _useRss, _useTime, _bag, _universal })
        {
            check.Foreground = Brushes.WhiteSmoke;
            check.Margin = new Thickness(0, 4, 20, 4);
            checks.Children.Add(check);
            check.Click += (_, _) => { UpdateBudgetEnabled(); ClearResult(); };
        }
        // Bag and universal clicks also reload, because they change which balances are summed into
        // the fields. These handlers were attached after the generic ones, so UpdateBudgetEnabled
        // runs first and LoadBudget then calls it again.
        _bag.Click += (_, _) => LoadBudget(); _universal.Click += (_, _) => LoadBudget(); _budgetPanel.Children.Add(checks);
        var rss = new WrapPanel();
        for (var i = 0; i < 4; i++)
        {
            var panel = new StackPanel { Width = 190 };
            panel.Children.Add(Label(TrainingCalculator.Resources[i]));
            panel.Children.Add(_resources[i]);
            rss.Children.Add(panel);
            _resources[i].TextChanged += (_, _) => ClearResult();
        }
        _budgetPanel.Children.Add(rss);
        _budgetPanel.Children.Add(Label("Available speedups · minutes (editable, K / M accepted)"));
        _minutes.Width = 250; _minutes.HorizontalAlignment = HorizontalAlignment.Left; _minutes.TextChanged += (_, _) => ClearResult();
        _budgetPanel.Children.Add(_minutes);
        // Reloading overwrites any values the user typed into the budget fields.
        _budgetPanel.Children.Add(ActionButton("Reload account balances", LoadBudget));
        _limitOwned.Foreground = Brushes.WhiteSmoke; _limitOwned.Margin = new Thickness(0, 12, 0, 8); _budgetPanel.Children.Add(_limitOwned);
        _limitOwned.Click += (_, _) => ClearResult();
        _budgetPanel.Children.Add(Label("Fields use the account's current recorded balances. Missing values stay blank. Optional resource choice chests are not assigned automatically.", 12));
    }

    private void UpdateBudgetEnabled()
    {
        // Resource boxes and the bag option follow the resource checkbox. The minutes box and the
        // universal option follow the speedup checkbox.
        foreach (var t in _resources) t.IsEnabled = _useRss.IsChecked == true;
        _bag.IsEnabled = _useRss.IsChecked == true;
        _minutes.IsEnabled = _universal.IsEnabled = _useTime.IsChecked == true;
    }

    private void LoadBudget()
    {
        _model.RefreshRewardBalances();
        for (var i = 0; i < 4; i++)
        {
            var resource = _model.ResourceCounters.FirstOrDefault(r => r.Name == TrainingCalculator.Resources[i]);
            // The city total is Main plus Remainder. The value stays null, leaving the box blank,
            // when there is no matching counter or no city balance.
            decimal? value = resource?.City is { } city ? city.Main + city.Remainder : null;
            // When the bag is included, a missing city or bag part makes the whole value null, so
            // a partial sum is never shown as the full total. Example: city 500,000 plus bag
            // 200,000 shows 700,000; a missing bag shows blank.
            if (_bag.IsChecked == true) value = value is null || resource?.Bag is not { } bag ? null : value + bag.Main + bag.Remainder;
            // Negative balances display as 0.
            _resources[i].Text = value is null ? "" : Math.Max(0, value.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        decimal? minutes = _model.TrainingSpeedupMinutes;
        // Universal minutes are added the same way, and either side missing blanks the field.
        if (_universal.IsChecked == true) minutes = minutes is null || _model.UniversalSpeedupMinutes is null ? null : minutes + _model.UniversalSpeedupMinutes;
        // Shows up to eight decimal places without trailing zeros, in invariant culture.
        _minutes.Text = minutes is null ? "" : Math.Max(0, minutes.Value).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
        UpdateBudgetEnabled(); ClearResult();
    }

    private void UpdateOwned()
    {
        var op = (TrainingCalculator.Operation)_operation.SelectedItem;
        // For upgrades this shows the stored count of the starting tier for the chosen type; for
        // new training it shows a plain note.
        _owned.Text = op.From > 0 ? $"Stored T{op.From} {TrainingCalculator.Types[_type.SelectedIndex]}: {TrainingCalculator.Owned(_model.Account, op, _type.SelectedIndex):N0}" : "Train new troops";
        // The owned-troop cap only means something for upgrades, so it is disabled for new
        // training.
        _limitOwned.IsEnabled = op.From > 0;
    }
    private void SelectMode(int mode)
    {
        _mode = mode;
        for (var i = 0; i < 3; i++)
        {
            _modes[i].Background = new SolidColorBrush(i == mode ? Color.FromRgb(0, 115, 145) : Color.FromRgb(52, 65, 83));
            _modes[i].FontWeight = i == mode ? FontWeights.Bold : FontWeights.Normal;
        }
        // Mode 0 shows only the grid. Modes 1 and 2 show the single operation and type selector,
        // with the budget only in mode 1 and the target only in mode 2.
        _amountPanel.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        _singlePanel.Visibility = mode == 0 ? Visibility.Collapsed : Visibility.Visible;
        _budgetPanel.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
        _targetPanel.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;
        UpdateOwned(); ClearResult();
    }
    /// <summary>
    /// Parses through VillageResourceEstimate.TryAmount. On failure it throws an ArgumentException
    /// naming the field, which Calculate catches and shows in the result area.
    /// </summary>
    private static decimal Number(TextBox input, string name)
    {
        if (!VillageResourceEstimate.TryAmount(input.Text, out var value))
            throw new ArgumentException("Enter a non-negative value for " + name + ".");
        return value;
    }
    private void Calculate()
    {
        try
        {
            // Without an account training speed no plan is priced.
            if (_baseBonus is null) throw new ArgumentException("Import or enter Training Speed on the Buffs page first.");
            var plans = new List<TrainingCalculator.Plan>();
            decimal[]? budget = null;
            decimal? seconds = null;
            if (_mode == 0)
            {
                // Blank grid cells are skipped. Zero entries are accepted, but at least one
                // positive count is required below.
                foreach (var amount in _amounts.Where(r => !string.IsNullOrWhiteSpace(r.Input.Text)))
                {
                    var value = Number(amount.Input, amount.Op.Name + " " + TrainingCalculator.Types[amount.Type]);
                    // Fractional troop counts are rejected. A whole value too large for long makes
                    // the cast throw OverflowException, which the catch below reports.
                    if (value != decimal.Floor(value)) throw new ArgumentException("Troop amounts must be whole numbers.");
                    plans.Add(new(amount.Op, amount.Type, (long)value));
                }
                if (!plans.Any(p => p.Count > 0)) throw new ArgumentException("Enter at least one troop amount.");
            }
            else
            {
                var op = (TrainingCalculator.Operation)_operation.SelectedItem; var type = _type.SelectedIndex;
                long count;
                // In mode 2 the count comes from the point target for the chosen operation and
                // type.
                if (_mode == 2) count = TrainingCalculator.ForPoints(op, type, Number(_target, "MGE target"));
                else
                {
                    if (_useRss.IsChecked != true && _useTime.IsChecked != true) throw new ArgumentException("Enable resources, speedups or both.");
                    var cost = TrainingCalculator.PerUnit(op, type);
                    // A resource that the unit does not cost may be left blank and counts as 0,
                    // while every other resource box must parse. Example: a unit with zero gold
                    // cost and an empty gold box gives 0 for gold.
                    if (_useRss.IsChecked == true) budget = [.. _resources.Select((r, i) => cost.Resources[i] == 0 && string.IsNullOrWhiteSpace(r.Text) ? 0 : Number(r, TrainingCalculator.Resources[i]))];
                    // Minutes become seconds, for example 1,500 minutes gives 90,000 seconds. A
                    // disabled budget stays null when passed to ForBudget.
                    if (_useTime.IsChecked == true) seconds = Number(_minutes, "speedup minutes") * 60;
                    count = TrainingCalculator.ForBudget(op, type, Bonus, budget, seconds);
                    // With the limit on, an upgrade count is capped at the stored starting-tier
                    // troops.
                    if (op.From > 0 && _limitOwned.IsChecked == true) count = Math.Min(count, TrainingCalculator.Owned(_model.Account, op, type));
                }
                plans.Add(new(op, type, count));
            }

            // Every plan is priced at the same combined bonus, extras included.
            var result = TrainingCalculator.Calculate(plans, Bonus);
            var lines = new List<string>
            {
                $"Troops: {result.Count:N0}   ·   MGE points: {result.Mge:N0}   ·   Power: +{result.Power:N0}",
                $"KvK Crusade points: {result.Kvk:N0}",
                "Training time / speedups: " + TrainingCalculator.Duration(result.Seconds),
                ""
            };
            // The "Left" column appears only when a resource budget was used, and it is shown
            // without clamping.
            for (var i = 0; i < 4; i++)
                lines.Add($"{TrainingCalculator.Resources[i]}: {result.Resources[i]:N0}" +
                    (budget is null ? "" : $"   ·   Left: {budget[i] - result.Resources[i]:N0}"));
            // Remaining speedup time is clamped at zero before formatting.
            if (seconds is not null)
                lines.Add("Speedups left: " + TrainingCalculator.Duration(Math.Max(0, seconds.Value - result.Seconds)));
            // Lists plans that need more troops than the account has stored; these are reported as
            // warnings and do not stop the result.
            var shortages = TrainingCalculator.StockWarnings(_model.Account, plans);
            if (shortages.Count > 0) { lines.Add("\nExceeds stored troops (check your troop data):"); lines.AddRange(shortages); }
            _result.Foreground = Brushes.WhiteSmoke;
            _result.Text = string.Join("\n", lines);
            _result.BringIntoView();
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            _result.Foreground = Brushes.LightSalmon;
            _result.Text = ex is OverflowException ? "This amount is too large. Use a smaller value." : ex.Message;
        }
    }
}
