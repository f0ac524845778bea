/*
 * Builds its whole interface in code: a table of estimated in-city resources per account, plus a
 * form for setting a manual baseline balance. Update stores the configuration, gathering entries
 * and trades, refreshes the account list, then calls Render. Render rebuilds every table row from
 * VillageResourceEstimate results. The Set baseline button writes a snapshot into the
 * configuration's VillageResourceBaselines, invokes the Save callback and re-renders. A separate
 * converter subtracts a numeric parameter from a bound width, clamping the result at zero.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed class VillageResourcesControl : UserControl
{
    private readonly StackPanel _rows = new();
    private readonly ComboBox _account = new() { Width = 170, DisplayMemberPath = nameof(AccountSettings.AccountName), SelectedValuePath = nameof(AccountSettings.RokId) };
    /// <summary>
    /// Index order is Food, Wood, Stone, Gold, matching the labels array and the snapshot fields
    /// built in the click handler.
    /// </summary>
    private readonly TextBox[] _amounts = Enumerable.Range(0, 4).Select(_ => new TextBox { Width = 95, Margin = new Thickness(5, 0, 5, 0) }).ToArray();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Goldenrod };
    /// <summary>
    /// These start empty so Render and the button can run before the first Update call.
    /// </summary>
    private AppConfiguration _configuration = new();
    private IReadOnlyList<GatheringEntry> _entries = Array.Empty<GatheringEntry>();
    private IReadOnlyList<TradeReport> _trades = Array.Empty<TradeReport>();
    /// <summary>
    /// The control never persists anything itself. It only calls this after storing a baseline, so
    /// with no subscriber the baseline stays in the in-memory configuration.
    /// </summary>
    public Action? Save { get; set; }

    public VillageResourcesControl()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 14) };
        panel.Children.Add(new TextBlock { Text = "Estimated in-city resources", FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Last resource scan (total minus items) + later gathering reports and checked Daily Chests. Received trades add and sent trades subtract the reported quantities, without extra tax. Estimates exclude other spending, production and untracked rewards. New scans reset the baseline.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, Margin = new Thickness(0, 4, 0, 8) });
        panel.Children.Add(_rows);
        panel.Children.Add(new TextBlock { Text = "Set a current in-city balance manually (starts tracking from now):", Foreground = Brushes.Silver, Margin = new Thickness(0, 8, 0, 5) });
        var manual = new WrapPanel();
        _account.SetResourceReference(StyleProperty, "DarkComboBox");
        manual.Children.Add(_account);
        string[] labels = ["Food", "Wood", "Stone", "Gold"];
        for (var i = 0; i < 4; i++) { manual.Children.Add(new TextBlock { Text = labels[i], Margin = new Thickness(6, 3, 0, 0) }); _amounts[i].ToolTip = "Current balance, e.g. 1200000 or 1.2M"; manual.Children.Add(_amounts[i]); }
        var set = new Button { Content = "Set baseline", Padding = new Thickness(8, 3, 8, 3) };
        set.Click += (_, _) =>
        {
            // SelectedValuePath makes SelectedValue the account's RokId, which is null when
            // nothing is chosen.
            if (_account.SelectedValue is not string id) { _status.Text = "Choose an account."; return; }
            var values = new decimal[4];
            // Parsing stops at the first invalid box and returns before anything is written, so a
            // partial entry never replaces an existing baseline.
            for (var i = 0; i < 4; i++) if (!VillageResourceEstimate.TryAmount(_amounts[i].Text, out values[i])) { _status.Text = "Enter four non-negative current balances (K, M and B are supported)."; return; }
            // Assigning through the indexer replaces any earlier baseline for the same id. The UTC
            // timestamp becomes the point from which later activity is counted.
            _configuration.VillageResourceBaselines[id] = new FarmResourceSnapshot { CapturedAtUtc = DateTimeOffset.UtcNow, Food = values[0], Wood = values[1], Stone = values[2], Gold = values[3] };
            Save?.Invoke();
            _status.Text = "Current balance saved. Only later gathering, daily Chest and trade activity affects this balance.";
            Render();
        };
        manual.Children.Add(set);
        panel.Children.Add(manual);
        panel.Children.Add(_status);
        Content = panel;
    }

    public void Update(AppConfiguration configuration, IReadOnlyList<GatheringEntry> entries, IReadOnlyList<TradeReport>? trades = null)
    {
        _configuration = configuration;
        _entries = entries;
        _trades = trades ?? Array.Empty<TradeReport>();
        // Replacing ItemsSource drops the selection, so it is captured first and reapplied
        // afterwards, which keeps the chosen account across refreshes.
        var selected = _account.SelectedValue as string;
        // Accounts with an empty RokId are excluded, and duplicates by RokId keep only the first
        // occurrence. Render applies the same filter, so the table and the drop-down list the same
        // accounts.
        _account.ItemsSource = RewardImportAccounts.DisplayAccounts(configuration).Where(a => a.RokId.Length > 0).DistinctBy(a => a.RokId).ToList();
        if (selected is not null) _account.SelectedValue = selected;
        Render();
    }

    private void Render()
    {
        // The table is fully rebuilt on each call, header row first, so repeated Updates never
        // stack rows.
        _rows.Children.Clear();
        AddRow(["Account / baseline", "Food", "Wood", "Stone", "Gold", "Reports added"], true);
        foreach (var account in RewardImportAccounts.DisplayAccounts(_configuration).Where(a => a.RokId.Length > 0).DistinctBy(a => a.RokId))
        {
            var baseline = VillageResourceEstimate.Baseline(_configuration, account.RokId.Trim());
            // Accounts without a baseline get a placeholder row instead of an estimate.
            if (baseline is null) { AddRow([account.AccountName, "Baseline needed", "—", "—", "—", "—"], false); continue; }
            // The estimate is taken as of now and includes this account's Daily Chest claims
            // alongside all gathering entries and trades.
            var e = VillageResourceEstimate.Calculate(account.RokId.Trim(), baseline, _entries, DateTimeOffset.UtcNow, DailyChestRewards.Claims(_configuration, account.RokId.Trim()), _trades, _configuration);
            var row = AddRow([$"{account.AccountName}\n{baseline.CapturedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}", Format(e.Current.Food), Format(e.Current.Wood), Format(e.Current.Stone), Format(e.Current.Gold), e.Reports.ToString("N0")], false);
            // The tooltip shows only gathered amounts, while the row cells show the full current
            // estimate.
            row.ToolTip = $"Gathered since baseline: Food +{Format(e.Gathered.Food)}, Wood +{Format(e.Gathered.Wood)}, Stone +{Format(e.Gathered.Stone)}, Gold +{Format(e.Gathered.Gold)}";
        }
    }

    private Grid AddRow(string[] values, bool header)
    {
        // Each row is its own Grid. Columns line up across rows only because every call passes six
        // values with the first column at 1.6 star and the rest at 1.
        var row = new Grid { Background = new SolidColorBrush(header ? Color.FromRgb(40, 47, 57) : Color.FromRgb(34, 38, 44)) };
        for (var i = 0; i < values.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(i == 0 ? 1.6 : 1, GridUnitType.Star) });
            var text = new TextBlock { Text = values[i], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8), FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal };
            Grid.SetColumn(text, i);
            row.Children.Add(text);
        }
        _rows.Children.Add(row);
        return row;
    }
    /// <summary>
    /// A fixed en-US culture keeps comma grouping whatever the user's locale is, e.g. 1234567
    /// becomes "1,234,567".
    /// </summary>
    private static string Format(decimal value) => value.ToString("N0", CultureInfo.GetCultureInfo("en-US"));
}

public sealed class WidthMinusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-double, NaN or infinite inputs count as width 0.
        var width = value is double raw && double.IsFinite(raw) ? raw : 0;
        // The parameter is parsed with invariant culture. For example, width 300 with parameter
        // "40" gives 260, and width 30 with "40" gives 0 because of the Math.Max clamp.
        var reserved = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        return Math.Max(0, width - reserved);
    }
    /// <summary>
    /// The conversion is one-way, so edits never flow back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
