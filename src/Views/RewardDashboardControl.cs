/*
 * A WPF control that shows either a gathering overview or a barbarian reward tracker, chosen once
 * by the constructor flag. Update takes the configuration and imported entries, builds the
 * coloured and ordered account list, then calls Refresh. Refresh filters entries by the selected
 * accounts and the From/To dates, rebuilds the expandable table, and redraws the charts or the
 * statistics breakdown. In barbarian mode, RecalculateAp rebuilds the healing and AP ledgers and
 * the lookups that Spending uses to charge AP only to the first attack of each report; a timer,
 * visibility changes and Update all call AdvanceDates so ranges set to today follow the UTC day.
 * The _settingDates flag stops picker handlers from reacting while code sets dates itself, and
 * _expanded remembers which rows are open across rebuilds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RokAccountNotes.Models;
using RokAccountNotes.Services;
using RokAccountNotes.Windows;

namespace RokAccountNotes.Views;

/// <summary>
/// Has no XAML: every element is created in code, and the table and statistics panels are cleared
/// and rebuilt rather than updated in place.
/// </summary>
public sealed class RewardDashboardControl : UserControl
{
    /// <summary>
    /// Invoked only from SaveStatisticsDates, after a changed statistics range has been written
    /// into the configuration.
    /// </summary>
    public Action? Save { get; set; }
    public Action? CombatChanged { get; set; }
    /// <summary>
    /// Raised from RecalculateAp with each new healing ledger, before the AP ledger is recomputed.
    /// </summary>
    public Action<HealingPotionLedger.Result>? HealingChanged { get; set; }
    /// <summary>
    /// Raised at the end of RecalculateAp, after the spend and first-attack lookups are rebuilt, so
    /// handlers that read ApLedger see the new result.
    /// </summary>
    public Action<ActionPointLedger.Result>? ApChanged { get; set; }
    /// <summary>
    /// Stays empty until RecalculateAp first runs, and RecalculateAp only runs in barbarian mode.
    /// </summary>
    public ActionPointLedger.Result ApLedger => _apLedger;
    /// <summary>
    /// Starts empty so BarbarianHealingCosts.Calculate has a ledger to read even before the first
    /// recalculation.
    /// </summary>
    HealingPotionLedger.Result _healingLedger = new(
        new Dictionary<(string Receiver, string ReportId), HealingPotionLedger.Entry>(),
        new Dictionary<string, decimal>());
    /// <summary>
    /// Set to true while code assigns picker dates itself. The refresh and save handlers check it
    /// so that a programmatic change does not refresh or persist once per picker.
    /// </summary>
    private bool _settingDates;
    /// <summary>
    /// Builds "All" and "Today" buttons for one pair of pickers. When statistics is true, a click
    /// saves the statistics range and redraws the breakdown; otherwise it refreshes the main table.
    /// "All" means the import start with an open end, and "Today" means both ends on today's UTC
    /// date.
    /// </summary>
    private FrameworkElement DatePresets(DatePicker from, DatePicker to, bool statistics)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        foreach (string title in new[] { "All", "Today" })
        {
            Button button = new()
            {
                Content = title,
                Padding = new Thickness(9, 4, 9, 4),
                ToolTip = title == "All" ? "All imported dates" : "Today (UTC)",
                MinWidth = 48,
            };
            // Both pickers are set under _settingDates so their own handlers skip the work. One
            // explicit refresh then follows, so two separate refreshes never run on a half-changed
            // range.
            button.Click += (_, _) =>
            {
                _settingDates = true;
                from.SelectedDate = title == "All" ? GatheringEntry.ImportStart.Date : DateTime.UtcNow.Date;
                to.SelectedDate = title == "All" ? null : DateTime.UtcNow.Date;
                _settingDates = false;
                if (statistics)
                {
                    // Only the Today preset makes the statistics range follow today. It is set
                    // before SaveStatisticsDates so the stored range records it.
                    _statisticsFollowToday = title == "Today";
                    SaveStatisticsDates();
                    RenderLevelStatistics();
                }
                else Refresh();
            };
            // A button looks active (full opacity, bold) only while the pickers match its preset
            // exactly. Each loop pass captures its own title, button and active variable, because
            // a foreach variable is fresh on every pass.
            bool active = title == "All"
                ? from.SelectedDate == GatheringEntry.ImportStart.Date && to.SelectedDate == null
                : from.SelectedDate == DateTime.UtcNow.Date && to.SelectedDate == DateTime.UtcNow.Date;
            button.Opacity = active ? 1 : .6;
            button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
            // Both pickers are watched because a change to either date can make a preset match or
            // stop matching. The handlers stay attached for as long as the pickers exist.
            from.SelectedDateChanged += (_, _) =>
            {
                active = title == "All"
                    ? from.SelectedDate == GatheringEntry.ImportStart.Date && to.SelectedDate == null
                    : from.SelectedDate == DateTime.UtcNow.Date && to.SelectedDate == DateTime.UtcNow.Date;
                button.Opacity = active ? 1 : .6;
                button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
            };
            to.SelectedDateChanged += (_, _) =>
            {
                active = title == "All"
                    ? from.SelectedDate == GatheringEntry.ImportStart.Date && to.SelectedDate == null
                    : from.SelectedDate == DateTime.UtcNow.Date && to.SelectedDate == DateTime.UtcNow.Date;
                button.Opacity = active ? 1 : .6;
                button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
            };
            panel.Children.Add(button);
        }
        return panel;
    }
    /// <summary>
    /// The breakdown has its own range, separate from the main table. It starts at the import start
    /// with an open end until RestoreStatisticsDates loads a saved range.
    /// </summary>
    private readonly DatePicker _statsFrom = new()
    {
        SelectedDate = GatheringEntry.ImportStart.Date,
        Width = 135,
    };
    private readonly DatePicker _statsTo = new() { Width = 135 };
    /// <summary>
    /// Stays false until the saved range has been restored. Until then SaveStatisticsDates does
    /// nothing, so the default dates cannot overwrite a stored range.
    /// </summary>
    private bool _statisticsDatesReady;
    /// <summary>
    /// When true, AdvanceDates moves both statistics dates to each new UTC day.
    /// </summary>
    private bool _statisticsFollowToday;
    /// <summary>
    /// The en-GB language makes the pickers show dates day before month, unlike the control's en-US
    /// language.
    /// </summary>
    private FrameworkElement StatisticsDates()
    {
        _statsFrom.Language = _statsTo.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-GB");
        WrapPanel panel = new() { Margin = new Thickness(0, 6, 0, 8) };
        foreach (FrameworkElement item in new FrameworkElement[]
        {
            new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center }, _statsFrom,
            new TextBlock { Text = "To", VerticalAlignment = VerticalAlignment.Center }, _statsTo
        })
        {
            item.Margin = new Thickness(0, 0, 10, 0);
            panel.Children.Add(item);
        }
        panel.Children.Add(DatePresets(_statsFrom, _statsTo, true));
        // Every change to the statistics pickers goes through StatisticsDatesChanged, which
        // ignores changes made under _settingDates.
        _statsFrom.SelectedDateChanged += (_, _) => StatisticsDatesChanged();
        _statsTo.SelectedDateChanged += (_, _) => StatisticsDatesChanged();
        return panel;
    }
    /// <summary>
    /// Runs once, in barbarian mode, from the first Update, when the configuration is available.
    /// With FollowToday set, the stored dates are replaced by today's UTC date. With no saved range
    /// the defaults stay, but the range is still marked ready, so later edits are saved.
    /// </summary>
    private void RestoreStatisticsDates()
    {
        if (!_barbs || _statisticsDatesReady) return;

        // The flag keeps the picker assignments below from saving or redrawing. The finally block
        // clears it even if restoring throws.
        _settingDates = true;
        try
        {
            DashboardDateRange? range = _configuration.General.BarbarianStatisticsDates;
            if (range != null)
            {
                _statisticsFollowToday = range.FollowToday;
                _statsFrom.SelectedDate = range.FollowToday ? DateTime.UtcNow.Date : range.From?.Date;
                _statsTo.SelectedDate = range.FollowToday ? DateTime.UtcNow.Date : range.To?.Date;
            }
            _statisticsDatesReady = true;
        }
        finally { _settingDates = false; }
    }

    /// <summary>
    /// A manual edit means the range no longer tracks today, so following is turned off before the
    /// new range is saved and redrawn.
    /// </summary>
    private void StatisticsDatesChanged()
    {
        if (_settingDates) return;
        _statisticsFollowToday = false;
        SaveStatisticsDates();
        RenderLevelStatistics();
    }

    /// <summary>
    /// Writes only after the range has been restored, and only when From, To or FollowToday differs
    /// from what is stored, so repeated events do not call Save. For example, pressing Today twice
    /// gives the same three values, and the second call returns early.
    /// </summary>
    private void SaveStatisticsDates()
    {
        if (!_statisticsDatesReady) return;

        DashboardDateRange? current = _configuration.General.BarbarianStatisticsDates;
        if (current != null && current.From == _statsFrom.SelectedDate?.Date &&
            current.To == _statsTo.SelectedDate?.Date && current.FollowToday == _statisticsFollowToday) return;

        _configuration.General.BarbarianStatisticsDates = new DashboardDateRange
        {
            From = _statsFrom.SelectedDate?.Date,
            To = _statsTo.SelectedDate?.Date,
            FollowToday = _statisticsFollowToday,
        };
        Save?.Invoke();
    }
    /// <summary>
    /// Called on each timer tick while the control is visible, when it becomes visible, and from
    /// every Update. It does nothing until the UTC date differs from _todayUtc. It then
    /// recalculates the ledgers, which RecalculateAp computes against the current time. The main
    /// range moves only if both ends were on the old day, and the statistics range moves only if it
    /// follows today. For example, D..D becomes D+1..D+1 after midnight, but D-3..D stays as it is.
    /// </summary>
    private void AdvanceDates()
    {
        DateTime today = DateTime.UtcNow.Date;
        if (today == _todayUtc) return;
        if (_barbs) RecalculateAp();
        // The picker assignments run under the flag, so only the single Refresh at the end
        // redraws.
        _settingDates = true;
        if (_from.SelectedDate == _todayUtc && _to.SelectedDate == _todayUtc)
            _from.SelectedDate = _to.SelectedDate = today;
        if (_statisticsFollowToday) _statsFrom.SelectedDate = _statsTo.SelectedDate = today;
        _todayUtc = today;
        _settingDates = false;
        Refresh();
    }
    /// <summary>
    /// Kept across Updates, because Update replaces it only when forts is not null.
    /// </summary>
    private IReadOnlyList<FortReport> _apForts = Array.Empty<FortReport>();
    private ActionPointLedger.Result _apLedger = new(
        Array.Empty<ActionPointLedger.Spend>(),
        new Dictionary<string, ActionPointLedger.Balance>());
    /// <summary>
    /// _apSpends is keyed by receiver and ledger key. _firstAttacks maps each receiver and report
    /// id to the attack id of that report's earliest attack.
    /// </summary>
    private Dictionary<(string, string), ActionPointLedger.Spend> _apSpends = new();
    private Dictionary<(string, string), string> _firstAttacks = new();
    private readonly bool _barbs;
    /// <summary>
    /// Checks every five seconds for the UTC day changing. It is only wired up by ConfigureApTimer,
    /// in barbarian mode.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _apTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private DateTime _todayUtc;
    /// <summary>
    /// The timer runs only between Loaded and Unloaded, and a tick does nothing unless the control
    /// is visible.
    /// </summary>
    private void ConfigureApTimer()
    {
        _apTimer.Tick += (_, _) => { if (IsVisible) AdvanceDates(); };
        Loaded += (_, _) => _apTimer.Start();
        Unloaded += (_, _) => _apTimer.Stop();
    }
    /// <summary>
    /// The order matters: healing ledger, then AP ledger, then the two lookups, then ApChanged.
    /// ToDictionary throws if the ledger's spending holds two entries with the same receiver and
    /// key.
    /// </summary>
    private void RecalculateAp()
    {
        _healingLedger = HealingPotionLedger.Calculate(_configuration, _battles, _apForts, DateTimeOffset.UtcNow);
        HealingChanged?.Invoke(_healingLedger);
        _apLedger = ActionPointLedger.Calculate(_configuration, _battles, _apForts, DateTimeOffset.UtcNow, false);
        _apSpends = _apLedger.Spending.ToDictionary(s => (s.Receiver, s.Key));
        // Ties on battle time are broken by ordinal attack id. For example, attacks A2 at 10:00
        // and A1 at 10:05 give A2; at equal times, A1 wins because "A1" sorts before "A2".
        _firstAttacks = _battles.GroupBy(b => (b.Receiver, b.ReportId))
            .ToDictionary(g => g.Key, g => g.OrderBy(b => b.BattleAtUtc).ThenBy(b => b.AttackId, StringComparer.Ordinal).First().AttackId);
        ApChanged?.Invoke(_apLedger);
    }
    /// <summary>
    /// Keeps only rows that are the first attack of their report, one per receiver and report. Each
    /// is then looked up in _apSpends by ActionPointLedger.BarbKey, and reports with no spend drop
    /// out through OfType. So a report with three attack rows contributes at most one spend.
    /// </summary>
    private IEnumerable<ActionPointLedger.Spend> Spending(IEnumerable<BarbarianEntry> rows) =>
        rows.Where(b => _firstAttacks.GetValueOrDefault((b.Receiver, b.ReportId)) == b.AttackId)
            .DistinctBy(b => (b.Receiver, b.ReportId))
            .Select(b => _apSpends.GetValueOrDefault((b.Receiver, ActionPointLedger.BarbKey(b))))
            .OfType<ActionPointLedger.Spend>();
    /// <summary>
    /// The entries are materialised once because they are read twice: by the summary and by
    /// Spending. "Bottle AP" is added on top of the summary's keys.
    /// </summary>
    private Dictionary<string, double> BarbValues(IEnumerable<BarbarianEntry> entries)
    {
        List<BarbarianEntry> list = entries.ToList();
        Dictionary<string, double> values = RewardDashboardSummary.Barbs(list);
        values["Bottle AP"] = Spending(list).Sum(s => s.Bottles);
        return values;
    }
    /// <summary>
    /// Tooltip text for one attack row. Rows that are not the first attack of their report get no
    /// spend from Spending, so they show the note that AP is charged to the first attack.
    /// </summary>
    private string ReportDetail(BarbarianEntry b)
    {
        ActionPointLedger.Spend? spend = Spending([b]).FirstOrDefault();
        return $"Report: {b.ReportId} · Attack: {b.AttackId}\n{b.BattleAtUtc:yyyy-MM-dd HH:mm:ss} UTC\n{b.RewardSummary}\n" +
            (spend == null
                ? "AP charged to the first attack of this report."
                : $"Estimated AP: {spend.Used:0.##} · Free: {spend.Free:0.##} · Bottles: {spend.Bottles:0.##}" + (spend.Fallback ? " (no observation; fallback)" : ""));
    }
    /// <summary>
    /// Uses the current culture with one decimal for K and M. For example, 1_234_567 gives "1.2 M",
    /// 1500 gives "1.5 K" and 999.456 gives "999.46". Negative values fall through to plain
    /// formatting.
    /// </summary>
    public static string CompactAmount(double value)
    {
        if (value >= 1_000_000) return (value / 1_000_000).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " M";
        if (value >= 1000) return (value / 1000).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " K";
        return value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Wounded and healing cost come from the healing summary, not from the values dictionary. "—"
    /// means there is no summary, or no attack has known data while some are missing. "≥ " marks a
    /// lower bound when some attacks are missing. For example, 3 known, 1 missing and 250000
    /// resources give "≥ 250 K".
    /// </summary>
    private static string MetricValue(string key, double value, BarbarianHealingCosts.Summary? healing)
    {
        if (key is "Wounded" or "Healing cost")
        {
            if (healing == null || healing.KnownAttacks == 0 && healing.MissingAttacks > 0) return "—";
            return (healing.MissingAttacks > 0 ? "≥ " : "") + CompactAmount((double)(key == "Wounded" ? healing.Wounded : healing.Resources));
        }
        return CompactAmount(value);
    }
    /// <summary>
    /// Only lasts until the next Refresh, which rewrites the status text.
    /// </summary>
    public void UpdateStatus(string status) => _status.Text = status;
    /// <summary>
    /// The constructor calls SelectToday, which replaces this initial date with today's UTC date.
    /// </summary>
    private readonly DatePicker _from = new()
    {
        SelectedDate = new DateTime(2026, 9, 12),
        Width = 135,
    };
    private readonly DatePicker _to = new()
    {
        Width = 135,
    };
    /// <summary>
    /// Cleared and refilled on every Refresh.
    /// </summary>
    private readonly StackPanel _table = new();
    private readonly StackPanel _levelStatistics = new();
    /// <summary>
    /// RenderBarbarianStatistics reads these by index: 0 is per barbarian, 1 is per used AP (the
    /// default), 2 is per marauder.
    /// </summary>
    private readonly ComboBox _statisticsMode = new()
    {
        ItemsSource = new[] { "Per barbarian · by level", "Per used AP · by level", "Per marauder" },
        SelectedIndex = 1,
        Width = 245,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 6, 0, 10),
    };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver };
    /// <summary>
    /// The selected string is the metric passed to RewardDashboardSummary.ResourceAmount for the
    /// charts. The metric buttons set SelectedItem to one of these same strings.
    /// </summary>
    private readonly ComboBox _resource = new()
    {
        ItemsSource = new[] { "All resources", "Food", "Wood", "Stone", "Gold", "Gems" },
        SelectedIndex = 0,
        Width = 170,
    };
    /// <summary>
    /// DrawTimeline takes the plot bottom from the fixed Height but the width from ActualWidth.
    /// </summary>
    private readonly Canvas _chart = new() { Height = 300, ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(28, 31, 36)) };
    /// <summary>
    /// Holds the keys of expanded rows, such as "tracker:barbarians:&lt;id&gt;:&lt;level&gt;" and
    /// "stats-group:&lt;n&gt;". It is shared by the table and the statistics, and survives every
    /// rebuild.
    /// </summary>
    private readonly HashSet<string> _expanded = new();
    private AppConfiguration _configuration = new();
    private IReadOnlyList<GatheringEntry> _gathering = Array.Empty<GatheringEntry>();
    private IReadOnlyList<GatheringBonusEntry> _bonuses = Array.Empty<GatheringBonusEntry>();
    private IReadOnlyList<BarbarianEntry> _battles = Array.Empty<BarbarianEntry>();
    /// <summary>
    /// Fallback account colours, used when an account has no configured colour or its colour is
    /// already taken.
    /// </summary>
    private static readonly string[] Palette = new[]
    {
        "#54B9F3", "#EDB45D", "#B397F2", "#65CCAA",
        "#F38DA5", "#9ECA65", "#E5915A", "#7DD8DD",
    };
    private string _importStatus = "Waiting for first import…";
    /// <summary>
    /// Null means every known account. Setting it does not redraw by itself; the next Refresh or
    /// DrawChart reads it.
    /// </summary>
    public IReadOnlySet<string>? SelectedAccountIds { get; set; }
    private sealed record AccountChoice(string Id, string Name, Brush Color);
    private sealed record Column(string Label, string Key, string? Icon = null);
    private sealed record ChartSeries(string Name, Brush Color, Dictionary<DateTime, double> Values);
    /// <summary>
    /// Rebuilt on each Update, with colours assigned and sorted into the display order computed
    /// there.
    /// </summary>
    private List<AccountChoice> _accounts = new();
    /// <summary>
    /// DrawGatheringCharts reads these by index: 0 is the timeline, 1 is the resource pie (which
    /// disables the metric selector), 2 is the account pie.
    /// </summary>
    private readonly ComboBox _chartMode = new()
    {
        ItemsSource = new[] { "Timeline", "Pie · resources", "Pie · accounts" },
        SelectedIndex = 0,
        Width = 180,
    };
    /// <summary>
    /// Always shows the last seven UTC days of gems, whatever the main date range.
    /// </summary>
    private readonly Canvas _gemChart = new() { Height = 310, ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(28, 31, 36)) };
    /// <summary>
    /// Kept so UpdateMetricButtons can restyle each button to match the current selection.
    /// </summary>
    private readonly List<(string Metric, Brush Color, ToggleButton Button)> _metricButtons = new();
    /// <summary>
    /// The parameterless form builds the gathering overview.
    /// </summary>
    public RewardDashboardControl() : this(false) { }
    /// <summary>
    /// Builds the whole layout once. barbs chooses the columns, the lower section (statistics or
    /// charts) and whether the day-change timer runs.
    /// </summary>
    public RewardDashboardControl(bool barbs)
    {
        _barbs = barbs;
        // Sets _todayUtc first, because AdvanceDates compares the current day against it.
        SelectToday();
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        Foreground = Brushes.WhiteSmoke;
        FontSize = 13;
        // Key looks up the values dictionaries and MetricValue, Label becomes the header tooltip,
        // and Icon is a resource path. Wounded and Healing cost have no icon here; MetricHeader
        // supplies one. The column count also sets the number of grid columns in NewRow.
        _columns = barbs
            ? new[]
            {
                new Column("Gems", "Gems", "Dashboard/gems.png"),
                new Column("Food", "Food", "Dashboard/food.png"),
                new Column("Wood", "Wood", "Dashboard/wood.png"),
                new Column("Stone", "Stone", "Dashboard/stone.png"),
                new Column("Gold", "Gold", "Dashboard/gold.png"),
                new Column("Training", "Speedups – Training", "Dashboard/speedup-training.png"),
                new Column("Universal", "Speedups – Universal", "Dashboard/speedup-universal.png"),
                new Column("Healing", "Speedups – Healing", "Dashboard/speedup-healing.png"),
                new Column("Iron Ore (gray units)", "Iron Ore", "MaterialStock/iron-ore-0.png"),
                new Column("Leather (gray units)", "Leather", "MaterialStock/leather-0.png"),
                new Column("Ebony (gray units)", "Ebony", "MaterialStock/ebony-0.png"),
                new Column("Bone (gray units)", "Animal Bone", "MaterialStock/animal-bone-0.png"),
                new Column("Crystal", "Crystals", "Dashboard/crystals.png"),
                new Column("Healing potions", "Healing potions", "Dashboard/healing-potions.png"),
                new Column("Severely wounded", "Wounded", null),
                new Column("Healing cost", "Healing cost", null),
                new Column("Estimated AP from bottles", "Bottle AP", "Dashboard/ap.png"),
            }
            : new[]
            {
                new Column("Gems", "Gems", "Dashboard/gems.png"),
                new Column("Food", "Food", "Dashboard/food.png"),
                new Column("Wood", "Wood", "Dashboard/wood.png"),
                new Column("Stone", "Stone", "Dashboard/stone.png"),
                new Column("Gold", "Gold", "Dashboard/gold.png"),
                new Column("Total", "Resource total", null),
            };
        StackPanel body = new() { Margin = new Thickness(18, 0, 18, 18) };
        StackPanel top = new() { Margin = new Thickness(18, 18, 18, 12) };
        SolidColorBrush accent = new(Color.FromRgb(101, 204, 170));
        top.Children.Add(new TextBlock
        {
            Text = barbs ? "Barbarian Rewards Tracker" : "Gathering Overview",
            Foreground = accent, FontSize = 21, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12),
        });
        _from.Language = _to.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-GB");
        WrapPanel dates = new() { Margin = new Thickness(0, 0, 0, 14) };
        foreach (FrameworkElement item in new FrameworkElement[]
        {
            new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center }, _from,
            new TextBlock { Text = "To", VerticalAlignment = VerticalAlignment.Center }, _to
        })
        {
            item.Margin = new Thickness(0, 0, 10, 0);
            dates.Children.Add(item);
        }
        dates.Children.Add(DatePresets(_from, _to, false));
        top.Children.Add(dates);
        _status.Margin = new Thickness(0, 6, 0, 0);
        top.Children.Add(_status);
        HorizontalScrollViewer table = new() { Content = _table };
        // In gathering mode the table sits beside the gem chart; GatheringTop moves the chart
        // below the table when the layout is narrow.
        if (barbs) body.Children.Add(table);
        else body.Children.Add(GatheringTop(table));
        if (barbs)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Barbarian Rewards Breakdown", Foreground = accent, FontSize = 21,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 24, 0, 8),
            });
            body.Children.Add(StatisticsDates());
            // The style is looked up by the resource key "DarkComboBox" when the control resolves
            // resources, not at construction.
            _statisticsMode.SetResourceReference(StyleProperty, "DarkComboBox");
            _statisticsMode.SelectionChanged += (_, _) => RenderLevelStatistics();
            body.Children.Add(_statisticsMode);
            body.Children.Add(new HorizontalScrollViewer { Content = _levelStatistics });
        }
        else
        {
            WrapPanel chartOptions = new() { Margin = new Thickness(0, 8, 0, 10) };
            _resource.SetResourceReference(StyleProperty, "DarkComboBox");
            _resource.Margin = new Thickness(0, 0, 18, 0);
            chartOptions.Children.Add(_chartMode);
            _chartMode.SetResourceReference(StyleProperty, "DarkComboBox");
            _chartMode.SelectionChanged += (_, _) => DrawChart();
            body.Children.Add(new TextBlock
            {
                Text = "Gathering Statistics", Foreground = accent, FontSize = 21,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 24, 0, 8),
            });
            body.Children.Add(chartOptions);
            body.Children.Add(_chart);
            body.Children.Add(GatheringMetricButtons());
        }
        // top is docked to the top and the ScrollViewer, added last, fills the rest. Horizontal
        // scrolling is disabled there, so the wide tables scroll inside their own
        // HorizontalScrollViewer.
        DockPanel root = new();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Content = root;
        // Only user edits refresh here. Presets and AdvanceDates set dates under _settingDates and
        // refresh once themselves.
        _from.SelectedDateChanged += (_, _) => { if (!_settingDates) Refresh(); };
        _to.SelectedDateChanged += (_, _) => { if (!_settingDates) Refresh(); };
        _resource.SelectionChanged += (_, _) => DrawChart();
        // Redrawing on resize is needed because both drawers use ActualWidth and draw nothing
        // below a minimum width.
        _gemChart.SizeChanged += (_, _) => DrawChart();
        _chart.SizeChanged += (_, _) => DrawChart();
        // Becoming visible catches up on a day change the timer skipped while the control was
        // hidden.
        IsVisibleChanged += (_, _) => { if (IsVisible) AdvanceDates(); };
        if (barbs) ConfigureApTimer();
    }
    private void SelectToday()
    {
        DateTime today = DateTime.UtcNow.Date;
        _todayUtc = today;
        _from.SelectedDate = today;
        _to.SelectedDate = today;
    }
    private readonly Column[] _columns;
    /// <summary>
    /// Entry point for new data. The configuration is assigned first because RestoreStatisticsDates
    /// reads the saved range from it. AdvanceDates runs before the new lists are stored. The
    /// ledgers are then rebuilt from the new battles in barbarian mode. A null forts keeps the
    /// previous fort reports.
    /// </summary>
    public void Update(AppConfiguration configuration, IReadOnlyList<GatheringEntry> gathering,
        IReadOnlyList<GatheringBonusEntry> bonuses, IReadOnlyList<BarbarianEntry> battles, string status,
        IReadOnlyList<FortReport>? forts = null)
    {
        _configuration = configuration;
        RestoreStatisticsDates();
        AdvanceDates();

        _configuration = configuration;
        _gathering = gathering;
        _bonuses = bonuses;
        _battles = battles;
        _importStatus = status;
        if (forts != null) _apForts = forts;
        if (_barbs) RecalculateAp();
        // Drops accounts with an empty id and keeps the first account for each id.
        List<AccountSettings> displayAccounts = RewardImportAccounts.DisplayAccounts(configuration)
            .Where(a => a.RokId.Length > 0).DistinctBy(a => a.RokId).ToList();
        // Display order: configured accounts by DisplayOrder then Slot, followed by farms in their
        // FarmDisplayOrder position. Farms not in that list go last, sorted by name ignoring case.
        // Empty ids are removed, and a repeated id keeps its first position.
        List<string> orderedIds = configuration.Accounts.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Slot).Select(a => a.RokId.Trim())
            .Concat(RewardImportAccounts.Farms(configuration).OrderBy(farm =>
            {
                int index = configuration.General.FarmDisplayOrder.IndexOf(farm.Item1);
                return index < 0 ? int.MaxValue : index;
            }).ThenBy(farm => farm.Item2, StringComparer.CurrentCultureIgnoreCase).Select(farm => farm.Item1))
            .Where(id => id.Length > 0).Distinct().ToList();
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        // Colour: the account's header colour, else the local farm's accent colour. If it is blank
        // or already used (ignoring case), the first unused palette entry is taken; once all are
        // used, the palette is cycled by index. For example, two accounts both set to "#FF0000"
        // give the second "#54B9F3" if that is still free.
        _accounts = displayAccounts.Select((account, i) =>
        {
            string? value = configuration.Accounts.FirstOrDefault(c => c.RokId == account.RokId)?.HeaderColor
                ?? configuration.LocalFarms.FirstOrDefault(f => f.RokId == account.RokId)?.AccentColor;
            if (string.IsNullOrWhiteSpace(value) || !used.Add(value))
            {
                value = Palette.FirstOrDefault(p => !used.Contains(p)) ?? Palette[i % Palette.Length];
                used.Add(value);
            }
            Brush brush;
            // A colour string the converter rejects falls back to light sky blue.
            try { brush = (Brush)new BrushConverter().ConvertFromString(value)!; }
            catch { brush = Brushes.LightSkyBlue; }
            return new AccountChoice(account.RokId, account.AccountName, brush);
        }).ToList();
        // Ids missing from orderedIds get index -1 and sort first. OrderBy is stable, so ties keep
        // the displayAccounts order.
        _accounts = _accounts.OrderBy(a => orderedIds.IndexOf(a.Id)).ToList();
        Refresh();
    }
    /// <summary>
    /// Inclusive on both ends and compared by date only, so the time of day is ignored; a null
    /// bound is open.
    /// </summary>
    private bool InRange(DateTime date) =>
        (_from.SelectedDate is not { } from || date.Date >= from.Date) &&
        (_to.SelectedDate is not { } to || date.Date <= to.Date);
    /// <summary>
    /// The statistics are rendered first, because they use their own range and stay valid even when
    /// the main range is reversed. A reversed range shows a message, redraws the charts (which show
    /// their own message) and stops.
    /// </summary>
    private void Refresh()
    {
        _status.Visibility = Visibility.Collapsed;
        _table.Children.Clear();
        RenderLevelStatistics();
        if (_from.SelectedDate is { } rowFrom && _to.SelectedDate is { } rowTo && rowFrom.Date > rowTo.Date)
        {
            _status.Visibility = Visibility.Visible;
            _status.Text = "Choose an end date on or after the start date.";
            DrawChart();
            return;
        }
        // Entries whose receiver is not a known, selected account are ignored everywhere below.
        HashSet<string> ids = _accounts.Where(a => SelectedAccountIds == null || SelectedAccountIds.Contains(a.Id))
            .Select(a => a.Id).ToHashSet();
        List<GatheringEntry> rows = _gathering.Where(g => ids.Contains(g.Receiver) && InRange(g.ReportAtUtc.UtcDateTime)).ToList();
        List<GatheringBonusEntry> bonuses = _bonuses.Where(b => ids.Contains(b.Receiver) && InRange(b.ReportAtUtc.UtcDateTime)).ToList();
        List<BarbarianEntry> barbarianRows = _battles.Where(b => ids.Contains(b.Receiver) && InRange(b.BattleAtUtc.UtcDateTime)).ToList();
        // Duplicate rows for the same receiver, report and attack collapse to the last one in
        // input order.
        barbarianRows = barbarianRows.GroupBy(b => (b.Receiver, b.ReportId, b.AttackId))
            .Select(g => g.Last()).ToList();
        _table.Children.Add(Header());
        // In barbarian mode the Total row cannot be expanded and shows a count. In gathering mode
        // it carries the expand key "total", which opens the per-account rows.
        _table.Children.Add(Row("Total", _barbs ? BarbValues(barbarianRows) : RewardDashboardSummary.Gathering(rows, bonuses), _barbs ? null : "total", 0,
            _barbs ? RewardDashboardSummary.BarbarianCount(barbarianRows) : null, Brushes.White, true,
            _barbs ? BarbarianHealingCosts.Calculate(barbarianRows, _configuration, _healingLedger) : null));
        // Barbarian mode adds a Marauders group and a Barbarians group, skipping a group with no
        // rows. Each group expands to accounts. Marauder accounts expand to single reports, newest
        // first; barbarian accounts expand to levels and then to reports. Keys nest by appending
        // ":" parts, so each level's open state is remembered separately per account.
        if (_barbs)
            foreach (bool marauders in new[] { true, false })
            {
                List<BarbarianEntry> typeRows = barbarianRows.Where(b => b.IsMarauder == marauders).ToList();
                if (typeRows.Count == 0) continue;
                string key = marauders ? "tracker:marauders" : "tracker:barbarians";
                _table.Children.Add(Row(marauders ? "Marauders" : "Barbarians", BarbValues(typeRows), key,
                    0, RewardDashboardSummary.BarbarianCount(typeRows), Brushes.White, true,
                    BarbarianHealingCosts.Calculate(typeRows, _configuration, _healingLedger)));
                if (!_expanded.Contains(key)) continue;
                foreach (AccountChoice account in _accounts.Where(a => ids.Contains(a.Id)))
                {
                    List<BarbarianEntry> accountRows = typeRows.Where(b => b.Receiver == account.Id).ToList();
                    if (accountRows.Count == 0) continue;
                    string accountKey = key + ":" + account.Id;
                    _table.Children.Add(Row(account.Name, BarbValues(accountRows), accountKey, 1,
                        RewardDashboardSummary.BarbarianCount(accountRows), account.Color, false,
                        BarbarianHealingCosts.Calculate(accountRows, _configuration, _healingLedger)));
                    if (!_expanded.Contains(accountKey)) continue;
                    if (marauders)
                        foreach (BarbarianEntry report in accountRows.OrderByDescending(b => b.BattleAtUtc))
                            _table.Children.Add(Row(report.BattleAtUtc.ToString("dd MMM HH:mm:ss 'UTC'"),
                                BarbValues([report]), null, 2, null, account.Color, false,
                                BarbarianHealingCosts.Calculate([report], _configuration, _healingLedger),
                                ReportDetail(report)));
                    else
                        foreach (var level in accountRows.GroupBy(b => b.Level).OrderByDescending(g => g.Key))
                        {
                            string levelKey = accountKey + ":" + level.Key;
                            _table.Children.Add(Row(level.First().LevelLabel, BarbValues(level), levelKey, 2,
                                RewardDashboardSummary.BarbarianCount(level), account.Color, false,
                                BarbarianHealingCosts.Calculate(level, _configuration, _healingLedger)));
                            if (_expanded.Contains(levelKey))
                                foreach (var report in level.OrderByDescending(b => b.BattleAtUtc))
                                    _table.Children.Add(Row(report.BattleAtUtc.ToString("dd MMM HH:mm:ss 'UTC'"), BarbValues([report]), null, 3, null, account.Color, false,
                                        BarbarianHealingCosts.Calculate([report], _configuration, _healingLedger), ReportDetail(report)));
                        }
                }
            }
        else if (_expanded.Contains("total")) foreach (AccountChoice account in _accounts.Where(a => ids.Contains(a.Id)))
            _table.Children.Add(Row(account.Name, RewardDashboardSummary.Gathering(rows.Where(g => g.Receiver == account.Id),
                bonuses.Where(b => b.Receiver == account.Id)), null, 1, null, account.Color));
        _status.Visibility = Visibility.Visible;
        // The partial-attack figure is the number of deduplicated rows minus what BarbarianCount
        // counts.
        _status.Text = (_barbs ? $"{RewardDashboardSummary.BarbarianCount(barbarianRows)} barbarians · {barbarianRows.Count - RewardDashboardSummary.BarbarianCount(barbarianRows)} partial attacks excluded from Count. " : $"{rows.Count} gathering reports · {bonuses.Count} bonus reports. ") + _importStatus;
        if (_barbs)
        {
            RewardDashboardSummary.BarbarianApSummary counts = RewardDashboardSummary.BarbarianAp(barbarianRows);
            _status.Text += $" Selected dates: {counts.ReportCount:N0} unique reports · Single Barbs: {counts.SingleReports:N0} · Chain Barbs: {counts.ChainReports:N0} · Estimated AP from bottles: {Spending(barbarianRows).Sum(s => s.Bottles):N0}. ";
            // Lists any summary keys that have no table column, except the two XP keys, so rewards
            // without a column still appear in the status text.
            var extras = RewardDashboardSummary.Barbs(barbarianRows)
                .Where(p => p.Key is not ("Commander XP" or "XP from tomes") && !_columns.Any(c => c.Key == p.Key))
                .Select(p => p.Key + ": " + BarbarianRewardCatalog.Quantity(p.Value)).ToList();
            if (extras.Count > 0) _status.Text += " Additional rewards: " + string.Join("; ", extras);
        }
        DrawChart();
    }
    private void RenderLevelStatistics() => RenderBarbarianStatistics();
    /// <summary>
    /// One fixed name column, then one star column per metric. MinWidth forces horizontal scrolling
    /// instead of squeezing the cells.
    /// </summary>
    private Grid NewRow()
    {
        Grid grid = new() { MinWidth = _barbs ? 1540 : 780 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_barbs ? 240 : 180) });
        foreach (Column _ in _columns)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = _barbs ? 76 : 100 });
        return grid;
    }
    /// <summary>
    /// The gathering "Resource total" column is divided by GatheringDays, so its header reads
    /// "Total / day" whenever the range covers more than one day.
    /// </summary>
    private FrameworkElement Header()
    {
        Grid grid = NewRow();
    grid.Background = new SolidColorBrush(Color.FromRgb(40, 47, 57));
        for (int i = 0; i < _columns.Length; i++)
        {
            var column = _columns[i];
            FrameworkElement header = column.Key == "Resource total"
                ? new TextBlock
                {
                    Text = GatheringDays() > 1 ? "Total / day" : "Total",
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(6, 6, 10, 6),
                    ToolTip = "Food + Wood + Stone + Gold, excluding gems",
                }
                : MetricHeader(column.Label, column.Icon, column.Key);
            Grid.SetColumn(header, i + 1);
            grid.Children.Add(header);
        }
        return grid;
    }
    /// <summary>
    /// Returns one bordered table row. If expandKey is set, a +/− button toggles that key and
    /// rebuilds the whole table. The background marks total rows and rows at depth 2 or more.
    /// </summary>
    private FrameworkElement Row(string name, Dictionary<string, double> values, string? expandKey, int indent, int? count, Brush color,
        bool total = false, BarbarianHealingCosts.Summary? healing = null, string? detail = null)
    {
        Grid grid = NewRow();
        grid.ToolTip = detail;
        grid.Background = new SolidColorBrush(total ? Color.FromRgb(42, 59, 75)
        : indent >= 2 ? Color.FromRgb(27, 30, 35)
        : Color.FromRgb(34, 38, 44));
        StackPanel left = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8 + indent * 15, 8, 6, 8) };
        if (expandKey is not null)
        {
            Button expand = new()
            {
                Content = _expanded.Contains(expandKey) ? "−" : "+",
                Width = 24, Height = 24, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Expand or collapse " + name,
            };
            expand.Click += (_, _) =>
            {
                // HashSet.Add returns false when the key is already present, so a second click
                // removes it and collapses the row.
                if (!_expanded.Add(expandKey)) _expanded.Remove(expandKey);
                Refresh();
            };
            left.Children.Add(expand);
        }
        left.Children.Add(new TextBlock
        {
            Text = name + (count is null ? "" : $" · {count:N0}"), Foreground = color,
            FontWeight = total ? FontWeights.Bold : FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 185,
            ToolTip = name,
        });
        grid.Children.Add(left);
        for (int i = 0; i < _columns.Length; i++)
        {
            string key = _columns[i].Key;
            var text = new TextBlock
            {
                Text = _barbs ? MetricValue(key, values.GetValueOrDefault(key), healing) : key == "Gems" ? BarbarianRewardCatalog.Quantity(values.GetValueOrDefault(key)) : GatheringMillions(GatheringValue(values, key)),
                ToolTip = key == "Healing cost" || key == "Wounded" ? healing?.Tooltip
                    : key == "Bottle AP" ? "Estimated AP from bottles; before the first observation the full configured report cost is used."
                    : key == "Resource total" ? $"Food + Wood + Stone + Gold (excluding gems) divided by {GatheringDays()} UTC day(s): {BarbarianRewardCatalog.Quantity(GatheringValue(values, key))}"
                    : key + ": " + BarbarianRewardCatalog.Quantity(values.GetValueOrDefault(key)),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 10, 10, 10),
                FontWeight = total ? FontWeights.Bold : FontWeights.Normal,
            };
            Grid.SetColumn(text, i + 1);
            grid.Children.Add(text);
        }
        return new Border { Child = grid, BorderBrush = new SolidColorBrush(Color.FromRgb(52, 58, 65)), BorderThickness = new Thickness(0, 0, 0, 1) };
    }
    private void DrawChart()
    {
        DrawGatheringCharts();
    }
    /// <summary>
    /// Axis labels use the invariant culture with no space before the suffix. For example,
    /// 2_500_000 gives "2.5M" and 12_345 gives "12.3K".
    /// </summary>
    private static string Compact(double value)
    {
        if (value >= 1_000_000) return (value / 1_000_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
        if (value >= 1000) return (value / 1000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K";
        return value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Always shown in millions with three decimals in German number formatting. For example,
    /// 1_234_567 gives "1,235 M".
    /// </summary>
    public static string GatheringMillions(double amount) =>
        (amount / 1_000_000).ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " M";
    /// <summary>
    /// Number of UTC days in the main range, counting both ends. An open start uses the earliest
    /// gathering or bonus date of the selected accounts (today if there is none), and an open end
    /// uses today. The result is at least 1, so D..D+2 gives 3 and a reversed range gives 1.
    /// </summary>
    private int GatheringDays()
    {
        HashSet<string> selected = _accounts.Where(account => SelectedAccountIds == null || SelectedAccountIds.Contains(account.Id))
            .Select(account => account.Id).ToHashSet();
        DateTime first = _gathering.Where(entry => selected.Contains(entry.Receiver)).Select(entry => entry.ReportAtUtc.UtcDateTime.Date)
            .Concat(_bonuses.Where(entry => selected.Contains(entry.Receiver)).Select(entry => entry.ReportAtUtc.UtcDateTime.Date))
            .DefaultIfEmpty(DateTime.UtcNow.Date).Min();
        DateTime end = (_to.SelectedDate ?? DateTime.UtcNow.Date).Date;
        return Math.Max(1, (end - _from.SelectedDate.GetValueOrDefault(first).Date).Days + 1);
    }
    /// <summary>
    /// Only the resource total is turned into a per-day value; every other key is returned as it
    /// is.
    /// </summary>
    private double GatheringValue(IReadOnlyDictionary<string, double> values, string key) =>
        key == "Resource total"
            ? RewardDashboardSummary.ResourceAmount(values, "All resources") / GatheringDays()
            : values.GetValueOrDefault(key);
    /// <summary>
    /// A click selects the same string in _resource, so the charts and button styles follow that
    /// single selection.
    /// </summary>
    private FrameworkElement GatheringMetricButtons()
    {
        WrapPanel panel = new() { Margin = new Thickness(0, 8, 0, 0) };
        foreach ((string metric, Brush brush) in new (string, Brush)[]
        {
            ("All resources", Brushes.MediumPurple), ("Food", Brushes.YellowGreen), ("Wood", Brushes.SandyBrown),
            ("Stone", Brushes.LightSlateGray), ("Gold", Brushes.Gold), ("Gems", Brushes.HotPink),
        })
        {
            ToggleButton button = new()
            {
                Content = metric,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = brush,
                Foreground = brush,
                BorderThickness = new Thickness(2),
                ToolTip = "Show " + metric.ToLowerInvariant(),
            };
            button.Click += (_, _) =>
            {
                _resource.SelectedItem = metric;
                DrawChart();
            };
            _metricButtons.Add((metric, brush, button));
            panel.Children.Add(button);
        }
        return panel;
    }
    /// <summary>
    /// Highlights the button whose metric is selected in _resource. All buttons are disabled in
    /// resource-pie mode, where the metric does not apply.
    /// </summary>
    private void UpdateMetricButtons()
    {
        foreach ((string metric, Brush brush, ToggleButton button) in _metricButtons)
        {
            bool selected = object.Equals(_resource.SelectedItem, metric);
            button.IsChecked = selected;
            button.Background = selected ? brush : new SolidColorBrush(Color.FromRgb(39, 44, 52));
            button.Foreground = selected ? Brushes.Black : brush;
            button.IsEnabled = _chartMode.SelectedIndex != 1;
        }
    }
    /// <summary>
    /// Receivers with any entry at all, whatever the date range, so the charts can tell "no data"
    /// from "nothing in range".
    /// </summary>
    private HashSet<string> AccountsWithData() =>
        (_barbs
            ? _battles.Select(b => b.Receiver)
            : _gathering.Select(g => g.Receiver).Concat(_bonuses.Select(b => b.Receiver))).ToHashSet();
    /// <summary>
    /// On layouts at least 1200 px wide, the table (840 px) and the gem chart sit side by side.
    /// Below that, the second column collapses to zero and the chart moves into the second row
    /// under the table.
    /// </summary>
    private FrameworkElement GatheringTop(ScrollViewer table)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(840) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        table.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(table);
        Grid.SetColumn(_gemChart, 1);
        _gemChart.Margin = new Thickness(20, 0, 0, 0);
        grid.Children.Add(_gemChart);
        grid.SizeChanged += (_, _) =>
        {
            bool narrow = grid.ActualWidth < 1200;
            grid.ColumnDefinitions[0].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(840);
            grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(_gemChart, narrow ? 0 : 1);
            Grid.SetRow(_gemChart, narrow ? 1 : 0);
            _gemChart.Margin = narrow ? new Thickness(0, 16, 0, 0) : new Thickness(20, 0, 0, 0);
        };
        return grid;
    }
    /// <summary>
    /// Shared by all instances and keyed by resource path. Images are frozen before caching so they
    /// can be shared.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> HeaderIcons = new();
    private static ImageSource HeaderIcon(string path)
    {
        if (HeaderIcons.TryGetValue(path, out ImageSource? source)) return source;
        BitmapSource image = new BitmapImage(new Uri($"pack://application:,,,/ROK Notes;component/Resources/{path}"));
        // Material icons are cropped to the box of pixels with alpha above 16, so transparent
        // padding does not shrink them at 34 px. Converting to Bgra32 puts alpha at byte 3 of each
        // 4-byte pixel. For a fully transparent image, right stays -1 and the image is left
        // uncropped.
        if (path.StartsWith("MaterialStock/", StringComparison.Ordinal))
        {
            FormatConvertedBitmap formatted = new(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int stride = formatted.PixelWidth * 4;
            byte[] pixels = new byte[stride * formatted.PixelHeight];
            formatted.CopyPixels(pixels, stride, 0);
            int left = formatted.PixelWidth, top = formatted.PixelHeight, right = -1, bottom = -1;
            for (int y = 0; y < formatted.PixelHeight; y++)
                for (int x = 0; x < formatted.PixelWidth; x++)
                    if (pixels[y * stride + x * 4 + 3] > 16)
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
            if (right >= left) image = new CroppedBitmap(image, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
        }
        image.Freeze();
        HeaderIcons[path] = image;
        return image;
    }
    /// <summary>
    /// Keys without an icon fall back to the wounded or healing-cost image, otherwise a dash.
    /// Speedup keys add "(minutes)" to the tooltip.
    /// </summary>
    private static FrameworkElement MetricHeader(string label, string? icon, string key)
    {
        icon ??= key == "Wounded" ? "Dashboard/wounded.png" : key == "Healing cost" ? "Dashboard/healing-cost.png" : null;
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(6, 6, 10, 6),
            ToolTip = label + (key.StartsWith("Speedups") ? " (minutes)" : ""),
            Children =
            {
                icon is not null
                    ? new System.Windows.Controls.Image { Source = HeaderIcon(icon), Width = 34, Height = 34 }
                    : (UIElement)new TextBlock { Text = "—", FontSize = 26 },
            },
        };
    }
    /// <summary>
    /// Uses the statistics range, not the main one, and removes duplicates the same way Refresh
    /// does. Per-marauder mode keeps marauder rows only. The overview is added before the empty
    /// check, so it shows even with no rows.
    /// </summary>
    private void RenderBarbarianStatistics()
    {
        if (!_barbs) return;
        _levelStatistics.Children.Clear();
        if (_statsFrom.SelectedDate is { } statsFrom && _statsTo.SelectedDate is { } statsTo && statsFrom.Date > statsTo.Date)
        {
            _levelStatistics.Children.Add(new TextBlock { Text = "Choose an end date on or after the start date." });
            return;
        }
        HashSet<string> ids = _accounts.Where(a => SelectedAccountIds == null || SelectedAccountIds.Contains(a.Id)).Select(a => a.Id).ToHashSet();
        List<BarbarianEntry> rows = _battles.Where(b => ids.Contains(b.Receiver) &&
            (!_statsFrom.SelectedDate.HasValue || b.BattleAtUtc.UtcDateTime.Date >= _statsFrom.SelectedDate.Value.Date) &&
            (!_statsTo.SelectedDate.HasValue || b.BattleAtUtc.UtcDateTime.Date <= _statsTo.SelectedDate.Value.Date))
            .GroupBy(b => (b.Receiver, b.ReportId, b.AttackId)).Select(g => g.Last()).ToList();
        bool perMarauder = _statisticsMode.SelectedIndex == 2;
        if (perMarauder) rows = rows.Where(b => b.IsMarauder).ToList();
        List<ActionPointLedger.Spend> spends = Spending(rows).ToList();
        var counts = RewardDashboardSummary.BarbarianAp(rows);
        // ChainSavings receives both the filtered rows and the full battle list.
        _levelStatistics.Children.Add(BarbarianStatisticsOverview(counts, spends, RewardDashboardSummary.ChainSavings(rows, _battles)));
        if (rows.Count == 0) { _levelStatistics.Children.Add(new TextBlock { Text = perMarauder ? "No marauder reports in this period." : "No barbarian reports in this period.", Foreground = Brushes.Silver }); return; }
        bool perAp = _statisticsMode.SelectedIndex == 1;
        Column[] columns = new[]
        {
            new Column("Resources", "Resources", "Dashboard/resources.png"),
            new Column("Gems", "Gems", "Dashboard/gems.png"),
            new Column("Training", "Speedups – Training", "Dashboard/speedup-training.png"),
            new Column("Universal", "Speedups – Universal", "Dashboard/speedup-universal.png"),
            new Column("Healing", "Speedups – Healing", "Dashboard/speedup-healing.png"),
            new Column("Materials (gray units)", "Materials", "MaterialStock/iron-ore-0.png"),
            new Column("Healing potions received", "Healing potions", "Dashboard/healing-potions.png"),
            new Column("Severely wounded (total)", "Wounded", null),
            new Column("Healing cost (total)", "Healing cost", null),
            new Column(perAp ? "Healing cost per used AP" : "Healing cost per defeat", "Healing / unit", "Dashboard/healing-cost.png"),
            new Column("Estimated used AP", "Used AP", "Dashboard/ap.png"),
        };
        // Per-marauder mode drops the Healing / unit column and renames four columns to end in
        // "per marauder".
        if (perMarauder) columns = columns.Where(c => c.Key != "Healing / unit").Select(c => c.Key is "Wounded" or "Healing cost" or "Used AP" or "Healing potions"
            ? c with { Label = c.Label.Replace(" (total)", "") + " per marauder" } : c).ToArray();
        Grid StatisticsRow()
        {
            Grid grid = new() { MinWidth = 1320, Background = new SolidColorBrush(Color.FromRgb(34, 38, 44)) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
            foreach (Column _ in columns)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 100 });
            return grid;
        }
        Grid header = StatisticsRow();
        header.Children.Add(new TextBlock { Text = perMarauder ? "Per marauder" : perAp ? "Per used AP" : "Per barbarian", Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center });
        for (int i = 0; i < columns.Length; i++)
        {
            var id = MetricHeader(columns[i].Label, columns[i].Icon, columns[i].Key);
            Grid.SetColumn(id, i + 1);
            header.Children.Add(id);
        }
        _levelStatistics.Children.Add(header);
        // One statistics line. If key is set, a +/− toggle redraws only the statistics. Resources,
        // Materials (the sum of four materials) and Used AP are derived here. The divisor is 1 for
        // a single report, used AP in per-AP mode, and BarbarianCount otherwise, including
        // per-marauder mode.
        void StatLine(string title, List<BarbarianEntry> entries, string? key, bool report, int depth = 0)
        {
            Grid line = StatisticsRow();
            StackPanel item = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8 + depth * 18, 8, 8, 8) };
            if (key != null)
            {
                Button button = new() { Content = _expanded.Contains(key) ? "−" : "+", Width = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(0, 0, 6, 0) };
                button.Click += (_, _) => { if (!_expanded.Add(key)) _expanded.Remove(key); RenderLevelStatistics(); };
                item.Children.Add(button);
            }
            item.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, MaxWidth = 245 - depth * 18, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(item);
            Dictionary<string, double> values = BarbValues(entries);
            var healing = BarbarianHealingCosts.Calculate(entries, _configuration, _healingLedger);
            values["Resources"] = RewardDashboardSummary.ResourceAmount(values, "All resources");
            values["Materials"] = new[] { "Iron Ore", "Leather", "Ebony", "Animal Bone" }.Sum(k => values.GetValueOrDefault(k));
            values["Used AP"] = Spending(entries).Sum(s => s.Used);
            // For example, 10 barbarians, 40 used AP and 2,000,000 resources show "50 K" per used
            // AP and "200 K" per barbarian.
            double divisor = report ? 1 : perAp ? values["Used AP"] : RewardDashboardSummary.BarbarianCount(entries);
            string detail = report ? ReportDetail(entries[0]) : $"{entries.Count} attacks · {entries.Count(b => b.RewardLimited)} reward-limited\n{string.Join("\n", values.Select(p => p.Key + ": " + BarbarianRewardCatalog.Quantity(p.Value)))}";
            for (int i = 0; i < columns.Length; i++)
            {
                Column c = columns[i];
                // "is … or …" binds tighter than &&, so outside per-marauder mode these four
                // metrics are shown as undivided totals.
                bool healingMetric = !perMarauder && c.Key is "Wounded" or "Healing cost" or "Used AP" or "Healing potions";
                // In per-marauder mode with a positive divisor, a copy of the healing summary has
                // wounded and cost divided, so MetricValue shows per-marauder figures.
                var metricHealing = !perMarauder || divisor <= 0
                    ? healing
                    : healing with { Wounded = healing.Wounded / (decimal)divisor, Resources = healing.Resources / (decimal)divisor };
                // A zero divisor shows "—" for divided metrics; Math.Max only guards the division
                // itself.
                string value = !healingMetric && divisor <= 0 ? "—" : MetricValue(c.Key, values.GetValueOrDefault(c.Key) / (healingMetric ? 1 : Math.Max(divisor, .000001)), metricHealing);
                // Healing cost is divided by the same divisor and follows the same missing-data
                // rules as MetricValue.
                if (c.Key == "Healing / unit") value = divisor > 0 && (healing.KnownAttacks != 0 || healing.MissingAttacks <= 0)
                    ? (healing.MissingAttacks > 0 ? "≥ " : "") + CompactAmount((double)healing.Resources / divisor)
                    : "—";
                var cell = new TextBlock
                {
                    Text = value, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10),
                    ToolTip = c.Key is "Wounded" or "Healing cost"
                        ? healing.Tooltip + "\n" + (divisor > 0 ? $"Healing cost / {(perAp ? "used AP" : "defeat")}: {(double)healing.Resources / divisor:0.##}" : "No estimated AP usage; per-AP ratios unavailable.")
                        : detail + (report ? "\nIndividual report totals." : $"\nRewards {(perMarauder ? "per defeated marauder. Only marauder encounters are included." : perAp ? "per estimated used AP (free + bottles)." : "per defeated barbarian.")}"),
                };
                Grid.SetColumn(cell, i + 1);
                line.Children.Add(cell);
            }
            _levelStatistics.Children.Add(new Border { Child = line, BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        // The Total line is left out in per-marauder mode. Levels are banded in fives, highest
        // first: level 12 gives band 2, shown as "Lvl 11–15". Level 0 is treated as 1.
        if (!perMarauder) StatLine($"Total · {RewardDashboardSummary.BarbarianCount(rows)}", rows, null, false);
        foreach (var group in rows.Where(b => !b.IsMarauder).GroupBy(b => (Math.Max(1, b.Level) - 1) / 5).OrderByDescending(g => g.Key))
        {
            string key = "stats-group:" + group.Key;
            StatLine($"Lvl {group.Key * 5 + 1}–{group.Key * 5 + 5} · {RewardDashboardSummary.BarbarianCount(group)}", group.ToList(), key, false);
            if (!_expanded.Contains(key)) continue;
            // An expanded band lists single levels; an expanded level lists its reports with the
            // account name, falling back to the receiver id.
            foreach (var level in group.GroupBy(b => b.Level).OrderByDescending(g => g.Key))
            {
                string old = "stats:" + level.Key;
                StatLine($"Lvl {level.Key} · {RewardDashboardSummary.BarbarianCount(level)}", level.ToList(), old, false, 1);
                if (!_expanded.Contains(old)) continue;
                foreach (var report in level.OrderByDescending(b => b.BattleAtUtc))
                    StatLine($"{_accounts.FirstOrDefault(a => a.Id == report.Receiver)?.Name ?? report.Receiver} · {report.BattleAtUtc:dd MMM HH:mm:ss} UTC", new List<BarbarianEntry> { report }, null, true, 2);
            }
        }
        // Marauders get one line that cannot be expanded, after all level bands.
        var marauders = rows.Where(b => b.IsMarauder).ToList();
        if (marauders.Count > 0) StatLine($"Marauders · {RewardDashboardSummary.BarbarianCount(marauders)}", marauders, null, false);
    }
    /// <summary>
    /// Gathering mode only. Only selected accounts that have any data are charted. The gem chart
    /// always covers the seven UTC days ending today, with a dashed average line. The main chart
    /// then follows the date range and the chosen mode.
    /// </summary>
    private void DrawGatheringCharts()
    {
        if (_barbs) return;
        UpdateMetricButtons();
        _chart.Children.Clear(); _gemChart.Children.Clear();
        HashSet<string> ids = AccountsWithData();
        var accounts = _accounts.Where(a => ids.Contains(a.Id) && (SelectedAccountIds == null || SelectedAccountIds.Contains(a.Id))).ToList();
        if (accounts.Count == 0)
        {
            foreach (var gridChart in new[] { _chart, _gemChart })
            ChartLabel(gridChart, "Select accounts with gathering data.", 20, 25, Brushes.Silver); return;
        }
        HashSet<string> selected = accounts.Select(a => a.Id).ToHashSet();
        DateTime today = DateTime.UtcNow.Date;
        DateTime gemStart = today.AddDays(-6);
        var gemGathering = _gathering.Where(e => selected.Contains(e.Receiver) &&
            e.ReportAtUtc.UtcDateTime.Date >= gemStart && e.ReportAtUtc.UtcDateTime.Date <= today).GroupBy(e => e.ReportAtUtc.UtcDateTime.Date).ToDictionary(g => g.Key, g => g.ToList());
        var gemBonuses = _bonuses.Where(e => selected.Contains(e.Receiver) &&
            e.ReportAtUtc.UtcDateTime.Date >= gemStart && e.ReportAtUtc.UtcDateTime.Date <= today).GroupBy(e => e.ReportAtUtc.UtcDateTime.Date).ToDictionary(g => g.Key, g => g.ToList());
        // Every one of the seven days gets a value, zero when it has no reports, so the average
        // divides by 7.
        Dictionary<DateTime, double> dates = Enumerable.Range(0, 7).Select(i => gemStart.AddDays(i))
            .ToDictionary(day => day, day => RewardDashboardSummary.Gathering(gemGathering.GetValueOrDefault(day) ?? new List<GatheringEntry>(), gemBonuses.GetValueOrDefault(day) ?? new List<GatheringBonusEntry>()).GetValueOrDefault("Gems"));
        DrawTimeline(_gemChart, new[] { new ChartSeries("Gems", Brushes.HotPink, dates) }, gemStart, today, "",
            false, dates.Values.Average());
        if (_from.SelectedDate is { } from && _to.SelectedDate is { } to && from.Date > to.Date)
        {
            ChartLabel(_chart, "Choose a valid date range.", 20, 20, Brushes.Silver); return;
        }
        var gathering = _gathering.Where(e => selected.Contains(e.Receiver) && InRange(e.ReportAtUtc.UtcDateTime))
            .GroupBy(e => (e.Receiver, e.ReportAtUtc.UtcDateTime.Date)).ToDictionary(g => g.Key, g => g.ToList());
        var bonuses = _bonuses.Where(e => selected.Contains(e.Receiver) && InRange(e.ReportAtUtc.UtcDateTime))
            .GroupBy(e => (e.Receiver, e.ReportAtUtc.UtcDateTime.Date)).ToDictionary(g => g.Key, g => g.ToList());
        // One summary per receiver and UTC day, covering days with gathering reports, bonus
        // reports or both.
        var daily = gathering.Keys.Concat(bonuses.Keys).Distinct().ToDictionary(k => k,
            k => RewardDashboardSummary.Gathering(gathering.GetValueOrDefault(k) ?? new List<GatheringEntry>(),
                bonuses.GetValueOrDefault(k) ?? new List<GatheringBonusEntry>()));
        if (daily.Count == 0) { ChartLabel(_chart, "No gathering reports in this period.", 20, 25, Brushes.Silver); return; }
        // Open range ends fall back to the earliest or latest day that has data.
        DateTime start = _from.SelectedDate ?? daily.Keys.Min(k => k.Item2), end = _to.SelectedDate ?? daily.Keys.Max(k => k.Item2);
        string metric = _resource.SelectedItem as string ?? "All resources";
        _resource.IsEnabled = _chartMode.SelectedIndex != 1;
        if (_chartMode.SelectedIndex == 0)
        {
            var series = accounts.Select(a => new ChartSeries(a.Name, a.Color,
                daily.Where(p => p.Key.Item1 == a.Id).ToDictionary(p => p.Key.Item2,
                p => RewardDashboardSummary.ResourceAmount(p.Value, metric)))).ToList();
            DrawTimeline(_chart, series, start, end, metric + " / day · UTC", metric != "Gems");
        }
        else if (_chartMode.SelectedIndex == 1)
        {
            // Colours are matched to RewardDashboardSummary.Resources by position, so that
            // sequence must have no more than four entries.
            Brush[] colors = { Brushes.YellowGreen, Brushes.SandyBrown, Brushes.LightSlateGray, Brushes.Gold };
            DrawPie(_chart, RewardDashboardSummary.Resources.Select((r, i) => (r,
                daily.Values.Sum(v => v.GetValueOrDefault(r)), colors[i])).ToList(), "Resource share · all resources");
        }
        else
            DrawPie(_chart, accounts.Select(a => (a.Name, daily.Where(p => p.Key.Item1 == a.Id).Sum(p => RewardDashboardSummary.ResourceAmount(p.Value, metric)), a.Color)).ToList(),
        "Account share · " + metric, metric != "Gems");
    }
    private static void ChartLabel(Canvas canvas, string text, double x, double y, Brush brush)
    {
        var label = new TextBlock { Text = text, Foreground = brush, FontSize = 12 };
        Canvas.SetLeft(label, x); Canvas.SetTop(label, y); canvas.Children.Add(label);
    }
    /// <summary>
    /// Draws nothing below 150 px of width or for a non-positive day count. max is at least 1,
    /// which avoids dividing by zero. X spreads the days evenly across the plot and centres a
    /// single day. Days missing from a series are plotted as zero.
    /// </summary>
    private static void DrawTimeline(Canvas canvas, IReadOnlyList<ChartSeries> series, DateTime start, DateTime end, string title, bool resources,
        double? average = null)
    {
        if (canvas.ActualWidth < 150) return;
        double left = 80, right = canvas.ActualWidth - 30, top = string.IsNullOrEmpty(title) ? 16 : 38, bottom = canvas.Height - 40;
        int days = (end.Date - start.Date).Days + 1;
        if (days <= 0) return;
        double max = Math.Max(1, series.SelectMany(s => s.Values.Values).DefaultIfEmpty().Max());
        double X(DateTime date) { if (days == 1) return (left + right) / 2; return left + (date.Date - start.Date).Days * (right - left) / (days - 1); }

        if (!string.IsNullOrEmpty(title)) ChartLabel(canvas, title, left, 8, Brushes.Silver);
        for (int step = 0; step <= 4; step++)
        {
            double y = bottom - step * (bottom - top) / 4;
            canvas.Children.Add(new Line { X1 = left, X2 = right, Y1 = y, Y2 = y, Stroke = new SolidColorBrush(Color.FromRgb(60, 64, 72)) });
            ChartLabel(canvas, resources ? GatheringMillions(max * step / 4) : Compact(max * step / 4), 5, y - 8, Brushes.Silver);
        }
        {
            // Roughly one date label per 90 px, spread evenly with Math.Round. For example, 30
            // days across 450 px gives 5 labels at offsets 0, 7, 14, 22 and 29, because 14.5
            // rounds to even.
            int visibleDays = Math.Min(days, Math.Max(1, (int)((right - left) / 90)));
            for (int i = 0; i < visibleDays; i++)
            {
                DateTime day = start.AddDays(visibleDays == 1 ? 0 : (int)Math.Round(i * (days - 1.0) / (visibleDays - 1)));
                ChartLabel(canvas, day.ToString("dd MMM", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
                    X(day) - 20, bottom + 12, Brushes.Silver);
            }
        }
        if (average is { } mean)
        {
            // The average is scaled like the data points, so it lines up with the plotted values.
            double y = bottom - mean / max * (bottom - top);
            canvas.Children.Add(new Line { X1 = left, X2 = right, Y1 = y, Y2 = y, Stroke = Brushes.LightPink, StrokeThickness = 2,
                StrokeDashArray = { 5, 4 }, ToolTip = $"Average · {days} UTC days (including zero days): {mean.ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("en-US"))} gems / day" });
        }
        foreach (ChartSeries s in series)
        {
            var line = new Polyline { Stroke = s.Color, StrokeThickness = 2, ToolTip = s.Name };
            canvas.Children.Add(line);
            for (int i = 0; i < days; i++)
            {
                DateTime key = start.AddDays(i);
                double value = s.Values.GetValueOrDefault(key);
                var point = new Point(X(key), bottom - value / max * (bottom - top));
                line.Points.Add(point);
                var dot = new Ellipse { Width = 7, Height = 7, Fill = s.Color,
                    ToolTip = $"{s.Name} · {key:yyyy-MM-dd} UTC: {BarbarianRewardCatalog.Quantity(value)}" };
                Canvas.SetLeft(dot, point.X - 3.5); Canvas.SetTop(dot, point.Y - 3.5); canvas.Children.Add(dot);
            }
        }
    }
    /// <summary>
    /// Draws nothing below 200 px of width, and drops slices that are zero or negative. Slices
    /// start at the top (-π/2) and run clockwise. A lone slice is drawn as a full ellipse, because
    /// an arc back to its own start point would draw nothing. The large-arc flag is set when a
    /// sweep exceeds π; for example, values 3 and 1 sweep 1.5π and 0.5π. The legend scrolls to the
    /// right of the pie.
    /// </summary>
    private static void DrawPie(Canvas canvas, List<(string Name, double Value, Brush Color)> slices, string title, bool resources = true)
    {
        if (canvas.ActualWidth < 200) return;
        slices = slices.Where(s => s.Value > 0).ToList();
        double total = slices.Sum(s => s.Value);
        ChartLabel(canvas, title, 20, 8, Brushes.Silver);
        if (total <= 0) { ChartLabel(canvas, "No resources in this selection.", 20, 50, Brushes.Silver); return; }
        // The radius is capped at 110 and at a third of the width left after 180 px.
        double radius = Math.Min(110, (canvas.ActualWidth - 180) / 3), centerX = radius + 25, centerY = 155, angle = -Math.PI / 2;
        var list = new StackPanel { MaxHeight = 240 };
        var scroll = new ScrollViewer { Content = list, Width = Math.Max(130, canvas.ActualWidth - 2 * radius - 80), Height = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Canvas.SetLeft(scroll, 2 * radius + 60); Canvas.SetTop(scroll, 38); canvas.Children.Add(scroll);
        foreach (var s in slices)
        {
            double sweep = s.Value / total * Math.PI * 2, next = angle + sweep;
            Shape shape;
            if (slices.Count == 1) { shape = new Ellipse { Width = 2 * radius, Height = 2 * radius }; Canvas.SetLeft(shape, centerX - radius); Canvas.SetTop(shape, centerY - radius); }
            else
            {
                var figure = new StreamGeometry(); using (var context = figure.Open())
                {
                    context.BeginFigure(new Point(centerX, centerY), true, true);
                    context.LineTo(new Point(centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle)), true, false);
                    context.ArcTo(new Point(centerX + radius * Math.Cos(next), centerY + radius * Math.Sin(next)), new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false);
                }
                figure.Freeze(); shape = new System.Windows.Shapes.Path { Data = figure };
            }
            string text = $"{s.Name} · {s.Value / total:P1} · {(resources ? GatheringMillions(s.Value) : BarbarianRewardCatalog.Quantity(s.Value))}";
            shape.Fill = s.Color; shape.Stroke = new SolidColorBrush(Color.FromRgb(28, 31, 36)); shape.StrokeThickness = 1; shape.ToolTip = $"{text}\n{BarbarianRewardCatalog.Quantity(s.Value)}"; canvas.Children.Add(shape);
            list.Children.Add(new TextBlock { Text = text, Foreground = s.Color, Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap });
            angle = next;
        }
    }
    /// <summary>
    /// The summary above the statistics table: report count, used, free and bottle AP, and chain
    /// savings. The bottle image comes from RewardIcons.For for the reward built here, loaded
    /// through the shared HeaderIcon cache.
    /// </summary>
    private static FrameworkElement BarbarianStatisticsOverview(RewardDashboardSummary.BarbarianApSummary counts,
        IReadOnlyList<ActionPointLedger.Spend> spends, RewardDashboardSummary.BarbarianChainSavings savings)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(new TextBlock
        {
            Text = $"Tracking History: {counts.ReportCount:N0} reports · Estimated used AP: {CompactAmount(spends.Sum(s => s.Used))}" +
                $"\nFree AP used: {CompactAmount(spends.Sum(s => s.Free))} · Estimated AP from bottles: {CompactAmount(spends.Sum(s => s.Bottles))}",
            TextWrapping = TextWrapping.Wrap,
        });
        WrapPanel rewards = new() { Margin = new Thickness(0, 5, 0, 0) };
        rewards.Children.Add(new TextBlock
        {
            Text = $"Chains: {counts.ChainReports:N0} · saved around {savings.Bottles50Equivalent:#,0.#}",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.MediumAquamarine,
            FontWeight = FontWeights.SemiBold,
        });
        string bottle = RewardIcons.For(new BarbarianReward(2, 182, 1)).Value.Item1;
        rewards.Children.Add(new System.Windows.Controls.Image
        {
            Source = HeaderIcon(bottle), Width = 28, Height = 28,
            Margin = new Thickness(5, 0, 0, 0), ToolTip = "50 AP bottles saved",
        });
        panel.Children.Add(rewards);
        return panel;
    }
}
