/*
 * Shows a paged activity log in a grid, either as technical entries or as the booking journal, for
 * the current log or an archived one, with one tab per account plus "All". Every button, tab
 * change, visibility change and the three-second timer ends in RefreshAsync, which reads 101 rows
 * in the background to learn whether an older page exists. A revision counter and snapshots of
 * account and offset let a refresh discard stale results. A display signature skips rebuilding
 * rows when nothing changed. ArchiveAsync blocks refreshes while the store archives the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RokAccountNotes.Models;
using RokAccountNotes.Persistence;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public sealed partial class ActivityJournalControl : UserControl
{
    /// <summary>
    /// Built from the activity database path; every read, prune and archive in this control goes
    /// through it.
    /// </summary>
    private readonly GatheringStore _store;
    private readonly NotesDataStore _data;
    private readonly TabControl _tabs;
    private readonly DataGrid _rows;
    private readonly TextBlock _status;
    private readonly Button _previous, _next;
    private readonly CheckBox _showDetected;
    /// <summary>
    /// While true, RefreshAsync returns at once, so no read overlaps an archive run.
    /// </summary>
    private bool _archiving;
    private bool _technical;
    private bool _todayOnly;
    /// <summary>
    /// UTC day used by the "Today" filter; RefreshAsync moves it forward when the UTC date rolls
    /// over.
    /// </summary>
    private DateTime _filterDay = DateTime.UtcNow.Date;
    /// <summary>
    /// Bumped whenever mode, filter or log source changes; a read compares its snapshot against it
    /// and drops results that no longer match.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Null means the current log; otherwise the id of the archive being shown.
    /// </summary>
    private string? _archiveId;
    private readonly TextBlock _heading;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Index of the first row on the page, moved in steps of 100.
    /// </summary>
    private int _offset;
    /// <summary>
    /// _reading allows only one read at a time; _buildingTabs silences SelectionChanged while tabs
    /// are rebuilt in code.
    /// </summary>
    private bool _reading, _buildingTabs;
    /// <summary>
    /// Lets refresh calls made during a read wait for that read instead of starting a second one.
    /// </summary>
    private TaskCompletionSource? _readCompletion;
    private string? _account;
    public event System.Action? Back;
    /// <summary>
    /// Empty forces the next refresh to rebuild the rows whatever was loaded.
    /// </summary>
    private string _shownSignature = "";
    public ActivityJournalControl(NotesDataStore data, Action? preferencesChanged = null)
    {
        _tabs = new TabControl { Height = 48, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _rows = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, EnableRowVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        _status = new TextBlock { Foreground = Brushes.Silver, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        _previous = new Button { Content = "Newer", Margin = new Thickness(0, 0, 6, 0) }; _next = new Button { Content = "Older" };
        _showDetected = new CheckBox { Content = "Show detected lines", Foreground = Brushes.WhiteSmoke, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12,0,12,0), ToolTip = "Show or hide Detected rows. Bookings and saved report data are unchanged." };
        _heading = new TextBlock { Text = "Activity log", FontSize = 21, Foreground = new SolidColorBrush(Color.FromRgb(101, 204, 170)), VerticalAlignment = VerticalAlignment.Center };
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _data = data;
        _store = new GatheringStore(data.ActivityDatabasePath);
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var top = new DockPanel { Margin = new Thickness(0,0,0,10) };
        Button back = new() { Content = "Back to accounts", HorizontalAlignment = HorizontalAlignment.Right }; back.Click += (_, _) => Back?.Invoke(); DockPanel.SetDock(back, Dock.Right); top.Children.Add(back);
        // Detected rows exist only in the booking view, so the checkbox is disabled in technical
        // mode; the page returns to the start and the signature is cleared.
        var detailButton = new Button { Content = "Technical log", Margin = new Thickness(8,0,8,0) }; detailButton.Click += async (_, _) => { _technical = !_technical; _showDetected.IsEnabled = !_technical; _revision++; detailButton.Content = _technical ? "Booking log" : "Technical log"; _offset = 0; _shownSignature = ""; await RefreshAsync(); }; DockPanel.SetDock(detailButton, Dock.Right); top.Children.Add(detailButton);
        var todayButton = new Button { Content = "Today (UTC)", Margin = new Thickness(8,0,0,0), ToolTip = "Show only entries dated today in UTC" };
        todayButton.Click += async (_, _) => { _todayOnly = !_todayOnly; todayButton.Content = _todayOnly ? "All dates" : "Today (UTC)"; _offset = 0; _revision++; _shownSignature = ""; await RefreshAsync(); };
        DockPanel.SetDock(todayButton, Dock.Right); top.Children.Add(todayButton);
        // Set before the Checked/Unchecked handlers are attached, so the initial value neither
        // calls preferencesChanged nor starts a refresh.
        _showDetected.IsChecked = data.Configuration.General.ShowDetectedActivityLines;
        RoutedEventHandler showChanged = async (_, _) => {
            data.Configuration.General.ShowDetectedActivityLines = _showDetected.IsChecked == true;
            // The signature leaves out the checkbox state, so it is cleared here to force the rows
            // to be rebuilt.
            preferencesChanged?.Invoke(); _revision++; _shownSignature = "";
            await RefreshAsync();
        };
        _showDetected.Checked += showChanged; _showDetected.Unchecked += showChanged;
        DockPanel.SetDock(_showDetected, Dock.Right); top.Children.Add(_showDetected);
        top.Children.Add(_heading); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        _tabs.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "NavTab");
        var tabScroll = new ScrollViewer { Content = _tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(tabScroll, Dock.Top); root.Children.Add(tabScroll);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,10,0,0) };
        bar.Children.Add(_previous); bar.Children.Add(_next); bar.Children.Add(_status); DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
        // Six fixed-width text columns; the details column added below takes the remaining width.
        Column("Date / time (UTC)", "Time", 150); Column("Account", "Account", 115); Column("Category", "Category", 80); Column("Report / type", "Action", 165, wrap:true); Column("Report number", "ReportId", 180, wrap:true); Column("Step", "Step", 80);
        var details = new FrameworkElementFactory(typeof(BookingDetailsText));
        details.SetBinding(BookingDetailsText.ValueProperty, new Binding(nameof(Row.DetailsValue)));
        _rows.Columns.Add(new DataGridTemplateColumn { Header = "Detected / booked", Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 260, CellTemplate = new DataTemplate { VisualTree = details } });
        _rows.Background = new SolidColorBrush(Color.FromRgb(29, 34, 41)); _rows.RowBackground = new SolidColorBrush(Color.FromRgb(34, 39, 47)); _rows.Foreground = Brushes.WhiteSmoke; _rows.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal; _rows.HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(58, 65, 76)); _rows.BorderBrush = _rows.HorizontalGridLinesBrush;
        Style headerStyle = new(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)); headerStyle.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(45, 53, 65)))); headerStyle.Setters.Add(new Setter(ForegroundProperty, Brushes.WhiteSmoke)); headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(5, 8, 5, 8))); _rows.ColumnHeaderStyle = headerStyle;
        // Gives the last column the width left after the other columns and 24 pixels, with 260 as
        // the floor: at 1100 wide, 1100 − 770 − 24 = 306.
        _rows.SizeChanged += (_, _) => _rows.Columns[^1].Width = new DataGridLength(Math.Max(260, _rows.ActualWidth - _rows.Columns.Take(_rows.Columns.Count - 1).Sum(c => c.Width.Value) - 24));
        root.Children.Add(_rows);
        // A null Tag is the "All" tab; changing tab returns to the first page.
        _tabs.SelectionChanged += async (_, _) => { if (_buildingTabs) return; _account = (_tabs.SelectedItem as TabItem)?.Tag as string; _offset = 0; await RefreshAsync(); };
        // "Newer" steps back 100 rows and cannot go below zero; "Older" is enabled only when the
        // last read found more than 100 rows.
        _previous.Click += async (_, _) => { _offset = Math.Max(0, _offset - 100); await RefreshAsync(); };
        _next.Click += async (_, _) => { _offset += 100; await RefreshAsync(); };
        // Ticks while hidden are ignored; IsVisibleChanged catches up when the control shows
        // again.
        _timer.Tick += async (_, _) => { if (IsVisible) await RefreshAsync(); };
        Loaded += async (_, _) => { _timer.Start(); await RefreshAsync(); };
        Unloaded += (_, _) => _timer.Stop();
        IsVisibleChanged += async (_, _) => { if (IsVisible) await RefreshAsync(); };
    }
    /// <summary>
    /// Switches between the current log (null) and an archived one, clearing the old rows at once
    /// so they are not shown under the new heading while the read runs.
    /// </summary>
    public void ShowLog(ActivityArchive? archive = null) {
        _archiveId = archive?.Id;
        _account = null;
        _offset = 0;
        _revision++;
        _heading.Text = archive == null ? "Activity log" : $"Activity log — archived {archive.ArchivedAtUtc.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC";
        _shownSignature = "";
        _rows.ItemsSource = null;
        _ = RefreshAsync();
    }
    /// <summary>
    /// One grid line; a booking record can yield up to two of these (Booked or Not booked, plus
    /// Detected).
    /// </summary>
    private sealed record Row(string Time, string Account, string Category, string Action, string ReportId, string Step, BookingDetailsValue DetailsValue);
    public async Task ArchiveAsync()
    {
        // Returns without a prompt while an archive is already running; anything other than Yes
        // cancels.
        if (_archiving || MessageBox.Show(Window.GetWindow(this), "Archive the current activity log for all accounts and the application and start a new log?\n\nThe archive remains available by right-clicking Activity log. Balances, reports and bookings are unchanged.", "Archive activity log", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Bumping the revision makes any read already in flight throw away its results.
        _archiving = true; _revision++;
        try {
            await Task.Run(() => _store.ArchiveActivityLog(DateTimeOffset.UtcNow));
            _offset = 0; _account = null; _archiveId = null; _shownSignature = ""; _rows.ItemsSource = null; _heading.Text = "Activity log"; _status.Text = "Activity log archived.";
        } catch (Exception ex) { _status.Text = "Could not archive activity log: " + ex.Message; }
        finally { _archiving = false; }
        // Runs after the finally block has cleared _archiving, so this refresh is not skipped.
        await RefreshAsync();
    }
    /// <summary>
    /// Every time in the grid is shown as UTC with second precision.
    /// </summary>
    internal static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
    public async Task RefreshAsync() {
        if (_archiving) return;
        // With "Today" on, a change of UTC date moves the filter to the new day and returns to the
        // first page.
        if (_todayOnly && _filterDay != DateTime.UtcNow.Date) { _filterDay = DateTime.UtcNow.Date; _offset = 0; _revision++; _shownSignature = ""; }
        // A second caller waits for the running read; if state changed meanwhile, that read's
        // finally block starts a new one.
        if (_reading) { await _readCompletion!.Task; return; }
        _reading = true;
        // Continuations run asynchronously, so waiting callers do not run inline inside
        // TrySetResult in the finally block.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _readCompletion = completed;
        var revision = _revision;
        // Snapshots used for the reads and for the staleness checks after them.
        var archiveId = _archiveId; var account = _account; var offset = _offset;
        try {
            // Trimmed ids of every configured account and local farm, given to the store's prune
            // before each read.
            var activeIds = _data.Configuration.Accounts.Select(a => a.RokId.Trim()).Concat(
                _data.Configuration.LocalFarms.Select(a => a.RokId.Trim())).ToArray();
            await Task.Run(() => _store.PruneActivityAccounts(activeIds));
            var visibleIds = DashboardAccountFilter.SelectedIds(_data.Capture());
            // If the selected account is filtered out of the dashboard, this changes _account
            // after the snapshot; the check below then drops this pass and the finally block
            // reruns with "All".
            if (!string.IsNullOrEmpty(_account) && !visibleIds.Contains(_account)) { _account = null; _offset = 0; }
            var technical = _technical;
            DateTime? utcDate = _todayOnly ? _filterDay : null;
            // Reads 101 rows so a non-empty 101st row shows there is an older page; only technical
            // mode loads entries.
            var load = await Task.Run(() => (_store.ActivityAccounts(archiveId), technical ? _store.ReadActivity(account, offset, 101, archiveId, visibleIds, utcDate) : new List<ActivityEntry>()));
            var booking = technical ? new List<BookingRecord>() : await Task.Run(() => _store.ReadBookingJournal(account, offset, 101, archiveId, visibleIds, utcDate, true));
            var ids = technical ? new List<string>() : await Task.Run(() => _store.BookingJournalAccounts(archiveId));
            // Drops the pass if the mode was toggled while the reads ran.
            if (technical != _technical) return;
            if (revision != _revision || account != _account || offset != _offset) return;
            // Local farm names go in first, taking the first name per id; configured account names
            // then overwrite the same ids.
            var names = _data.Configuration.LocalFarms.GroupBy(f => f.RokId.Trim()).ToDictionary(g => g.Key, g => g.First().Name);
            foreach (var settings in _data.Configuration.Accounts) names[settings.RokId.Trim()] = settings.AccountName;
            // Blank ids belong to the application; ids with no configured name are shown as the
            // raw id.
            string Name(string id) => string.IsNullOrWhiteSpace(id) ? "Application" : names.GetValueOrDefault(id, id);
            // Application entries (empty id) are always visible; other ids must pass the dashboard
            // filter.
            bool Visible(string id) => id.Length == 0 || visibleIds.Contains(id);
            var accounts = (technical ? load.Item1 : ids).Where(Visible).ToList();
            // Tabs are rebuilt only when the id sequence differs from "All" followed by the
            // accounts; the previous account is reselected, or "All", while _buildingTabs keeps
            // SelectionChanged from refreshing again.
            if (!_tabs.Items.OfType<TabItem>().Select(t => t.Tag as string).SequenceEqual(new string?[] { null }.Concat(accounts))) { _buildingTabs = true; try { _tabs.Items.Clear(); _tabs.Items.Add(new TabItem { Header = "All", Tag = null }); foreach (var id in accounts) _tabs.Items.Add(new TabItem { Header = Name(id), Tag = id }); _tabs.SelectedItem = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Tag, _account)) ?? _tabs.Items[0]; } finally { _buildingTabs = false; } }
            // Headers are refreshed each pass because a name can change while the id list stays
            // the same.
            foreach (var tab in _tabs.Items.OfType<TabItem>().Where(t => t.Tag is string)) tab.Header = Name((string)tab.Tag);
            // Technical mode compares entry sequence numbers and names; booking mode compares the
            // serialized records plus the account names, so a timer tick with unchanged data
            // leaves the grid's items untouched.
            var signature = technical ? string.Join("|", load.Item2.Select(e => $"{e.Sequence}:{Name(e.AccountId)}")) : JsonSerializer.Serialize(booking) + string.Join("|", ids.Select(Name));
            if (signature != _shownSignature) {
                var items = new List<Row>();
                // Only the first 100 of the 101 read rows are shown; the extra one only signals
                // another page.
                if (technical) items.AddRange(load.Item2.Take(100).Select(e => new Row(Time(e.AtUtc), Name(e.AccountId), "Technical", e.Action, "", "", new BookingDetailsValue(e.Details, []))));
                else foreach (var entry in booking.Take(100)) {
                var source = entry.Source;
                // Bundle purchases get purchase wording; other kinds are cleaned, with a
                // "[History]" prefix when the record is historical.
                var action = source.Category == "Bundle" ? JournalText.Purchase(source.Kind) : JournalText.Clean((entry.Historical ? "[History] " : "") + source.Kind);
                if (entry.BookedAt is not null) {
                    // Non-zero report amounts with no matching change entry by name are listed as
                    // already in the balance.
                    var included = source.Amounts.Where(a => a.Value.Value != 0 && entry.Changes.All(c => c.Name != a.Key)).Select(a => JournalText.Chests(a.Key) + ": " + BookingJournal.Number(a.Value.Value)).ToArray();
                    var why = included.Length == 0 ? "" : "Included in balance (earlier booking details unavailable): " + string.Join("; ", included) + "\n";
                    // The details combine earlier and current changes, in that order.
                    items.Add(new(ActivityJournalControl.Time(source.ReportAt), Name(source.Account), source.Category, action, source.ReportId, "Booked", new((why), entry.PreviousChanges.Concat(entry.Changes).ToList())));
                }
                else if (source.Manual || source.Status.Length > 0) items.Add(new(ActivityJournalControl.Time(source.ReportAt), Name(source.Account), source.Category, action, source.ReportId, "Not booked", new(source.Status, [])));
                // Manual records never get a Detected row; others get one only while the checkbox
                // is checked.
                if (!source.Manual) {
                if (_showDetected.IsChecked == true)
                    items.Add(new(ActivityJournalControl.Time(source.ReportAt), Name(source.Account), source.Category, action, source.ReportId, "Detected", new(source.Recognized, []) { Rewards = source.Rewards }));
                }
            }
                _rows.ItemsSource = items;
                _shownSignature = signature;
            }
            // Counts records, not grid rows, so paging stays in steps of 100 records in both
            // modes.
            var count = technical ? load.Item2.Count : booking.Count;
            _previous.IsEnabled = offset > 0; _next.IsEnabled = count > 100;
            // Offset 100 with 101 rows read shows "101–200"; offset 0 with 37 rows shows "1–37".
            _status.Text = count == 0 ? "No entries yet." : $"{(technical ? "Entries" : "Reports / changes")} {offset + 1}–{offset + Math.Min(100, count)}";
            if (_todayOnly) _status.Text += $" · Today (UTC): {_filterDay:yyyy-MM-dd}";
        }
        catch (Exception ex) { _status.Text = "Could not load activity log: " + ex.Message; }
        finally { _reading = false; completed.TrySetResult(); if (revision != _revision || account != _account || offset != _offset) _ = RefreshAsync(); }
    }
    /// <summary>
    /// Fixed-width text column that cannot shrink below its width, optionally wrapping text.
    /// </summary>
    private void Column(string label, string path, double width, bool wrap = false) {
        Style cell = new(typeof(TextBlock)); cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, wrap ? TextWrapping.Wrap : TextWrapping.NoWrap)); cell.Setters.Add(new Setter(MarginProperty, new Thickness(5)));
        _rows.Columns.Add(new DataGridTextColumn { Header = label, Binding = new Binding(path), Width = width, MinWidth = width, ElementStyle = cell });
    }
}
