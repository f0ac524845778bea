/*
 * Shows a combat balance page: kill points, acclaim and casualties for the user's own PvP marches
 * compared with their opponents, over a chosen UTC start time or the last 28 days. The constructor
 * builds the controls and wires the checkbox, Refresh button, one-minute timer and visibility
 * changes to RefreshAsync. RefreshAsync works out the period, saves a changed start through the
 * settings callback, and reads the totals from the store on a background thread. Each new refresh
 * cancels the previous one through the shared _load source. Results are rebuilt by BuildResults
 * only when a JSON signature of the data differs from the last one rendered.
 */
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace RokAccountNotes.Views;

public sealed class CombatBalanceControl : UserControl
{
    readonly GatheringStore _store;
    readonly Func<IReadOnlySet<string>> _accounts;
    readonly GeneralSettings _settings;
    /// <summary>
    /// Called only when the limit is on and the parsed start differs from the saved one.
    /// </summary>
    readonly Action _save;
    readonly DatePicker _from = new() { SelectedDate = DateTime.UtcNow.Date };
    /// <summary>
    /// RefreshAsync parses this as exact "HH:mm" with the invariant culture, so "9:05" or
    /// "15:00:00" is rejected with a status message.
    /// </summary>
    readonly TextBox _time = new() { Text = "15:00", Width = 65 };
    readonly CheckBox _limit = new() { Foreground = Brushes.WhiteSmoke, Content = "Limit to fight start (UTC)", IsChecked = true, Margin = new(0,0,12,0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _status = new() { Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap, Margin = new(0,12,0,12) };
    readonly StackPanel _results = new();
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Cancellation source of the newest refresh; each RefreshAsync replaces it, and only the
    /// refresh that still owns it clears it.
    /// </summary>
    CancellationTokenSource? _load;
    /// <summary>
    /// Timer ticks are skipped while this is true; it is reset only by the refresh that owns _load.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set to null after an empty result, so the next non-empty result is always rendered.
    /// </summary>
    string? _renderedSignature;

    public CombatBalanceControl(GatheringStore store, Func<IReadOnlySet<string>> accounts, GeneralSettings settings, Action save)
    {
        Foreground = Brushes.WhiteSmoke; Background = new SolidColorBrush(Color.FromRgb(23, 23, 23));
        _store = store; _accounts = accounts; _settings = settings; _save = save;
        // A saved start overrides today's date and 15:00, shown in UTC rather than local time.
        if (settings.CombatBalanceStartUtc is { } start) { _from.SelectedDate = start.UtcDateTime.Date; _time.Text = start.UtcDateTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture); }
        var root = new StackPanel { Margin = new(18) };
        root.Children.Add(new TextBlock { Text = "Combat Balance", FontSize = 22, Foreground = new SolidColorBrush(Color.FromRgb(101,204,170)), Margin = new(0,0,0,12) });
        var controls = new WrapPanel();
        controls.Children.Add(_limit);
        // The checkbox is already checked when its handler is attached, so the inputs are enabled
        // here rather than by the Checked event.
        _from.Language = XmlLanguage.GetLanguage("en-GB"); _from.IsEnabled = _time.IsEnabled = true;
        _limit.Checked += async (_,_) => { _from.IsEnabled = _time.IsEnabled = true; await RefreshAsync(); };
        _limit.Unchecked += async (_,_) => { _from.IsEnabled = _time.IsEnabled = false; await RefreshAsync(); };
        controls.Children.Add(_from); controls.Children.Add(_time);
        controls.Children.Add(new TextBlock { Foreground = Brushes.WhiteSmoke, Text = "  until now · dashboard account filter  ", VerticalAlignment = VerticalAlignment.Center });
        var refresh = new Button { Content = "Refresh", Padding = new(12,4,12,4) };
        refresh.Click += async (_,_) => await RefreshAsync();
        controls.Children.Add(refresh);
        root.Children.Add(controls);
        root.Children.Add(_status);
        root.Children.Add(_results);
        root.Children.Add(new TextBlock { Foreground = Brushes.WhiteSmoke, Margin = new(0,18,0,0), TextWrapping = TextWrapping.Wrap, Text = "Each march is grouped by account and ordered primary/secondary commander pair. Repeated deployments of the same pair are combined. Casualties = dead + severely wounded. Healing is an unverified raw report field, not a hospital healing balance. Dead troops are shown separately from wounded troops. Only your own PvP marches are counted; forwarded, incomplete and shared-march reports are excluded. The period uses report timestamps, so a report may include encounters from before the selected start. Figures cover available imported reports only. A dash means unavailable or not applicable. T4/T5 casualty counts are not supplied by the currently supported report format and are not estimated." });
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Stop background database work while the page is hidden and refresh
        // when it becomes visible again.
        _timer.Tick += async (_,_) => { if (!_busy) await RefreshAsync(); };
        // Showing the page starts the timer and reloads at once; hiding it stops the timer and
        // cancels any read in progress.
        IsVisibleChanged += async (_,_) => { if (IsVisible) { _timer.Start(); await RefreshAsync(); } else { _timer.Stop(); _load?.Cancel(); } };
        // Unloading also stops the timer and cancels the read, so no tick or result touches a
        // removed control.
        Unloaded += (_,_) => { _timer.Stop(); _load?.Cancel(); };
    }

    /// <summary>
    /// Recomputes the balance for the current filters and updates the status text and table; safe
    /// to call repeatedly, since a newer call cancels the older one.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Refreshes from toggles or ticks while the page is hidden do nothing.
        if (!IsVisible) return;
        _load?.Cancel();
        // This call's own source; comparing it with _load in finally shows whether a later refresh
        // has taken over.
        var cts = new CancellationTokenSource(); _load = cts;
        _busy = true;
        try
        {
            // Without the limit the period is the last 28 days, e.g. from 3 March 10:00 back to 3
            // February 10:00.
            var now = DateTimeOffset.UtcNow; var from = now.AddDays(-28);
            if (_limit.IsChecked == true)
            {
                // A missing date or bad time ends the refresh early; finally still clears _busy.
                if (_from.SelectedDate is not { } date || !TimeOnly.TryParseExact(_time.Text.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, default, out var time))
                { _status.Text = "Choose a UTC date and a time in HH:mm format."; return; }
                // Dates and times entered here are UTC. Do not make this dependent on the Windows time zone.
                from = new DateTimeOffset(DateTime.SpecifyKind(date.Date + time.ToTimeSpan(), DateTimeKind.Utc));
            }
            // For example, today's date with 23:59 entered at 15:00 UTC is rejected before any
            // read.
            if (from >= now) { _status.Text = "The selected fight start is still in the future."; return; }
            // DateTimeOffset equality compares the instant, so the save runs only when the start
            // moment actually changes.
            if (_limit.IsChecked == true && _settings.CombatBalanceStartUtc != from) { _settings.CombatBalanceStartUtc = from; _save(); }
            // Read the live Report Manager selection on every refresh.
            var ids = _accounts();
            // Initial visit/manual change may scan up to a month. A timer refresh replaces the
            // existing table only after success, so the user keeps the last successful data.
            if (_results.Children.Count == 0) _status.Text = "Reading available battle reports…";
            // The database scan runs on the thread pool; the token lets a newer refresh or hiding
            // the page stop it.
            var b = await Task.Run(() => _store.ReadCombatBalance(from, now, ids, cts.Token), cts.Token);
            // A cancelled result is dropped so it cannot overwrite the output of a newer refresh.
            if (cts.IsCancellationRequested) return;
            _status.Text = (_limit.IsChecked == true ? $"From {from:yyyy-MM-dd HH:mm} UTC" : "All available PvP reports (up to 28 days)") + $" · Updated {now:yyyy-MM-dd HH:mm:ss} UTC · {ids.Count} accounts · {b.Reports} PvP reports / {b.Encounters} encounters · {b.Excluded} excluded · {b.Unavailable} unavailable";
            if (b.Encounters == 0)
            {
                _renderedSignature = null;
                _results.Children.Clear();
                _results.Children.Add(new TextBlock { Foreground = Brushes.WhiteSmoke, Text = "No eligible PvP encounters in the selected period. Import reports through Report Manager, then refresh." });
                return;
            }
            // N shows a missing total as a dash.
            _status.Text += $"\nTotal kill points earned · You: {N(b.Own.KillPoints)} · Opponents: {N(b.Opponent.KillPoints)}";
            _status.Text += $"\nTotal acclaim earned · You: {N(b.Own.Acclaim)} · Opponents: {N(b.Opponent.Acclaim)}";
            // The timer may refresh unchanged data. Skip rebuilding the table in that case so the
            // period/account filters continue to work without ordinary UI flicker.
            var signature = JsonSerializer.Serialize(new { b.Reports, b.Encounters, b.Excluded, b.Unavailable, Marches = b.Marches.Select(m => new { m.AccountId, m.AccountName, m.PrimaryCommander, m.SecondaryCommander, m.Reports, m.Encounters, m.Own, m.Opponent }) });
            // Rebuilding creates new controls and resets scroll position, so it is done only when
            // the serialized figures change.
            if (_renderedSignature != signature)
            {
                // The old result panel is passed in so its expanded/collapsed state survives the
                // rebuild.
                var expanded = _results.Children.OfType<StackPanel>().FirstOrDefault();
                var results = BuildResults(b, expanded);
                _results.Children.Clear();
                _results.Children.Add(results);
                _renderedSignature = signature;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Errors leave the previous table in place; a cancelled refresh shows no message.
            if (!cts.IsCancellationRequested) _status.Text = "Could not refresh; displayed values are from the last successful update: " + e.Message;
        }
        finally { if (ReferenceEquals(_load, cts)) { _busy = false; _load = null; } cts.Dispose(); }
    }
    /// <summary>
    /// Builds the table: a header row, a total pair of rows with an expand button, and a
    /// collapsible panel of per-march row pairs.
    /// </summary>
    static StackPanel BuildResults(CombatBalance balance, StackPanel? previous)
    {
        // Tag holds whether the march rows are expanded; it defaults to collapsed when there is no
        // previous panel.
        var result = new StackPanel { Tag = previous?.Tag is true };
        var table = new StackPanel();
        var marches = new StackPanel { Visibility = result.Tag is true ? Visibility.Visible : Visibility.Collapsed };
        var headers = new[] { "Account / march", "Side", "Reports", "Encounters", "Kill points", "Acclaim", "Dead", "Severely wounded", "Casualties", "Slightly wounded", "Healing (raw)", "T4 casualties", "T5 casualties", "Opponent / own" };
        // Minimum widths per column; the count must match the 14 headers and the 14 cells that A
        // returns.
        var widths = new[] { 310d, 100, 75, 90, 120, 110, 95, 125, 115, 125, 115, 105, 105, 120 };
        var toggle = new Button { Content = result.Tag is true ? "−" : "+", Width = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(0, 0, 6, 0), ToolTip = $"Show / hide {balance.Marches.Count} march statistics" };
        // Builds one grid row; every row defines the same columns so separate grids line up
        // vertically.
        FrameworkElement Row(string[] values, bool strong = false, Button? button = null, int indent = 0)
        {
            var g = new Grid { Background = new SolidColorBrush(strong ? Color.FromRgb(40, 53, 65) : Color.FromRgb(34, 38, 44)) };
            foreach (var width in widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = width });
            for (var i = 0; i < values.Length; i++)
            {
                // The first two columns are left-aligned text and the rest are right-aligned
                // figures; the tooltip shows the full value when wrapped.
                var t = new TextBlock { Text = values[i], Foreground = Brushes.WhiteSmoke, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = i < 2 ? HorizontalAlignment.Left : HorizontalAlignment.Right, Margin = new Thickness(8, 10, 8, 10), ToolTip = values[i] };
                FrameworkElement cell = t;
                if (i == 0)
                {
                    // Explicit order makes the expand button appear before the text.
                    var text = new DockPanel { Margin = new Thickness(indent, 0, 0, 0) };
                    // Only the total row passes the toggle button, placed left of the title.
                    if (button is not null) { button.Margin = new Thickness(8, 0, 0, 0); DockPanel.SetDock(button, Dock.Left); text.Children.Add(button); }
                    text.Children.Add(t);
                    cell = text;
                }
                Grid.SetColumn(cell, i); g.Children.Add(cell);
            }
            return new Border { Child = g, BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(0, 0, 0, 1) };
        }
        // Builds the 14 cells for one side; T4 and T5 columns are always a dash, and the tuple
        // only carries the report and encounter counts.
        string[] A(string title, string side, CombatCasualties s, string rate, ref (int Reports, int Encounters) signatures) => [title, side, N(signatures.Reports), N(signatures.Encounters), N(s.KillPoints), N(s.Acclaim), N(s.Dead), N(s.Wounded), N(s.Casualties), N(s.SlightlyWounded), N(s.Healed), "—", "—", rate];
        // Adds the "Your troops" and "Opponents" rows for one group; the total group is bold,
        // unindented and carries the toggle, and march groups are indented by 18.
        void Add(StackPanel target, string name, CombatCasualties own, CombatCasualties opponent, int reports, int encounters, string ratio, bool total = false)
        {
            (int Reports, int Encounters) signatures = (reports, encounters);
            // Every report contains exactly one own march and one opponent march. Counting
            // both sides separately would double the opposite side's kills/deaths/losses.
            target.Children.Add(Row(A(name, "Your troops", own, ratio, ref signatures), total, total ? toggle : null, total ? 0 : 18));
            target.Children.Add(Row(A("", "Opponents", opponent, "—", ref signatures), total));
        }
        toggle.Click += (_, _) =>
        {
            // Flips the expanded state stored in Tag, which BuildResults reads again on the next
            // rebuild.
            result.Tag = result.Tag is not true;
            marches.Visibility = result.Tag is true ? Visibility.Visible : Visibility.Collapsed;
            toggle.Content = result.Tag is true ? "−" : "+";
        };
        table.Children.Add(Row(headers, true));
        // The total row's title counts the march groups, not the reports.
        Add(table, $"Total · {balance.Marches.Count} marches", balance.Own, balance.Opponent, balance.Reports, balance.Encounters, balance.Ratio, true);
        // Sorted by account name, then ID, then commander pair, so rows keep a stable order across
        // refreshes.
        foreach (var m in balance.Marches.OrderBy(m => m.AccountName).ThenBy(m => m.AccountId).ThenBy(m => m.PrimaryCommander).ThenBy(m => m.SecondaryCommander))
        {
            // For example, name "Main" and ID "123" give "Main · 123"; a blank name gives just
            // "123".
            var name = string.IsNullOrWhiteSpace(m.AccountName) ? m.AccountId : m.AccountName + " · " + m.AccountId;
            Add(marches, $"{name}\n{CommanderName(m.PrimaryCommander)} / {CommanderName(m.SecondaryCommander)}", m.Own, m.Opponent, m.Reports, m.Encounters, m.Ratio);
        }
        table.Children.Add(marches);
        // Horizontal scrolling only; the outer ScrollViewer handles vertical scrolling.
        result.Children.Add(new ScrollViewer { Content = table, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        return result;
    }
    /// <summary>
    /// Formats with invariant thousands separators and no decimals, e.g. 1234567 gives "1,234,567";
    /// null gives a dash.
    /// </summary>
    static string N(long? n) => n?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// "0" means the march had no secondary commander; an ID not found in the catalog, e.g. "42",
    /// is shown as "Commander 42".
    /// </summary>
    internal static string CommanderName(string? id) => id is null ? "Unknown commander" : id == "0" ? "No secondary commander" : CommanderCatalog.ById(id)?.Name ?? "Commander " + id;
}
